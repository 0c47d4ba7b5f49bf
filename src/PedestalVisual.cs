/*
 * Builds the pedestal's visuals: a carved stone mesh with three tinted materials and a mesh
 * collider, plus a copy of the sword model standing blade-down in its socket. The materials are
 * cloned from a vanilla stone building material, or from the sword's own material if none is
 * found. Plugin.SwordPrefab must already hold its attach/FM_CustomModel child, because the
 * fallback material and the blade copy both come from it.
 */
using Jotunn.Managers;
using UnityEngine;

namespace FrostmourneMod;

internal static class PedestalVisual
{
    /// <summary>
    /// Local height of the socket's top face; the blade's placement below is measured from it.
    /// </summary>
    internal const float Top = 0.68f;
    internal static void Build(GameObject root)
    {
        Material donor = null;
        // Candidates are tried in order, and the first prefab that has a mesh renderer with a
        // material supplies the donor.
        foreach (var name in new[] { "stone_floor_2x2", "stone_wall_2x1", "stone_wall_4x2", "stone_floor" })
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            // The pattern test rejects C# null, and the extra "&& renderer" uses Unity's bool
            // operator to also reject destroyed objects.
            if (prefab && prefab.GetComponentInChildren<MeshRenderer>(true) is { } renderer && renderer && renderer.sharedMaterial)
            {
                donor = renderer.sharedMaterial;
                break;
            }
        }
        if (!donor) donor = Plugin.SwordPrefab.transform.Find("attach/FM_CustomModel").GetComponent<MeshRenderer>().sharedMaterial;

        var child = new GameObject("FM_CarvedPedestal");
        child.transform.SetParent(root.transform, false);
        child.layer = root.layer;
        // Submesh order fixes material slots: 0 stone, 1 carving, 2 glow.
        var mesh = CustomVisual.LoadMesh("Frostmourne.Assets.Pedestal.obj", new[] { "stone", "carving", "glow" });
        var uvs = new Vector2[mesh.vertexCount];
        var coordinates = mesh.vertices;
        // Planar UVs from position: U = 2x, V = 2z + y, so vertical faces still vary in V; a
        // vertex at (0.5, 0.68, 0.25) maps to (1.0, 1.18).
        for (var i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(coordinates[i].x * 2f, coordinates[i].z * 2f + coordinates[i].y);
        mesh.uv = uvs;
        // Tangents are rebuilt after the UVs change because normal-mapped shaders derive them from
        // the UVs.
        mesh.RecalculateTangents();
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var materials = new Material[3];
        for (var i = 0; i < 3; i++)
        {
            var material = new Material(donor) { name = "FM_Pedestal_" + i };
            var color = i == 0 ? new Color(.55f, .61f, .67f) : i == 1 ? new Color(.10f, .13f, .17f) : new Color(.15f, .70f, 1f);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            // Carving and glow swap the donor texture for plain white so only their tint shows;
            // the stone keeps the donor's texture.
            if (i > 0 && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            // Only the glow slot emits, at 1.8 times its own colour; the other slots get black
            // emission.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", i == 2 ? color * 1.8f : Color.black);
            if (i == 2)
            {
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                material.EnableKeyword("_EMISSION");
                // Culling is switched off so the glow faces render from both sides.
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            }
            else material.DisableKeyword("_EMISSION");
            materials[i] = material;
        }
        child.AddComponent<MeshRenderer>().sharedMaterials = materials;
        child.AddComponent<MeshCollider>().sharedMesh = mesh;

        var blade = Object.Instantiate(Plugin.SwordPrefab.transform.Find("attach").gameObject, root.transform);
        blade.name = "blade";
        blade.transform.localScale = Vector3.one;
        var proxy = blade.transform.Find("FM_CustomModel");
        // The model's local up axis, in blade space; rotating it onto world-down stands the sword
        // point-first.
        var edge = proxy.localRotation * Vector3.up;
        var edgeToDown = Quaternion.FromToRotation(edge, Vector3.down);
        // The mesh's top extent along that axis, scaled, ends up lowest after the flip; with max.y
        // 1.2 and scale 1 the blade sits at 0.68 + 1.2 - 0.25 = 1.63, so that end reaches 0.25
        // below Top.
        var lowestLocalPoint = proxy.GetComponent<MeshFilter>().sharedMesh.bounds.max.y * proxy.localScale.y;
        blade.transform.localRotation = edgeToDown;
        blade.transform.localPosition = new Vector3(0f, Top + lowestLocalPoint - 0.25f, 0f);
        // Colliders on the copied blade are removed, leaving the pedestal's MeshCollider as the
        // display's only collision.
        foreach (var collider in blade.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
        Plugin.Log($"Carved pedestal created using installed-game shader {donor.shader.name}; blade embedded 0.25m into its socket.");
    }
}
