// Stand-in for the game's networking in one process: ZDOs (values by hash, a data revision and an
// owner), ZDOMan, ZNetScene (prefabs, instances by ZDO), ZNetView (RPCs), ZRoutedRpc (local
// delivery; messages to other peers kept in Outbox, and the host can deliver one as if it came
// from another peer), ZPackage (real binary writing and reading) and ZNet (time).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1) break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public ZDOID m_uid;
    private long owner;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public uint DataRevision { get; private set; }

    internal ZDO(ZDOID id, int prefabHash, Vector3 pos, long ownerId)
    {
        m_uid = id; prefab = prefabHash; position = pos; owner = ownerId;
    }

    private void Changed() => DataRevision++;

    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public bool HasOwner() => owner != 0;
    public void SetOwner(long id) { if (owner == id) return; owner = id; Changed(); }
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) { position = pos; }
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) { rotation = rot; }

    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    private void Put(int hash, object value)
    {
        if (values.TryGetValue(hash, out object old) && Equals(old, value)) return;
        values[hash] = value;
        Changed();
    }

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, byte[] value) { values[hash] = value; Changed(); }
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public long GetLong(int hash, long fallback = 0L) => Get(hash, fallback);
    public bool GetBool(int hash, bool fallback = false) => values.TryGetValue(hash, out object v) && v is int i ? i != 0 : fallback;
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(hash, fallback);
    public byte[] GetByteArray(int hash, byte[] fallback = null) => Get(hash, fallback);
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>This process's peer id.</summary>
    public static long s_sessionID = 1;
    private uint nextId;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    /// <summary>Stand-in only: the ZDOs forced out to other peers, as (peer, id).</summary>
    public readonly List<(long Peer, ZDOID Id)> SentTo = new List<(long, ZDOID)>();

    /// <summary>
    /// This returns s_sessionID, which stays fixed unless a host assigns it. The game generates its
    /// session id at random on each run, so peers there do not share a predictable id.
    /// </summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, ++nextId), prefabHash, position, s_sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);
    /// <summary>
    /// Nothing is sent here: the pair is only appended to SentTo. The game queues the ZDO for that
    /// peer's next sync.
    /// </summary>
    public void ForceSendZDO(long peer, ZDOID id) => SentTo.Add((peer, id));

    public void FindObjects(Vector2i zone, List<ZDO> into, HashSet<ZoneSystem.SectorIndex> visited = null)
    {
        visited?.Add(new ZoneSystem.SectorIndex(zone));
        foreach (ZDO zdo in objects.Values)
            if (ZoneSystem.GetZone(zdo.GetPosition()) == zone) into.Add(zdo);
    }
}

