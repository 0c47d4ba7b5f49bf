/*
 * BepInEx entry point. Awake reads the bundle setting, applies Harmony patches and waits for
 * Jotunn's vanilla-prefabs event. RegisterAssets then clones the sword from SwordMistwalker with
 * fixed stats, adds its equip and rejection status effects, the upgrade recipe and the persistent
 * pedestal prefab, and unhooks itself. An optional asset bundle beside the DLL can replace the
 * sword model and icon. Once the network and zone singletons exist, Update runs Authority.Tick at
 * most once per second.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FrostmourneMod;

[BepInPlugin(Guid, "FrostmourneHungers", "1.2.1"), BepInDependency(Jotunn.Main.ModGuid, "2.30.2"),
 NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Items are recognised as the sword by their drop prefab's name matching Sword (see IsSword).
    /// </summary>
    public const string Guid = "local.frostmourne.unique", Sword = "FM_Frostmourne", Pedestal = "FM_Pedestal";
    internal static Plugin Instance;
    internal static GameObject SwordPrefab;
    internal static StatusEffect Unworthy;
    internal static string BundlePath;
    /// <summary>
    /// nextTick is the unscaled time before which Update skips the authority tick.
    /// </summary>
    Harmony harmony; Authority authority; float nextTick;

    void Awake()
    {
        Instance = this;
        BundlePath = Config.Bind("Visuals", "AssetBundle", "frostmourne_assets", "Optional bundle beside the plugin DLL, containing FM_Visual and FM_Icon.").Value;
        PrefabManager.OnVanillaPrefabsAvailable += RegisterAssets;
        harmony = new Harmony(Guid);
        harmony.PatchAll();
    }

    void RegisterAssets()
    {
        // A second call after the sword exists returns at once, so the assets are registered at
        // most once.
        if (SwordPrefab) return;
        var item = new CustomItem(Sword, "SwordMistwalker", new ItemConfig { Name = "Frostmourne", Description = "A singular cursed blade. +10% movement speed and +25% attack speed while equipped." });
        SwordPrefab = item.ItemPrefab;
        var shared = SwordPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 4;
        shared.m_damages = new HitData.DamageTypes { m_slash = 215f, m_frost = 120f, m_spirit = 80f };
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 43f, m_frost = 24f, m_spirit = 16f };
        shared.m_movementModifier = 0f;
        shared.m_useDurability = false; shared.m_attackStatusEffect = null;
        SwordPrefab.AddComponent<SwordGuard>();
        // CustomVisual.Apply runs first so ApplyVisual can copy and hide the attach/FM_CustomModel
        // child it finds.
        CustomVisual.Apply(SwordPrefab, shared);
        ApplyVisual(shared);
        var curse = ScriptableObject.CreateInstance<WielderCurse>();
        // The icon is read after ApplyVisual, so it is the bundle icon when the bundle supplied
        // one.
        curse.name = "FM_WielderCurse"; curse.m_name = "Frostmourne's Curse"; curse.m_tooltip = "+10% movement speed; +25% attack speed while equipped."; curse.m_icon = shared.m_icons[0];
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(curse, false));
        // The curse is active only while the sword is equipped; WielderCurse supplies the
        // movement-speed scaling.
        shared.m_equipStatusEffect = curse;
        Unworthy = ScriptableObject.CreateInstance<StatusEffect>(); Unworthy.name = "FM_Unworthy"; Unworthy.m_name = "Unworthy"; Unworthy.m_tooltip = "The blade rejects you."; Unworthy.m_ttl = 10; Unworthy.m_icon = shared.m_icons[0];
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(Unworthy, false));
        ItemManager.Instance.AddItem(item);
        // Upgrades.Register needs SwordPrefab assigned, because the recipe targets its ItemDrop.
        Upgrades.Register();

        // Kept inactive while components are added so their Awake does not run on the template;
        // activated only once it is registered, inside an inactive holder so it never wakes itself.
        var holder = new GameObject("FM_Prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
        var prefab = new GameObject(Pedestal); prefab.SetActive(false); prefab.transform.SetParent(holder.transform, false);
        prefab.layer = LayerMask.NameToLayer("piece");
        var view = prefab.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_distant = true;
        // Build runs while the prefab is inactive, so components added to the template do not
        // wake.
        PedestalVisual.Build(prefab);
        prefab.AddComponent<Pedestal>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        // Activating it here leaves it inactive in the hierarchy, because its holder stays
        // inactive.
        prefab.SetActive(true);
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterAssets;
    }

    void ApplyVisual(ItemDrop.ItemData.SharedData shared)
    {
        // Path.Combine returns BundlePath unchanged when it is rooted; otherwise it is resolved
        // next to the plugin DLL.
        var path = Path.Combine(Path.GetDirectoryName(Info.Location), BundlePath);
        if (!File.Exists(path)) return;
        AssetBundle bundle = null;
        try
        {
            bundle = AssetBundle.LoadFromFile(path);
            // Turning a failed load into an exception sends it through the same
            // warning-and-fallback path as other errors.
            if (!bundle) throw new InvalidOperationException("Unity could not load the asset bundle.");
            var visual = bundle.LoadAsset<GameObject>("FM_Visual");
            if (visual)
            {
                var attach = SwordPrefab.transform.Find("attach");
                var builtInModel = attach ? attach.Find("FM_CustomModel") : null;
                var proxy = UnityEngine.Object.Instantiate(visual, attach ? attach : SwordPrefab.transform);
                proxy.name = "FM_BundleModel";
                proxy.transform.localPosition = Vector3.zero;
                // The bundle model inherits the built-in model's rotation and scale, so both sit
                // the same way on the attach point.
                proxy.transform.localRotation = builtInModel ? builtInModel.localRotation : Quaternion.identity;
                proxy.transform.localScale = builtInModel ? builtInModel.localScale : Vector3.one;
                // Scripts, colliders and rigidbodies are stripped so the bundle model is purely
                // visual.
                foreach (var behavior in proxy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behavior);
                foreach (var collider in proxy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                foreach (var body in proxy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
                // Built-in renderers are disabled rather than destroyed, so FM_CustomModel stays
                // available to PedestalVisual.Build.
                if (builtInModel)
                    foreach (var renderer in builtInModel.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            }
            var icon = bundle.LoadAsset<Sprite>("FM_Icon");
            if (icon) shared.m_icons = new[] { icon };
        }
        catch (Exception ex) { Logger.LogWarning("Using built-in custom assets: " + ex.Message); }
        finally { if (bundle) bundle.Unload(false); }
    }

    void Update()
    {
        // Nothing runs until every network, zone and scene singleton exists, for example on the
        // main menu.
        if (!ZNet.instance || ZRoutedRpc.instance == null || !ZoneSystem.instance || ZDOMan.instance == null || !ZNetScene.instance) return;
        // A new Authority is made whenever the routed RPC instance changes, such as when a new
        // session starts.
        if (authority == null || authority.Router != ZRoutedRpc.instance) authority = new Authority();
        if (UnityEngine.Time.unscaledTime < nextTick) return;
        // The next tick is scheduled before calling Tick, so a throwing tick still waits a full
        // second before retrying.
        nextTick = UnityEngine.Time.unscaledTime + 1f;
        try { authority.Tick(); }
        catch (Exception ex) { Logger.LogError("Frostmourne paused this tick: " + ex); }
    }
    internal static bool IsSword(ItemDrop.ItemData item) => item != null && item.m_dropPrefab && item.m_dropPrefab.name == Sword;
    internal static void Log(string message) => Instance.Logger.LogInfo(message);
    void OnDestroy() { harmony?.UnpatchAll(harmony.Id); PrefabManager.OnVanillaPrefabsAvailable -= RegisterAssets; }

}

public sealed class WielderCurse : StatusEffect
{
    /// <summary>
    /// Multiplies whatever speed the game computed by 1.1, giving the 10% movement bonus.
    /// </summary>
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 direction) => speed *= 1.1f;    
}
