// Stand-in for the game's network layer: ZDOs and their ids, the ZDO manager, the net view and scene,
// zones and packages. One peer, no sockets: what would be sent to others is only recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The game's string hash, the same in every run (FNV-1a over the UTF-16 code units).
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>
/// A zone coordinate.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x},{y})";
}

/// <summary>
/// A network object's id: the creating peer and a running number.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

/// <summary>
/// Hashes of the ZDO value names that the game and the plug-in use.
/// </summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inWater = "inWater".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_spawnPoint = "SpawnPoint".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal = 1
    }
}

/// <summary>
/// A network object's data: typed values by name hash, pose, prefab and owner.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;

    public bool Created { get; set; }

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public void SetPosition(Vector3 pos)
    {
        if (m_position != pos)
        {
            InternalSetPosition(pos);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public ZoneSystem.SectorIndex GetSectorIndex() => new ZoneSystem.SectorIndex(GetSector());

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;

    /// <summary>
    /// Writes the ZDO for the world save.
    /// </summary>
    public void Save(ZPackage pkg) => Write(pkg);

    /// <summary>
    /// Reads what Save wrote and indexes a portal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, int version)
    {
        Read(pkg);
        ZDOMan.instance.AddIfPortal(this, m_prefab);
    }

    /// <summary>
    /// Writes the ZDO for another peer.
    /// </summary>
    public void Serialize(ZPackage pkg) => Write(pkg);

    /// <summary>
    /// Reads what Serialize wrote, as data arriving from another peer, and indexes a portal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        Read(pkg);
        ZDOMan.instance.AddIfPortal(this, m_prefab);
    }

    private void Write(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        WriteMap(pkg, m_floats, pkg.Write);
        WriteMap(pkg, m_ints, pkg.Write);
        WriteMap(pkg, m_longs, pkg.Write);
        WriteMap(pkg, m_strings, pkg.Write);
        WriteMap(pkg, m_vec3, pkg.Write);
        pkg.Write(m_connections.Count);
        foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> pair in m_connections)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value);
        }
    }

    private void Read(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        ReadMap(pkg, m_floats, pkg.ReadSingle);
        ReadMap(pkg, m_ints, pkg.ReadInt);
        ReadMap(pkg, m_longs, pkg.ReadLong);
        ReadMap(pkg, m_strings, pkg.ReadString);
        ReadMap(pkg, m_vec3, pkg.ReadVector3);
        m_connections.Clear();
        int connections = pkg.ReadInt();
        for (int i = 0; i < connections; i++)
        {
            m_connections[(ZDOExtraData.ConnectionType)pkg.ReadInt()] = pkg.ReadZDOID();
        }
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (KeyValuePair<int, T> pair in map)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> map, Func<T> read)
    {
        map.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            map[key] = read();
        }
    }
}

/// <summary>
/// A byte buffer that values are written to and read back from in the same order.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(new MemoryStream())
    {
    }

    public ZPackage(byte[] data)
        : this(new MemoryStream())
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream);
        m_reader = new BinaryReader(stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(Quaternion q)
    {
        Write(q.x);
        Write(q.y);
        Write(q.z);
        Write(q.w);
    }

    public void Write(ZDOID id)
    {
        Write(id.UserID);
        Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    /// <summary>
    /// Exactly the bytes written.
    /// </summary>
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>
/// Keeps every ZDO of the world by id and the portal ZDOs by sector.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID = 1000L;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private uint m_nextUid = 1U;

    /// <summary>
    /// ZDO ids this peer forced out or asked for; no other peer is there to answer.
    /// </summary>
    public readonly List<ZDOID> m_forcedSends = new List<ZDOID>();
    public readonly List<ZDOID> m_requested = new List<ZDOID>();
    public bool m_portalsDirty;

    public ZDOMan()
    {
        instance = this;
    }

    /// <summary>
    /// This peer's id, the owner id of the ZDOs it owns.
    /// </summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>
    /// Puts a portal ZDO into the bucket of its sector.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddIfPortal(ZDO zdo, int prefabHash)
    {
        if (Game.instance == null || !Game.instance.PortalPrefabHash.Contains(prefabHash))
        {
            return;
        }
        ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
        if (!m_portalObjects.TryGetValue(sector, out List<ZDO> bucket))
        {
            m_portalObjects[sector] = bucket = new List<ZDO>();
        }
        if (!bucket.Contains(zdo))
        {
            bucket.Add(zdo);
        }
    }

    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;

    public List<ZDO> GetPortalList() => m_portalObjects.Values.SelectMany(bucket => bucket).ToList();

    public void SetDirtyPortals() => m_portalsDirty = true;

    public void ForceSendZDO(ZDOID id) => m_forcedSends.Add(id);

    public void RequestZDO(ZDOID id) => m_requested.Add(id);

    /// <summary>
    /// Hands back ZDOs of peers that left; with no other peer there is nothing to release.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS(float dt)
    {
    }

    /// <summary>
    /// Removes a ZDO this peer destroys and tells the scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        RemoveZDO(zdo);
    }

    /// <summary>
    /// Another peer's report that it destroyed a ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo != null)
        {
            RemoveZDO(zdo);
        }
    }

    private void RemoveZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        foreach (List<ZDO> bucket in m_portalObjects.Values)
        {
            bucket.Remove(zdo);
        }
        zdo.Invalidate();
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.OnZDODestroyed(zdo);
        }
    }

    /// <summary>
    /// The ZDOs whose zone lies within the given zone distance of a zone.
    /// </summary>
    internal List<ZDO> FindObjectsNear(Vector2s zone, int area)
    {
        return m_objectsByID.Values.Where(zdo =>
        {
            Vector2s sector = zdo.GetSector();
            return Math.Abs(sector.x - zone.x) <= area && Math.Abs(sector.y - zone.y) <= area;
        }).ToList();
    }
}