public enum GlobalKeys { NoCraftCost = 25 }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    private readonly HashSet<GlobalKeys> keys = new HashSet<GlobalKeys>();

    public readonly struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly Vector2i Zone;
        public SectorIndex(Vector2i zone) { Zone = zone; }
        public bool Equals(SectorIndex other) => Zone == other.Zone;
        public override bool Equals(object obj) => obj is SectorIndex s && Equals(s);
        public override int GetHashCode() => Zone.GetHashCode();
    }

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool GetGlobalKey(GlobalKeys key) => keys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => keys.Add(key);
    public void RemoveGlobalKey(GlobalKeys key) => keys.Remove(key);
    private void Awake() { instance = this; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// This counts from a fixed start plus Time.time, so it restarts with the process. The game's
    /// ZNet time is kept in step with the server.
    /// </summary>
    public DateTime GetTime() => Epoch.AddSeconds(Time.time);
    public bool IsDedicated() => false;
    /// <summary>
    /// This is always true here, and IsDedicated is always false, so callers always take the
    /// listen-host path. The game's ZNet answers both from how the session was started.
    /// </summary>
    public bool IsServer() => true;
    private void Awake() { instance = this; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> byHash = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Stand-in only: prefabs handed in before Awake (the world's own and Jotunn's).</summary>
    public static readonly List<GameObject> Pending = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Pending) AddPrefab(prefab);
        foreach (GameObject prefab in Jotunn.Managers.PrefabManager.Instance.Registered()) AddPrefab(prefab);
        foreach (GameObject prefab in Jotunn.Managers.PieceManager.Instance.Registered()) AddPrefab(prefab);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode();
        if (byHash.ContainsKey(hash)) return;
        byHash[hash] = prefab;
        m_prefabs.Add(prefab);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => byHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (instances.TryGetValue(zdo, out ZNetView v) && v == (object)view) instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Stand-in only: every live networked object.</summary>
    public List<ZNetView> Instances() => new List<ZNetView>(instances.Values).FindAll(v => v);

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    [NonSerialized] private ZDO zdo;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null) return;
        // Every view makes a fresh ZDO, owned by this process, from its own position and prefab
        // name. The game's view instead adopts an existing ZDO when it is being instantiated for
        // one.
        zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        zdo.SetRotation(transform.rotation);
        ZNetScene.instance.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(zdo, this);
    }

    internal void ResetZDO() { zdo = null; }
    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    public void ClaimOwnership() { if (zdo != null && !zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = f;

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (zdo == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (zdo == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(target, zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, string method, ZPackage args)
    {
        if (rpcs.TryGetValue(method, out Delegate f)) ZRoutedRpc.Dispatch(f, sender, args);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    public sealed class Message
    {
        public long Sender;
        public long Target;
        public ZDOID TargetZDO;
        public string Method;
        public ZPackage Parameters;
    }

    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    /// <summary>Stand-in only: messages addressed to other peers, for a test or the host to read.</summary>
    public readonly List<Message> Outbox = new List<Message>();

    public void Register(string name, Action<long> f) => handlers[name] = f;
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = f;

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
        => InvokeRoutedRPC(target, ZDOID.None, method, parameters);

    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] parameters)
    {
        Message msg = new Message { Sender = ZDOMan.GetSessionID(), Target = target, TargetZDO = targetZDO, Method = method, Parameters = ZPackage.Pack(parameters) };
        // A message to Everybody is handled only on this peer and never reaches Outbox. The game's
        // router also sends such a message to every other peer.
        if (target != Everybody && target != ZDOMan.GetSessionID()) { Outbox.Add(msg); return; }
        Deliver(msg);
    }

    /// <summary>Stand-in only: hands a message to this peer as if sender had sent it.</summary>
    public void DeliverFrom(long sender, string method, params object[] parameters)
        => DeliverFrom(sender, ZDOID.None, method, parameters);

    public void DeliverFrom(long sender, ZDOID targetZDO, string method, params object[] parameters)
        => Deliver(new Message { Sender = sender, Target = ZDOMan.GetSessionID(), TargetZDO = targetZDO, Method = method, Parameters = ZPackage.Pack(parameters) });

    private void Deliver(Message msg)
    {
        msg.Parameters.SetPos(0);
        if (msg.TargetZDO.IsNone())
        {
            if (handlers.TryGetValue(msg.Method, out Delegate f)) Dispatch(f, msg.Sender, msg.Parameters);
            return;
        }
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(msg.TargetZDO) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null) view.HandleRPC(msg.Sender, msg.Method, msg.Parameters);
    }

    internal static void Dispatch(Delegate f, long sender, ZPackage args)
    {
        Type[] types = f.GetType().GetGenericArguments();
        object[] values = new object[types.Length];
        values[0] = sender;
        for (int i = 1; i < types.Length; i++) values[i] = args.ReadValue(types[i]);
        try { f.DynamicInvoke(values); }
        catch (TargetInvocationException e) { Debug.LogError("RPC failed: " + e.InnerException); }
    }
}

public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }

    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadFloat() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public int Size() { writer.Flush(); return (int)stream.Length; }
    public void SetPos(int pos) { writer.Flush(); stream.Position = pos; }

    internal static ZPackage Pack(object[] values)
    {
        ZPackage pkg = new ZPackage();
        foreach (object v in values)
        {
            switch (v)
            {
                case int i: pkg.Write(i); break;
                case uint u: pkg.Write(u); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case bool b: pkg.Write(b); break;
                case byte b8: pkg.Write(b8); break;
                case string s: pkg.Write(s); break;
                case byte[] bytes: pkg.Write(bytes); break;
                case ZDOID id: pkg.Write(id); break;
                case Vector3 vec: pkg.Write(vec); break;
                case Quaternion q: pkg.Write(q); break;
                case ZPackage p: pkg.Write(p); break;
                default: throw new ArgumentException("an RPC cannot carry " + v?.GetType().Name);
            }
        }
        pkg.SetPos(0);
        return pkg;
    }

    internal object ReadValue(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadFloat();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("an RPC cannot carry " + type.Name);
    }
}
