using System;

namespace LordsLadies.Reputation
{
    /// <summary>
    /// Fame, karma and notoriety: registers the commands (llrep, sins) and ticks the client and
    /// server sides - the store beside each world, the kill awards from creature-reputation.json,
    /// the murder counts and the plates.
    /// </summary>
    internal static class ReputationModule
    {
        /// <summary>
        /// Set once and never cleared: they only silence repeat error logs, and both sides are
        /// still ticked after a failure.
        /// </summary>
        static bool _clientFailed, _serverFailed;

        internal static void Start()
        {
            // Any exception is logged here and never reaches the caller.
            try
            {
                ReputationCommands.Register();
                Plugin.Log.LogInfo(
                    $"[reputation] fame, karma and notoriety {(LordsConfig.RepEnabled.Value ? "on" : "OFF (02 Reputation / Enabled)")}: a server store beside each world, kill awards from creature-reputation.json, murder counts, the plates, commands llrep and sins");
            }
            catch (Exception ex) { Plugin.Log.LogError($"[reputation] could not start: {ex}"); }
        }

        internal static void Tick(float dt)
        {
            try { ReputationClient.Tick(dt); }
            catch (Exception ex) { if (!_clientFailed) Plugin.Log.LogError($"[reputation] client: {ex}"); _clientFailed = true; }
            // Separate try block, so a client exception still lets the server side tick this
            // frame.
            try { ReputationServer.Tick(dt); }
            catch (Exception ex) { if (!_serverFailed) Plugin.Log.LogError($"[reputation] server: {ex}"); _serverFailed = true; }
        }
    }
}