/// <summary>
/// The network singleton: server flag, world id and the point around which zones are loaded.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>
    /// Whether this peer is the server; set from the host side.
    /// </summary>
    public bool m_isServer;
    public long m_worldUID = 1L;

    private Vector3 m_referencePosition;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (m_isServer && ZDOMan.instance != null)
        {
            ZDOMan.instance.ReleaseZDOS(Time.deltaTime);
        }
    }

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public Vector3 GetReferencePosition() => m_referencePosition;
}

/// <summary>
/// Zones of 64 m; a zone is loaded near the reference position or after it was poked.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    public int m_activeArea = 1;

    private readonly HashSet<Vector2s> m_pokedZones = new HashSet<Vector2s>();

    /// <summary>
    /// A zone as a key of the portal index.
    /// </summary>
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public int x;
        public int y;

        public SectorIndex(Vector2s zone)
        {
            x = zone.x;
            y = zone.y;
        }

        public bool Equals(SectorIndex other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => (x << 16) ^ (y & 0xFFFF);
        public override string ToString() => $"({x},{y})";
    }

    private void Awake()
    {
        instance = this;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    /// <summary>
    /// Casts down onto the solid ground below the point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindFloor(Vector3 p, out float height)
    {
        if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }

    private void PokeLocalZone(Vector2s zone)
    {
        m_pokedZones.Add(zone);
    }

    public bool IsZoneLoaded(Vector2s zone)
    {
        if (m_pokedZones.Contains(zone))
        {
            return true;
        }
        Vector2s reference = GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero);
        return Math.Abs(zone.x - reference.x) <= m_activeArea && Math.Abs(zone.y - reference.y) <= m_activeArea;
    }
}

/// <summary>
/// Links a scene object to its ZDO.
/// </summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// The ZDO that ZNetScene.CreateObject hands to the view it instantiates.
    /// </summary>
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }

        if (m_zdo != null)
        {
            m_zdo.Created = true;
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.AddInstance(m_zdo, this);
            }
        }
    }

    /// <summary>
    /// The object's name without the "(Clone)" that Instantiate adds.
    /// </summary>
    public static string GetPrefabName(GameObject go)
    {
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? go.name.Substring(0, clone) : go.name;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO()
    {
        m_zdo = null;
    }

    /// <summary>
    /// Destroys the object and its ZDO through the scene.
    /// </summary>
    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>
/// The registry of prefabs by name hash and of scene instances by ZDO.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab != null && prefab.name.GetStableHashCode() == hash);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public bool IsAreaReady(Vector3 point)
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point));
    }

    /// <summary>
    /// Instantiates the ZDO's prefab at the ZDO's pose with that ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    /// <summary>
    /// Creates instances for the near ZDOs that have none, then removes the ones no longer near.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null)
        {
            return;
        }
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        List<ZDO> near = ZDOMan.instance.FindObjectsNear(zone, ZoneSystem.instance.m_activeArea);
        List<ZDO> distant = new List<ZDO>();
        foreach (ZDO zdo in near)
        {
            if (!zdo.Created)
            {
                zdo.Created = true;
                CreateObject(zdo);
            }
        }
        RemoveObjects(near, distant);
    }

    /// <summary>
    /// Destroys the instances whose ZDO is in neither list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (currentNearObjects.Contains(pair.Key) || currentDistantObjects.Contains(pair.Key))
            {
                continue;
            }
            m_instances.Remove(pair.Key);
            pair.Key.Created = false;
            pair.Value.ResetZDO();
            Object.Destroy(pair.Value.gameObject);
        }
    }

    /// <summary>
    /// Destroys the instance of a ZDO that was destroyed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
    }

    /// <summary>
    /// Destroys a networked object: its instance entry, its ZDO when owned, then the object.
    /// </summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }
}

/// <summary>
/// Copies a ZDO's pose to the transform on a peer that does not own it.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            ClientSync(Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClientSync(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        transform.position = zdo.GetPosition();
        transform.rotation = zdo.GetRotation();
    }
}
