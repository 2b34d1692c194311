/*
 * Starts the add-on and drives it every frame. Awake sets up the settings, the discovery sync with
 * its RPC, the Harmony patches and a console command, and creates the codex panel and main menu
 * only when the game is not headless. Update rebuilds the registry whenever the loaded ObjectDB or
 * ZNetScene instance changes or the modded setting flips, at most once every five seconds. It then
 * ticks the sync, the menu and the panel, each in its own try block so that one failure does not
 * stop the others. ReloadRegistry is the only path that refreshes the registry and notifies the
 * sync and the tracker.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace VikingCodex
{
    [BepInPlugin(Guid, "Viking Codex", Version), BepInDependency(Jotunn.Main.ModGuid, "2.30.2"), NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.vikingcodex", Version = "1.0.9";
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Holds the last time each operation's warning was logged, keyed by operation name with
        /// ordinal comparison. It is static, so it is cleared in Awake.
        /// </summary>
        static readonly Dictionary<string, float> warningTimes = new Dictionary<string, float>(StringComparer.Ordinal);
        internal readonly Codex.CodexRegistry Registry = new Codex.CodexRegistry();
        internal readonly Codex.DiscoveryTracker Tracker = new Codex.DiscoveryTracker();
        internal VikingCodex.Configuration.ModSettings Settings;
        internal VikingCodex.Sharing.DiscoverySync Sync;
        Codex.UI.CodexPanel panel;
        Codex.UI.MainMenu mainMenu;
        Harmony harmony;
        ObjectDB database;
        ZNetScene scene;
        /// <summary>
        /// database, scene and registryModded record what the current registry was built from, and
        /// Update compares against them. retryAt throttles rebuild attempts.
        /// </summary>
        float retryAt; bool registryModded;

        void Awake()
        {
            Instance = this; Log = Logger;
            warningTimes.Clear(); Settings = new VikingCodex.Configuration.ModSettings(Config); Sync = new VikingCodex.Sharing.DiscoverySync(this);
            harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
            CommandManager.Instance.AddConsoleCommand(new VikingCodex.Compatibility.DiagnosticsCommand());
            if (!GUIManager.IsHeadless()) { panel = new Codex.UI.CodexPanel(this); mainMenu = new Codex.UI.MainMenu(); }
            Logger.LogInfo($"Viking Codex {Version}, protocol {Core.Protocol.Version}. Player runtime acceptance remains pending.");
        }

        internal void ReloadRegistry()
        {
            // Throws instead of building against missing game databases. Update catches the
            // exception and keeps the previous snapshot.
            if (!ObjectDB.instance || !ZNetScene.instance) throw new InvalidOperationException("A loaded world is required");
            Registry.Build(Settings.Modded.Value, Path.Combine(Paths.ConfigPath, "VikingCodex", "metadata"));
            // The stamps are recorded only after Build returns, so a failed build leaves them
            // stale and Update tries again after the delay.
            database = ObjectDB.instance; scene = ZNetScene.instance; registryModded = Settings.Modded.Value;
            Sync.RegistryChanged(); Tracker.Changed();
        }

        void Update()
        {
            Codex.AccuracyCapture.Tick();
            if (ObjectDB.instance && ZNetScene.instance && (database != ObjectDB.instance || scene != ZNetScene.instance || registryModded != Settings.Modded.Value) && Time.unscaledTime >= retryAt)
            {
                // The retry time is set before the attempt, so a rebuild that keeps failing runs
                // at most once every five seconds.
                retryAt = Time.unscaledTime + 5f;
                try { ReloadRegistry(); } catch (Exception e) { Warn("Registry rebuild failed; retaining previous snapshot", e); }
            }
            try { Sync.Tick(); } catch (Exception e) { Warn("Discovery synchronization", e); }
            try { mainMenu?.Tick(); } catch (Exception e) { mainMenu?.Dispose(); Warn("Codex main menu", e); }
            try { panel?.Tick(); } catch (Exception e) { panel?.RecoverFromError(); Warn("Codex interface", e); }
        }
        void OnDestroy() { try { mainMenu?.Dispose(); panel?.Dispose(); } finally { harmony?.UnpatchSelf(); Instance = null; } }
        /// <summary>
        /// Limits each operation to one warning per five seconds. For example, a warning at 10.0 s
        /// suppresses the same operation at 13.0 s but not at 15.0 s. The map is emptied once it
        /// holds more than 256 names, which bounds its size.
        /// </summary>
        internal static void Warn(string operation, Exception e) { float now = Time.unscaledTime; if (!warningTimes.TryGetValue(operation, out float last) || now - last >= 5f) { if (warningTimes.Count > 256) warningTimes.Clear(); warningTimes[operation] = now; Log?.LogWarning($"{operation}: {e.GetType().Name}: {e.Message}"); } }
    }
}
