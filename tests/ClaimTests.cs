/*
 * Drives the pedestal claim through the game's own interaction path, and checks the claim lease on
 * its own. Pull spawns a player near the pedestal, can fill the inventory, lets game time pass,
 * presses use and waits again. Swords then keeps only the items that Plugin.IsSword accepts. The
 * claim test compares the sword's custom data with the world's Journal, the global key and the
 * pedestal's blade. The refusal test checks that no journal entry or key was recorded. Each test
 * starts its own Host.Server world, so journal files and keys from other tests do not leak in.
 */
using System.Linq;
using FrostmourneMod;
using UnityEngine;
using Xunit;

namespace Frostmourne.Tests;

public class ClaimTests
{
    /// <summary>Spawns the local player at a distance from the pedestal and presses use, as the game's input does.</summary>
    internal static Player Pull(float health, float distance = 2f, int fullSlots = 0)
    {
        var view = Host.PedestalView();
        var player = Game.SpawnPlayer(view.transform.position + new Vector3(distance, 0, 0), health);
        if (fullSlots > 0) player.GetInventory().AddItem(Jotunn.Managers.PrefabManager.Instance.GetPrefab("SwordMistwalker"), fullSlots);
        Engine.Run(1.1f);
        view.Interact(player, false, false);
        Engine.Run(0.5f);
        return player;
    }
    internal static ItemDrop.ItemData[] Swords(Player player) => player.GetInventory().GetAllItems().Where(Plugin.IsSword).ToArray();

    [Fact]
    public void AWorthyPlayerClaimsTheBladeOnce()
    {
        var world = Host.Server();
        var player = Pull(350);
        var sword = Swords(player).Single();
        var journal = new Journal(world);
        Assert.True(journal.Issued);
        // The token and the world id stamped on the item must match what the journal recorded,
        // which ties this copy to this world's claim.
        Assert.Equal(journal.Token, sword.m_customData["fm_claim_token"]);
        Assert.Equal(world.ToString(), sword.m_customData["fm_world"]);
        Assert.Equal(ZDOMan.instance.GetZDO(player.GetZDOID()).GetLong("playerID"), journal.PlayerId);
        Assert.True(ZoneSystem.instance.GetGlobalKey(Authority.ClaimKey));
        Assert.Equal("Frostmourne is yours.", player.m_messages.Last());
        Assert.False(Host.PedestalView().transform.Find("blade").gameObject.activeSelf);

        Engine.Run(1.1f);
        Host.PedestalView().Interact(player, false, false);
        // A second press on the same world gives a refusal message instead of a second sword.
        Assert.Equal("The blade has already been claimed.", player.m_messages.Last());
        Assert.Single(Swords(player));
    }

    [Fact]
    public void UnworthyFullAndDistantPlayersAreRefused()
    {
        var world = Host.Server();
        // NaN health is refused just like 299, so the worthiness check must not let a NaN
        // comparison slip through; 350 is accepted in the other tests.
        foreach (var health in new[] { 299f, float.NaN })
        {
            var player = Pull(health);
            Assert.Contains(Plugin.Unworthy, player.GetSEMan().m_statusEffects);
            Assert.True(player.IsDead());
            Assert.Empty(Swords(player));
        }
        var full = Pull(350, fullSlots: 32);
        Assert.Equal("Make room in your inventory before pulling Frostmourne.", full.m_messages.Last());
        var distant = Pull(350, distance: 5f);
        // Unlike the full-inventory case, a player 5 units away gets no message at all.
        Assert.Empty(distant.m_messages);
        Assert.False(new Journal(world).Issued);
        Assert.False(ZoneSystem.instance.GetGlobalKey(Authority.ClaimKey));
    }

    [Fact]
    public void TheLeaseServesOneSenderAtATime()
    {
        // Sender 1 reserves at time 0 and sender 2 is turned away at 9. By 10.5 the first
        // reservation has lapsed: its token no longer works, and sender 2 can reserve. Tokens are
        // bound to their sender and are replaced by each new reservation. Clear drops the current
        // reservation so that anyone can reserve again.
        var lease = new ClaimLease();
        Assert.True(lease.Reserve(1, 0f, out var first));
        Assert.False(lease.Reserve(2, 9f, out _));
        Assert.False(lease.Accept(1, first, 10.5f));
        Assert.True(lease.Reserve(2, 10.5f, out var second));
        Assert.False(lease.Accept(1, first, 11f));
        Assert.False(lease.Accept(2, first, 11f));
        Assert.True(lease.Accept(2, second, 11f));
        lease.Clear();
        Assert.False(lease.Accept(2, second, 11f));
        Assert.True(lease.Reserve(3, 11f, out _));
    }
}
