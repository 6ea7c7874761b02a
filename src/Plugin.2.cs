/*
 * Serves as the BepInEx plugin entry. Awake creates the fixed list of modules, renames old config
 * sections before anything is bound, and then binds each module's settings. Update polls the
 * config file's write time every 5 seconds and reloads the file when the time changes. Update,
 * FixedUpdate and OnDestroy then pass on to every module in list order, so the order of the list
 * fixes both binding order and tick order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace VanillaFix
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "zentaren.vanillafix";
        public const string Name = "Vanilla Fix";
        public const string Version = "1.1.0";

        /// <summary>
        /// Set in Awake and used by the modules for logging; null before Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private string m_configPath;
        /// <summary>
        /// The last write time seen; any change triggers a reload.
        /// </summary>
        private DateTime m_configStamp;
        private float m_nextConfigCheck;

        private readonly List<Module> m_modules = new List<Module>();

        private void Awake()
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
            // Runs before Bind so that bound entries read the renamed sections.
            RenumberOldSections();
            for (int i = 0; i < m_modules.Count; i++)
            {
                m_modules[i].Bind(Config);
            }
            m_configPath = Config.ConfigFilePath;
            // Recording the stamp now means the first poll reloads only if the file has changed
            // since.
            m_configStamp = Stamp(m_configPath);
            Log.LogInfo(Name + " " + Version + " ready. Modules on: " + EnabledList());
        }

        private string EnabledList()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < m_modules.Count; i++)
            {
                if (m_modules[i].Enabled)
                {
                    names.Add(m_modules[i].Title);
                }
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        // Renames config sections from the older numbering to the current module
        // sections in place, keeping their settings. Runs before any Bind.
        private void RenumberOldSections()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return;
                }
                string text = File.ReadAllText(path);
                List<string> targets = new List<string>();
                for (int i = 0; i < m_modules.Count; i++)
                {
                    targets.Add(m_modules[i].SectionName);
                }
                int renamed;
                // Returns the rewritten text and reports through renamed how many sections
                // changed.
                string rewritten = ConfigSections.Renumber(text, targets, out renamed);
                // With no renames, the file is never rewritten.
                if (renamed == 0)
                {
                    return;
                }
                // UTF-8 without a byte-order mark.
                File.WriteAllText(path, rewritten, new UTF8Encoding(false));
                // Reloads so the in-memory config matches the rewritten file before binding.
                Config.Reload();
                Log.LogInfo("Renamed " + renamed + " config sections from 1.0.0 to the new numbering (01-10); settings kept.");
            }
            catch (Exception ex)
            {
                // A failure only warns, and binding continues on the file as it is.
                Log.LogWarning("Could not rename the old config sections: " + ex.Message);
            }
        }

        private static DateTime Stamp(string path)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path);
            }
            catch (Exception)
            {
                // When reading the time throws, the stamp becomes MinValue, which differs from a
                // real stamp and triggers one reload attempt.
                return DateTime.MinValue;
            }
        }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (now >= m_nextConfigCheck)
            {
                m_nextConfigCheck = now + 5f;
                DateTime stamp = Stamp(m_configPath);
                if (stamp != m_configStamp)
                {
                    // The stamp is stored before the reload, so a failed reload is not retried
                    // until the file changes again.
                    m_configStamp = stamp;
                    try
                    {
                        Config.Reload();
                        Log.LogInfo("Config reloaded. Modules on: " + EnabledList());
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("Could not reload the config: " + ex.Message);
                    }
                }
            }
            for (int i = 0; i < m_modules.Count; i++)
            {
                // Every module is ticked every frame in registration order.
                m_modules[i].Tick();
            }
        }

        private void FixedUpdate()
        {
            for (int i = 0; i < m_modules.Count; i++)
            {
                m_modules[i].FixedTick();
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < m_modules.Count; i++)
            {
                m_modules[i].Shutdown();
            }
        }
    }
}
