// Stand-in for the game's networking: ZNet, peers, routed RPCs, packages, ZDOs, net views and the prefab scene (no game code; written from what src/ uses)
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();

    public void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            default: throw new ArgumentException("Cannot write " + value?.GetType());
        }
    }

    public object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        throw new ArgumentException("Cannot read " + type);
    }
}

public partial struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, byte[] value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_values[hash] = value;

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    /// <summary>The values as the network hands them to another client.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<int, object> pair in m_values)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value.GetType().FullName);
            pkg.WriteObject(pair.Value);
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int hash = pkg.ReadInt();
            m_values[hash] = pkg.ReadObject(Type.GetType(pkg.ReadString()));
        }
    }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_attackers = "attackers".GetStableHashCode();
}

public partial class ZDOMan
{
    /// <summary>
    /// The session ID is fixed at 1 and never changes, so every ZNet in this process shares it.
    /// ZDOs keep owner 1 unless SetOwner changes it, so IsOwner holds for them on server and
    /// clients alike. In the game, each client gets its own session ID.
    /// </summary>
    private static long s_sessionID = 1;
    private static uint s_nextID = 1;

    public static ZDOMan instance = new ZDOMan();

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, s_nextID++), prefabHash, position, s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        Init();
    }

    public void Init()
    {
        if (m_zdo != null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ResetZDO()
    {
        m_zdo = null;
    }

    // The view keeps its ZDO until its object is destroyed at the frame's end (what dies can still be read in its death).
    private void OnDestroy() => ResetZDO();
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        go.SetActive(true);
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    /// <summary>The machine at the other end: a client's own ZNet, in this process.</summary>
    public ZNet m_remote;
    public readonly List<string> m_received = new List<string>();

    public ZNetPeer(long uid, string playerName)
    {
        m_uid = uid;
        m_playerName = playerName;
    }
}

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    public Action<long> m_onNewPeer;

    private readonly bool m_server;
    private readonly long m_id;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZDOMan.GetSessionID();
        instance = this;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
            f(sender, (T1)pkg.ReadObject(typeof(T1)), (T2)pkg.ReadObject(typeof(T2)), (T3)pkg.ReadObject(typeof(T3)));
    }

    /// <summary>
    /// Delivery here is immediate and in-process. Each matching peer's m_received logs the method
    /// name, and that peer's own ZRoutedRpc runs the handler under RunAs before this call returns.
    /// In the game, the package goes over the network and the handler runs later on the receiving
    /// machine.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object p in parameters) pkg.WriteObject(p);
        byte[] data = pkg.GetArray();
        foreach (ZNetPeer peer in m_peers)
        {
            if (targetPeerID != Everybody && targetPeerID != peer.m_uid) continue;
            peer.m_received.Add(methodName);
            if (peer.m_remote != null) ZNet.RunAs(peer.m_remote, () => peer.m_remote.m_routedRpc.Dispatch(m_id, methodName, data));
        }
        if (targetPeerID == Everybody || targetPeerID == m_id) Dispatch(m_id, methodName, data);
    }

    private void Dispatch(long sender, string methodName, byte[] data)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, ZPackage> f)) f(sender, new ZPackage(data));
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal ZRoutedRpc m_routedRpc;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>A client joins: its own ZNet (not a server) wakes as the game wakes one, at the peer's other end.</summary>
    public ZNetPeer AddPeer(long uid, string playerName)
    {
        ZNet client = null;
        RunAs(null, () =>
        {
            GameObject go = new GameObject("_ZNet " + playerName);
            go.SetActive(false);
            client = go.AddComponent<ZNet>();
            client.m_isServer = false;
            go.SetActive(true);
        });
        ZNetPeer peer = new ZNetPeer(uid, playerName) { m_remote = client };
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
        return peer;
    }

    /// <summary>Runs <paramref name="action"/> on the machine of <paramref name="net"/>: its ZNet and routed RPC are the current ones.</summary>
    public static void RunAs(ZNet net, Action action)
    {
        ZNet oldNet = instance;
        ZRoutedRpc oldRpc = ZRoutedRpc.instance;
        instance = net;
        ZRoutedRpc.instance = net != null ? net.m_routedRpc : null;
        try { action(); }
        finally { instance = oldNet; ZRoutedRpc.instance = oldRpc; }
    }
}
