// Stand-in for the game's own classes: items, inventories, characters and status effects, crafting, the
// object database, and the game's start (launch, a world session as server, the local player).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public sealed class Demister : MonoBehaviour { }
public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    internal override Component Clone() { var copy = (ItemDrop)base.Clone(); copy.m_itemData = m_itemData.Clone(); copy.m_itemData.m_shared = m_itemData.m_shared.Copy(); return copy; }
    /// <summary>Drops an item into the world: an instance of its prefab carrying that item data.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The amount is ignored and the given item data becomes the drop's own; the game's
        // DropItem gives the drop a clone of the data with its stack set from amount.
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item;
        return drop;
    }
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_movementModifier, m_upgradeChance, m_breakChance;
            public int m_successUpgradeSteps;
            public bool m_useDurability = true;
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public StatusEffect m_equipStatusEffect, m_attackStatusEffect;
            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }
}

public sealed class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public bool m_blockable = true, m_dodgeable = true;
    public struct DamageTypes
    {
        /// <summary>
        /// Only three damage types exist in this stub; the game's DamageTypes carries more, such as
        /// blunt, pierce and fire, all counted in its total.
        /// </summary>
        public float m_slash, m_frost, m_spirit;
        public float GetTotalDamage() => m_slash + m_frost + m_spirit;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

public sealed class SEMan
{
    readonly Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long attacker = 0L)
    {
        // The very instance passed in is listed, with resetTime, the levels and the attacker
        // ignored; the game's SEMan adds a clone of the effect set up for this character.
        if (!m_statusEffects.Contains(statusEffect)) m_statusEffects.Add(statusEffect);
        return statusEffect;
    }
    public void ModifySpeed(float baseSpeed, ref float speed, Vector3 dir) { foreach (var effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
}

public sealed class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);
    /// <summary>Stacks onto items of the same name and quality, then takes free slots; refused when it does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stacks = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize).ToList();
        var room = stacks.Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        if (item.m_stack > room) return false;
        // Items have no grid position or weight in this stub; the game's inventory puts each item
        // at an x, y slot.
        foreach (var stack in stacks) { var moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack); stack.m_stack += moved; item.m_stack -= moved; }
        for (; item.m_stack > item.m_shared.m_maxStackSize; item.m_stack -= item.m_shared.m_maxStackSize) { var part = item.Clone(); part.m_stack = item.m_shared.m_maxStackSize; m_inventory.Add(part); }
        if (item.m_stack > 0) m_inventory.Add(item);
        Changed(true, true);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = amount; item.m_dropPrefab = prefab;
        return AddItem(item);
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            var taken = Math.Min(amount, item.m_stack); item.m_stack -= taken; amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed(true, true);
    }
    /// <summary>Tells the save and the UI that the inventory changed; the stand-in has neither.</summary>
    void Changed(bool save, bool updateUI) { }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected float m_health = 25f;
    bool m_dead;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_seman = new SEMan(this); }
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = health;
    public bool IsDead() => m_dead;
    /// <summary>
    /// Damage comes off health at once here; the game sends it to the character's owner by RPC and
    /// applies blocking, resistances and armour first.
    /// </summary>
    public void Damage(HitData hit) { if (m_dead) return; m_health -= hit.m_damage.GetTotalDamage(); if (m_health <= 0f) OnDeath(); }
    public void OnDeath() { m_dead = true; Console.WriteLine(name + " died."); }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    ItemDrop.ItemData m_rightItem;
    bool m_attacking;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public void StartAttack() => m_attacking = true;
    public void ResetAttack() => m_attacking = false;
    public bool InAttack() => m_attacking;
    /// <summary>Takes the item in the right hand and adds its equip effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        // Every item goes to the right hand and the call always succeeds; the game picks the slot
        // by item type and unequips what was there.
        if (triggerEquipEffects && item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly List<string> m_messages = new List<string>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public CraftingStation m_currentStation;
    internal long m_playerID;
    CharacterAnimEvent m_animEvent;
    protected override void Awake() { base.Awake(); m_animEvent = GetComponentInChildren<CharacterAnimEvent>(); }
    void FixedUpdate() { if (m_animEvent) m_animEvent.CustomFixedUpdate(Time.deltaTime); }
    /// <summary>Keeps the player's ZDO current, as the game does each frame.</summary>
    void Update()
    {
        if (!m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO(); zdo.SetPosition(transform.position); zdo.Set("health", m_health); zdo.Set("playerID", m_playerID);
    }
    /// <summary>
    /// Messages are only recorded and printed here; the game shows them through its message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { m_messages.Add(msg); Console.WriteLine("[" + type + "] " + msg); }
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    /// <summary>True when the recipe needs no station, or the current one has its name and, where asked, its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        if (!recipe.m_craftingStation) return true;
        return m_currentStation && m_currentStation.m_name == recipe.m_craftingStation.m_name && (!checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel));
    }
    static IEnumerable<Piece.Requirement> ForStation(Piece.Requirement[] requirements, CraftingStation station) => requirements.Where(r => r.m_resItem && r.m_upgraderResource == (station && station.m_upgrader));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        return ForStation(recipe.m_resources, m_currentStation).All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    }
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in ForStation(requirements, m_currentStation)) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier);
    }
    /// <summary>The recipes this player knows that the current station can make.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item && m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && RequiredCraftingStation(recipe, 1, false)) available.Add(recipe);
    }
}

