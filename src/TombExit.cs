/*
 * Moves the exit of chosen locations forward by one metre so it can be used from inside, and
 * undoes the move when the module is turned off. Run polls at the configured interval in real time
 * and resolves the Location and Teleport types once. Whenever the setting text changes, it
 * rebuilds the set of wanted prefab names. Each loaded location is examined once, tracked by
 * instance ID in m_seen. Qualifying exits are shifted along their own forward axis and kept in
 * m_moved, which OnDisable walks to subtract the same offset.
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
    /// The Smouldering Tomb's exit sits too deep to be used from inside.
    /// 
    /// For each loaded location of a configured prefab name whose interior uses a custom interior transform, every
    /// Teleport that is a direct child of the interior and sits on its X/Z origin is moved 1 m forward. Disabling
    /// the module moves the exits back.
    /// </summary>
    internal sealed class TombExit : Module
    {
        public override string Title { get { return "Tomb Exit"; } }
        protected override string Section { get { return "07 - Tomb Exit"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description { get { return
            "The exit of the Smouldering Tomb (Hildir's quest) sits 1 m too deep: from inside there is no prompt and "
            + "you cannot walk out. Move it to where the exit is in every other dungeon of this kind. Game version "
            + "1.0.30 fixed this, so it is off by default. Turn it on only for an older version of the game."; } }

        /// <summary>
        /// Distance in metres along the exit's forward axis; OnDisable subtracts the same constant,
        /// so the move and the undo cancel.
        /// </summary>
        const float Forward = 1f;

        ConfigEntry<string> m_locations;
        ConfigEntry<float> m_interval;
        ConfigEntry<bool> m_log;

        bool m_resolved;
        Type tTeleport;
        FieldInfo fAllLocations, fInterior, fCustom;
        HashSet<string> m_wanted;
        /// <summary>
        /// The setting text m_wanted was built from; any other value triggers a rebuild.
        /// </summary>
        string m_wantedKey;
        /// <summary>
        /// Real-time moment of the next check; realtimeSinceStartup keeps the polling going even
        /// when the game's time scale is zero.
        /// </summary>
        float m_nextTick;
        /// <summary>
        /// Instance IDs of locations already examined, so the same location is not processed on
        /// every poll.
        /// </summary>
        readonly HashSet<int> m_seen = new HashSet<int>();
        readonly List<Transform> m_moved = new List<Transform>(); // the exit transforms this module moved

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
            m_locations = cfg.Bind(Section, "Locations", "Hildir_crypt", "Location prefab names whose exit is checked (comma separated). An exit is only moved while it sits on the origin of a zone-aligned interior, which in the unmodified game is the case for the Smouldering Tomb only.");
            m_interval = cfg.Bind(Section, "Check interval", 2f, new BepInEx.Configuration.ConfigDescription("Seconds between looks at the loaded locations.", new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when an exit is moved.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type location = R.Type("Location");
            if (location == null) return false;
            tTeleport = R.Type("Teleport");
            fAllLocations = R.Field(location, "s_allLocations");
            fInterior = R.Field(location, "m_interiorTransform");
            fCustom = R.Field(location, "m_useCustomInteriorTransform");
            string missing = R.Missing(fAllLocations, "Location.s_allLocations", fInterior, "Location.m_interiorTransform", fCustom, "Location.m_useCustomInteriorTransform", tTeleport, "Teleport");
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        void ParseLocations()
        {
            string value = m_locations.Value ?? "";
            // Skips the rebuild while the text is unchanged; the null test covers the first call,
            // before any set exists.
            if (value == m_wantedKey && m_wanted != null) return;
            m_wantedKey = value;
            m_wanted = new HashSet<string>(StringComparer.Ordinal);
            // For example " Hildir_crypt , ,X" gives the set {Hildir_crypt, X}: each part is
            // trimmed and empty parts are dropped.
            string[] parts = value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length > 0) m_wanted.Add(name);
            }
            // With a new list of names, locations skipped earlier may now match, so every loaded
            // location is looked at again.
            m_seen.Clear();
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            // The next check is scheduled before Resolve, so a failed lookup is also retried only
            // once per interval.
            m_nextTick = now + m_interval.Value;
            if (!Resolve()) return;
            ParseLocations();

            IList all = fAllLocations.GetValue(null) as IList;
            if (all == null || all.Count == 0) return;
            // Caps the memory of seen IDs. After a clear, an exit moved along a level forward axis
            // is no longer at the X/Z origin, so it is not moved twice.
            if (m_seen.Count > 4096) m_seen.Clear();

            for (int i = 0; i < all.Count; i++)
            {
                Component loc = all[i] as Component;
                // HashSet.Add returns false for an ID already present, so one call both tests and
                // records the location.
                if (loc == null || !m_seen.Add(loc.GetInstanceID())) continue;
                if (!m_wanted.Contains(R.PrefabName(loc.gameObject))) continue;
                if (!(bool)fCustom.GetValue(loc)) continue; // only interiors placed by a custom interior transform
                Transform interior = fInterior.GetValue(loc) as Transform;
                if (interior == null) continue;
                // The exit is a Teleport that is a direct child of the interior with a zero X/Z offset.
                Component[] exits = interior.GetComponentsInChildren(tTeleport, true);
                for (int e = 0; e < exits.Length; e++)
                {
                    Transform exit = exits[e].transform;
                    // Only direct children count; a Teleport nested deeper is skipped even when it
                    // sits at the origin.
                    if (exit.parent != interior) continue;
                    Vector3 local = exit.localPosition;
                    // A 0.01 m tolerance on X and Z; height is not checked.
                    if (Mathf.Abs(local.x) > 0.01f || Mathf.Abs(local.z) > 0.01f) continue;
                    // Forward in the exit's own frame.
                    exit.localPosition = local + exit.localRotation * Vector3.forward * Forward;
                    m_moved.Add(exit); // remembered so that disabling the module can move it back
                    if (m_log.Value)
                    {
                        Vector3 pos = loc.transform.position;
                        Plugin.Log.LogInfo("Tomb Exit: " + R.PrefabName(loc.gameObject) + " ("
                            + pos.x.ToString("0", CultureInfo.InvariantCulture) + ", " + pos.z.ToString("0", CultureInfo.InvariantCulture)
                            + "): exit moved " + Forward.ToString("0.#", CultureInfo.InvariantCulture) + " m into the entrance room");
                    }
                }
            }
            // Unity's == reports destroyed transforms as null, so pruning once the list passes 64
            // keeps it from growing without bound.
            if (m_moved.Count > 64) m_moved.RemoveAll(t => t == null); // a destroyed tomb's exits
        }

        protected override void OnDisable()
        {
            // Moves every exit this module moved back to where it was.
            for (int i = 0; i < m_moved.Count; i++)
            {
                Transform t = m_moved[i];
                // Subtracting the same rotated offset returns the exit to its start, provided its
                // local rotation has not changed in between.
                if (t != null) t.localPosition = t.localPosition - t.localRotation * Vector3.forward * Forward;
            }
            m_moved.Clear();
            // Clearing m_seen lets a later enable examine every location afresh.
            m_seen.Clear();
        }
    }
}
