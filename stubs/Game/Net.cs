// Stand-in for the game's networking layer (ZNet, ZDO, ZDOMan, ZNetView, ZRoutedRpc, ZPackage) in one local process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// This gives different values from the game's own string hash, so hashes made here never match
    /// hashes stored by the game. A null string is hashed here like an empty one, where the game's
    /// hash would throw.
    /// </summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked { uint h = 2166136261; foreach (char c in s ?? "") { h ^= c; h *= 16777619; } return (int)h; }
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s o) => this == o;
    public override bool Equals(object o) => o is Vector2s v && this == v;
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public SimulationDistance(int area, int distantArea) { m_area = area; m_distantArea = distantArea; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public static readonly ZDOID None = default;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static int s_scaleHash = "scale".GetStableHashCode(), s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static int s_creator = "creator".GetStableHashCode(), s_TCData = "TCData".GetStableHashCode();
    public static int s_modelIndex = "ModelIndex".GetStableHashCode(), s_aggravated = "aggravated".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Solid }
    public ZDOID m_uid;
    public bool Persistent, Distant;
    public ObjectType Type;
    public bool m_destroyed;
    public long m_owner;
    int m_prefab; Vector3 m_position; Quaternion m_rotation = Quaternion.identity; Vector2s m_sector;
    readonly Dictionary<int, float> m_floats = new(); readonly Dictionary<int, Vector3> m_vecs = new();
    readonly Dictionary<int, int> m_ints = new();
    readonly Dictionary<int, long> m_longs = new(); readonly Dictionary<int, string> m_strings = new();
    readonly Dictionary<int, byte[]> m_bytes = new(); readonly Dictionary<int, ZDOID> m_ids = new();
    public ZDO(ZDOID id, Vector3 pos, int prefab) { m_uid = id; m_position = pos; m_prefab = prefab; m_sector = ZoneSystem.GetZone(pos); }
    static int H(string k) => k.GetStableHashCode();
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Vector2s GetSector() => m_sector;
    public void SetPosition(Vector3 p)
    {
        m_position = p; var s = ZoneSystem.GetZone(p);
        if (s != m_sector) { var old = m_sector; m_sector = s; ZDOMan.instance?.MoveSector(this, old); }
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public long GetOwner() => m_owner;
    public void SetOwner(long o) => m_owner = o;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => !m_destroyed;
    public float GetFloat(string k, float d = 0f) => GetFloat(H(k), d);
    public float GetFloat(int k, float d = 0f) => m_floats.TryGetValue(k, out var v) ? v : d;
    public Vector3 GetVec3(string k, Vector3 d) => GetVec3(H(k), d);
    public Vector3 GetVec3(int k, Vector3 d) => m_vecs.TryGetValue(k, out var v) ? v : d;
    public int GetInt(string k, int d = 0) => GetInt(H(k), d);
    public int GetInt(int k, int d = 0) => m_ints.TryGetValue(k, out var v) ? v : d;
    public bool GetBool(string k, bool d = false) => GetBool(H(k), d);
    public bool GetBool(int k, bool d = false) => m_ints.TryGetValue(k, out var v) ? v != 0 : d;
    public long GetLong(string k, long d = 0) => GetLong(H(k), d);
    public long GetLong(int k, long d = 0) => m_longs.TryGetValue(k, out var v) ? v : d;
    public string GetString(string k, string d = "") => GetString(H(k), d);
    public string GetString(int k, string d = "") => m_strings.TryGetValue(k, out var v) ? v : d;
    public byte[] GetByteArray(int k, byte[] d = null) => m_bytes.TryGetValue(k, out var v) ? v : d;
    public ZDOID GetZDOID(string k) => m_ids.TryGetValue(H(k), out var v) ? v : ZDOID.None;
    public void Set(string k, float v) => m_floats[H(k)] = v;
    public void Set(string k, Vector3 v) => m_vecs[H(k)] = v;
    public void Set(string k, int v) => m_ints[H(k)] = v;
    public void Set(int k, int v) => m_ints[k] = v;
    public void Set(string k, bool v) => m_ints[H(k)] = v ? 1 : 0;
    public void Set(string k, long v) => m_longs[H(k)] = v;
    public void Set(string k, string v) => m_strings[H(k)] = v;
    public void Set(string k, ZDOID v) => m_ids[H(k)] = v;
    public override string ToString() => "ZDO " + m_uid;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1;
    public uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new();
    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefabHash) { m_owner = s_sessionID };
        var view = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabHash)?.GetComponent<ZNetView>() : null;
        if (view) { zdo.Persistent = view.m_persistent; zdo.Distant = view.m_distant; zdo.Type = view.m_type; }
        m_objectsByID[zdo.m_uid] = zdo; Sector(zdo.GetSector()).Add(zdo); return zdo;
    }
    public void GetAllZDOsWithPrefab(string prefab, List<ZDO> zdos)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z);
    }
    List<ZDO> Sector(Vector2s s) { if (!m_objectsBySector.TryGetValue(s, out var l)) m_objectsBySector[s] = l = new List<ZDO>(); return l; }
    public void MoveSector(ZDO zdo, Vector2s old) { if (m_objectsBySector.TryGetValue(old, out var l)) l.Remove(zdo); if (m_objectsByID.ContainsKey(zdo.m_uid)) Sector(zdo.GetSector()).Add(zdo); }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true; m_objectsByID.Remove(zdo.m_uid);
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out var l)) l.Remove(zdo);
    }
    public IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values;
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int reach = Math.Max(area.m_area, area.m_distantArea);
        for (int dy = -reach; dy <= reach; dy++)
            for (int dx = -reach; dx <= reach; dx++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(sector.x + dx, sector.y + dy), out var l)) continue;
                bool near = Math.Abs(dx) <= area.m_area && Math.Abs(dy) <= area.m_area;
                foreach (var z in l)
                    if (near) sectorObjects.Add(z); else if (z.Distant) distantSectorObjects?.Add(z);
            }
    }
}

