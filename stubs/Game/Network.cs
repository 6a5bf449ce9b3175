// Stand-in for the game's world and network layer: ZDOs and their store, packages, routed RPCs,
// network views and the scene that creates objects for saved ZDOs, for a host that is its own server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps every saved object in one in-memory ZDOMan dictionary keyed by ZDOID, with names turned
/// into 32-bit stable hashes before they are used as keys. A network view gets its ZDO in Awake,
/// either handed over by ZNetScene through the static initZDO slot while the scene instantiates a
/// prefab, or freshly created by ZDOMan. The view then registers itself with the scene so that
/// routed calls can find it. A call is packed into a ZPackage. When it is aimed at another peer it
/// is only logged in ZRoutedRpc.Sent; when it is aimed at this session or at everybody, RpcTable
/// unpacks it here, reading the arguments by the handler's parameter types. EngineLoop.Resetting
/// clears the static instances between runs.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a, 32 bits).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This is FNV-1a, so the hashes match only keys made by this stub and not those made
            // by the game's own stable hash, which is a different function.
            uint hash = 2166136261;
            foreach (char c in text ?? "") { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userId, uint id) { UserID = userId; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A saved object: its prefab, pose, owner and named values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal bool valid = true;
    int prefab;
    long owner;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> quaternions = new Dictionary<int, Quaternion>();

    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) => rotation = value;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner != 0 && owner == ZDOMan.GetSessionID();

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value)
    {
        Set((name + "_u").GetStableHashCode(), value.UserID);
        Set((name + "_i").GetStableHashCode(), (long)value.ID);
    }
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value ?? "";
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, Vector3 value) => vectors[hash] = value;
    public void Set(int hash, Quaternion value) => quaternions[hash] = value;

    public float GetFloat(string name, float fallback = 0f) => GetFloat(name.GetStableHashCode(), fallback);
    public int GetInt(string name, int fallback = 0) => GetInt(name.GetStableHashCode(), fallback);
    public long GetLong(string name, long fallback = 0L) => GetLong(name.GetStableHashCode(), fallback);
    public string GetString(string name, string fallback = "") => GetString(name.GetStableHashCode(), fallback);
    public bool GetBool(string name, bool fallback = false) => GetBool(name.GetStableHashCode(), fallback);
    public Vector3 GetVec3(string name, Vector3 fallback) => GetVec3(name.GetStableHashCode(), fallback);
    public Quaternion GetQuaternion(string name, Quaternion fallback) => GetQuaternion(name.GetStableHashCode(), fallback);
    public ZDOID GetZDOID(string name) =>
        new ZDOID(GetLong((name + "_u").GetStableHashCode(), 0L), (uint)GetLong((name + "_i").GetStableHashCode(), 0L));
    public float GetFloat(int hash, float fallback = 0f) => floats.TryGetValue(hash, out var v) ? v : fallback;
    public int GetInt(int hash, int fallback = 0) => ints.TryGetValue(hash, out var v) ? v : fallback;
    public long GetLong(int hash, long fallback = 0L) => longs.TryGetValue(hash, out var v) ? v : fallback;
    public string GetString(int hash, string fallback = "") => strings.TryGetValue(hash, out var v) ? v : fallback;
    public bool GetBool(int hash, bool fallback = false) => ints.TryGetValue(hash, out var v) ? v != 0 : fallback;
    public Vector3 GetVec3(int hash, Vector3 fallback) => vectors.TryGetValue(hash, out var v) ? v : fallback;
    public Quaternion GetQuaternion(int hash, Quaternion fallback) => quaternions.TryGetValue(hash, out var v) ? v : fallback;
}

