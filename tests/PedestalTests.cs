/*
 * Covers the pedestal's life in a world. It is placed once on valid DeepNorth ground and recorded
 * in a per-world journal file under the config path. Duplicate pedestal ZDOs are removed. The
 * journal has fixed rules for parsing and saving. The claim global key drives the hover text and
 * the blade's visibility. Pedestals collects the ZDOs of the pedestal prefab, and ValidGround
 * calls Authority's private ground check through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FrostmourneMod;
using UnityEngine;
using Xunit;

namespace Frostmourne.Tests;

public class PedestalTests
{
    internal static List<ZDO> Pedestals() { var list = new List<ZDO>(); var index = 0; ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Pedestal, list, ref index); return list; }
    static bool ValidGround(Vector3 position) => (bool)typeof(Authority).GetMethod("ValidGround", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { position });

    [Fact]
    public void ThePedestalIsPlacedOnceOnDeepNorthGroundAndRecreatedFromTheJournal()
    {
        var world = Host.Server();
        var pedestal = Pedestals().Single();
        var position = pedestal.GetPosition();
        Assert.Equal(Heightmap.Biome.DeepNorth, WorldGenerator.instance.GetBiome(position));
        Assert.True(ValidGround(position));
        var journal = new Journal(world);
        Assert.True(journal.Located);
        Assert.Equal(position, journal.Position);
        Assert.Equal("FM1", File.ReadAllLines(Path.Combine(Paths.ConfigPath, "FrostmourneWorlds", world + ".journal"))[0]);
        Assert.Equal(pedestal.m_uid, Host.PedestalView().GetComponent<ZNetView>().GetZDO().m_uid);

        // Restarting on the same world id must reuse the journal's position instead of placing a
        // new pedestal.
        Host.Server(world);
        Assert.Equal(position, Pedestals().Single().GetPosition());
    }

    [Fact]
    public void DuplicatePedestalsAndViewsAreDestroyed()
    {
        var world = Host.Server();
        var position = Pedestals().Single().GetPosition();
        Game.StartServer(world);
        var hash = Plugin.Pedestal.GetStableHashCode();
        // Three extra pedestal ZDOs are added: one exactly on the original, one 0.2 units away and
        // one 3 units away. All of them must go, and the original position must survive.
        foreach (var offset in new[] { 0f, 0.2f, 3f }) ZDOMan.instance.CreateNewZDO(position + new Vector3(offset, 0, 0), hash);
        Engine.Run(1.5f);
        Assert.Equal(position, Pedestals().Single().GetPosition());

        // A duplicate created after startup must also be removed within 0.2 seconds, and a
        // pedestal view must still exist afterwards.
        ZDOMan.instance.CreateNewZDO(position, hash);
        Engine.Run(0.2f);
        Assert.Single(Pedestals());
        Assert.NotNull(Host.PedestalView());
    }

    [Fact]
    public void JournalRules()
    {
        var world = 7_000_000L;
        var path = Path.Combine(Paths.ConfigPath, "FrostmourneWorlds", world + ".journal");
        var token = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Each file is wrong in one way. The first has only seven lines and lacks the token line.
        // The second uses the marker FM2. The third has a NaN coordinate. The fourth has an issued
        // token in upper case with a hyphen instead of the 32-character lowercase "N" form.
        foreach (var lines in new[] {
            new[] { "FM1", "True", "1", "2", "3", "False", "0" },
            new[] { "FM2", "True", "1", "2", "3", "False", "0", "" },
            new[] { "FM1", "True", "NaN", "2", "3", "False", "0", "" },
            new[] { "FM1", "True", "1", "2", "3", "True", "5", token.ToUpperInvariant().Insert(8, "-") } })
        {
            File.WriteAllLines(path, lines);
            Assert.Throws<InvalidDataException>(() => new Journal(world));
        }
        // Even with extra time, a world whose journal cannot be read must not spawn any pedestal.
        Host.Server(world);
        Engine.Run(2f);
        Assert.Empty(Pedestals());

        File.Delete(path);
        // The awkward float values check that a save and reload round-trip gives back exactly the
        // same coordinates, not rounded ones.
        var saved = new Journal(world) { Located = true, Position = new Vector3(0.1f, 1f / 3f, -123.456789f), Issued = true, Token = token, PlayerId = 42 };
        saved.Save();
        var loaded = new Journal(world);
        Assert.Equal((saved.Position.x, saved.Position.y, saved.Position.z, token, 42L), (loaded.Position.x, loaded.Position.y, loaded.Position.z, loaded.Token, loaded.PlayerId));

        File.Delete(path);
        // With no journal but the claim key already set, the server must adopt the claim by
        // writing an issued journal with a fresh token in the "N" format.
        Game.StartServer(world);
        ZoneSystem.instance.SetGlobalKey(Authority.ClaimKey);
        Engine.Run(1.5f);
        var adopted = new Journal(world);
        Assert.True(adopted.Issued);
        Assert.True(Guid.TryParseExact(adopted.Token, "N", out _));

        Host.Server(world);
        Assert.True(ZoneSystem.instance.GetGlobalKey(Authority.ClaimKey));
    }

    [Fact]
    public void HoverTextAndBladeFollowTheClaimKey()
    {
        Host.Server();
        var view = Host.PedestalView();
        var blade = view.transform.Find("blade").gameObject;
        Assert.Equal("Frostmourne Pedestal\n[<color=yellow><b>$KEY_Use</b></color>] Pull Frostmourne", view.GetHoverText());
        Assert.True(blade.activeSelf);
        ZoneSystem.instance.SetGlobalKey(Authority.ClaimKey);
        // One engine step is enough for the hover text and the blade to follow the key.
        Engine.Step();
        Assert.Equal("Frostmourne Pedestal\nThe blade has been claimed.", view.GetHoverText());
        Assert.False(blade.activeSelf);
    }
}
