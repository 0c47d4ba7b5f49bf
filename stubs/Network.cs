// Stand-in for the game's networking and world: ZNet, the ZDO store, routed RPCs, packages, the zone
// system and a plain generated world. One process plays the server; nothing crosses a network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number for the same name on every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        // These hashes differ from the game's own GetStableHashCode, which uses another scheme, so
        // a hash made by this stub does not match one made by the game.
        unchecked { var hash = (int)2166136261; foreach (var c in str) hash = (hash ^ c) * 16777619; return hash; }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    Vector3 m_position; Quaternion m_rotation = Quaternion.identity; long m_owner; int m_prefab; ObjectType m_type;
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    public bool Persistent { get; set; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetType(ObjectType type) => m_type = type;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out var value) ? value : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_longs.TryGetValue(name, out var value) ? value : defaultValue;
    public void Set(string name, float value) => m_floats[name] = value;
    public void Set(string name, long value) => m_longs[name] = value;
}

/// <summary>This session's ZDOs, kept in memory; a new session starts with none.</summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1;
    internal IEnumerable<ZDO> All => m_objectsByID.Values.ToList();
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++) };
        zdo.SetPosition(position); zdo.SetPrefab(prefabHash); zdo.SetOwner(ZNet.GetUID());
        return m_objectsByID[zdo.m_uid] = zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    /// <summary>Fills the list with every ZDO of that prefab in one call, so it is always done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        var hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(zdo => zdo.GetPrefab() == hash));
        // The game scans only part of the ZDO sectors per call, advancing index and returning
        // false until the last one is done.
        index = 0;
        return true;
    }
}

public sealed class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer; readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(string data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public string ReadString() => m_reader.ReadString();
    public long ReadLong() => m_reader.ReadInt64();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

/// <summary>Routed RPCs: a call aimed at this peer, or at everybody, reaches the handler here with a fresh copy of the package.</summary>
public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    /// <summary>
    /// The package is cast straight to T, so handlers here only work with a ZPackage parameter; the
    /// game deserializes T from the routed data.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, package) => f(sender, (T)(object)package);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != ZNet.GetUID() && targetPeerID != Everybody || !m_functions.TryGetValue(methodName, out var handler)) return;
        // Only the first parameter is passed on, and only as a ZPackage; the game serializes every
        // parameter and also sends the call to other peers.
        handler(ZNet.GetUID(), new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public sealed class World { public long m_uid; }

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static long s_uid;
    internal World m_world;
    internal bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    void Awake() { instance = this; s_uid = new System.Random().Next(1, int.MaxValue) * 4096L + 1; }
    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
}

/// <summary>Spawns an instance of a registered prefab for each ZDO that has none, and removes instances whose ZDO is gone.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<int, GameObject> s_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    void Awake() => instance = this;
    void Update()
    {
        foreach (var pair in m_instances.ToList())
            if (ZDOMan.instance.GetZDO(pair.Key.m_uid) != pair.Key) { m_instances.Remove(pair.Key); pair.Value.m_zdo = null; Destroy(pair.Value.gameObject); }
        // Every ZDO gets an instance regardless of distance; the game creates and destroys
        // instances by the sectors near the local player.
        foreach (var zdo in ZDOMan.instance.All)
            if (!m_instances.ContainsKey(zdo) && s_namedPrefabs.TryGetValue(zdo.GetPrefab(), out var prefab))
            {
                ZNetView.m_initZDO = zdo;
                Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                ZNetView.m_initZDO = null;
            }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    internal ZDO m_zdo;
    public bool m_persistent, m_distant;
    /// <summary>Binds to the ZDO the scene spawns it for; an object made here gets a new ZDO of its own.</summary>
    void Awake()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo); }
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public void Destroy()
    {
        if (IsValid() && IsOwner()) ZDOMan.instance.DestroyZDO(m_zdo);
        Object.Destroy(gameObject);
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    void Awake() => instance = this;
    public bool LocationsGenerated => WorldGenerator.instance != null;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    /// <summary>About one 64 m zone in eight holds a location, fixed by the world's seed.</summary>
    public bool ZoneHasLocation(Vector3 point)
    {
        long x = Mathf.FloorToInt(point.x / 64f), z = Mathf.FloorToInt(point.z / 64f);
        return ((x * 73856093 ^ z * 19349663 ^ WorldGenerator.instance.m_seed) & 7) == 0;
    }
}

public static class Heightmap { public enum Biome { None = 0, Meadows = 1, BlackForest = 8, DeepNorth = 64 } }

/// <summary>A plain land seeded by the world: rolling hills around the water level, Deep North beyond a wavy line in the north.</summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    internal readonly int m_seed; readonly float m_phase;
    public WorldGenerator(long worldId) { m_seed = (int)(worldId ^ worldId >> 32); m_phase = (m_seed & 0xffff) / 1000f; }
    public Heightmap.Biome GetBiome(Vector3 point) =>
        point.z > 6000f + 500f * Mathf.Sin(point.x / 1000f + m_phase) ? Heightmap.Biome.DeepNorth : point.magnitude < 2500f ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
    public float GetHeight(Vector3 point) => 36f + 12f * Mathf.Sin(point.x / 250f + m_phase) * Mathf.Sin(point.z / 310f + 1f + m_phase);
}
