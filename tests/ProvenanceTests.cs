/*
 * Enforces that a Frostmourne item counts only when it carries a claim token and a world stamp.
 * Copy clones the prefab's item data and can write both custom data keys. Copies with no mark, a
 * malformed token or a non-numeric world must be refused by the inventory, by equipping and by
 * dropping. A foreign recipe for the sword must be stripped when the registers update. The second
 * test checks that wielding speeds up movement and attacks without stacking the multiplier.
 */
using System;
using FrostmourneMod;
using UnityEngine;
using Xunit;

namespace Frostmourne.Tests;

public class ProvenanceTests
{
    internal static ItemDrop.ItemData Copy(string token = null, string world = "5")
    {
        var item = Plugin.SwordPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        if (token != null) { item.m_customData["fm_claim_token"] = token; item.m_customData["fm_world"] = world; }
        return item;
    }

    [Fact]
    public void UnclaimedCopiesAreRefusedAndRemoved()
    {
        Host.Server();
        var player = Game.SpawnPlayer(Vector3.zero, 350);
        var valid = Guid.NewGuid().ToString("N");
        foreach (var copy in new[] { Copy(), Copy("not-a-token"), Copy(valid, "north") })
        {
            Assert.False(player.GetInventory().AddItem(copy));
            Assert.False(player.EquipItem(copy));
        }
        // Adding directly from the prefab creates an unmarked item, so it is refused too.
        Assert.False(player.GetInventory().AddItem(Plugin.SwordPrefab, 1));
        Assert.Empty(player.GetInventory().GetAllItems());
        var claimed = Copy(valid);
        Assert.True(player.GetInventory().AddItem(claimed));
        Assert.True(player.EquipItem(claimed));

        var unclaimedDrop = ItemDrop.DropItem(Copy(), 1, Vector3.zero, Quaternion.identity);
        var claimedDrop = ItemDrop.DropItem(Copy(valid), 1, Vector3.zero, Quaternion.identity);
        Engine.Run(0.1f);
        // A refused drop is destroyed, so after 0.1 seconds the Unity object compares false.
        Assert.False(unclaimedDrop);
        Assert.True(claimedDrop && claimedDrop.GetComponent<ZNetView>().IsValid());

        var foreign = ScriptableObject.CreateInstance<Recipe>();
        foreign.name = "Recipe_FM_Frostmourne"; foreign.m_item = Plugin.SwordPrefab.GetComponent<ItemDrop>();
        ObjectDB.instance.m_recipes.Add(foreign);
        ObjectDB.instance.UpdateRegisters();
        Assert.DoesNotContain(foreign, ObjectDB.instance.m_recipes);
        Assert.Contains(Upgrades.Recipe, ObjectDB.instance.m_recipes);
    }

    [Fact]
    public void WieldingSpeedsMovementAndAttacksWithoutCompounding()
    {
        Host.Server();
        var player = Game.SpawnPlayer(Vector3.zero, 350);
        var sword = Copy(Guid.NewGuid().ToString("N"));
        player.GetInventory().AddItem(sword);
        player.EquipItem(sword);
        var speed = 5f;
        // A base speed of 5 becomes 5.5, a 10 percent gain while the sword is equipped.
        player.GetSEMan().ModifySpeed(5f, ref speed, Vector3.forward);
        Assert.Equal(5.5f, speed, 4);

        var animator = player.GetComponent<Animator>();
        var events = player.GetComponent<CharacterAnimEvent>();
        player.StartAttack();
        Engine.Step(); Engine.Step();
        // Two steps after an attack starts, the animator runs at 1.25, and it returns to 1 once
        // the attack resets.
        Assert.Equal(1.25f, animator.speed, 4);
        player.ResetAttack();
        Engine.Step();
        Assert.Equal(1f, animator.speed, 4);

        player.StartAttack();
        Engine.Step();
        events.FreezeFrame(0.08f);
        Engine.Run(0.2f);
        // After a freeze frame ends, the speed must come back to 1.25, not to 1 or some other
        // value.
        Assert.Equal(1.25f, animator.speed, 4);

        events.Speed(1.25f);
        player.ResetAttack();
        Engine.Step();
        // When the game itself has set 1.25, resetting the attack keeps 1.25. It is not multiplied
        // again to 1.5625, and it is not forced back to 1.
        Assert.Equal(1.25f, animator.speed, 4);
    }
}
