/*
 * Tracks which player landed the lethal hit on the local player and broadcasts a PvP kill event
 * when the local player dies. The credit lives in static fields on CharacterDamagePatch. The
 * RPC_Damage postfix sets it, and it is cleared by a SetHealth above 0, a local respawn, or the
 * death prefix, whether or not that prefix broadcasts. Broadcasts are debounced by a two-second
 * window of unscaled time.
 */
using HarmonyLib;
using UnityEngine;

namespace SolvoNo.PvpKillFeed.Patches
{
    // Records a player attacker when a hit takes the local player from above
    // 0 HP to 0. Credit persists until confirmed death, a later HP update
    // above 0, or local respawn.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class CharacterDamagePatch
    {
        /// <summary>
        /// Shared by all four patch classes; these fields only ever describe the local player.
        /// </summary>
        internal static bool HasConfirmedKiller;
        internal static string ConfirmedKillerName;
        internal static int ConfirmedKillerRgb;

        /// <summary>
        /// __state carries the pre-hit condition to Postfix: true only if the local player was
        /// alive and no credit was held yet.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null || __instance != Player.m_localPlayer || hit == null) return;
            if (HasConfirmedKiller || __instance.GetHealth() <= 0f) return;
            __state = true;
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // Credit exists but the player is still alive, so the earlier lethal hit did not
            // stick.
            if (HasConfirmedKiller && __instance.GetHealth() > 0f)
            {
                ClearCredit();
                return;
            }

            // Records only a hit that took health from above 0 (checked in Prefix) to 0 or below.
            if (!__state || HasConfirmedKiller || hit == null || __instance.GetHealth() > 0f) return;

            var player = hit.GetAttacker() as Player;
            // Non-player attackers and self-damage give no credit.
            if (player == null || player == __instance) return;

            string name = NameResolver.OfPlayer(player);
            if (string.IsNullOrEmpty(name)) return;

            HasConfirmedKiller = true;
            ConfirmedKillerName = name;
            // Colour is captured at hit time, not at death.
            ConfirmedKillerRgb = GuildColor.RgbFor(player);
        }

        internal static void ClearCredit()
        {
            HasConfirmedKiller = false;
            ConfirmedKillerName = null;
            ConfirmedKillerRgb = GuildColor.WhiteRgb;
        }
    }

    // Any later player HP update above 0 means the victim survived the hit that
    // set credit — clear so a follow-up hit cannot consume it.
    [HarmonyPatch(typeof(Character), "SetHealth")]
    public static class CharacterSetHealthCreditReset
    {
        private static void Postfix(Character __instance)
        {
            if (!CharacterDamagePatch.HasConfirmedKiller || __instance == null
                || __instance != Player.m_localPlayer) return;
            // Runs after the update, so a heal or revive back above 0 cancels the pending credit.
            if (__instance.GetHealth() > 0f) CharacterDamagePatch.ClearCredit();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class PlayerSpawnedCreditReset
    {
        private static void Postfix(Player __instance)
        {
            // Respawn always starts with no credit.
            if (__instance != null && __instance == Player.m_localPlayer) CharacterDamagePatch.ClearCredit();
        }
    }

    // Broadcasts before the vanilla death handling runs.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathPatch
    {
        /// <summary>
        /// Seconds of unscaled time.
        /// </summary>
        private const float BroadcastCooldown = 2f;
        /// <summary>
        /// Far in the past, so the first death is never inside the cooldown.
        /// </summary>
        private static float _lastBroadcastTime = -999f;

        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // Requires both the flag and a non-empty name before building an event.
            bool hasKiller = CharacterDamagePatch.HasConfirmedKiller
                             && !string.IsNullOrEmpty(CharacterDamagePatch.ConfirmedKillerName);
            if (!hasKiller)
            {
                CharacterDamagePatch.ClearCredit();
                return;
            }

            // unscaledTime ignores time-scale changes, so pauses or slow-motion do not stretch the
            // window.
            float now = Time.unscaledTime;
            // Example: a broadcast at 100.0 and a death at 101.5 give a difference of 1.5, which
            // is under 2, so that death is skipped and its credit cleared.
            if (now - _lastBroadcastTime < BroadcastCooldown)
            {
                CharacterDamagePatch.ClearCredit();
                return;
            }

            string victim = NameResolver.OfPlayer(__instance);
            if (string.IsNullOrEmpty(victim)) { CharacterDamagePatch.ClearCredit(); return; }

            // The timestamp advances only when a broadcast actually happens.
            _lastBroadcastTime = now;

            var ev = new PvpKillEvent
            {
                Killer = CharacterDamagePatch.ConfirmedKillerName,
                Victim = victim,
                VictimId = __instance.GetPlayerID(),
                KillerRgb = CharacterDamagePatch.ConfirmedKillerRgb,
                VictimRgb = GuildColor.RgbFor(__instance),
            };

            Network.Broadcast(ev);
            // Cleared after sending, so the next death needs a fresh lethal hit.
            CharacterDamagePatch.ClearCredit();
        }

        /// <summary>
        /// Restores the first-death state so the next death is not debounced.
        /// </summary>
        internal static void ResetDebounce() => _lastBroadcastTime = -999f;
    }
}
