/*
 * On a timed tick this reads the game's static list of locations and looks at each location
 * instance once, keyed by instance ID. For a location whose prefab name is in the configured list
 * and that uses a custom interior transform, every Teleport directly under that interior with
 * local x and z within 0.01 of zero is shifted Forward metres along its own local forward. Moved
 * transforms are kept so OnDisable can subtract the same offset. The seen set is reset when the
 * name list changes, when it grows past 4096 entries, and on disable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    /// <summary>
    /// For the configured locations that use a custom interior transform, every exit teleport
    /// that is a direct child of the interior and sits on the interior's origin column is moved
    /// forward along its own facing, so that it can be reached from inside. Each loaded location
    /// is looked at once; moved exits are put back when the module is disabled.
    /// </summary>
    internal sealed class TombExit : Module
    {
        /// <summary>
        /// Distance each matching exit is shifted along its local forward axis, and later shifted
        /// back by the same amount.
        /// </summary>
        const float Forward = 1f;  // m

        private ConfigEntry<string> m_locations;
        private ConfigEntry<float>  m_interval;
        private ConfigEntry<bool>   m_log;

        private bool                   m_resolved;
        private Type                   tTeleport;
        private FieldInfo              fAllLocations, fInterior, fCustom;
        /// <summary>
        /// Instance IDs of locations already looked at, whether or not anything was moved.
        /// </summary>
        private readonly HashSet<int>       m_seen  = new HashSet<int>();
        /// <summary>
        /// Exits moved so far; entries can later be destroyed and are pruned in Run.
        /// </summary>
        private readonly List<Transform>    m_moved = new List<Transform>();
        private HashSet<string>        m_wanted;
        private string                 m_wantedKey;
        private float                  m_nextTick;

        public override string Title { get { return "Tomb Exit"; } }
        protected override string Section { get { return "07 - Tomb Exit"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get
            {
                return "The exit of the Smouldering Tomb (Hildir's quest) sits 1 m too deep: from inside there is no prompt and you cannot walk out. Move it to where the exit is in every other dungeon of this kind.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_locations = cfg.Bind(Section, "Locations", "Hildir_crypt",
                "Location prefab names whose exit is checked (comma separated). An exit is only moved while it sits on the origin of a zone-aligned interior, which in the unmodified game is the case for the Smouldering Tomb only.");
            m_interval = cfg.Bind(Section, "Check interval", 2f, new ConfigDescription("Seconds between looks at the loaded locations.", new AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when an exit is moved.");
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            Type t = R.Type("Location");
            if (t == null)
            {
                return false;
            }
            tTeleport = R.Type("Teleport");
            fAllLocations = R.Field(t, "s_allLocations");
            fInterior = R.Field(t, "m_interiorTransform");
            fCustom = R.Field(t, "m_useCustomInteriorTransform");
            string missing = R.Missing(fAllLocations, "Location.s_allLocations", fInterior, "Location.m_interiorTransform",
                fCustom, "Location.m_useCustomInteriorTransform", tTeleport, "Teleport");
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        private void ParseLocations()
        {
            string v = m_locations.Value ?? "";
            // The name set is rebuilt only when the setting text changes; names are matched
            // case-sensitively.
            if (v == m_wantedKey && m_wanted != null)
            {
                return;
            }
            m_wantedKey = v;
            m_wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (string p in v.Split(','))
            {
                string name = p.Trim();
                if (name.Length > 0)
                {
                    m_wanted.Add(name);
                }
            }
            // Clearing the seen IDs makes locations that are already loaded get checked against
            // the new names.
            m_seen.Clear();
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            m_nextTick = now + m_interval.Value;
            if (!Resolve())
            {
                return;
            }
            ParseLocations();
            IList all = fAllLocations.GetValue(null) as IList;
            if (all == null || all.Count == 0)
            {
                return;
            }
            // Keeps the seen set bounded; after a clear every loaded location is looked at again,
            // but an exit already shifted along a level facing is no longer on the origin column
            // and is not moved twice.
            if (m_seen.Count > 4096)
            {
                m_seen.Clear();
            }
            for (int i = 0; i < all.Count; i++)
            {
                Component loc = all[i] as Component;
                // HashSet.Add returns false for an ID that is already present, which skips
                // locations handled on earlier ticks.
                if (loc == null || !m_seen.Add(loc.GetInstanceID()))
                {
                    continue;
                }
                if (!m_wanted.Contains(R.PrefabName(loc.gameObject)))
                {
                    continue;
                }
                // The unboxing cast expects the field to hold a bool; locations without a custom
                // interior are skipped.
                if (!(bool)fCustom.GetValue(loc))
                {
                    continue;
                }
                Transform interior = fInterior.GetValue(loc) as Transform;
                if (interior == null)
                {
                    continue;
                }
                // Passing true includes inactive teleports as well.
                Component[] teleports = interior.GetComponentsInChildren(tTeleport, true);
                for (int j = 0; j < teleports.Length; j++)
                {
                    Transform tp = teleports[j].transform;
                    // Only teleports parented straight to the interior are considered; nested ones
                    // are left alone.
                    if (tp.parent != interior)
                    {
                        continue;
                    }
                    Vector3 local = tp.localPosition;
                    if (Mathf.Abs(local.x) > 0.01f || Mathf.Abs(local.z) > 0.01f)
                    {
                        continue; // only move an exit the game placed on the origin column
                    }
                    // localRotation * forward gives the exit's facing in the interior's space;
                    // e.g. a facing of (0, 0, 1) moves it from (0, y, 0) to (0, y, 1).
                    tp.localPosition = local + tp.localRotation * Vector3.forward * Forward;
                    m_moved.Add(tp);
                    if (m_log.Value)
                    {
                        Vector3 p = loc.transform.position;
                        Plugin.Log.LogInfo("Tomb Exit: " + R.PrefabName(loc.gameObject) + " (" + p.x.ToString("0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0", CultureInfo.InvariantCulture) +
                            "): exit moved " + Forward.ToString("0.#", CultureInfo.InvariantCulture) + " m into the entrance room");
                    }
                }
            }
            // Above 64 entries, destroyed transforms are removed so the list does not keep
            // growing.
            if (m_moved.Count > 64)
            {
                m_moved.RemoveAll(delegate(Transform t) { return t == null; });
            }
        }

        /// <summary>
        /// Reverses each move using the transform's current local rotation and skips exits that
        /// were destroyed; clearing m_seen lets a re-enabled module move the exits again.
        /// </summary>
        protected override void OnDisable()
        {
            for (int i = 0; i < m_moved.Count; i++)
            {
                Transform tp = m_moved[i];
                if (tp != null)
                {
                    tp.localPosition -= tp.localRotation * Vector3.forward * Forward;
                }
            }
            m_moved.Clear();
            m_seen.Clear();
        }
    }
}