/// <summary>The store of saved objects for this session.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    static long sessionId;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint nextId;

    public sealed class ZDOPeer { }

    static ZDOMan() { EngineLoop.Resetting += () => { instance = null; sessionId = 0; }; }

    internal ZDOMan(long session) { sessionId = session; instance = this; }

    public static long GetSessionID() => sessionId;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(sessionId, ++nextId), position, prefabHash, sessionId);

    /// <summary>Stand-in only: a saved object owned by another peer (or none, with 0).</summary>
    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefabHash, long ownerId)
    {
        var zdo = new ZDO { m_uid = id };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(ownerId);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Stand-in only: the saved objects within a radius of a point (on the ground plane).</summary>
    public List<ZDO> FindNear(Vector3 centre, float radius)
    {
        var found = new List<ZDO>();
        foreach (var zdo in m_objectsByID.Values)
        {
            var delta = zdo.GetPosition() - centre;
            if (delta.x * delta.x + delta.z * delta.z <= radius * radius) found.Add(zdo);
        }
        return found;
    }

    /// <summary>What a sync to a peer would carry; nothing syncs in the stand-in, it is here for the plug-in's patch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        foreach (var zdo in m_objectsByID.Values) if (!toSync.Contains(zdo)) toSync.Add(zdo);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    /// <summary>Stand-in only: whether the peer has finished connecting.</summary>
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

/// <summary>The network: a host that is its own server, with peers a test may add.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    static ZNet() { EngineLoop.Resetting += () => instance = null; }

    void Awake()
    {
        instance = this;
        new ZDOMan((Guid.NewGuid().GetHashCode() & 0x7fffffff) + 1L);
        new ZRoutedRpc(true);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Stand-in only: this session acts as a client that is not the server (for the rights checks).</summary>
    public bool m_actAsClient;
    public bool IsServer() => !m_actAsClient;
    public double GetTimeSeconds() => Time.timeAsDouble;
    public ZNetPeer GetPeer(long uid) => peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>
    /// This always returns null, even when m_actAsClient makes IsServer false, whereas a game
    /// client gets its connection to the server here. GetServerPeerID therefore returns 0 in that
    /// case.
    /// </summary>
    public ZNetPeer GetServerPeer() => null;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(peers);
    /// <summary>Stand-in only: another player's connection.</summary>
    public void AddPeer(ZNetPeer peer) => peers.Add(peer);
}

/// <summary>A buffer of values written and read in order.</summary>
public class ZPackage
{
    MemoryStream stream = new MemoryStream();
    BinaryWriter writer;
    BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream, Encoding.UTF8, true); reader = new BinaryReader(stream, Encoding.UTF8, true); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZPackage value) => Write(value.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = reader.ReadInt32();
        if (length < 0 || length > stream.Length - stream.Position) throw new EndOfStreamException();
        return reader.ReadBytes(length);
    }
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public int Size() { writer.Flush(); return (int)stream.Length; }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public void SetPos(int position) { writer.Flush(); stream.Position = position; }

    internal void WriteValue(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException("Cannot send a value of type " + value?.GetType());
        }
    }

    internal object ReadValue(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Cannot receive a value of type " + type);
    }
}

/// <summary>Handlers by method name: arguments are read from a package in their declared order.</summary>
internal sealed class RpcTable
{
    readonly Dictionary<int, Delegate> handlers = new Dictionary<int, Delegate>();

    internal void Add(string name, Delegate handler) => handlers[name.GetStableHashCode()] = handler;

    internal static ZPackage Pack(object[] args)
    {
        var package = new ZPackage();
        foreach (var arg in args ?? Array.Empty<object>()) package.WriteValue(arg);
        return package;
    }

    internal bool Invoke(long sender, string name, ZPackage package)
    {
        if (!handlers.TryGetValue(name.GetStableHashCode(), out var handler)) return false;
        var types = handler.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
        var args = new object[types.Length + 1];
        args[0] = sender;
        package.SetPos(0);
        for (int i = 0; i < types.Length; i++) args[i + 1] = package.ReadValue(types[i]);
        try { handler.DynamicInvoke(args); }
        catch (TargetInvocationException error) { Debug.LogException(error.InnerException ?? error); }
        return true;
    }
}