/// <summary>
/// This reads and writes only int, long, float and Vector3, a small part of what the game's package
/// carries.
/// </summary>
public class ZPackage
{
    MemoryStream m_stream = new(); BinaryWriter m_writer; BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

// Calls a registered handler in this process: the first handler argument is the sender's peer id.
public static class RpcDispatch
{
    public static void Call(string name, Delegate handler, long sender, object[] args)
    {
        int n = handler.GetType().GetMethod("Invoke").GetParameters().Length;
        var call = new object[n]; call[0] = sender;
        for (int i = 1; i < n; i++) call[i] = i - 1 < (args?.Length ?? 0) ? Copy(args[i - 1]) : null;
        try { handler.DynamicInvoke(call); }
        catch (System.Reflection.TargetInvocationException e) { Console.WriteLine("RPC " + name + " failed: " + e.InnerException); }
        catch (ArgumentException e) { Console.WriteLine("RPC " + name + " has wrong arguments: " + e.Message); }
    }
    static object Copy(object a) => a is ZPackage p ? new ZPackage(p.GetArray()) : a;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Delegate> m_functions = new();
    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public long GetServerPeerID() => ZDOMan.GetSessionID();
    /// <summary>
    /// Nothing leaves this process. A call for Everybody or for this session runs the local handler
    /// at once, with this session as sender. A call for any other peer is dropped, where the game
    /// routes it over the network.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) RpcDispatch.Call(methodName, f, ZDOMan.GetSessionID(), parameters);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = ""; public long m_worldUID;
    public double m_netTime;
    // The world starts on day one, just after dawn (a day lasts 1800 s and dawn is a quarter into it).
    public void Awake() { instance = this; m_worldName = GameHost.WorldName; m_worldUID = GameHost.WorldUID; m_netTime = 1800.0 * 1.26; }
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// This always returns true here, so every server check takes the server path. The game returns
    /// false on clients.
    /// </summary>
    public bool IsServer() => true;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static ZDO s_initZDO;
    public bool m_persistent, m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;
    public bool m_streamedOut;
    // Fields are copied when an object is cloned; the owner id tells this view's own binding and handlers from copied ones.
    public int m_boundId, m_functionsId; public Dictionary<int, Delegate> m_functions;
    public Dictionary<int, Delegate> Functions { get { if (m_functionsId != GetInstanceID() || m_functions == null) { m_functions = new(); m_functionsId = GetInstanceID(); } return m_functions; } }
    public void Awake() => Bind();
    public void Bind()
    {
        if (m_boundId == GetInstanceID()) return;
        m_zdo = null; m_streamedOut = false;
        if (!gameObject.scene.IsValid() || !gameObject.activeInHierarchy || ZDOMan.instance == null || !ZNetScene.instance) return;
        m_boundId = GetInstanceID();
        var zdo = s_initZDO; s_initZDO = null;
        if (zdo == null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject.name).GetStableHashCode());
            zdo.Persistent = m_persistent; zdo.Distant = m_distant; zdo.Type = m_type; zdo.SetRotation(transform.rotation);
        }
        m_zdo = zdo; ZNetScene.instance.m_instances[zdo] = this;
    }
    public ZDO GetZDO() { Bind(); return m_boundId == GetInstanceID() ? m_zdo : null; }
    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void SetZDO(ZDO zdo) { m_boundId = GetInstanceID(); m_zdo = zdo; }
    public void Register(string name, Action<long> f) => Functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => Functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => Functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Functions[name.GetStableHashCode()] = f;
    public void InvokeRPC(string method, params object[] args) { if (IsValid()) InvokeRPC(m_zdo.GetOwner() == 0 ? ZDOMan.GetSessionID() : m_zdo.GetOwner(), method, args); }
    /// <summary>
    /// As with routed calls, only this view's own handlers run, synchronously and with this session
    /// as sender. A target other than Everybody or this session is dropped instead of being sent to
    /// that peer.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (!IsValid() || (target != Everybody && target != ZDOMan.GetSessionID())) return;
        if (Functions.TryGetValue(method.GetStableHashCode(), out var f)) RpcDispatch.Call(method, f, ZDOMan.GetSessionID(), args);
    }
    public void OnDestroy()
    {
        if (m_zdo == null || m_boundId != GetInstanceID() || !ZNetScene.instance) return;
        if (ZNetScene.instance.m_instances.TryGetValue(m_zdo, out var v) && v == this) ZNetScene.instance.m_instances.Remove(m_zdo);
        if (!m_streamedOut && !GameHost.Resetting) ZDOMan.instance?.DestroyZDO(m_zdo);
    }
}
