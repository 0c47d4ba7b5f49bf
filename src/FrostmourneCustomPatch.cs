/*
 * Replaces a cloned weapon's look with a mesh parsed from an embedded OBJ resource, keeps
 * per-world claim state in a small journal file, speeds up sword attack animations, and admits the
 * sword only when its custom data carries a claim token and world id. CustomVisual.Apply measures
 * the old blade under "attach", hides it, adds the new model scaled and rotated to match, points
 * mesh particle emitters at it, and renders an icon with a small software rasterizer.
 * AttackSpeedPatch keeps per-Animator state that its prefix, postfix and the freeze and speed
 * patches share. ProvenancePatch.Valid is the single check used by the inventory, equip and
 * dropped-object guards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace FrostmourneMod
{
    /// <summary>
    /// Replaces the cloned Mistwalker's visuals with the embedded Frostmourne mesh.
    /// The inherited hierarchy, colliders and effect parents remain intact.
    /// </summary>
    internal static class CustomVisual
    {
        /// <summary>
        /// Requires a direct child named "attach" and throws without it; mutates the weapon in
        /// place and replaces shared.m_icons with a rendered icon.
        /// </summary>
        internal static void Apply(GameObject weapon, ItemDrop.ItemData.SharedData shared)
        {
            var attach = weapon.transform.Find("attach");
            if (!attach) throw new System.InvalidOperationException("Mistwalker attach hierarchy was not found.");

            // Loading first means a missing or malformed resource throws before any renderer is
            // hidden or LOD group destroyed.
            var model = LoadMesh();
            var renderers = weapon.GetComponentsInChildren<MeshRenderer>(true);
            Material donor = null;
            // Bounds are gathered in attach space; the started flag keeps the zero-size starting
            // box at the origin from being merged in.
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool boundsStarted = false;
            foreach (var renderer in renderers)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                // Only meshes under attach are measured, yet every MeshRenderer under the weapon
                // is disabled below, including ones outside attach.
                if (filter && filter.sharedMesh && renderer.transform.IsChildOf(attach))
                {
                    if (!donor && renderer.sharedMaterial)
                        donor = renderer.sharedMaterial;
                    var localBounds = filter.sharedMesh.bounds;
                    // Visits the eight corners of each mesh's local box and maps them through
                    // world space into attach space, so rotation and scale on intermediate
                    // transforms are included; e.g. center (0,0.7,0) with extents (0.1,0.7,0.05)
                    // gives corners at y 0 and 1.4.
                    for (int x = -1; x <= 1; x += 2)
                        for (int y = -1; y <= 1; y += 2)
                            for (int z = -1; z <= 1; z += 2)
                            {
                                Vector3 corner = localBounds.center + Vector3.Scale(localBounds.extents, new Vector3(x, y, z));
                                Vector3 inAttach = attach.InverseTransformPoint(filter.transform.TransformPoint(corner));
                                if (!boundsStarted) { bounds = new Bounds(inAttach, Vector3.zero); boundsStarted = true; }
                                else bounds.Encapsulate(inAttach);
                            }
                }
                // Hide the inherited legacy blade.
                renderer.enabled = false;
            }
            foreach (var renderer in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.enabled = false;
            // Remove Mistwalker's distance LODs so they cannot become a second model.
            foreach (var lodGroup in weapon.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lodGroup);

            // Parented with worldPositionStays false, so the model starts at attach's origin with
            // identity local pose.
            var visual = new GameObject("FM_CustomModel");
            visual.transform.SetParent(attach, false);
            visual.layer = attach.gameObject.layer;
            // Use the measured blade extrema rather than assuming the prefab's local Y axis.
            int axis = bounds.size.x > bounds.size.y ? 0 : 1;
            // Picks the longest box dimension; x must beat y strictly, and z wins only if strictly
            // longer than the current pick.
            if (bounds.size.z > bounds.size[axis]) axis = 2;
            // Takes the signed extreme farther from attach's origin along that axis; min -0.2 and
            // max 1.3 give 1.3 and +axis, while min -1.4 and max 0.1 give -1.4 and -axis.
            float measuredLength = Mathf.Abs(bounds.max[axis]) > Mathf.Abs(bounds.min[axis]) ? bounds.max[axis] : bounds.min[axis];
            var localAxis = Vector3.zero;
            localAxis[axis] = measuredLength < 0 ? -1 : 1;
            // With nothing measured the bounds are meaningless, so a forward axis and length 1.47
            // are used, which yields scale 1.
            if (!boundsStarted)
            {
                localAxis = Vector3.forward;
                measuredLength = 1.47f;
            }
            // Turns the model's local +Y onto the measured axis.
            visual.transform.localRotation = Quaternion.FromToRotation(Vector3.up, localAxis);
            // Scale is the measured length over 1.47, clamped to 0.65..1.5; a length of 1.3 gives
            // about 0.88, and 2.5 would give 1.70 but is clamped to 1.5.
            visual.transform.localScale = Vector3.one * Mathf.Clamp(Mathf.Abs(measuredLength) / 1.47f, 0.65f, 1.50f);
            visual.AddComponent<MeshFilter>().sharedMesh = model;
            MeshRenderer render = visual.AddComponent<MeshRenderer>();
            // One material per submesh, in MaterialNames order, matching the submesh indices
            // LoadMesh builds.
            var materials = new Material[MaterialNames.Length];
            for (int i = 0; i < materials.Length; i++) materials[i] = CreateMaterial(donor, i);
            render.sharedMaterials = materials;

            // Redirect Mistwalker's mesh-shaped particle systems to the new model and
            // copy one of them as extra blade mist.
            int particleSystems = 0;
            ParticleSystem source = null;
            // Every particle system is counted, whether or not it is redirected, so the logged
            // total covers all of them.
            foreach (var particle in weapon.GetComponentsInChildren<ParticleSystem>(true))
            {
                var shape = particle.shape;
                if (shape.shapeType == ParticleSystemShapeType.Mesh || shape.shapeType == ParticleSystemShapeType.MeshRenderer)
                {
                    // The first mesh-shaped emitter under attach becomes the template for the
                    // extra mist; its shape is already redirected when it is copied.
                    if (!source && particle.transform.IsChildOf(attach)) source = particle;
                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    // Emit from the blade's own renderer instead of their mesh.
                    shape.meshRenderer = render;
                    // Material index 0 restricts emission to the "blade" submesh.
                    shape.useMeshMaterialIndex = true;
                    shape.meshMaterialIndex = 0;
                }
                particleSystems++;
            }
            // Without a mesh-shaped emitter, any particle system under attach is used as the
            // template regardless of its shape.
            if (!source)
            {
                var fallback = attach.GetComponentsInChildren<ParticleSystem>(true);
                if (fallback.Length > 0) source = fallback[0];
            }
            if (source)
            {
                var extra = Object.Instantiate(source.gameObject, visual.transform);
                extra.name = "FM_ExtraBladeMist";
                extra.transform.localPosition = Vector3.zero;
                extra.transform.localRotation = Quaternion.identity;
                extra.transform.localScale = Vector3.one;
                // Strip the copy down to its particle systems: remove children without particles,
                // behaviours, renderers, meshes, colliders and bodies.
                var doomed = new List<GameObject>();
                // Only direct children are tested; a child stays if any particle system exists in
                // its subtree. Removals are collected first so the transform enumeration is not
                // altered while it runs.
                foreach (Transform descendant in extra.transform)
                    if (descendant.GetComponentsInChildren<ParticleSystem>(true).Length == 0) doomed.Add(descendant.gameObject);
                foreach (var child in doomed) Object.DestroyImmediate(child);
                foreach (var behaviour in extra.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(behaviour);
                foreach (var mesh in extra.GetComponentsInChildren<MeshRenderer>(true)) Object.DestroyImmediate(mesh);
                foreach (var mesh in extra.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Object.DestroyImmediate(mesh);
                foreach (var mesh in extra.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(mesh);
                foreach (var collider in extra.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
                foreach (var body in extra.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
                foreach (var particleRenderer in extra.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (particleRenderer.sharedMaterial)
                    {
                        // Each tinted material is a new copy, so the template's shared particle
                        // material is left untouched; emission gets the tint at twice its
                        // strength.
                        var angelic = new Material(particleRenderer.sharedMaterial);
                        Color angelicColor = new Color(0.45f, 0.80f, 1f, 0.45f);
                        if (angelic.HasProperty("_TintColor")) angelic.SetColor("_TintColor", angelicColor);
                        if (angelic.HasProperty("_Color")) angelic.SetColor("_Color", angelicColor);
                        if (angelic.HasProperty("_EmissionColor")) { angelic.SetColor("_EmissionColor", angelicColor * 2f); angelic.EnableKeyword("_EMISSION"); }
                        particleRenderer.sharedMaterial = angelic;
                    }
                }
                // At 30 particles per second and lifetimes up to 1.6 s, about 48 particles per
                // system are alive at steady state, under the 180 cap.
                foreach (var particle in extra.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particle.main;
                    main.loop = true; main.playOnAwake = true; main.maxParticles = 180;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.6f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.08f);
                    main.gravityModifier = 0f;
                    main.startSizeMultiplier *= 1.20f;
                    main.startColor = new Color(0.48f, 0.83f, 1f, 0.38f);
                    var emission = particle.emission; emission.enabled = true; emission.rateOverTime = 30f;
                    var shape = particle.shape; shape.enabled = true;
                    // Emit strictly from the blade mesh.
                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    shape.meshRenderer = render;
                    shape.useMeshMaterialIndex = true;
                    shape.meshMaterialIndex = 0;
                }
                extra.SetActive(true);
            }
            foreach (var demister in weapon.GetComponentsInChildren<Demister>(true)) Object.DestroyImmediate(demister);
            // The inventory icon is drawn from the loaded mesh, not taken from the donor.
            shared.m_icons = new[] { MakeIcon(model) };
            Plugin.Log("Custom Frostmourne mesh loaded (" + model.vertexCount + " vertices); retained " + particleSystems + " Mistwalker particle systems.");
        }

        /// <summary>
        /// Shader comes from the donor when present, otherwise Standard, then Sprites/Default;
        /// throws if none resolve. A donor is copied so its other settings carry over before the
        /// overrides below.
        /// </summary>
        private static Material CreateMaterial(Material donor, int index)
        {
            Shader shader = donor ? donor.shader : (Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            if (!shader) throw new System.InvalidOperationException("No suitable sword shader available.");
            var mat = donor ? new Material(donor) : new Material(shader);
            mat.name = "FM_" + MaterialNames[index];
            // Use a flat palette colour instead of the donor's textures.
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            if (mat.HasProperty("_BumpMap")) { mat.SetTexture("_BumpMap", null); mat.DisableKeyword("_NORMALMAP"); }
            if (mat.HasProperty("_MetallicGlossMap")) { mat.SetTexture("_MetallicGlossMap", null); mat.DisableKeyword("_METALLICGLOSSMAP"); }
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Colors[index]);
            // Index 2 ("dark") is matte and low-metal; every other index is metallic and glossy.
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", index == 2 ? 0.10f : 0.85f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", index == 2 ? 0.2f : 0.65f);
            if (mat.HasProperty("_EmissionColor"))
            {
                // Only index 4 ("glow") emits, at 3.5 times its palette colour, and it alone has
                // culling turned off so both faces draw.
                mat.SetColor("_EmissionColor", index == 4 ? Colors[4] * 3.5f : Color.black);
                if (index == 4) mat.EnableKeyword("_EMISSION"); else mat.DisableKeyword("_EMISSION");
            }
            if (index == 4 && mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            return mat;
        }

        /// <summary>
        /// Minimal OBJ reader: only "v", "usemtl" and "f" lines are used; everything else,
        /// including normals and texture coordinates, is skipped. Faces must be triangles of plain
        /// integer indices, so "1/2/3" forms throw on int.Parse, and negative relative indices fail
        /// the range check.
        /// </summary>
        internal static Mesh LoadMesh(string resource = "Frostmourne.Assets.Frostmourne.obj", string[] materialNames = null)
        {
            materialNames = materialNames ?? MaterialNames;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new System.InvalidOperationException("Embedded custom mesh missing.");
                var vertices = new List<Vector3>();
                var submeshes = new List<int>[materialNames.Length];
                for (int i = 0; i < materialNames.Length; i++) submeshes[i] = new List<int>();
                // Faces before any usemtl line go to submesh 0.
                int material = 0;
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var tok = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (tok.Length == 0 || tok[0].StartsWith("#")) continue;
                        if (tok[0] == "v") vertices.Add(new Vector3(Parse(tok[1]), Parse(tok[2]), Parse(tok[3])));
                        else if (tok[0] == "usemtl")
                        {
                            // Material names must match an entry exactly; an unknown name throws
                            // rather than falling back.
                            material = System.Array.IndexOf(materialNames, tok[1]);
                            if (material < 0) throw new System.IO.InvalidDataException("Unknown material.");
                        }
                        else if (tok[0] == "f")
                        {
                            if (tok.Length != 4) throw new System.IO.InvalidDataException("Only triangular faces are supported.");
                            for (int c = 1; c <= 3; c++)
                            {
                                int index = int.Parse(tok[c], System.Globalization.CultureInfo.InvariantCulture) - 1;
                                // Indices are checked against vertices read so far, so a face that
                                // refers to a later vertex is rejected.
                                if (index < 0 || index >= vertices.Count) throw new System.IO.InvalidDataException("Invalid mesh index.");
                                submeshes[material].Add(index);
                            }
                        }
                    }
                }
                // Normals are recomputed because file normals are ignored.
                Mesh mesh = new Mesh { name = resource, subMeshCount = materialNames.Length }; mesh.SetVertices(vertices); for (int i=0;i<materialNames.Length;i++) mesh.SetTriangles(submeshes[i],i); mesh.RecalculateNormals(); mesh.RecalculateBounds();
                // Planar UVs from x and y: x in -0.4..0.4 maps to 0..1 and y in -0.4..1.47 maps to
                // 0..1 (y = 1.47 gives 1.87 / 1.87 = 1). Tangents come last because they need the
                // UVs.
                Vector2[] uv = new Vector2[vertices.Count]; for (int i=0;i<uv.Length;i++) uv[i] = new Vector2((vertices[i].x+0.4f)/0.8f,(vertices[i].y+0.4f)/1.87f); mesh.uv = uv; mesh.RecalculateTangents(); return mesh;
            }
        }
        private static float Parse(string value) { return float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Draws every submesh with flat palette colours and no lighting into a 128-pixel square,
        /// using a depth buffer where larger z wins and equal depth lets the later triangle
        /// overwrite; uncovered pixels stay transparent black.
        /// </summary>
        private static Sprite MakeIcon(Mesh mesh)
        {
            const int size = 128; var pixels = new Color[size*size]; Vector3[] vertices=mesh.vertices; var depths=new float[size*size]; System.Array.Fill(depths, float.NegativeInfinity);
            for (int m=0;m<MaterialNames.Length;m++) {
                int[] tris=mesh.GetTriangles(m);
                for (int i=0;i<tris.Length;i+=3) {
                    // den is twice the signed screen area of the triangle; near-zero area
                    // triangles are skipped to avoid dividing by it.
                    Vector3 a=Project(vertices[tris[i]]),b=Project(vertices[tris[i+1]]),c=Project(vertices[tris[i+2]]); float den=(b.y-c.y)*(a.x-c.x)+(c.x-b.x)*(a.y-c.y); if (Mathf.Abs(den)<0.0001f) continue;
                    int minX=Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x,Mathf.Min(b.x,c.x))),0,size-1),maxX=Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x,Mathf.Max(b.x,c.x))),0,size-1);
                    int minY=Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y,Mathf.Min(b.y,c.y))),0,size-1),maxY=Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y,Mathf.Max(b.y,c.y))),0,size-1);
                    for (int y=minY;y<=maxY;y++) for (int x=minX;x<=maxX;x++) {
                        // Barycentric weights are taken at the pixel centre; a pixel is filled
                        // only when all three are non-negative.
                        float alpha=((b.y-c.y)*(x+0.5f-c.x)+(c.x-b.x)*(y+0.5f-c.y))/den,beta=((c.y-a.y)*(x+0.5f-c.x)+(a.x-c.x)*(y+0.5f-c.y))/den,gamma=1-alpha-beta;
                        if (alpha<0||beta<0||gamma<0) continue; float depth=alpha*a.z+beta*b.z+gamma*c.z;int index=y*size+x;
                        if (depth>=depths[index]) { depths[index]=depth; pixels[index]=Colors[m]; }
                    }
                }
            }
            // Apply with makeNoLongerReadable true drops the CPU copy of the pixels; the sprite
            // uses a centred pivot at 100 pixels per unit.
            Texture2D texture = new Texture2D(size,size,TextureFormat.RGBA32,false) { name="FM_CustomIcon", filterMode=FilterMode.Bilinear }; texture.SetPixels(pixels); texture.Apply(false,true); return Sprite.Create(texture,new Rect(0,0,size,size),new Vector2(0.5f,0.5f),100f);
        }
        /// <summary>
        /// Oblique view at 53 pixels per unit: x is sheared by y, and y = -0.4 lands on row 11
        /// while y = 1.47 lands near row 110; z passes through as depth.
        /// </summary>
        private static Vector3 Project(Vector3 v) { return new Vector3(64 + (v.x*0.88f + v.y*0.32f - 0.17f)*53f, 11 + (v.y+0.4f)*53f, v.z); }
        private static readonly string[] MaterialNames = { "blade","steel","dark","bone","glow" };
        /// <summary>
        /// Parallel to MaterialNames; "blade" and "steel" share a colour.
        /// </summary>
        private static readonly Color[] Colors = { new Color(.63f,.71f,.80f),new Color(.63f,.71f,.80f),new Color(.055f,.075f,.100f),new Color(.29f,.37f,.46f),new Color(.17f,.78f,1f) };
    }
    /// <summary>
    /// Per-world claim record stored as eight lines: "FM1", Located, x, y, z, Issued, PlayerId and
    /// Token.
    /// </summary>
    internal sealed class Journal
    {
        private readonly string path; internal string Token=""; internal Vector3 Position; internal bool Located, Issued; internal long PlayerId;
        /// <summary>
        /// A missing file leaves the defaults (not located, not issued, empty token). A wrong line
        /// count, wrong header, or a bool or long that fails to parse throws, so a damaged journal
        /// stops loading instead of being reset.
        /// </summary>
        internal Journal(long world) { string dir=Path.Combine(Paths.ConfigPath,"FrostmourneWorlds"); Directory.CreateDirectory(dir); path=Path.Combine(dir,world.ToString(System.Globalization.CultureInfo.InvariantCulture)+".journal"); if(!File.Exists(path))return; var lines=File.ReadAllLines(path); if(lines.Length!=8||lines[0]!="FM1") throw new System.IO.InvalidDataException("Invalid Frostmourne journal: "+path); Located=bool.Parse(lines[1]);Position=new Vector3(Parse(lines[2]),Parse(lines[3]),Parse(lines[4]));Issued=bool.Parse(lines[5]);PlayerId=long.Parse(lines[6],System.Globalization.CultureInfo.InvariantCulture);Token=lines[7];
            if (float.IsNaN(Position.x) || float.IsInfinity(Position.x) || float.IsNaN(Position.y) || float.IsInfinity(Position.y) || float.IsNaN(Position.z) || float.IsInfinity(Position.z)) throw new System.IO.InvalidDataException("Invalid pedestal position.");
            // A token is only required once Issued is true, and it must be 32 hex digits with no
            // hyphens.
            if (Issued && !Guid.TryParseExact(Token, "N", out _)) throw new System.IO.InvalidDataException("Invalid claim token."); }
        /// <summary>
        /// Positions use "R" formatting so reloading gives back the same floats. The writer leaves
        /// the stream open so Flush(true) can push the data to disk before the temp file replaces
        /// the journal, keeping the old one as ".bak"; ReadAllLines strips the UTF-8 byte order
        /// mark, so the header still reads "FM1".
        /// </summary>
        private static float Parse(string text){return float.Parse(text,System.Globalization.CultureInfo.InvariantCulture);} internal void Save(){string[]lines={"FM1",Located.ToString(),Position.x.ToString("R",System.Globalization.CultureInfo.InvariantCulture),Position.y.ToString("R",System.Globalization.CultureInfo.InvariantCulture),Position.z.ToString("R",System.Globalization.CultureInfo.InvariantCulture),Issued.ToString(),PlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture),Token};string tmp=path+".tmp";using(var stream=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){using(var writer=new StreamWriter(stream,Encoding.UTF8,1024,true)){foreach(string s in lines)writer.WriteLine(s);writer.Flush();}stream.Flush(true);}if(File.Exists(path)){File.Replace(tmp,path,path+".bak");}else{File.Move(tmp,path);}}
    }
    /// <summary>
    /// Runs the Animator 1.25x faster while the local player attacks with the sword,
    /// restoring the original clock before each update and freeze frame.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class AttackSpeedPatch
    {
        /// <summary>
        /// Base is the speed before boosting, Applied the boosted value, and Modified whether this
        /// patch set the current speed.
        /// </summary>
        private sealed class Clock { internal bool Modified; internal float Base=1f, Applied=1f; }
        /// <summary>
        /// Weak keys let an entry disappear together with its Animator.
        /// </summary>
        private static readonly ConditionalWeakTable<Animator, Clock> clocks = new ConditionalWeakTable<Animator, Clock>();
        /// <summary>
        /// Restores the base speed before the game's fixed update runs, so that code sees the
        /// unboosted clock.
        /// </summary>
        static void Prefix(Animator ___m_animator) { Restore(___m_animator); }
        internal static void Restore(Animator animator)
        {
            if (!animator) return;
            var c = clocks.GetOrCreateValue(animator);
            // Reverts only if the speed still equals the boosted value; with base 1 and applied
            // 1.25 it returns to 1, but if something set 0.5 in between, 0.5 is kept.
            if (c.Modified && Mathf.Approximately(animator.speed, c.Applied)) animator.speed = c.Base;
            c.Modified = false;
        }
        /// <summary>
        /// After a Speed animation event the flag is cleared, so the next restore does not
        /// overwrite the speed that event set.
        /// </summary>
        internal static void Forget(Animator animator) { if (animator) clocks.GetOrCreateValue(animator).Modified = false; }
        static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            // Animators at or near zero speed are left alone rather than multiplied.
            if (!___m_animator || ___m_animator.speed < 0.01f) return;
            if (!(___m_character is Player player) || !player.InAttack() || !Plugin.IsSword(player.RightItem)) return;
            var c = clocks.GetOrCreateValue(___m_animator);
            // Base is re-read on every tick after the prefix restored it; a base of 0.8 becomes
            // 1.0.
            c.Base = ___m_animator.speed;
            c.Applied = c.Base * 1.25f;
            c.Modified = true;
            ___m_animator.speed = c.Applied;
        }
    }
    [HarmonyPatch(typeof(CharacterAnimEvent), "FreezeFrame")]
    internal static class FreezePatch { static void Prefix(Animator ___m_animator){ AttackSpeedPatch.Restore(___m_animator);} }
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class SpeedEventPatch { static void Postfix(Animator ___m_animator){ AttackSpeedPatch.Forget(___m_animator);} }
    [HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
    internal static class NoRecipePatch
    { static void Postfix(ObjectDB __instance){ __instance.m_recipes.RemoveAll(recipe=>recipe && recipe.m_item && recipe.m_item.name==Plugin.Sword && !Upgrades.IsRecipe(recipe)); } }
    /// <summary>
    /// Refuses to add Frostmourne to an inventory unless it carries a well-formed
    /// claim token and world id.
    /// </summary>
    [HarmonyPatch]
    internal static class ProvenancePatch
    {
        /// <summary>
        /// Patches every instance AddItem overload, public or not.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(Inventory).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
                if (method.Name == "AddItem") yield return method;
        }
        /// <summary>
        /// Needs fm_claim_token as a hyphen-free 32-hex-digit GUID and fm_world as a parseable
        /// long; a missing dictionary fails.
        /// </summary>
        internal static bool Valid(Dictionary<string,string> data)
        { return data != null && data.TryGetValue("fm_claim_token", out var token) && Guid.TryParseExact(token, "N", out _) && data.TryGetValue("fm_world", out var world) && long.TryParse(world, out _); }
        /// <summary>
        /// Arguments are matched by type because the overloads differ; a dictionary argument
        /// overrides data taken from an earlier item or object. Returning false skips AddItem,
        /// leaving its result at the default value.
        /// </summary>
        static bool Prefix(object[] __args)
        {
            bool isFrostmourne=false; Dictionary<string,string> data=null;
            foreach (var arg in __args)
            {
                if (arg is ItemDrop.ItemData item && Plugin.IsSword(item)) { isFrostmourne=true; data=item.m_customData; }
                else if (arg is GameObject go && go.name==Plugin.Sword) { isFrostmourne=true; data=go.GetComponent<ItemDrop>()?.m_itemData.m_customData; }
                else if (arg is string id && id==Plugin.Sword) isFrostmourne=true;
                else if (arg is Dictionary<string,string> dictionary) data=dictionary;
            }
            return !isFrostmourne || Valid(data);
        }
    }
    /// <summary>
    /// An unverified sword makes EquipItem return false without running; any other item proceeds.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")] internal static class EquipProvenancePatch { static bool Prefix(ItemDrop.ItemData item, ref bool __result) { if (!Plugin.IsSword(item)||ProvenancePatch.Valid(item.m_customData)) return true; __result=false; return false; } }
    /// <summary>
    /// Removes dropped Frostmourne objects that lack a valid claim. Non-owners cannot
    /// delete another peer's object, so they hide it instead.
    /// </summary>
    public sealed class SwordGuard : MonoBehaviour
    {
        /// <summary>
        /// Checks one frame after start; a missing component, an invalid view or a valid claim ends
        /// it with no change. The owner destroys the network object, while other peers disable only
        /// the renderers that are currently active.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            yield return null; var zn=GetComponent<ZNetView>(); var drop=GetComponent<ItemDrop>(); if (!zn||!zn.IsValid()||!drop||ProvenancePatch.Valid(drop.m_itemData.m_customData)) yield break;
            if (zn.IsOwner()) zn.Destroy(); else foreach (Renderer renderer in GetComponentsInChildren<Renderer>()) renderer.enabled=false;
        }
    }
    /// <summary>Pedestal holding the blade. Interacting requests the claim from the authority.</summary>
    public sealed class Pedestal : MonoBehaviour, Hoverable, Interactable
    {
        private GameObject blade; private ZNetView view;
        /// <summary>
        /// The "blade" child may be absent; Update then skips toggling it.
        /// </summary>
        void Awake(){ blade = transform.Find("blade")?.gameObject; view = GetComponent<ZNetView>(); }
        void Update()
        { Authority.RejectExtraPedestal(view); if (blade && ZoneSystem.instance) blade.SetActive(!ZoneSystem.instance.GetGlobalKey(Authority.ClaimKey)); }
        public string GetHoverName() { return "Frostmourne Pedestal"; } public float GetHoverOffset() { return 1.5f; }
        public string GetHoverText()
        { return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(Authority.ClaimKey) ? "Frostmourne Pedestal\nThe blade has been claimed." : "Frostmourne Pedestal\n[<color=yellow><b>$KEY_Use</b></color>] Pull Frostmourne"; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain press triggers a claim; holds and other humanoids are
            // ignored.
            if (hold || user!=Player.m_localPlayer) return false;
            var view = GetComponent<ZNetView>(); if (!view || !view.IsValid()) return false;
            // Returns true once the request is sent, whether or not the claim is later granted.
            Authority.Request(view.GetZDO().m_uid);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
