// Stands in for the game's network layer (ZNet, ZNetPeer, ZRpc, ZRoutedRpc, ZPackage) in one
// process: this process hosts the world, the other players are peers on simulated connections,
// and a routed message for a peer is printed as "[to <name>] <method> <parameters>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Everything runs in this process: StartServer makes the host's uid, ZDOMan and a server
/// ZRoutedRpc, and Connect adds a peer with a fresh uid that owns its new Player ZDO. NewUID
/// truncates NextDouble times int.MaxValue and adds 1, so uids run from 1 to int.MaxValue and never
/// equal Everybody (0), which IsReady also treats as unset. InvokeRoutedRPC serializes its
/// parameters, and Route prints them for every peer other than the sender that the target matches.
/// It then runs the handler registered under the name's stable hash only when the target is
/// Everybody or the host, reading the arguments back in the registered types' order.
/// </summary>
public interface ISocket
{
    string GetHostName();
}

/// <summary>A connection's socket: the host name is the peer's platform id.</summary>
public class ZSocket : ISocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    // A connection: RpcGuard tells peers apart by which ZRpc a message came in on.
    public ZRpc(ISocket socket) { }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                case ZPackage z: pkg.Write(z); break;
                case ZDOID id: pkg.Write(id); break;
                case Vector3 v: pkg.Write(v); break;
                default: throw new ArgumentException("a routed parameter of type " + p?.GetType().Name + " cannot be sent");
            }
        }
    }

    internal static object Deserialize(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        throw new ArgumentException("a routed parameter of type " + type.Name + " cannot be read");
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    private static long s_uid;
    private static World s_world;
    private static readonly System.Random s_random = new System.Random();

    private bool m_isServer;
    private bool m_isDedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Host names (platform ids) of the admins.</summary>
    public List<string> m_adminList = new List<string>();

    private void Awake() { instance = this; }

    public static World World => s_world;
    public static long GetUID() => s_uid;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetPeerByPlayerName(string name) => m_peers.Find(p => p.m_playerName == name);

    /// <summary>The local player unless dedicated, then each ready peer's character.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!m_isDedicated && Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = Player.m_localPlayer.GetZDOID() });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
        return list;
    }

    /// <summary>The host starts the world with this process as its server.</summary>
    public void StartServer(World world, bool dedicated)
    {
        s_world = world;
        s_uid = NewUID();
        m_isServer = true;
        m_isDedicated = dedicated;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(true);
    }

    /// <summary>Another player connects: a peer with its own uid and a character in the world.</summary>
    public ZNetPeer Connect(string name, bool female, string hostName)
    {
        var peer = new ZNetPeer(new ZSocket(hostName), false) { m_uid = NewUID(), m_playerName = name };
        Player character = Player.Create(name, female);
        character.m_nview.GetZDO().SetOwner(peer.m_uid);
        peer.m_characterID = character.GetZDOID();
        m_peers.Add(peer);
        return peer;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
        Player character = Player.GetAllPlayers().Find(p => p.m_nview.GetZDO() == z);
        if (z != null) ZDOMan.instance.DestroyZDO(z);
        if (character != null) Destroy(character.gameObject);
    }

    private static long NewUID() => (long)(s_random.NextDouble() * int.MaxValue) + 1;

    /// <summary>
    /// Save has an empty body here, while the game's ZNet.Save writes the world to disk.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() { }

    /// <summary>Ends the session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_peers.Clear();
        s_world = null;
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private sealed class Method
    {
        public string Name;
        public Type[] Types;
        public Action<long, object[]> Call;
    }

    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<int, Method> m_functions = new Dictionary<int, Method>();

    public ZRoutedRpc(bool server) { m_server = server; }

    public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, (T)a[0]), typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, a) => f(s, (T)a[0], (U)a[1]), typeof(T), typeof(U));

    private void Add(string name, Action<long, object[]> call, params Type[] types) =>
        m_functions[name.GetStableHashCode()] = new Method { Name = name, Types = types, Call = call };

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        long server = m_server ? ZNet.GetUID() : ZNet.instance.GetPeers()[0].m_uid;
        InvokeRoutedRPC(server, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_senderPeerID = ZNet.GetUID(), m_targetPeerID = targetPeerID, m_methodHash = methodName.GetStableHashCode() };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        Route(data, methodName + " " + string.Join(" ", parameters.Select(Show).ToArray()));
    }

    /// <summary>The game's handler of a routed message arriving over a peer's connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        string name = m_functions.TryGetValue(data.m_methodHash, out Method m) ? m.Name : data.m_methodHash.ToString();
        Route(data, name + " (" + data.m_parameters.Size() + " bytes)");
    }

    private void Route(RoutedRPCData data, string shown)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
            if (peer.m_uid != data.m_senderPeerID && (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid))
                System.Console.WriteLine("[to " + peer.m_playerName + "] " + shown);
        if (data.m_targetPeerID != Everybody && data.m_targetPeerID != ZNet.GetUID()) return;
        if (!m_functions.TryGetValue(data.m_methodHash, out Method method)) return;
        var pkg = new ZPackage(data.m_parameters.GetArray());
        object[] args = method.Types.Select(t => ZRpc.Deserialize(t, pkg)).ToArray();
        method.Call(data.m_senderPeerID, args);
    }

    private static string Show(object p) => p is ZPackage z ? "(" + z.Size() + " bytes)" : Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
}

namespace Splatform
{
    /// <summary>A platform user id, written "Platform_userid".</summary>
    public struct PlatformUserID
    {
        public readonly string m_platform;
        public readonly string m_userID;

        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }

        public override string ToString() => m_platform + "_" + m_userID;

        public static bool TryParse(string value, out PlatformUserID userID)
        {
            int at = value?.IndexOf('_') ?? -1;
            userID = at > 0 && at < value.Length - 1 ? new PlatformUserID(value.Substring(0, at), value.Substring(at + 1)) : default;
            return at > 0 && at < value.Length - 1;
        }
    }
}

public class UserInfo
{
    private static readonly UserInfo s_local = new UserInfo();
    public Splatform.PlatformUserID UserId;
    public static UserInfo GetLocalUser() => s_local;
}
