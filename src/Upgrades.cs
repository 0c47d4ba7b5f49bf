/*
 * Takes over Frostmourne's upgrades. One upgrade-only recipe exists, with per-requirement first
 * costs that grow 20% per level. Harmony patches reroute requirement amounts, station checks,
 * recipe listing and the craft action to that recipe. Each craft raises an owned sword with valid
 * provenance by one quality level: levels 2–4 need a black forge at level 6 or more, and higher
 * levels need an upgrade station. PrepareForStation rewrites the recipe's shared upgrader flags to
 * match the current station, so every patch calls it before the game checks requirements.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FrostmourneMod;

internal static class UpgradeRules
{
    /// <summary>
    /// Level 2 costs firstUpgradeCost and each later level is 1.2 times the previous, rounded up by
    /// (6t + 4) / 5; first cost 10 gives 10, 12, 15, 18 for levels 2–5. A long running total caps
    /// the result at int.MaxValue instead of overflowing.
    /// </summary>
    internal static int Cost(int firstUpgradeCost, int targetLevel)
    {
        if (targetLevel < 2) return 0;
        var total = (long)firstUpgradeCost;
        for (var level = 2; level < targetLevel; level++)
        {
            total = (total * 6 + 4) / 5;
            if (total >= int.MaxValue) return int.MaxValue;
        }
        return (int)total;
    }

    /// <summary>
    /// Adds 0.2 per level above 1; level 4 gives 1.6, and level 1 or lower gives 1.
    /// </summary>
    internal static float DamageMultiplier(int level) => 1f + .2f * Math.Max(0, level - 1);

    /// <summary>
    /// Targets 2–4 need the black forge at BlackForgeLevel or higher, targets above 4 need an
    /// upgrade station, and anything below 2 is refused.
    /// </summary>
    internal static bool StationAllowed(int targetLevel, bool atBlackForge, int stationLevel, bool atUpgradeStation)
        => targetLevel switch { < 2 => false, <= 4 => atBlackForge && stationLevel >= Upgrades.BlackForgeLevel, _ => atUpgradeStation };
}

internal static class Upgrades
{
    internal const string RecipeName = "FM_UpgradeFrostmourne";
    internal const int BlackForgeLevel = 6;
    internal static Recipe Recipe;
    /// <summary>
    /// First-level costs, keyed by the Requirement objects this class builds; requirements of any
    /// other recipe are not found and keep vanilla amounts.
    /// </summary>
    static readonly Dictionary<Piece.Requirement, int> costs = new Dictionary<Piece.Requirement, int>();
    static CraftingStation blackForge, upgradeStation;

    internal static bool IsRecipe(Recipe recipe) => recipe && recipe.name == RecipeName && recipe.m_item && recipe.m_item.name == Plugin.Sword;

    internal static void Register()
    {
        blackForge = PrefabManager.Instance.GetPrefab("blackforge").GetComponent<CraftingStation>();
        upgradeStation = PrefabManager.Instance.GetPrefab("UpgradeStation").GetComponent<CraftingStation>();
        var gold = Resource("Gold");
        var flametal = Resource("FlametalNew");
        var crownJewel = Resource("CrownJewel");

        // A separate inactive jewel item, so the settings below leave the vanilla CrownJewel
        // untouched.
        var materialTemplate = new GameObject("CrownJewel");
        materialTemplate.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(materialTemplate);
        var materialDrop = materialTemplate.AddComponent<ItemDrop>();
        materialDrop.m_itemData = crownJewel.m_itemData.Clone();
        var shared = new ItemDrop.ItemData.SharedData();
        // Copies each public field into a new SharedData; reference-typed fields still point at
        // the same objects as the vanilla jewel's.
        foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public))
            field.SetValue(shared, field.GetValue(crownJewel.m_itemData.m_shared));
        shared.m_upgradeChance = 1f;
        shared.m_breakChance = 0f;
        shared.m_successUpgradeSteps = 1;
        materialDrop.m_itemData.m_shared = shared;

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = RecipeName;
        recipe.m_item = Plugin.SwordPrefab.GetComponent<ItemDrop>();
        recipe.m_amount = 1; recipe.m_enabled = true; recipe.m_noCraftOnlyUpgrade = true;
        recipe.m_craftingStation = blackForge; recipe.m_repairStation = blackForge; recipe.m_minStationLevel = BlackForgeLevel;
        // Per-level amounts here are first costs; UpgradeCostPatch turns them into the growing
        // cost for each level.
        recipe.m_resources = new[] { Requirement(materialDrop, 2, true), Requirement(gold, 10), Requirement(flametal, 20) };
        Recipe = recipe;
        ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false));
    }

    static ItemDrop Resource(string name)
    {
        var prefab = PrefabManager.Instance.GetPrefab(name);
        if (!prefab) throw new InvalidOperationException("Missing required upgrade resource: " + name);
        return prefab.GetComponent<ItemDrop>();
    }

    static Piece.Requirement Requirement(ItemDrop item, int amount, bool upgraderResource = false)
    {
        // m_amount is 0 because crafting at level 1 is blocked; the real amount comes from
        // GetCost.
        var requirement = new Piece.Requirement { m_resItem = item, m_amount = 0, m_amountPerLevel = amount, m_upgraderResource = upgraderResource, m_recover = false };
        costs[requirement] = amount;
        return requirement;
    }

    internal static bool GetCost(Piece.Requirement requirement, int level, out int amount)
    {
        amount = 0;
        // Returning false lets the original GetAmount run for requirements not made here.
        if (!costs.TryGetValue(requirement, out var firstCost)) return false;
        amount = UpgradeRules.Cost(firstCost, level);
        return true;
    }

    internal static bool StationAllowed(Player player, int targetLevel)
    {
        var station = player.GetCurrentCraftingStation();
        if (!station || targetLevel < 2) return false;
        // Stations are matched by m_name, so any station whose name equals the black forge's or
        // upgrade station's counts.
        return UpgradeRules.StationAllowed(targetLevel, station.m_name == blackForge.m_name, station.GetLevel(true), station.m_upgrader && station.m_name == upgradeStation.m_name);
    }

    internal static bool BrowsingStation(Player player)
    {
        var station = player.GetCurrentCraftingStation();
        return station && (station.m_name == blackForge.m_name || station.m_upgrader && station.m_name == upgradeStation.m_name);
    }

    internal static void PrepareForStation(Player player)
    {
        if (!Recipe) return;
        var station = player.GetCurrentCraftingStation();
        var upgrader = station && station.m_upgrader;
        // Mutates the shared recipe: at an upgrader station every requirement becomes an upgrader
        // resource, elsewhere none do.
        foreach (var requirement in Recipe.m_resources) requirement.m_upgraderResource = upgrader;
    }
}

[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
static class UpgradeCostPatch
{
    static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        // Only requirements registered in costs are overridden; others run the original method.
        if (!Upgrades.GetCost(__instance, qualityLevel, out var amount)) return true;
        __result = amount; return false;
    }
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
static class UpgradeStationLevelPatch
{
    static bool Prefix(Recipe __instance, ref int __result)
    {
        if (!Upgrades.IsRecipe(__instance)) return true;
        // The recipe always reports BlackForgeLevel, whatever its station settings say.
        __result = Upgrades.BlackForgeLevel; return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RequiredCraftingStation))]
static class UpgradeStationPatch
{
    static bool Prefix(Player __instance, Recipe recipe, int qualityLevel, bool checkLevel, ref bool __result)
    {
        if (!Upgrades.IsRecipe(recipe)) return true;
        // Level 1 without a level check is the listing query, answered by BrowsingStation; every
        // other call applies the target-level station rule.
        __result = qualityLevel == 1 && !checkLevel ? Upgrades.BrowsingStation(__instance) : Upgrades.StationAllowed(__instance, qualityLevel);
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
static class NoCraftCopyPatch
{
    static bool Prefix(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
    {
        if (!Upgrades.IsRecipe(recipe)) return true;
        Upgrades.PrepareForStation(__instance);
        // Discovery and upgrade levels fall through to the game's own check; a level-1 craft is
        // always refused, so no new copy can be crafted.
        if (discover || qualityLevel > 1) return true;
        __result = false; return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
static class OwnedSwordRecipePatch
{
    static void Prefix(Player __instance) => Upgrades.PrepareForStation(__instance);

    static void Postfix(Player __instance, ref List<Recipe> available)
    {
        // The recipe is listed only at an allowed station and only when the inventory holds a
        // sword whose custom data passes ProvenancePatch.Valid.
        if (!Upgrades.Recipe || !Upgrades.BrowsingStation(__instance) || available.Contains(Upgrades.Recipe)) return;
        foreach (var item in __instance.GetInventory().GetAllItems())
            if (Plugin.IsSword(item) && ProvenancePatch.Valid(item.m_customData)) { available.Add(Upgrades.Recipe); return; }
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
static class ImproveExistingSwordPatch
{
    /// <summary>
    /// Replaces DoCrafting for this recipe: the selected sword is upgraded in place, and no new
    /// item is made.
    /// </summary>
    static bool Prefix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
    {
        if (!Upgrades.IsRecipe(___m_craftRecipe)) return true;
        var item = ___m_craftUpgradeItem;
        // The int.MaxValue check keeps the +1 below from overflowing; any failed check cancels the
        // craft silently.
        if (!Plugin.IsSword(item) || !ProvenancePatch.Valid(item.m_customData) || !player.GetInventory().ContainsItem(item) || item.m_quality == int.MaxValue)
            return false;
        var targetLevel = item.m_quality + 1;
        // Upgrader flags are set for the current station before the requirement check, which reads
        // them.
        Upgrades.PrepareForStation(player);
        if (!Upgrades.StationAllowed(player, targetLevel) || !player.HaveRequirements(___m_craftRecipe, false, targetLevel, 1))
            return false;
        // Consumed amounts come from the patched GetAmount at the target level.
        player.ConsumeResources(___m_craftRecipe.m_resources, targetLevel, -1, 1);
        item.m_quality = targetLevel;
        // Inventory.Changed is not public, so it is called by reflection to refresh the inventory
        // and save the change.
        AccessTools.Method(typeof(Inventory), "Changed").Invoke(player.GetInventory(), new object[] { true, true });
        player.GetCurrentCraftingStation().m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        player.Message(MessageHud.MessageType.Center, "Frostmourne improved to level " + targetLevel + ".");
        AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel").Invoke(__instance, new object[] { false });
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
static class UpgradeStationTextPatch
{
    static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    static readonly FieldInfo CraftType = AccessTools.Field(typeof(InventoryGui), "m_itemCraftType");

    /// <summary>
    /// At upgrader stations, the craft-type label is replaced when this recipe is selected.
    /// </summary>
    static void Postfix(InventoryGui __instance, Player player)
    {
        if (player?.GetCurrentCraftingStation() is not { m_upgrader: true }) return;
        var selected = Selected.GetValue(__instance); if (selected == null) return;
        var text = CraftType.GetValue(__instance); if (text == null) return;
        // The selected entry's Recipe property is read by reflection, so the label is rewritten
        // only for this recipe.
        if (!Upgrades.IsRecipe(AccessTools.Property(selected.GetType(), "Recipe").GetValue(selected) as Recipe)) return;
        AccessTools.Property(text.GetType(), "text")
            .SetValue(text, "Improve Frostmourne: +1 level, guaranteed.");
    }
}
