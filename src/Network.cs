/*
 * Sends kill events between peers over a routed RPC named PKF. Broadcast serializes an event and
 * sends it to target 0. OnRpc reads each event, drops a repeat of the same victim id within 2.5 s,
 * and passes the rest to the plugin. Two Harmony patches tie this to the world's life: Game.Start
 * starts the plugin's world state, clears caches and registers the handler, while ZNet.OnDestroy
 * ends it and forgets the registration so the next world's RPC instance gets its own.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SolvoNo.PvpKillFeed
{
    public static class Network
    {
        public const string RpcName = "PKF";
        private const float DedupSeconds = 2.5f;
        private const int MaxCache = 8;

        /// <summary>
        /// Registration is tracked by instance, so a new ZRoutedRpc gets the handler exactly once.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        private static readonly Dictionary<long, float> _recentVictims = new Dictionary<long, float>(MaxCache);
        /// <summary>
        /// Keys to remove are collected here first, because a Dictionary cannot be changed while a
        /// foreach is walking it.
        /// </summary>
        private static readonly List<long> _stale = new List<long>(MaxCache);

        public static void Broadcast(PvpKillEvent ev)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            ev.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
        }

        public static void OnRpc(long sender, ZPackage pkg)
        {
            // Only peers with a local player handle kills. A package that fails to read is ignored
            // without logging.
            if (pkg == null || Player.m_localPlayer == null || Plugin.Instance == null) return;
            PvpKillEvent ev;
            try { ev = PvpKillEvent.Read(pkg); }
            catch { return; }
            if (IsDuplicate(ev.VictimId)) return;
            Plugin.Instance.OnPvpKillReceived(ev);
        }

        public static void ResetSession()
        {
            _recentVictims.Clear();
            _stale.Clear();
            Patches.PlayerDeathPatch.ResetDebounce();
            Patches.CharacterDamagePatch.ClearCredit();
        }

        /// <summary>
        /// Example: victim 42 received at 10.0 s, again at 11.0 s, is a duplicate, and its time
        /// stays 10.0. At 12.6 s Prune removes the entry (12.6 − 10.0 ≥ 2.5) and the event is
        /// accepted.
        /// </summary>
        private static bool IsDuplicate(long victimId)
        {
            float now = UnityEngine.Time.unscaledTime;
            Prune(now);
            if (_recentVictims.TryGetValue(victimId, out float last) && now - last < DedupSeconds)
                return true;
            _recentVictims[victimId] = now;
            return false;
        }

        private static void Prune(float now)
        {
            if (_recentVictims.Count == 0) return;
            _stale.Clear();
            foreach (KeyValuePair<long, float> kv in _recentVictims)
                if (now - kv.Value >= DedupSeconds) _stale.Add(kv.Key);
            for (int i = 0; i < _stale.Count; i++) _recentVictims.Remove(_stale[i]);
            _stale.Clear();
            // If more than 8 recent victims remain after pruning, the whole cache is cleared,
            // which bounds its size; victims cleared this way no longer block repeats.
            if (_recentVictims.Count > MaxCache) _recentVictims.Clear();
        }

        private static void TryRegister()
        {
            ZRoutedRpc inst = ZRoutedRpc.instance;
            if (inst == null || _registeredRpc == inst) return;
            inst.Register<ZPackage>(RpcName, OnRpc);
            _registeredRpc = inst;
            if (Plugin.Log != null)
            {
                bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
                bool isDedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
                Plugin.Log.LogInfo("PKF registered. Server=" + isServer + " Dedicated=" + isDedicated);
            }
        }

        /// <summary>Start of the world session.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                if (Plugin.Instance != null)
                {
                    try { Plugin.Instance.OnWorldStart(); }
                    catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("Kill feed world start failed: " + e.Message); }
                }
                // The plugin's world start runs before caches are cleared and the handler is
                // registered, and its failure is only logged so those steps still run.
                ResetSession();
                TryRegister();
            }
        }

        /// <summary>Cleanly tear down HUD + registration when the world server is destroyed.</summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class ZNetDestroyPatch
        {
            private static void Prefix()
            {
                if (Plugin.Instance != null)
                {
                    try { Plugin.Instance.OnWorldExit(); }
                    catch (System.Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("Kill feed world exit failed: " + e.Message); }
                }
                // Forgetting the instance lets TryRegister register on the next world's
                // ZRoutedRpc.
                _registeredRpc = null;
                ResetSession();
            }
        }
    }
}
