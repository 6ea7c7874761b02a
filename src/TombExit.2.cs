/*
 * Fixes a dungeon exit placed too deep inside its interior. Every few seconds, it goes through the
 * game's loaded Location objects, each checked once by instance ID. Where a location's prefab name
 * is configured and it uses a custom interior transform, each Teleport that is a direct child of
 * that interior and sits on its origin in x and z is moved 1 m along its own forward direction.
 * Moved transforms are kept so OnDisable can move them back by the same amount.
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
    internal sealed class TombExit : Module
    {
        /// <summary>
        /// Metres added along the exit's forward direction; OnDisable subtracts the same amount.
        /// </summary>
        private const float Forward = 1.0f;

        private ConfigEntry<string> m_locations;
        private ConfigEntry<float> m_interval;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private Type tTeleport;
        private FieldInfo fAllLocations;
        private FieldInfo fInterior;
        private FieldInfo fCustom;

        /// <summary>
        /// Set of names parsed from m_locations. m_wantedKey holds the text it came from, so
        /// parsing is redone only when that text changes.
        /// </summary>
        private HashSet<string> m_wanted;
        private string m_wantedKey;
        /// <summary>
        /// Instance IDs of locations already examined, so each location is looked at once. It is
        /// cleared when the name list changes, past 4096 entries, and on disable.
        /// </summary>
        private readonly HashSet<int> m_seen = new HashSet<int>();
        /// <summary>
        /// Exits that were moved, kept for OnDisable to move back.
        /// </summary>
        private readonly List<Transform> m_moved = new List<Transform>();
        private float m_nextTick;

        public override string Title { get { return "Tomb Exit"; } }
        protected override string Section { get { return "07 - Tomb Exit"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return "The exit of the Smouldering Tomb (Hildir's quest) sits 1 m too deep: from inside there is no prompt and you cannot walk out. Move it to where the exit is in every other dungeon of this kind."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_locations = cfg.Bind(Section, "Locations", "Hildir_crypt",
                "Location prefab names whose exit is checked (comma separated). An exit is only moved while it sits on the origin of a zone-aligned interior, which in the unmodified game is the case for the Smouldering Tomb only.");
            m_interval = cfg.Bind(Section, "Check interval", 2f,
                new ConfigDescription("Seconds between looks at the loaded locations.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log when an exit is moved.");
        }

        private bool Resolve()
        {
            if (m_resolved) return true;
            Type tLocation = R.Type("Location");
            // A missing Location type returns false without Broken, so later passes look again.
            // Teleport, though, is required.
            if (tLocation == null) return false;
            tTeleport = R.Type("Teleport");
            fAllLocations = R.Field(tLocation, "s_allLocations");
            fInterior = R.Field(tLocation, "m_interiorTransform");
            fCustom = R.Field(tLocation, "m_useCustomInteriorTransform");

            string missing = R.Missing(
                fAllLocations, "Location.s_allLocations",
                fInterior, "Location.m_interiorTransform",
                fCustom, "Location.m_useCustomInteriorTransform",
                tTeleport, "Teleport");
            if (missing != null)
            {
                Broken(missing);
                return false;
            }
            m_resolved = true;
            return true;
        }

        private void ParseLocations()
        {
            // Matching is ordinal, so case-sensitive. "Hildir_crypt, Foo,," gives the set
            // {Hildir_crypt, Foo}.
            string text = m_locations.Value ?? "";
            if (text == m_wantedKey && m_wanted != null) return;
            m_wantedKey = text;
            m_wanted = new HashSet<string>(StringComparer.Ordinal);
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length > 0) m_wanted.Add(name);
            }
            // Locations already seen are examined again against the new list. An exit already
            // moved along a level forward no longer sits at x, z zero, so it is not moved a second
            // time.
            m_seen.Clear();
        }

        protected override void Run()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            m_nextTick = now + m_interval.Value;
            if (!Resolve()) return;
            ParseLocations();

            IList locations = fAllLocations.GetValue(null) as IList;
            if (locations == null || locations.Count == 0) return;

            if (m_seen.Count > 4096) m_seen.Clear();

            for (int i = 0; i < locations.Count; i++)
            {
                Component location = locations[i] as Component;
                if (location == null) continue;
                // A location is marked seen before the name test, so one that does not match is
                // also skipped until m_seen is cleared.
                if (!m_seen.Add(location.GetInstanceID())) continue;
                if (!m_wanted.Contains(R.PrefabName(location.gameObject))) continue;
                // An unboxing cast, which relies on the field being a bool.
                if (!(bool) fCustom.GetValue(location)) continue;

                object value = fInterior.GetValue(location);
                Transform interior = value as Transform;
                if (interior == null) continue;

                // The true argument includes inactive children.
                Component[] exits = interior.GetComponentsInChildren(tTeleport, true);
                for (int j = 0; j < exits.Length; j++)
                {
                    Transform exit = exits[j].transform;
                    // Only exits placed directly under the interior are considered.
                    if (exit.parent != interior) continue;
                    Vector3 local = exit.localPosition;
                    if (Mathf.Abs(local.x) > 0.01f || Mathf.Abs(local.z) > 0.01f) continue;
                    // Rotating forward by localRotation gives the exit's facing in the interior's
                    // space; with a 180° turn about Y, an exit at the origin ends up at local z =
                    // -1.
                    exit.localPosition = local + exit.localRotation * Vector3.forward * Forward;
                    m_moved.Add(exit);

                    if (m_log.Value)
                    {
                        Vector3 at = location.transform.position;
                        Plugin.Log.LogInfo("Tomb Exit: " + R.PrefabName(location.gameObject)
                            + " (" + at.x.ToString("0", CultureInfo.InvariantCulture) + ", " + at.z.ToString("0", CultureInfo.InvariantCulture)
                            + "): exit moved " + Forward.ToString("0.#", CultureInfo.InvariantCulture) + " m into the entrance room");
                    }
                }
            }
            // Once the list grows past 64, it drops exits destroyed when their locations unloaded.
            if (m_moved.Count > 64) m_moved.RemoveAll(delegate (Transform t) { return t == null; });
        }

        protected override void OnDisable()
        {
            // Put the moved exits back where they were.
            for (int i = 0; i < m_moved.Count; i++)
            {
                Transform t = m_moved[i];
                if (t == null) continue;
                // Subtracts the same offset, using the exit's local rotation as it is at this
                // point.
                t.localPosition = t.localPosition - t.localRotation * Vector3.forward * Forward;
            }
            m_moved.Clear();
            // Clearing m_seen lets a later enable examine these locations again and move their
            // exits once more.
            m_seen.Clear();
        }
    }
}
