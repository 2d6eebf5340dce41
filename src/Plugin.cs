using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>
    /// Plugin entry. Adds search, layers and a panel to the large map, and keeps the world
    /// data up to date on dedicated servers.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "eldero.ValheimNavigator";
        public const string ModName = "ValheimNavigator";
        public const string ModVersion = "0.2.3";
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LogCounters;
        internal static ConfigEntry<float> AutoMarkMeters;
        private static bool _dedicatedWarned;

        // Terrain edits and location shaping run on a dedicated server too. A failure there is
        // warned about once and must not take the server's plugin update down with it.
        private static void DedicatedTerrain()
        {
            try
            {
                TerrainEdits.Tick();
                LocationShaping.Tick();
            }
            catch (Exception e)
            {
                // The flag is never cleared, so only the first failure is logged, and only its
                // message, while ticks keep being tried.
                if (!_dedicatedWarned)
                {
                    _dedicatedWarned = true;
                    Log.LogWarning("terraforming and location ground for guests unavailable on this server: " + e.Message);
                }
            }
        }

        private void Update()
        {
            // World sync and map sharing run whether or not Enabled is on, on servers and clients
            // alike.
            WorldSync.Tick();
            MapShare.Tick();
            // A dedicated server has no map, so only the world data is kept up to date there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                if (Enabled.Value)
                {
                    KnownWorld.Tick();
                    Tombstones.Tick();
                    DedicatedTerrain();
                }
                return;
            }
            Session.Tick(Time.deltaTime);
            if (Enabled.Value)
            {
                ExplorerArea.Tick();
                KnownWorld.Tick();
                Navigator.Tick();
                Tombstones.Tick();
                ShipHulls.Tick();
            }
            // Outside the Enabled check, so background terrain and route work keep going with the
            // mod switched off.
            FineTerrain.Tick();
            RouteStore.Tick();
        }

        /// <summary>
        /// Copies the settings file and the config folder of the mod's earlier name, MapSearch,
        /// when the new ones do not exist yet.
        /// </summary>
        private void Migrate()
        {
            try
            {
                string configs = Paths.ConfigPath;
                string oldGuid = System.IO.Path.Combine(configs, "eldero.MapSearch" + ".cfg");
                // An existing settings file is never overwritten.
                if (!System.IO.File.Exists(Config.ConfigFilePath) && System.IO.File.Exists(oldGuid))
                {
                    System.IO.File.Copy(oldGuid, Config.ConfigFilePath);
                    // Config read its file when the plugin was created, so the copied file must be
                    // loaded again.
                    Config.Reload();
                    Logger.LogInfo("settings copied from eldero.MapSearch.cfg");
                }
                string oldFolder = System.IO.Path.Combine(configs, "MapSearch");
                string newFolder = System.IO.Path.Combine(configs, ModName);
                // Only the top level of the old folder is copied, and only when the new folder
                // does not exist yet.
                if (!System.IO.Directory.Exists(newFolder) && System.IO.Directory.Exists(oldFolder))
                {
                    System.IO.Directory.CreateDirectory(newFolder);
                    foreach (string file in System.IO.Directory.GetFiles(oldFolder))
                        System.IO.File.Copy(file, System.IO.Path.Combine(newFolder, System.IO.Path.GetFileName(file)));
                    Logger.LogInfo("done lists and spawn radii copied from config\\MapSearch");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("settings from MapSearch could not be copied: " + e.Message);
            }
        }

        private void Awake()
        {
            Log = Logger;
            // Migration runs before any Bind so the copied values are the ones read.
            Migrate();
            Sections.MoveOld(Config);
            Enabled = Config.Bind("01 - General", "Enabled", true, "Search and filters on the large map. Off: the mod does nothing.");
            LogCounters = Config.Bind("10 - Debug", "LogCounters", false, "Write the index counts and build times to the log.");
            AutoMarkMeters = Config.Bind("04 - Markers", "AutoMarkMeters", 25f, new ConfigDescription(
                "The distance in meters at which a searched location is marked done when you arrive. Used when AutoMark is on.",
                new AcceptableValueRange<float>(5f, 200f)));
            Settings.Bind(Config);
            // Patches go in after every setting is bound, since patched methods read them.
            new Harmony(ModGuid).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo(ModName + " " + ModVersion + " loaded");
        }
    }

}
