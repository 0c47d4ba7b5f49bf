/*
 * Checks what loading the plug-in registers. This covers the sword prefab with its name, stack and
 * quality limits, durability and damage, and both status effects in their order. It also covers
 * the upgrade recipe, and the persistent pedestal prefab with its carved model and blade. The last
 * block checks that the Mistwalker prefab keeps its own name, damage, durability and empty equip
 * effect, so the sword is not made by editing it in place.
 */
using System.Linq;
using FrostmourneMod;
using Jotunn.Managers;
using Xunit;

namespace Frostmourne.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingRegistersTheSwordItsEffectsRecipeAndPedestal()
    {
        _ = Host.Plugin;
        var sword = PrefabManager.Instance.GetPrefab(Plugin.Sword);
        Assert.Same(Plugin.SwordPrefab, sword);
        var shared = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
        // A single-stack, four-quality sword with no durability, compared as one tuple so that a
        // failure shows all four values at once.
        Assert.Equal(("Frostmourne", 1, 4, false), (shared.m_name, shared.m_maxStackSize, shared.m_maxQuality, shared.m_useDurability));
        Assert.Equal((215f, 120f, 80f), (shared.m_damages.m_slash, shared.m_damages.m_frost, shared.m_damages.m_spirit));
        // Each per-level gain is a fifth of the base value: 215 / 5 = 43, 120 / 5 = 24 and 80 / 5
        // = 16.
        Assert.Equal((43f, 24f, 16f), (shared.m_damagesPerLevel.m_slash, shared.m_damagesPerLevel.m_frost, shared.m_damagesPerLevel.m_spirit));
        Assert.IsType<WielderCurse>(shared.m_equipStatusEffect);
        Assert.Equal(new[] { "FM_WielderCurse", "FM_Unworthy" }, ObjectDB.instance.m_StatusEffects.Select(e => e.name));
        Assert.Contains(ObjectDB.instance.m_items, item => item == sword);
        Assert.Contains(ObjectDB.instance.m_recipes, recipe => recipe.name == "FM_UpgradeFrostmourne" && recipe.m_item.gameObject == sword);

        var pedestal = PrefabManager.Instance.GetPrefab(Plugin.Pedestal);
        Assert.True(pedestal.GetComponent<ZNetView>().m_persistent);
        // The prefab is active itself but not in the hierarchy, which means it sits under an
        // inactive parent: it does not run in the scene but stays ready to instantiate.
        Assert.True(pedestal.activeSelf && !pedestal.activeInHierarchy);
        Assert.NotNull(pedestal.GetComponent<Pedestal>());
        Assert.NotNull(pedestal.transform.Find("FM_CarvedPedestal"));
        Assert.NotNull(pedestal.transform.Find("blade/FM_CustomModel"));

        var mistwalker = PrefabManager.Instance.GetPrefab("SwordMistwalker").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("$item_sword_mistwalker", 120f, true), (mistwalker.m_name, mistwalker.m_damages.m_slash, mistwalker.m_useDurability));
        Assert.Null(mistwalker.m_equipStatusEffect);
    }
}