/// <summary>Animation events: a freeze frame holds the animator still, then gives back the speed it had.</summary>
public sealed class CharacterAnimEvent : MonoBehaviour
{
    Animator m_animator;
    Character m_character;
    float m_pauseTimer, m_pauseSpeed = 1f;
    void Awake() { m_animator = GetComponent<Animator>(); m_character = GetComponentInParent<Character>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f) m_animator.speed = m_pauseSpeed;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float delay) { if (m_pauseTimer <= 0f) m_pauseSpeed = m_animator.speed; m_animator.speed = 0.0001f; m_pauseTimer = delay; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) { m_animator.speed = speedScale; m_pauseSpeed = speedScale; }
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true, m_upgraderResource;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;
}

/// <summary>
/// Nothing is spawned: the stub returns an empty array, where the game instantiates the list's
/// effect prefabs.
/// </summary>
public sealed class EffectList { public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdo = default) => new GameObject[0]; }

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public int m_level = 1;
    public EffectList m_craftItemDoneEffects = new EffectList();
    /// <summary>
    /// The stored level is returned and checkExtensions is ignored; the game raises a station's
    /// level by one for each built extension nearby.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    void Awake() => instance = this;
    /// <summary>Rebuilds the look-up of items by name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters() { m_itemByHash.Clear(); foreach (var item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item; }
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
}

/// <summary>The crafting panel: the selected recipe, its craft-type text and the craft of what was selected.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public sealed class RecipeDataPair { public Recipe Recipe { get; } public ItemDrop.ItemData ItemData { get; } public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; } }
    public RecipeDataPair m_selectedRecipe;
    public UnityEngine.UI.Text m_itemCraftType;
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;
    void Awake() { instance = this; m_itemCraftType = gameObject.AddComponent<UnityEngine.UI.Text>(); }
    void Update() { if (Player.m_localPlayer) UpdateRecipe(Player.m_localPlayer, Time.deltaTime); }
    public void OnCraftPressed() { m_craftRecipe = m_selectedRecipe?.Recipe; m_craftUpgradeItem = m_selectedRecipe?.ItemData; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe == null) return;
        m_itemCraftType.text = m_selectedRecipe.ItemData != null ? "Upgrade" : "Craft";
        if (m_craftRecipe) { DoCrafting(player); m_craftRecipe = null; m_craftUpgradeItem = null; }
    }
    /// <summary>The game's own craft: one more quality level, or a new item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, 1)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
    }
    public void UpdateCraftingPanel(bool focusView = false) { m_availableRecipes.Clear(); Player.m_localPlayer.GetAvailableRecipes(ref m_availableRecipes); }
}

