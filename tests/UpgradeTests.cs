/*
 * Exercises the black forge upgrade recipe. Setup starts a world and gives a player a claimed
 * sword copy plus stocks of crown jewels, gold and flametal. Station instantiates a crafting
 * station at a chosen level and makes it the player's current one. Craft selects Upgrades.Recipe
 * for that sword, presses craft and steps once. Materials counts the three resources by item name,
 * so the cost of a level is the difference between counts taken before and after.
 */
using System;
using FrostmourneMod;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Frostmourne.Tests;

public class UpgradeTests
{
    static (Player, ItemDrop.ItemData) Setup(int jewels = 50, int gold = 200, int flametal = 200)
    {
        Host.Server();
        var player = Game.SpawnPlayer(Vector3.zero, 350);
        var sword = ProvenanceTests.Copy(Guid.NewGuid().ToString("N"));
        player.GetInventory().AddItem(sword);
        foreach (var (name, amount) in new[] { ("CrownJewel", jewels), ("Gold", gold), ("FlametalNew", flametal) }) player.GetInventory().AddItem(PrefabManager.Instance.GetPrefab(name), amount);
        return (player, sword);
    }
    static CraftingStation Station(Player player, string prefab, int level)
    {
        var station = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefab)).GetComponent<CraftingStation>();
        station.m_level = level;
        // The assignment returns the station, so callers can ignore the result or keep it.
        return player.m_currentStation = station;
    }
    static (int, int, int) Materials(Player player) => (player.GetInventory().CountItems("$item_crownjewel"), player.GetInventory().CountItems("$item_gold"), player.GetInventory().CountItems("$item_flametal"));
    static void Craft(ItemDrop.ItemData sword)
    {
        InventoryGui.instance.m_selectedRecipe = new InventoryGui.RecipeDataPair(Upgrades.Recipe, sword);
        InventoryGui.instance.OnCraftPressed();
        Engine.Step();
    }

    [Fact]
    public void TheBlackForgeRaisesAClaimedSwordOneLevelAtATime()
    {
        var (player, sword) = Setup();
        Station(player, "blackforge", 6);
        InventoryGui.instance.UpdateCraftingPanel();
        Assert.Contains(Upgrades.Recipe, InventoryGui.instance.m_availableRecipes);
        // The costs for levels 2 to 4 fit each level rounding up 1.2 times the previous rounded
        // cost. Jewels go 2, ceil(2.4) = 3, ceil(3.6) = 4. Flametal goes 20, 24, ceil(28.8) = 29.
        // Gold goes 10, 12, ceil(14.4) = 15.
        var taken = new[] { (2, 10, 20), (3, 12, 24), (4, 15, 29) };
        for (var level = 2; level <= 4; level++)
        {
            var before = Materials(player);
            Craft(sword);
            Assert.Equal(level, sword.m_quality);
            var after = Materials(player);
            Assert.Equal(taken[level - 2], (before.Item1 - after.Item1, before.Item2 - after.Item2, before.Item3 - after.Item3));
            Assert.Equal($"Frostmourne improved to level {level}.", player.m_messages[^1]);
        }
        // With the sword gone from the inventory, the recipe is no longer offered.
        player.GetInventory().GetAllItems().Remove(sword);
        InventoryGui.instance.UpdateCraftingPanel();
        Assert.DoesNotContain(Upgrades.Recipe, InventoryGui.instance.m_availableRecipes);
    }

    [Fact]
    public void StationLevelsMaterialsAndPlainCraftingAreRefused()
    {
        var (player, sword) = Setup();
        Station(player, "blackforge", 5);
        var before = Materials(player);
        Craft(sword);
        Assert.Equal(1, sword.m_quality);
        Station(player, "UpgradeStation", 1);
        Craft(sword);
        Assert.Equal((1, before), (sword.m_quality, Materials(player)));
        // The craft panel describes the recipe with this text.
        Assert.Equal("Improve Frostmourne: +1 level, guaranteed.", InventoryGui.instance.m_itemCraftType.text);
        sword.m_quality = 4;
        Craft(sword);
        Assert.Equal(5, sword.m_quality);

        (player, sword) = Setup(jewels: 1);
        Station(player, "blackforge", 6);
        before = Materials(player);
        Craft(sword);
        // A single crown jewel is less than the level 2 cost of two, so nothing is crafted or
        // taken.
        Assert.Equal((1, before), (sword.m_quality, Materials(player)));
        Assert.False(player.HaveRequirements(Upgrades.Recipe, false, 1, 1));
    }

    [Fact]
    public void CostsRiseTwentyPercentRoundedUpAndClamp()
    {
        // Level 1 costs nothing. Base 10 then gives 10, 12 and 15, rounding up 12 × 1.2 = 14.4.
        Assert.Equal(new[] { 0, 10, 12, 15 }, new[] { UpgradeRules.Cost(10, 1), UpgradeRules.Cost(10, 2), UpgradeRules.Cost(10, 3), UpgradeRules.Cost(10, 4) });
        // At level 3 the cost would exceed the integer range, so it is clamped to int.MaxValue.
        Assert.Equal(int.MaxValue, UpgradeRules.Cost(int.MaxValue - 1, 3));
    }
}
