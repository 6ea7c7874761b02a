/*
 * Creates the modules, moves an existing settings file to the current section names and defaults,
 * then binds every module and loads every module. The file is edited before any Bind, so the
 * values that Bind reads have already been moved. Update checks the file's write time every five
 * seconds and reloads the config when it changes, then ticks each module. FixedUpdate and
 * LateUpdate pass their calls on to the modules, and OnDestroy shuts each module down.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace VanillaFix
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zentaren.vanillafix";
        public const string Name = "Vanilla Fix";
        public const string Version = "1.11.0";

        /// <summary>
        /// Shared logger that modules write to through Plugin.Log.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Modules are ticked in the order of this list.
        /// </summary>
        readonly List<Module> m_modules = new List<Module>();
        string m_configPath;
        /// <summary>
        /// The last write time seen; Update compares against it to notice edits to the file.
        /// </summary>
        DateTime m_configStamp;
        float m_nextConfigCheck;

        void Awake()
        {
            Log = Logger;

            m_modules.Add(new UnloadAfterTravel());
            m_modules.Add(new CampFires());
            m_modules.Add(new GroundItemMerging());
            m_modules.Add(new StationRange());
            m_modules.Add(new WaveDepth());
            m_modules.Add(new SeaExploring());
            m_modules.Add(new TombExit());
            m_modules.Add(new FireWarmth());
            m_modules.Add(new TravelPause());
            m_modules.Add(new HeadPitch());
            m_modules.Add(new OvenDoor());
            m_modules.Add(new MultiCraftCount());
            m_modules.Add(new MessageBelowInventory());
            m_modules.Add(new SkillBreakdown());
            m_modules.Add(new MineLanding());
            m_modules.Add(new SoundVoices());
            m_modules.Add(new GrappleRelease());
            m_modules.Add(new RaidMusic());
            m_modules.Add(new LocationMusicEcho());
            m_modules.Add(new LocationLoadGrace());
            m_modules.Add(new ChestFinder());
            m_modules.Add(new AutoOutfit());
            m_modules.Add(new IndoorSnow());
            m_modules.Add(new HdTerrainLanguage());
            m_modules.Add(new ArmorLights());
            m_modules.Add(new SmelterSync());
            m_modules.Add(new FullContainerView());
            m_modules.Add(new CloseUpView());
            m_modules.Add(new StoneDreams());

            // Renumbering comes first because s_raisedDefaults names sections by their two-digit
            // names, which only match after the file has been renumbered.
            RenumberOldSections();
            RaiseOldDefaults();
            for (int i = 0; i < m_modules.Count; i++)
                m_modules[i].Bind(Config);
            for (int i = 0; i < m_modules.Count; i++)
                m_modules[i].Load();

            m_configPath = Config.ConfigFilePath;
            // Taken after the migrations have written the file, so their own writes do not cause a
            // reload later.
            m_configStamp = Stamp(m_configPath);

            Log.LogInfo(Name + " " + Version + " ready. Modules on: " + EnabledList());
        }

        /// <summary>
        /// Joins the titles of the enabled modules, or gives "none" when no module is on.
        /// </summary>
        string EnabledList()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < m_modules.Count; i++)
                if (m_modules[i].Enabled) parts.Add(m_modules[i].Title);
            return parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray());
        }

        // Settings whose default was raised between versions, for a settings file that still has the
        // lower value in it. Each holds the section, the key, the old default and the new default.
        static readonly string[][] s_raisedDefaults = new string[][]
        {
            new string[] { "01 - Unload After Travel", "Minimum teleport distance", "0", "1000" },
        };

        /// <summary>
        /// Runs each entry through ConfigSections.RaiseDefault and rewrites the file only when at
        /// least one entry was changed.
        /// </summary>
        void RaiseOldDefaults()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path)) return;
                string text = File.ReadAllText(path);

                List<string> raised = new List<string>();
                for (int i = 0; i < s_raisedDefaults.Length; i++)
                {
                    string[] d = s_raisedDefaults[i];
                    bool changed;
                    text = ConfigSections.RaiseDefault(text, d[0], d[1], d[2], d[3], out changed);
                    if (changed) raised.Add("[" + d[0] + "] " + d[1] + " " + d[2] + " -> " + d[3]);
                }
                if (raised.Count == 0) return;

                // Written as UTF-8 without a byte order mark, and then reloaded so that ConfigFile
                // sees the new values before Bind.
                File.WriteAllText(path, text, new UTF8Encoding(false));
                Config.Reload();
                Log.LogInfo("Moved settings still at an old default to the new one: " + string.Join(", ", raised.ToArray()) + ".");
            }
            catch (Exception e)
            {
                // A failure is logged as a warning, and startup continues with the file as it was.
                Log.LogWarning("Could not move settings still at an old default: " + e.Message);
            }
        }

        void RenumberOldSections()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path)) return;
                string text = File.ReadAllText(path);

                List<string> current = new List<string>();
                for (int i = 0; i < m_modules.Count; i++)
                    current.Add(m_modules[i].SectionName);
                int renamed;
                string updated = ConfigSections.Renumber(text, current, out renamed);
                // When nothing was renamed, the file is left untouched and is not reloaded.
                if (renamed == 0) return;

                File.WriteAllText(path, updated, new UTF8Encoding(false));
                Config.Reload();
                Log.LogInfo("Renamed " + renamed + " config sections from 1.0.0 to two-digit numbers (01, 02, ...); settings kept.");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not rename the old config sections: " + e.Message);
            }
        }

        static DateTime Stamp(string path)
        {
            // Any exception gives DateTime.MinValue, which differs from a real stamp, so the next
            // check tries a reload.
            try { return File.GetLastWriteTimeUtc(path); }
            catch (Exception) { return DateTime.MinValue; }
        }

        void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (now >= m_nextConfigCheck)
            {
                m_nextConfigCheck = now + 5f;

                // ConfigFile only re-reads the file on Reload, so a module changed by hand in the
                // .cfg while the game is up would otherwise wait for the next restart.
                DateTime stamp = Stamp(m_configPath);
                // Any difference, earlier or later, counts as a change.
                if (stamp != m_configStamp)
                {
                    // The stamp is updated before Reload, so a reload that fails is not retried
                    // until the file changes again.
                    m_configStamp = stamp;
                    try
                    {
                        Config.Reload();
                        Log.LogInfo("Config reloaded. Modules on: " + EnabledList());
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning("Could not reload the config: " + e.Message);
                    }
                }
            }

            // Modules are ticked every frame, whether or not the config was checked in that frame.
            for (int i = 0; i < m_modules.Count; i++)
                m_modules[i].Tick();
        }

        void FixedUpdate()
        {
            for (int i = 0; i < m_modules.Count; i++)
                m_modules[i].FixedTick();
        }

        void LateUpdate()
        {
            for (int i = 0; i < m_modules.Count; i++)
                m_modules[i].LateTick();
        }

        void OnDestroy()
        {
            for (int i = 0; i < m_modules.Count; i++)
                m_modules[i].Shutdown();
        }
    }
}