/// <summary>The game's start, done by hand: its vanilla prefabs, a world session as server, and the local player.</summary>
public static class Game
{
    public static void Launch()
    {
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        var blade = Mesh("SwordMistwalker_blade", new Vector3(-0.04f, -0.1f, 0), new Vector3(0.04f, -0.1f, 0), new Vector3(0, 1.2f, 0));
        var sword = Item("SwordMistwalker", "$item_sword_mistwalker", 1, 4);
        sword.AddComponent<ZNetView>(); sword.AddComponent<Demister>();
        var shared = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_damages = new HitData.DamageTypes { m_slash = 120f, m_spirit = 45f }; shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 6f };
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f) };
        var attach = Child(sword, "attach");
        attach.AddComponent<LODGroup>();
        var model = Child(attach, "model");
        model.AddComponent<MeshFilter>().sharedMesh = blade;
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "mistwalker" };
        model.AddComponent<MeshCollider>().sharedMesh = blade;
        var mist = Child(attach, "mist");
        mist.AddComponent<ParticleSystem>().shape.shapeType = ParticleSystemShapeType.Mesh;
        mist.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Particle")) { name = "mist" };
        Child(Prefab("stone_floor_2x2"), "new").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "stone" };
        Station("blackforge", "$piece_blackforge", false);
        Station("UpgradeStation", "$piece_upgradestation", true);
        Item("Gold", "$item_gold", 999, 1); Item("FlametalNew", "$item_flametal", 50, 1); Item("CrownJewel", "$item_crownjewel", 50, 1);
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
        ObjectDB.instance.UpdateRegisters();
    }
    static GameObject Prefab(string name) { var go = new GameObject(name); go.transform.SetParent(Jotunn.Managers.PrefabManager.Container, false); ZNetScene.s_namedPrefabs[name.GetStableHashCode()] = go; return go; }
    static GameObject Child(GameObject parent, string name) { var go = new GameObject(name); go.transform.SetParent(parent.transform, false); return go; }
    static Mesh Mesh(string name, params Vector3[] vertices) { var mesh = new Mesh { name = name }; mesh.SetVertices(vertices.ToList()); mesh.SetTriangles(new List<int> { 0, 1, 2 }, 0); mesh.RecalculateBounds(); return mesh; }
    static void Station(string prefab, string name, bool upgrader) { var station = Prefab(prefab).AddComponent<CraftingStation>(); station.m_name = name; station.m_upgrader = upgrader; }
    static GameObject Item(string prefab, string name, int maxStack, int maxQuality)
    {
        var go = Prefab(prefab); var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = maxStack, m_maxQuality = maxQuality };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    static GameObject s_session;
    /// <summary>Starts a world session with this process as its server.</summary>
    public static void StartServer(long worldId)
    {
        EndSession();
        ZDOMan.instance = new ZDOMan(); ZRoutedRpc.instance = new ZRoutedRpc(); WorldGenerator.instance = new WorldGenerator(worldId);
        s_session = new GameObject("_NetScene");
        var net = s_session.AddComponent<ZNet>(); net.m_isServer = true; net.m_world = new World { m_uid = worldId };
        s_session.AddComponent<ZNetScene>(); s_session.AddComponent<ZoneSystem>(); s_session.AddComponent<InventoryGui>();
    }
    public static void EndSession()
    {
        if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
        foreach (var view in ZNetScene.instance ? ZNetScene.instance.m_instances.Values.ToList() : new List<ZNetView>()) Object.Destroy(view.gameObject);
        if (s_session) Object.Destroy(s_session);
        ZDOMan.instance = null; ZRoutedRpc.instance = null; WorldGenerator.instance = null;
    }
    /// <summary>Spawns the local player at a point with the given health.</summary>
    public static Player SpawnPlayer(Vector3 position, float health)
    {
        var go = new GameObject("Player"); go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>(); go.AddComponent<Animator>(); go.AddComponent<CharacterAnimEvent>();
        var player = go.AddComponent<Player>(); player.SetHealth(health); player.m_playerID = new System.Random().Next(1, int.MaxValue);
        go.SetActive(true);
        return Player.m_localPlayer = player;
    }
}
