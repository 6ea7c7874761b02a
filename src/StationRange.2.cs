/*
 * Each interval this reads the game's static list of crafting stations, copies it to an array and
 * invokes GetExtensions on each station that has an effect-area collider. The collider radius is
 * read before the call and, only when logging is on, read again after it, so a change of at least
 * 0.01 m can be reported along with the station's position.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    /// <summary>
    /// Calls CraftingStation.GetExtensions on every loaded station at a fixed interval, so that
    /// the station's effect area radius (extensions included) is applied without the player
    /// walking up to it.
    /// </summary>
    internal sealed class StationRange : Module
    {
        private ConfigEntry<float> m_interval;
        private ConfigEntry<bool>  m_log;

        /// <summary>
        /// Set once all three members are found; fAllStations is a static field and is read with a
        /// null target.
        /// </summary>
        private bool             m_resolved;
        private FieldInfo        fAllStations, fCollider;
        private MethodInfo       mGetExtensions;
        private float            m_nextTick;

        public override string Title { get { return "Station Range"; } }
        protected override string Section { get { return "04 - Station Range"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get
            {
                return "A freshly loaded workbench, forge or artisan table protects only 20 m against spawns until you walk up to it. Apply its full radius (extensions included) as soon as it is loaded.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_interval = cfg.Bind(Section, "Check interval", 2f, new ConfigDescription(
                "Seconds between passes. The game recomputes a station at most every 2 s anyway.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when a station's player-base radius changes.");
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            Type t = R.Type("CraftingStation");
            if (t == null)
            {
                return false;
            }
            fAllStations = R.Field(t, "m_allStations");
            fCollider = R.Field(t, "m_effectAreaCollider");
            mGetExtensions = R.Method(t, "GetExtensions");
            string missing = R.Missing(fAllStations, "CraftingStation.m_allStations", fCollider, "CraftingStation.m_effectAreaCollider",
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
        /// Returns the radius of a sphere or capsule collider and -1 for any other shape, so two
        /// readings of an unsupported shape compare equal and are never logged.
        /// </summary>
        private static float Radius(Collider c)
        {
            SphereCollider s = c as SphereCollider;
            if (s != null)
            {
                return s.radius;
            }
            CapsuleCollider cap = c as CapsuleCollider;
            return cap == null ? -1f : cap.radius;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            // Realtime is used, so the interval ignores the game's time scale.
            m_nextTick = now + m_interval.Value;

            if (!Resolve())
            {
                return;
            }
            IList all = fAllStations.GetValue(null) as IList;
            if (all == null || all.Count == 0)
            {
                return;
            }
            // The pass runs over a copy, so changes to the game's list during the GetExtensions
            // calls do not disturb the loop index.
            object[] snapshot = new object[all.Count];
            all.CopyTo(snapshot, 0);

            for (int i = 0; i < snapshot.Length; i++)
            {
                Component station = snapshot[i] as Component;
                // The cast together with Unity's null check skips entries that are not components
                // or have been destroyed.
                if (station == null)
                {
                    continue;
                }
                Collider col = fCollider.GetValue(station) as Collider;
                if (col == null)
                {
                    continue;
                }
                float before = Radius(col), after;
                // Called only for its effect on the station; the return value is ignored.
                mGetExtensions.Invoke(station, null);
                if (!m_log.Value)
                {
                    continue;
                }
                after = Radius(col);
                // Differences under 0.01 m are not logged; e.g. 20 -> 20.004 is skipped, while 20
                // -> 40 is reported.
                if (Mathf.Abs(after - before) < 0.01f)
                {
                    continue;
                }
                Vector3 p = station.transform.position;
                Plugin.Log.LogInfo("Station Range: " + R.PrefabName(station.gameObject) + " (" + p.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.0", CultureInfo.InvariantCulture) +
                    "): player-base radius " + before.ToString("0.#", CultureInfo.InvariantCulture) + " -> " + after.ToString("0.#", CultureInfo.InvariantCulture) + " m");
            }
        }
    }
}
