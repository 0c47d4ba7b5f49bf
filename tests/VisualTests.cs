/*
 * Checks how the sword and pedestal look. The built-in model uses five named materials and
 * replaces the hidden Mistwalker mesh. A generated 128-pixel icon is shared with both status
 * effects. The carved pedestal has a collider, and the blade sits a quarter unit into its top. The
 * second test calls the private ApplyVisual through reflection on a copy of the sword prefab,
 * first with an unreadable bundle file and then with a registered one. It restores the prefab, the
 * console and the file in finally. The third test patches manifest resource reading with Harmony
 * so that the mesh reader sees test OBJ text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FrostmourneMod;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Frostmourne.Tests;

public class VisualTests
{
    [Fact]
    public void TheBuiltInLookReplacesTheMistwalkerAndCarvesThePedestal()
    {
        _ = Host.Plugin;
        var sword = Plugin.SwordPrefab;
        var model = sword.transform.Find("attach/FM_CustomModel");
        var renderer = model.GetComponent<MeshRenderer>();
        Assert.Equal(new[] { "FM_blade", "FM_steel", "FM_dark", "FM_bone", "FM_glow" }, renderer.sharedMaterials.Select(m => m.name));
        // The original Mistwalker mesh is kept but its renderer is disabled.
        Assert.False(sword.transform.Find("attach/model").GetComponent<MeshRenderer>().enabled);
        Assert.Empty(sword.GetComponentsInChildren<LODGroup>(true));
        Assert.Empty(sword.GetComponentsInChildren<Demister>(true));
        // The mist particles are emitted from the custom model's own renderer.
        Assert.Same(renderer, model.Find("FM_ExtraBladeMist").GetComponent<ParticleSystem>().shape.meshRenderer);
        var icon = sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single();
        Assert.Equal((128, 128), (icon.texture.width, icon.texture.height));
        Assert.Contains(icon.texture.GetPixels(), pixel => pixel.a > 0);
        Assert.Same(icon, Plugin.Unworthy.m_icon);
        Assert.Same(icon, sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect.m_icon);

        var pedestal = PrefabManager.Instance.GetPrefab(Plugin.Pedestal).transform;
        var carved = pedestal.Find("FM_CarvedPedestal");
        Assert.Equal(3, carved.GetComponent<MeshRenderer>().sharedMaterials.Length);
        Assert.NotNull(carved.GetComponent<MeshCollider>().sharedMesh);
        var blade = pedestal.Find("blade/FM_CustomModel");
        // Each blade vertex is taken into pedestal space; the lowest one must sit 0.25 below
        // PedestalVisual.Top.
        var lowest = blade.GetComponent<MeshFilter>().sharedMesh.vertices.Min(v => pedestal.InverseTransformPoint(blade.TransformPoint(v)).y);
        Assert.Equal(PedestalVisual.Top - 0.25f, lowest, 3);
    }

    [Fact]
    public void ABundleReplacesTheModelAndIconAndAnUnreadableOneKeepsTheBuiltInLook()
    {
        _ = Host.Plugin;
        var original = Plugin.SwordPrefab;
        // The copy is parented under an inactive holder so it stays inactive like a prefab.
        // Plugin.SwordPrefab points at it so the real prefab is left untouched.
        var holder = new GameObject("holder"); holder.SetActive(false);
        var copy = Plugin.SwordPrefab = UnityEngine.Object.Instantiate(original, holder.transform);
        var shared = copy.GetComponent<ItemDrop>().m_itemData.m_shared;
        var builtInIcon = shared.m_icons[0];
        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Host.Bundle);
        var applyVisual = typeof(Plugin).GetMethod("ApplyVisual", BindingFlags.NonPublic | BindingFlags.Instance);
        // Console output is redirected into log so the fallback message can be read.
        var log = new StringWriter(); var console = Console.Out;
        try
        {
            File.WriteAllText(path, "not a bundle");
            Console.SetOut(log);
            applyVisual.Invoke(Host.Plugin, new object[] { shared });
            Assert.Contains("Using built-in custom assets: ", log.ToString());
            Assert.Null(copy.transform.Find("attach/FM_BundleModel"));
            Assert.Same(builtInIcon, shared.m_icons[0]);

            var visual = new GameObject("FM_Visual");
            visual.AddComponent<MeshRenderer>(); visual.AddComponent<MeshCollider>(); visual.AddComponent<Rigidbody>(); visual.AddComponent<Demister>();
            var icon = Sprite.Create(new Texture2D(128, 128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f); icon.name = "FM_Icon";
            // The visual carries a MonoBehaviour, a collider and a rigidbody, all of which must be
            // stripped from the model that gets attached.
            AssetBundle.Register(path, visual, icon);
            applyVisual.Invoke(Host.Plugin, new object[] { shared });
            var bundleModel = copy.transform.Find("attach/FM_BundleModel").gameObject;
            Assert.Empty(bundleModel.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Empty(bundleModel.GetComponentsInChildren<Collider>(true));
            Assert.Empty(bundleModel.GetComponentsInChildren<Rigidbody>(true));
            Assert.NotNull(bundleModel.GetComponent<MeshRenderer>());
            // The built-in model stays in place, with its renderer disabled.
            Assert.False(copy.transform.Find("attach/FM_CustomModel").GetComponent<MeshRenderer>().enabled);
            Assert.Same(icon, shared.m_icons.Single());
        }
        finally { Console.SetOut(console); Plugin.SwordPrefab = original; File.Delete(path); }
    }

    static string obj;
    /// <summary>
    /// This is a Harmony prefix. Returning true lets the real method run for every other name,
    /// while for Test.obj it returns a stream over the ASCII bytes of obj and returns false to skip
    /// the original.
    /// </summary>
    static bool ServeTestMesh(string name, ref Stream __result)
    {
        if (name != "Test.obj") return true;
        __result = new MemoryStream(Encoding.ASCII.GetBytes(obj)); return false;
    }

    [Fact]
    public void TheMeshReaderRefusesQuadsUnknownMaterialsAndBadIndices()
    {
        var harmony = new Harmony("frostmourne.tests.meshes");
        // The patch targets RuntimeAssembly.GetManifestResourceStream(string), the type that
        // actually serves resource reads.
        harmony.Patch(typeof(Assembly).Assembly.GetType("System.Reflection.RuntimeAssembly").GetMethod("GetManifestResourceStream", new[] { typeof(string) }), new HarmonyMethod(typeof(VisualTests), nameof(ServeTestMesh)));
        try
        {
            // Three inputs must be rejected: a face with four indices, the unknown material moss,
            // and index 3 when only two vertices exist.
            foreach (var text in new[] { "v 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 1 0\nf 1 2 3 4", "v 0 0 0\nusemtl moss\nf 1 1 1", "v 0 0 0\nv 1 0 0\nf 1 2 3" })
            {
                obj = text;
                Assert.Throws<InvalidDataException>(() => CustomVisual.LoadMesh("Test.obj"));
            }
            obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nusemtl glow\nf 1 2 3";
            Assert.Equal(new[] { 0, 1, 2 }, CustomVisual.LoadMesh("Test.obj").GetTriangles(4));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }
}
