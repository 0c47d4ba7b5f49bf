// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.UI): a plain scene graph,
// maths, mesh and material holders, and a frame loop (Engine.Step) that runs Awake, Start, FixedUpdate,
// Update and coroutines. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_name = "";
        internal bool m_destroyed;
        public virtual string name { get => m_name; set => m_name = value; }
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static GameObject Instantiate(GameObject original, Transform parent = null) => Engine.Copy(original, parent, true);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Engine.Copy(original, null, false);
            copy.transform.localPosition = position; copy.transform.localRotation = rotation;
            Engine.Awaken(copy);
            return copy;
        }
        /// <summary>
        /// Unity's Destroy waits until the end of the current frame before removing the object, but
        /// this stub removes it at once, so the object is gone as soon as the call returns.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyImmediate(child.gameObject);
                foreach (var c in go.m_components.ToArray()) DestroyImmediate(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.m_awoken) Engine.Call(mb, "OnDestroy");
                c.gameObject.m_components.Remove(c);
            }
            o.m_destroyed = true;
        }
        /// <summary>
        /// This stub has no scenes to load, so this does nothing; Unity keeps the target alive when
        /// a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.s_objects.Where(go => go && go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool m_active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            Engine.s_objects.Add(this);
        }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub never calls OnEnable or OnDisable when the active state changes, unlike Unity;
        /// it only runs Awake on behaviours that become active for the first time.
        /// </summary>
        public void SetActive(bool value)
        {
            var was = activeInHierarchy; m_active = value;
            if (!was && activeInHierarchy) Engine.Awaken(this);
        }
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.m_gameObject = this; m_components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Awake(mb);
            return c;
        }
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Visit(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.m_components.OfType<T>());
                foreach (var child in go.transform.m_children) Visit(child.gameObject);
            }
            Visit(this);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.m_parent) if (t.GetComponent<T>() is { } found) return found;
            return null;
        }
        /// <summary>The engine's copy of a component; a component holding serialized data of its own copies it too.</summary>
        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal List<IEnumerator> m_coroutines = new List<IEnumerator>();
        internal override Component Clone()
        {
            var copy = (MonoBehaviour)base.Clone();
            copy.m_awoken = copy.m_started = false; copy.m_coroutines = new List<IEnumerator>();
            return copy;
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (Engine.Advance(routine)) m_coroutines.Add(routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>(); }
    public class WaitForSecondsRealtime { internal readonly float m_until; public WaitForSecondsRealtime(float time) { m_until = Time.unscaledTime + time; } }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent => m_parent;
        public Vector3 position { get => TransformPoint(Vector3.zero); set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = Quaternion.Inverse(localRotation) * ((m_parent == null ? point : m_parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = position; var wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent; parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
            if (!wasActive && gameObject.activeInHierarchy) Engine.Awaken(gameObject);
        }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) if ((t = t?.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    /// <summary>The engine's player loop, run by hand: each Step advances the clock one frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float seconds, float frame = 0.05f) { for (var end = Time.unscaledTime + seconds; Time.unscaledTime < end;) Step(frame); }
        public static void Step(float frame = 0.05f)
        {
            Time.unscaledTime += frame; Time.deltaTime = frame;
            s_objects.RemoveAll(go => go.m_destroyed);
            var behaviours = s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToList();
            // Coroutines started during this frame first resume in the next one.
            var waiting = behaviours.Select(mb => (mb, routines: mb.m_coroutines.ToList())).ToList();
            foreach (var mb in behaviours.Where(Live))
                if (!mb.m_started) { mb.m_started = true; if (Call(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine); }
            // FixedUpdate runs exactly once per Step here, whatever the frame length; Unity runs
            // it on its own fixed timestep, which can be zero or several times per rendered frame.
            foreach (var mb in behaviours.Where(Live)) Call(mb, "FixedUpdate");
            foreach (var mb in behaviours.Where(Live)) Call(mb, "Update");
            foreach (var (mb, routines) in waiting)
                foreach (var routine in routines) if (Live(mb) && mb.m_coroutines.Contains(routine) && !Advance(routine)) mb.m_coroutines.Remove(routine);
        }
        static bool Live(MonoBehaviour mb) => mb && mb.enabled && mb.m_awoken && mb.gameObject.activeInHierarchy;

        /// <summary>Runs a coroutine until its next wait; false once it has ended.</summary>
        internal static bool Advance(IEnumerator routine)
        {
            if (routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.m_until) return true;
            try { return routine.MoveNext(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); return false; }
        }
        internal static object Call(MonoBehaviour target, string method)
        {
            var type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; info == null && t != null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = info;
            }
            try { return info?.Invoke(target, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(ex.InnerException); return null; }
        }
        internal static void Awake(MonoBehaviour mb) { if (!mb.m_awoken) { mb.m_awoken = true; Call(mb, "Awake"); } }
        internal static void Awaken(GameObject go) { foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>()) Awake(mb); }
        internal static GameObject Copy(GameObject original, Transform parent, bool awaken)
        {
            var copy = CopyTree(original); copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (awaken) Awaken(copy);
            return copy;
        }
        static GameObject CopyTree(GameObject original)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActive(original.activeSelf);
            var t = copy.transform; t.localPosition = original.transform.localPosition; t.localRotation = original.transform.localRotation; t.localScale = original.transform.localScale;
            foreach (var c in original.m_components.Skip(1)) { var clone = c.Clone(); clone.m_gameObject = copy; copy.m_components.Add(clone); }
            foreach (var child in original.transform.m_children) { var c = CopyTree(child.gameObject).transform; c.m_parent = t; t.m_children.Add(c); }
            return copy;
        }
    }

    public static class Time { public static float unscaledTime, deltaTime; }

    public static class LayerMask { static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece" }; public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName); }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            var dot = Vector3.Dot(a, b);
            if (dot < -0.999999f)
            {
                var axis = Vector3.Cross(Math.Abs(a.x) < 0.9f ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0), a).normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0);
            }
            var c = Vector3.Cross(a, b); var q = new Quaternion(c.x, c.y, c.z, 1 + dot);
            var n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z); var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>
        /// Unity uses a tiny absolute floor of eight times float epsilon, where this stub uses
        /// 1e-5, so values closer together than 1e-5 count as equal here but not in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-5f);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point) { Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point); center = (lo + hi) * 0.5f; size = hi - lo; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        List<int[]> m_triangles = new List<int[]> { new int[0] };
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        public int subMeshCount { get => m_triangles.Count; set { while (m_triangles.Count < value) m_triangles.Add(new int[0]); m_triangles.RemoveRange(value, m_triangles.Count - value); } }
        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => m_triangles[submesh] = triangles.ToArray();
        public int[] GetTriangles(int submesh) => (int[])m_triangles[submesh].Clone();
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        // Normals and tangents only feed the renderer, which the stand-in does not have.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public sealed class Shader : Object
    {
        internal static readonly string[] s_standard = { "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap", "_Cull" };
        internal string[] m_properties = s_standard;
        /// <summary>
        /// Unity returns null for a shader name it cannot find; this stub always returns a new
        /// shader, whatever the name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; m_values = new Dictionary<string, object>(source.m_values); m_keywords = new HashSet<string>(source.m_keywords); }
        /// <summary>
        /// The property list is the same fixed standard set for every shader, so this answers the
        /// same way whichever shader name was passed to Find.
        /// </summary>
        public bool HasProperty(string name) => Array.IndexOf(shader.m_properties, name) >= 0;
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetTexture(string name, Texture2D value) => m_values[name] = value;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        Color[] m_pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        /// <summary>
        /// The format and mipChain arguments are ignored here; pixels are held only as
        /// floating-point colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "UnityWhite" };
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>
        /// This does nothing here, so makeNoLongerReadable has no effect and GetPixels keeps
        /// working afterwards, whereas in Unity reading the pixels would then fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored here; the sprite just points at
        /// the whole texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, name = texture.name };
    }

    /// <summary>A bundle is whatever the stand-in holds registered for a path, as the engine's editor would have built it.</summary>
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, Object[]> s_built = new Dictionary<string, Object[]>();
        Object[] m_assets;
        public static void Register(string path, params Object[] assets) => s_built[System.IO.Path.GetFullPath(path)] = assets;
        /// <summary>
        /// This never reads the file; only paths registered beforehand give a bundle. Each call
        /// also returns a new bundle over the same assets, whereas Unity refuses to load a bundle
        /// that is already loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => s_built.TryGetValue(System.IO.Path.GetFullPath(path), out var assets) ? new AssetBundle { m_assets = assets } : null;
        public T LoadAsset<T>(string name) where T : Object => m_assets.OfType<T>().FirstOrDefault(a => a.name == name);
        /// <summary>
        /// Unlike Unity, this stub ignores the argument and never destroys assets loaded from the
        /// bundle; it only marks the bundle itself as destroyed.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => m_destroyed = true;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { }
    public class MeshCollider : Collider { public Mesh sharedMesh; }
    public class Rigidbody : Component { }
    public class LODGroup : Component { }
    public class Animator : Behaviour { public float speed = 1f; }

    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Mesh = 6, MeshRenderer = 13 }

    public class ParticleSystem : Component
    {
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        internal override Component Clone()
        {
            var copy = (ParticleSystem)base.Clone();
            copy.main = (MainModule)main.Copy(); copy.emission = (EmissionModule)emission.Copy(); copy.shape = (ShapeModule)shape.Copy();
            return copy;
        }
        public class Module { internal object Copy() => MemberwiseClone(); }
        public sealed class MainModule : Module
        {
            public bool loop, playOnAwake;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, gravityModifier = 0f;
            public float startSizeMultiplier = 1f;
            public MinMaxGradient startColor = new Color(1, 1, 1);
        }
        public sealed class EmissionModule : Module { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        public sealed class ShapeModule : Module
        {
            public bool enabled = true, useMeshMaterialIndex;
            public ParticleSystemShapeType shapeType;
            public MeshRenderer meshRenderer;
            public int meshMaterialIndex;
        }
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }
        public struct MinMaxGradient { public Color color; public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color }; }
    }
}

namespace UnityEngine.Rendering { public enum CullMode { Off = 0, Front = 1, Back = 2 } }

namespace UnityEngine.UI { public class Text : Behaviour { public string text { get; set; } = ""; } }
