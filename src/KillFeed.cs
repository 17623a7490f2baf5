/*
 * Defines the PvP kill record that is serialized into a ZPackage, and the BepInEx plugin that
 * applies Harmony patches, registers chat commands, and manages the client kill-feed HUD across
 * world start and exit. On a dedicated server, world start tears down any HUD and removes the
 * client-only combat patches. On a client, world start ensures a config watcher and a HUD, then
 * resets the HUD session. Received kills go to the HUD unless it is missing or hidden.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace SolvoNo.PvpKillFeed
{
    public enum HudAnchor { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

    /// <summary>
    /// One confirmed PvP death. Player names are capped at
    /// <see cref="MaxNameChars"/> when written to a ZPackage.
    /// Colors travel as packed 0xRRGGBB ints.
    /// </summary>
    public struct PvpKillEvent
    {
        /// <summary>
        /// Applied only by WriteName; Read takes strings at whatever length the package holds.
        /// </summary>
        public const int MaxNameChars = 32;

        public string Killer;
        public string Victim;
        public long VictimId;
        public int KillerRgb;
        public int VictimRgb;

        public Color KillerColor => Unpack(KillerRgb);
        public Color VictimColor => Unpack(VictimRgb);

        /// <summary>
        /// Field order (two strings, a long, two ints) must match Read exactly, or every later
        /// field is misread.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            WriteName(pkg, Killer);
            WriteName(pkg, Victim);
            pkg.Write(VictimId);
            pkg.Write(KillerRgb);
            pkg.Write(VictimRgb);
        }

        public static PvpKillEvent Read(ZPackage pkg)
        {
            return new PvpKillEvent
            {
                Killer = pkg.ReadString(),
                Victim = pkg.ReadString(),
                VictimId = pkg.ReadLong(),
                KillerRgb = pkg.ReadInt(),
                VictimRgb = pkg.ReadInt(),
            };
        }

        /// <summary>
        /// Alpha is dropped and each channel is clamped to a byte, so HDR values above 1 saturate.
        /// Example: Color(1, 0.5, 0) gives r=255, g=RoundToInt(127.5)=128, b=0, which packs to
        /// 0xFF8000.
        /// </summary>
        public static int Pack(Color c)
        {
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Each byte is masked, so bits above 24 are ignored and alpha is always 1. Example:
        /// 0xFF8000 unpacks to (1, 128/255≈0.502, 0, 1).
        /// </summary>
        public static Color Unpack(int rgb)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        private static void WriteName(ZPackage pkg, string name)
        {
            // Null and empty both go out as an empty string, so Read always gets a string back.
            if (string.IsNullOrEmpty(name))
            {
                pkg.Write(string.Empty);
                return;
            }

            // The cut counts UTF-16 chars, not bytes.
            pkg.Write(name.Length > MaxNameChars ? name.Substring(0, MaxNameChars) : name);
        }
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(GuildColor.GuildsPluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.solvono.pvpkillfeed";
        public const string PluginName = "PvP Kill Feed";
        public const string PluginVersion = "1.2.0";

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        public KillFeedConfig FeedConfig { get; private set; }
        public KillFeedHud Hud { get; private set; }

        private Harmony _harmony;
        private ConfigFileWatcher _configWatcher;
        private bool _assetsLoaded;
        /// <summary>
        /// Makes UnpatchClientCombatHooks one-shot across repeated world starts.
        /// </summary>
        private bool _clientHooksRemoved;

        // Before ZNet exists, report client mode.
        public static bool IsDedicatedServer()
        {
            ZNet net = ZNet.instance;
            return net != null && net.IsDedicated();
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            FeedConfig = new KillFeedConfig(Config);

            // A failed command registration is only logged and does not stop patching.
            try { ChatCommands.Register(); }
            catch (Exception ex) { Log.LogWarning("Kill feed commands were not registered: " + ex.Message); }

            _harmony = new Harmony(PluginGUID);
            // Applies every [HarmonyPatch] class in this assembly, including the combat hooks that
            // servers later remove.
            _harmony.PatchAll();
            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            TeardownClientHud();
            Network.ResetSession();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// IsDedicatedServer reports false until ZNet exists, so this branch is only reliable once
        /// the network instance is up.
        /// </summary>
        public void OnWorldStart()
        {
            if (IsDedicatedServer())
            {
                TeardownClientHud();
                UnpatchClientCombatHooks();
                Log.LogInfo("Dedicated server: kill feed UI disabled.");
                return;
            }

            EnsureConfigWatcher();
            EnsureClientHud();
            if (Hud != null) Hud.ResetSession();
        }

        public void OnWorldExit()
        {
            // Keeps the HUD component and releases only its world UI. Full removal happens in
            // TeardownClientHud.
            if (Hud != null) Hud.ReleaseWorldUi();
        }

        public void OnPvpKillReceived(PvpKillEvent ev)
        {
            // Events that arrive while the HUD is absent or hidden are dropped, not queued.
            if (IsDedicatedServer() || Hud == null || Hud.LocalHidden) return;
            Hud.Push(ev);
        }

        private void EnsureClientHud()
        {
            if (IsDedicatedServer()) return;
            // Assets load once per plugin lifetime, even if the HUD is later destroyed and
            // re-created.
            if (!_assetsLoaded) { KillFeedAssets.Load(); _assetsLoaded = true; }
            if (Hud == null)
            {
                Hud = gameObject.AddComponent<KillFeedHud>();
                Hud.Configure(FeedConfig);
            }

            // Runs on every world start, so an existing HUD rebinds to the new world's GUI.
            Hud.BindGui();
        }

        private void EnsureConfigWatcher()
        {
            // The null guard keeps repeated world starts from stacking OnConfigReloaded
            // subscriptions.
            if (_configWatcher != null || IsDedicatedServer()) return;
            _configWatcher = new ConfigFileWatcher(Config, 1000L);
            _configWatcher.OnConfigFileReloaded += OnConfigReloaded;
        }

        private void TeardownClientHud()
        {
            if (_configWatcher != null)
            {
                // Unsubscribed before the reference is dropped, so a later reload no longer
                // reaches this plugin.
                _configWatcher.OnConfigFileReloaded -= OnConfigReloaded;
                _configWatcher = null;
            }
            // Release runs before Destroy. Nulling Hud lets EnsureClientHud add a fresh component
            // next time.
            if (Hud != null) { Hud.Release(); Destroy(Hud); Hud = null; }
        }

        private void OnConfigReloaded()
        {
            if (Hud != null) Hud.RefreshLayout();
        }

        private void UnpatchClientCombatHooks()
        {
            if (_clientHooksRemoved || _harmony == null) return;
            // Set before unpatching, so a failure partway through is not retried.
            _clientHooksRemoved = true;

            // Explicit parameter types pick the exact overload. A method that is not found yields
            // null, which Unpatch skips.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Unpatch(typeof(Character).GetMethod("RPC_Damage", flags, null, new[] { typeof(long), typeof(HitData) }, null));
            Unpatch(typeof(Character).GetMethod("SetHealth", flags, null, new[] { typeof(float) }, null));
            Unpatch(typeof(Player).GetMethod("OnDeath", flags, null, Type.EmptyTypes, null));
            Unpatch(typeof(Player).GetMethod("OnSpawned", flags, null, new[] { typeof(bool) }, null));
            Unpatch(typeof(Chat).GetMethod("InputText", flags, null, Type.EmptyTypes, null));
        }

        private void Unpatch(MethodInfo method)
        {
            // Passing this plugin's GUID removes only its own patches and leaves other mods'
            // patches on the method.
            if (method != null) _harmony.Unpatch(method, HarmonyPatchType.All, PluginGUID);
        }
    }
}
