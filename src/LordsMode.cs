using System;
using HarmonyLib;

namespace LordsLadies;

/// <summary>
/// Whether the server runs this mod.
///
/// Active is true once the server welcomes the connection, and false on any
/// server without the mod. Changed tells the listeners, rather than each one
/// polling.
/// </summary>
public static class LordsMode
{
    public static bool Active { get; private set; }

    public static event Action<bool> Changed;

    internal static void Set(bool on)
    {
        // Changed fires only when the value really changes, so the welcome that follows every
        // spawn does not notify listeners again.
        if (Active == on) return;
        Active = on;
        Plugin.Log?.LogInfo($"[lords-mode] {(on ? "on" : "off")}");
        // Taken into a local first, so a listener added or removed meanwhile cannot make this null
        // or change the list being walked.
        var handlers = Changed;
        if (handlers == null) return;
        // Each listener runs on its own, so one that throws does not keep the rest from hearing
        // the change.
        foreach (Action<bool> h in handlers.GetInvocationList())
        {
            try { h(on); }
            catch (Exception e) { Plugin.Log?.LogError($"[lords-mode] a listener failed: {e}"); }
        }
    }
}

internal static class LordsHandshake
{
    internal const string HelloRpc = "weldevex.lordsladies.hello";
    internal const string WelcomeRpc = "weldevex.lordsladies.welcome";

    private static bool _welcomed;
    private static ZRoutedRpc _registeredOn;

    /// <summary>
    /// Register the handshake's own RPCs, once per routed-rpc instance.
    ///
    /// This has to run before we announce ourselves on OnSpawned, and it must
    /// not be gated on the mode being active: the very message that turns it
    /// on arrives afterwards. It is tracked per instance rather than with a
    /// one-time flag, so a new routed-rpc instance gets its handlers too.
    /// </summary>
    internal static void EnsureRegistered()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == _registeredOn) return;
        // A new instance means a new session, so the version line is logged again on its first
        // welcome.
        _welcomed = false;
        try
        {
            rpc.Register<string>(HelloRpc, (long sender, string version) => RPC_Hello(sender, version));
            rpc.Register<string>(WelcomeRpc, (long sender, string version) => RPC_Welcome(sender, version));
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"[handshake] register failed; reputation cannot start in this session: {e.Message}");
        }
        // Recorded even when registering failed, so it is not tried again on this instance.
        _registeredOn = rpc;
    }

    private static void RPC_Hello(long sender, string version)
    {
        try
        {
            // The hello is sent to 0L rather than to a chosen peer, so this check is what keeps
            // anything but the server from answering.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The reply goes only to the peer that said hello.
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, WelcomeRpc, "0.2.0");
        }
        catch (Exception e) { Plugin.Log?.LogError($"[handshake] hello failed: {e}"); }
    }

    private static void RPC_Welcome(long sender, string version)
    {
        try
        {
            // Set(true) every time a server answers, whether or not we already
            // had one: the flag must follow the server that is talking now.
            if (!_welcomed)
            {
                _welcomed = true;
                Plugin.Log?.LogInfo($"[handshake] welcomed by a server on Lords & Ladies {version}");
                // A different version only warns; the mode turns on regardless.
                if (version != "0.2.0")
                    Plugin.Log?.LogWarning($"[handshake] server is {version}, this client is 0.2.0");
            }
            LordsMode.Set(true);
        }
        catch (Exception e) { Plugin.Log?.LogError($"[handshake] welcome failed: {e}"); }
    }

    private static void Leave()
    {
        _welcomed = false;
        // Shutdown ends the session: the next server must welcome this client before the mode is
        // on again.
        LordsMode.Set(false);
    }

    /// <summary>
    /// The hello to the server: "I am here, does this mod apply?".
    ///
    /// Sent on every spawn of the local player, because a spawn may mean a new
    /// session, and the server's reply decides whether the mode is on.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class SpawnPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            try
            {
                // OnSpawned runs for every Player; only the local one speaks for this client.
                if (__instance != Player.m_localPlayer) return;
                // Registered before the hello goes out, so the handler is in place when the
                // welcome comes back.
                LordsHandshake.EnsureRegistered();
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, HelloRpc, "0.2.0");
            }
            catch (Exception e) { Plugin.Log?.LogError($"[handshake] hello not sent: {e}"); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ShutdownPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { LordsHandshake.Leave(); }
            catch (Exception e) { Plugin.Log?.LogError($"[handshake] leave failed: {e}"); }
        }
    }
}
