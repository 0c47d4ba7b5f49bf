// Stand-in for the Jotunn mod library: custom items, status effects, recipes and prefabs, and the
// managers that hand them to the game's object database and network scene.
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn { public static class Main { public const string ModGuid = "com.jotunn.jotunn"; } }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }
}

namespace Jotunn.Configs { public sealed class ItemConfig { public string Name { get; set; } public string Description { get; set; } } }

namespace Jotunn.Entities
{
    /// <summary>A copy of a vanilla item prefab under a new name, with its own item and shared data.</summary>
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            var vanilla = Managers.PrefabManager.Instance.GetPrefab(basePrefabName) ?? throw new InvalidOperationException("No vanilla prefab " + basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(vanilla, Managers.PrefabManager.Container);
            ItemPrefab.name = name;
            var item = ItemPrefab.GetComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = ItemPrefab;
            item.m_shared.m_name = itemConfig.Name;
            item.m_shared.m_description = itemConfig.Description;
        }
    }
    public sealed class CustomStatusEffect { public StatusEffect StatusEffect { get; } public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; } }
    public sealed class CustomRecipe { public Recipe Recipe { get; } public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) { Recipe = recipe; } }
    public sealed class CustomPrefab { public GameObject Prefab { get; } public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; } }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised by the game once its vanilla prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        static GameObject s_container;
        /// <summary>Inactive holder for prefabs, so that no template wakes as a live object.</summary>
        internal static Transform Container
        {
            get
            {
                if (!s_container) { s_container = new GameObject("Prefabs"); s_container.SetActive(false); }
                return s_container.transform;
            }
        }
        public GameObject GetPrefab(string name) => ZNetScene.s_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) && prefab ? prefab : null;
        /// <summary>Registers a network prefab with the game's scene, so instances spawn for its ZDOs.</summary>
        public void AddPrefab(CustomPrefab customPrefab) => ZNetScene.s_namedPrefabs[customPrefab.Prefab.name.GetStableHashCode()] = customPrefab.Prefab;
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public void AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
        }
        public void AddStatusEffect(CustomStatusEffect customStatusEffect) => ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
        public void AddRecipe(CustomRecipe customRecipe) => ObjectDB.instance.m_recipes.Add(customRecipe.Recipe);
    }
}
