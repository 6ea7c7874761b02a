/*
 * Makes each loaded crafting station apply its range without waiting for the player. Every few
 * seconds of real time, it reads the game's static list of crafting stations through reflection
 * and calls GetExtensions on each one. Around that call it measures the radius of the station's
 * effect-area collider, and when logging is on, it reports any change of at least 0.01 m.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    internal sealed class StationRange : Module
    {
        /// <summary>
        /// Read on every pass, so a new value applies from the next pass; the allowed range is 0.5
        /// to 30 s.
        /// </summary>
        private ConfigEntry<float> m_interval;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private FieldInfo fAllStations;
        private FieldInfo fCollider;
        private MethodInfo mGetExtensions;
        /// <summary>
        /// Starts at zero, so the first pass runs at once.
        /// </summary>
        private float m_nextTick;

        public override string Title { get { return "Station Range"; } }
        protected override string Section { get { return "04 - Station Range"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return "A freshly loaded workbench, forge or artisan table protects only 20 m against spawns until you walk up to it. Apply its full radius (extensions included) as soon as it is loaded."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_interval = cfg.Bind(Section, "Check interval", 2f,
                new ConfigDescription("Seconds between passes. The game recomputes a station at most every 2 s anyway.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log when a station's player-base radius changes.");
        }

        /// <summary>
        /// A missing CraftingStation type returns false without calling Broken, so later passes
        /// look again. Missing members, by contrast, mark the module broken.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) return true;
            Type tCraftingStation = R.Type("CraftingStation");
            if (tCraftingStation == null) return false;
            fAllStations = R.Field(tCraftingStation, "m_allStations");
            fCollider = R.Field(tCraftingStation, "m_effectAreaCollider");
            mGetExtensions = R.Method(tCraftingStation, "GetExtensions");

            string missing = R.Missing(
                fAllStations, "CraftingStation.m_allStations",
                fCollider, "CraftingStation.m_effectAreaCollider",
                mGetExtensions, "CraftingStation.GetExtensions");
            if (missing != null)
            {
                Broken(missing);
                return false;
            }
            m_resolved = true;
            return true;
        }

        /// <summary>
        /// Returns the radius of a sphere or capsule collider and -1 for any other shape. A station
        /// with another shape then measures -1 both before and after, so nothing is logged for it.
        /// </summary>
        private static float Radius(Collider c)
        {
            SphereCollider s = c as SphereCollider;
            if (s != null) return s.radius;
            CapsuleCollider k = c as CapsuleCollider;
            return k != null ? k.radius : -1f;
        }

        protected override void Run()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            m_nextTick = now + m_interval.Value;
            if (!Resolve()) return;

            IList stations = fAllStations.GetValue(null) as IList;
            if (stations == null || stations.Count == 0) return;

            // Work on a copy, as the list may change while stations are updated.
            int n = stations.Count;
            object[] snapshot = new object[n];
            stations.CopyTo(snapshot, 0);
            for (int i = 0; i < n; i++)
            {
                Component station = snapshot[i] as Component;
                if (station == null) continue;
                UnityEngine.Collider col = fCollider.GetValue(station) as UnityEngine.Collider;
                if (col == null) continue;

                float before = Radius(col);
                // The return value is ignored; only the call's effect on the station matters here.
                mGetExtensions.Invoke(station, null);

                if (m_log.Value)
                {
                    float after = Radius(col);
                    // The 0.01 m threshold ignores float noise, so a change from 20 to 20.005 is
                    // not logged.
                    if (Mathf.Abs(after - before) >= 0.01f)
                    {
                        // Only x and z are logged, as a map position.
                        Vector3 at = station.transform.position;
                        Plugin.Log.LogInfo("Station Range: " + R.PrefabName(station.gameObject)
                            + " (" + at.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + at.z.ToString("0.0", CultureInfo.InvariantCulture)
                            + "): player-base radius " + before.ToString("0.#", CultureInfo.InvariantCulture)
                            + " -> " + after.ToString("0.#", CultureInfo.InvariantCulture) + " m");
                    }
                }
            }
        }
    }
}
