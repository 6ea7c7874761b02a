/*
 * Repairs the dream video a Sacrificial Stone asks for by rewriting a static name on the
 * cinematics manager. StoneDreams.Run finds the manager's fields once through Resolve, then reads
 * the stored dream name. Only when that name differs from the last value seen does it collect the
 * name of every video entry into a set. StoneDreamNames.Fix maps a plain name from its table to
 * its paired video name, and Run writes the result back and remembers it. A name that already
 * matches a video is never rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace VanillaFix
{
    /// <summary>
    /// Maps the dream name a Sacrificial Stone stores to the name of a video the cinematics manager knows.
    /// </summary>
    internal static class StoneDreamNames
    {
        /// <summary>
        /// Each row pairs a stored name (index 0) with the video name it maps to (index 1); the
        /// lookup compares only index 0, ordinally and case-sensitively.
        /// </summary>
        static readonly string[][] s_names =
        {
            new[] { "Black Forest", "$biome_blackforest" },
            new[] { "Swamp", "$biome_swamp" },
            new[] { "Mountains", "$biome_mountain" },
            new[] { "Plains", "$biome_plains" },
            new[] { "Mistlands", "$biome_mistlands" },
            new[] { "Ashlands", "$biome_ashlands" },
            new[] { "Deep North", "$biome_deepnorth" },
        };

        /// <summary>The stored name rewritten so the game can find its video, or null when nothing needs to change.
        /// Only a value that is one of the seven names and whose video is actually in the list is changed.</summary>
        public static string Fix(string stored, ICollection<string> videos)
        {
            // Null means leave the value alone: for an empty name, a missing list, or a name that
            // already matches a video, so a correct or already rewritten value is not touched
            // again.
            if (string.IsNullOrEmpty(stored) || videos == null || videos.Contains(stored)) return null;
            for (int i = 0; i < s_names.Length; i++)
                if (string.Equals(s_names[i][0], stored, System.StringComparison.Ordinal))
                    return videos.Contains(s_names[i][1]) ? s_names[i][1] : null;
            return null;
        }
    }

    /// <summary>
    /// The stone's dream names a video the game cannot find, so nothing plays when you sleep.
    /// The stored name in CinematicsManager.m_dreamCinematic is rewritten to the name of a known video.
    /// </summary>
    internal sealed class StoneDreams : Module
    {
        public override string Title { get { return "Sacrificial Stone Dreams"; } }
        protected override string Section { get { return "30 - Sacrificial Stone Dreams"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return
            "Makes the dream of a Sacrificial Stone play. The Sacrificial Stones stand at the spawn point. "
            + "When you read the stone of a boss while its trophy hangs on it, the game says \"You will dream "
            + "tonight\". But in the vanilla game nothing plays when you sleep, because the stone asks for the video "
            + "by a wrong name. With this module, the next time you sleep, you see the same video that plays after the "
            + "boss fight."; } }

        /// <summary>
        /// Set once every field below has been found, so later calls skip the reflection lookups.
        /// </summary>
        bool m_resolved;
        FieldInfo fDream, fInstance, fVideos, fName;
        /// <summary>
        /// The last dream name handled; each Run compares the field against it, so the video list
        /// is scanned only when the value changes.
        /// </summary>
        string m_seen;

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg) { }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type cm = R.Type("CinematicsManager");
            if (cm == null) return false; // assembly not loaded yet
            Type entry = cm.GetNestedType("VideoEntry", BindingFlags.Public | BindingFlags.NonPublic);
            fDream = cm.GetField("m_dreamCinematic", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            fInstance = cm.GetField("s_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            fVideos = R.Field(cm, "m_videos");
            fName = R.Field(entry, "m_name");
            string missing = R.Missing(
                entry, "CinematicsManager.VideoEntry", fDream, "CinematicsManager.m_dreamCinematic (static)",
                fInstance, "CinematicsManager.s_instance", fVideos, "CinematicsManager.m_videos",
                fName, "CinematicsManager.VideoEntry.m_name");
            // A non-string field would break the later cast and SetValue, so it is treated like a
            // missing member.
            if (missing == null && fDream.FieldType != typeof(string)) missing = "CinematicsManager.m_dreamCinematic is not a string";
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        protected override void OnDisable() { m_seen = null; }

        /// <summary>Rewrites the stone's dream name in place whenever it changed.</summary>
        protected override void Run()
        {
            if (!Resolve()) return;
            string stored = fDream.GetValue(null) as string;
            // string.Equals also treats two nulls as equal, so an unset field is ignored until it
            // gets a value.
            if (string.Equals(stored, m_seen)) return;
            m_seen = stored;
            if (string.IsNullOrEmpty(stored)) return;
            object instance = fInstance.GetValue(null);
            IEnumerable videos = instance != null ? fVideos.GetValue(instance) as IEnumerable : null;
            // Clearing m_seen lets the next Run past the equality check, since the stored name
            // itself has not changed.
            if (videos == null) { m_seen = null; return; } // no video list yet: look again next time
            HashSet<string> names = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (object v in videos)
            {
                string name = v != null ? fName.GetValue(v) as string : null;
                if (!string.IsNullOrEmpty(name)) names.Add(name);
            }
            string fixedName = StoneDreamNames.Fix(stored, names);
            if (fixedName == null) return;
            fDream.SetValue(null, fixedName);
            // Recording the written name keeps the next Run from seeing a change and scanning
            // again.
            m_seen = fixedName;
            Plugin.Log.LogInfo(Title + ": the stone's dream \"" + stored + "\" is now \"" + fixedName + "\", so its video plays when you next sleep.");
        }
    }
}
