using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LordsLadies.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordsLadies.Tests
{
    /// <summary>
    /// The plugin is static, so it is loaded once, in a folder of its own, as the example loads
    /// it. Each case gets its settings back at their defaults, a fresh world hosted by Ann, and
    /// what the game prints.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly string LoadLog;
        private static readonly TextWriter Stdout = System.Console.Out;
        private static int s_worlds;

        protected readonly StringWriter Out = new StringWriter();
        protected string WorldName;

        static HostTest()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lordsladies-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            var load = new StringWriter();
            System.Console.SetOut(load);
            Host.LoadPlugin();
            System.Console.SetOut(Stdout);
            LoadLog = load.ToString();
        }

        protected HostTest()
        {
            System.Console.SetOut(Out);
            ConfigFile cfg = Plugin.Instance.Config;
            foreach (ConfigDefinition d in cfg.Keys.ToList()) cfg[d].BoxedValue = cfg[d].DefaultValue;
            StartWorld(false);
        }

        /// <summary>A new world hosted by Ann; havens, when given, is the world's safe havens file.</summary>
        protected void StartWorld(bool female, string havens = null)
        {
            WorldName = "World" + ++s_worlds;
            if (havens != null)
            {
                Directory.CreateDirectory(WorldsPath(""));
                File.WriteAllText(WorldsPath(WorldName + ".lordsladies-havens.json"), havens);
            }
            Host.StartWorld("Ann", female, WorldName);
        }

        public void Dispose() => System.Console.SetOut(Stdout);

        protected string Text => Out.ToString();

        protected void Lines(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
        }

        protected static string WorldsPath(string file) => Path.Combine(Environment.CurrentDirectory, "worlds_local", file);

        protected static long IdOf(string name) => Player.GetAllPlayers().Find(p => p.GetPlayerName() == name).GetPlayerID();

        protected static ZNetPeer PeerOf(string name) => ZNet.instance.GetPeerByPlayerName(name);

        /// <summary>A routed message arriving over a peer's connection, as the game receives it.</summary>
        protected static void FromPeer(ZNetPeer peer, long sender, string method, params object[] parameters)
        {
            var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = ZNet.GetUID(), m_methodHash = method.GetStableHashCode() };
            ZRpc.Serialize(parameters, ref data.m_parameters);
            var pkg = new ZPackage();
            data.Serialize(pkg);
            ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, new ZPackage(pkg.GetArray()));
        }
    }
}