/// <summary>Remote calls routed by peer and, optionally, to an object's network view.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    readonly RpcTable table = new RpcTable();
    readonly bool server;

    /// <summary>Stand-in only: calls that went to another peer, with their arguments.</summary>
    public readonly List<(long Target, ZDOID Zdo, string Method, object[] Args)> Sent = new List<(long, ZDOID, string, object[])>();

    static ZRoutedRpc() { EngineLoop.Resetting += () => instance = null; }

    public ZRoutedRpc(bool server) { this.server = server; instance = this; }

    public void Register(string name, Action<long> handler) => table.Add(name, handler);
    public void Register<T>(string name, Action<long, T> handler) => table.Add(name, handler);
    public void Register<T, U>(string name, Action<long, T, U> handler) => table.Add(name, handler);
    public void Register<T, U, V>(string name, Action<long, T, U, V> handler) => table.Add(name, handler);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> handler) => table.Add(name, handler);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => ZNet.instance && ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0L;

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, method, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string method, params object[] parameters) =>
        Route(ZDOMan.GetSessionID(), targetPeerID, targetZDO, method, parameters);

    /// <summary>Stand-in only: delivers a call here as if another peer had sent it.</summary>
    public void InvokeAs(long sender, long targetPeerID, ZDOID targetZDO, string method, params object[] parameters) =>
        Route(sender, targetPeerID, targetZDO, method, parameters);

    void Route(long sender, long target, ZDOID zdo, string method, object[] parameters)
    {
        var package = RpcTable.Pack(parameters);
        long self = ZDOMan.GetSessionID();
        if (target != self && target != Everybody) { Sent.Add((target, zdo, method, parameters)); return; }
        if (target == Everybody && ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPeers()) Sent.Add((peer.m_uid, zdo, method, parameters));
        if (zdo == ZDOID.None) { table.Invoke(sender, method, package); return; }
        var view = ZNetScene.instance ? ZNetScene.instance.FindView(zdo) : null;
        if (view) view.rpcs.Invoke(sender, method, package);
    }
}

/// <summary>The link between a scene object and its saved ZDO, with the object's RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO initZDO;
    ZDO zdo;
    internal readonly RpcTable rpcs = new RpcTable();

    static ZNetView() { EngineLoop.Resetting += () => { m_forceDisableInit = false; initZDO = null; }; }

    void Awake()
    {
        if (m_forceDisableInit) return;
        if (initZDO != null)
        {
            zdo = initZDO;
            initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            zdo.SetRotation(transform.rotation);
        }
        if (zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(zdo, this);
    }

    void OnDestroy()
    {
        if (zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(zdo, this);
    }

    public string GetPrefabName()
    {
        var text = gameObject.name;
        int clone = text.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? text.Substring(0, clone) : text;
    }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null && zdo.IsValid();
    public bool IsOwner() => IsValid() && zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => zdo = null;

    public void Register(string name, Action<long> handler) => rpcs.Add(name, handler);
    public void Register<T>(string name, Action<long, T> handler) => rpcs.Add(name, handler);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, method, parameters);
    }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, zdo.m_uid, method, parameters);
    }

    /// <summary>Removes the object and, when owned here, its saved ZDO.</summary>
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);
}

/// <summary>The scene: prefabs by name, and the live objects of saved ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    static ZNetScene() { EngineLoop.Resetting += () => instance = null; }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Stand-in only: adds a prefab that saved ZDOs may name.</summary>
    public void Register(GameObject prefab)
    {
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var current) && (current == view || !current)) m_instances.Remove(zdo);
    }
    internal ZNetView FindView(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    }

    public GameObject FindInstance(ZDOID id) { var view = FindView(id); return view ? view.gameObject : null; }
    public ZNetView FindInstance(ZDO zdo) => zdo == null ? null : FindView(zdo.m_uid);

    public void Destroy(GameObject target)
    {
        var view = target ? target.GetComponent<ZNetView>() : null;
        if (view && view.IsValid() && view.IsOwner())
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        if (target) UnityEngine.Object.Destroy(target);
    }

    /// <summary>Creates the objects of saved ZDOs that have none, in list order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // This creates every missing object in a single pass, whereas the game spreads object
        // creation over frames with a cap per frame.
        foreach (var zdo in currentNearObjects.Concat(currentDistantObjects).ToArray())
        {
            if (zdo == null || !zdo.IsValid() || m_instances.TryGetValue(zdo, out var live) && live) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.initZDO = zdo;
            try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { ZNetView.initZDO = null; }
        }
    }

    /// <summary>Destroys the objects whose ZDO is in neither list; the ZDOs stay saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects.Concat(currentDistantObjects));
        foreach (var pair in m_instances.ToArray())
        {
            if (keep.Contains(pair.Key)) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value) { pair.Value.ResetZDO(); UnityEngine.Object.DestroyImmediate(pair.Value.gameObject); }
        }
    }

    /// <summary>Stand-in only: unloads every object but those of the given ZDOs (the local player's).</summary>
    public void UnloadArea(params ZDO[] keep) => RemoveObjects(new List<ZDO>(keep), new List<ZDO>());

    /// <summary>Stand-in only: creates the objects of the saved ZDOs around a point.</summary>
    public void LoadArea(Vector3 centre, float radius) => CreateObjects(ZDOMan.instance.FindNear(centre, radius), new List<ZDO>());
}
