// The game's part, done by hand: launches the stand-in game, loads the plug-in as BepInEx does, starts a
// world session as its server and plays one claim at the pedestal.
// Usage: dotnet run --project example -- <world id> <player health>
using System;
using System.Globalization;
using System.Linq;
using FrostmourneMod;
using UnityEngine;

var world = args.Length > 0 ? long.Parse(args[0], CultureInfo.InvariantCulture) : 42L;
var health = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 350f;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Game.Launch();
Game.StartServer(world);
Pedestal pedestal = null;
for (var frame = 0; frame < 600 && !pedestal; frame++) { Engine.Step(); pedestal = UnityEngine.Object.FindObjectsOfType<Pedestal>().FirstOrDefault(); }
if (!pedestal) { Console.WriteLine("No pedestal spawned."); return 1; }
var position = pedestal.transform.position;
Console.WriteLine($"Pedestal of world {world}: {WorldGenerator.instance.GetBiome(position)} at {position}");

var player = Game.SpawnPlayer(position + new Vector3(2f, 0f, 0f), health);
Engine.Step();
pedestal.Interact(player, false, false);
Engine.Run(1f);

Console.WriteLine("Shown: " + (player.m_messages.Count > 0 ? string.Join(" | ", player.m_messages) : "nothing"));
Console.WriteLine("Effects: " + (player.GetSEMan().m_statusEffects.Count > 0 ? string.Join(", ", player.GetSEMan().m_statusEffects.Select(e => e.m_name)) : "none"));
Console.WriteLine("Dead: " + (player.IsDead() ? "yes" : "no"));
foreach (var item in player.GetInventory().GetAllItems().Where(Plugin.IsSword))
    Console.WriteLine($"Inventory: {item.m_shared.m_name}, claim token {item.m_customData["fm_claim_token"]}, world {item.m_customData["fm_world"]}");
Game.EndSession();
return 0;
