using System;
using System.IO;
using System.Linq;
using BepInEx;
using FrostmourneMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Frostmourne.Tests;

/// <summary>Loads the plug-in once, as BepInEx and the game do, before any test drives the game.</summary>
static class Host
{
    internal const string Bundle = "fm_test_bundle";
    static readonly Lazy<Plugin> loaded = new(() =>
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "fm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[Visuals]\nAssetBundle = " + Bundle + "\n");
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Game.Launch();
        return plugin;
    });
    internal static Plugin Plugin => loaded.Value;
    static long world = 1000;

    /// <summary>A server session on a world of its own, run until the pedestal has spawned.</summary>
    internal static long Server(long worldId = 0)
    {
        _ = Plugin;
        if (worldId == 0) worldId = ++world;
        Game.StartServer(worldId);
        Engine.Run(1.5f);
        return worldId;
    }
    internal static Pedestal PedestalView() => UnityEngine.Object.FindObjectsOfType<Pedestal>().Single();
}
