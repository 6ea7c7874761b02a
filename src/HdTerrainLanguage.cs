/*
 * Watches the minimap's small biome label and, when its text equals the game's localized Deep
 * North name, keeps HD Terrain's global shader flag at 1. Run checks once whether HD Terrain is
 * loaded and resolves the game members by reflection. It then reads the label at most every
 * quarter second and stores the result in m_north. LateRun acts on m_north and never writes 0, so
 * once the label stops matching, the value is left to HD Terrain. OnDisable clears that state.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VanillaFix
{
    /// <summary>
    /// Badgers HD Terrain switches its "Deep North" drawing on when the
    /// biome name on the minimap is the English name "Deep North".
    /// In any other language that never matches, so the Deep North
    /// is drawn like Mountain ground. Off by default;
    /// it has not been tested much. It does nothing without HD Terrain.
    /// </summary>
    internal sealed class HdTerrainLanguage : Module
    {
        private const string HdGuid = "Badgers.ValheimHDTerrain";
        private const string NameKey = "$biome_deepnorth";
        private const string Flag = "_InDeepNorth";
        /// <summary>
        /// Seconds between label reads, timed with realtimeSinceStartup, which keeps running when
        /// Time.timeScale is zero.
        /// </summary>
        private const float Every = 0.25f;

        private ConfigEntry<bool> m_log;
        /// <summary>
        /// m_checked makes the plugin lookup happen on the first Run only, and m_hd keeps its
        /// answer for every later call.
        /// </summary>
        private bool m_checked, m_hd;

        /// <summary>
        /// Set only after every member is found and passes the shape check. A failed attempt leaves
        /// it false, so the next Run tries again.
        /// </summary>
        private bool m_resolved;
        private Type tMinimap, tLoc;
        private FieldInfo fSmall;
        private PropertyInfo pText;
        private MethodInfo mLocalize;

        private int m_flag;
        /// <summary>
        /// Earliest realtimeSinceStartup for the next label read. A value of 0 means the next Run
        /// reads at once.
        /// </summary>
        private float m_next;
        /// <summary>
        /// Last label result. Run logs only when it changes, and LateRun writes the flag while it
        /// is true.
        /// </summary>
        private bool m_north;

        public override string Title { get { return "HD Terrain Language"; } }
        protected override string Section { get { return "24 - HD Terrain Language"; } }
        protected override bool DefaultOn { get { return false; } }

        protected override string Description
        {
            get
            {
                return "Only for players who use the mod Badgers HD Terrain with a game language other than English. " +
                       "HD Terrain switches its Deep North drawing on when the " +
                       "biome name on the minimap is the English name \"Deep North\". In other languages that never " +
                       "matches, so the Deep North is drawn like Mountain ground. " +
                       "This module compares the same name with the name in your language and switches the Deep North " +
                       "drawing on. It does nothing without HD Terrain. It has not been tested much yet, " +
                       "so it is off by default. Looks only; nothing is saved.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false,
                "Log when the module starts and stops " +
                "switching HD Terrain's Deep North drawing on.");
        }

        private bool Resolve()
        {
            if (m_resolved) return true;

            tMinimap = R.Type("Minimap");
            tLoc = R.Type("Localization");
            if (tMinimap == null || tLoc == null) { Broken("Minimap / Localization"); return false; }

            fSmall = R.Field(tMinimap, "m_biomeNameSmall");
            mLocalize = R.Method(tLoc, "Localize", typeof(string));
            pText = fSmall != null
                ? fSmall.FieldType.GetProperty("text",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                : null;

            string problem = R.Missing(
                fSmall, "Minimap.m_biomeNameSmall",
                mLocalize, "Localization.Localize(string)",
                pText, "the label's text property");
            // LabelSaysNorth calls these members on instances and reads their results as strings,
            // so static members or non-string types are rejected.
            if (problem == null &&
                (fSmall.IsStatic || mLocalize.IsStatic ||
                 mLocalize.ReturnType != typeof(string) ||
                 pText.PropertyType != typeof(string) || !pText.CanRead))
                problem = "member shapes";
            if (problem != null) { Broken(problem); return false; }

            m_flag = Shader.PropertyToID(Flag);
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            if (!m_checked)
            {
                m_checked = true;
                // Looked up once, so a plugin that loads after the first Run is never seen.
                m_hd = Chainloader.PluginInfos.ContainsKey(HdGuid);
                if (!m_hd)
                    Plugin.Log.LogInfo(Title + ": Badgers HD Terrain is not loaded. The module does nothing.");
            }
            if (!m_hd || !Resolve()) return;

            // the minimap label is not worth reading every frame
            float t = Time.realtimeSinceStartup;
            // Example: a read at t=10.0 sets m_next to 10.25. Runs at 10.1 and 10.2 return here,
            // and a Run at 10.3 reads again.
            if (t < m_next) return;
            m_next = t + Every;

            bool north = LabelSaysNorth();
            if (north == m_north) return;

            m_north = north;
            if (m_log.Value)
                Plugin.Log.LogInfo(Title + (north
                    ? ": the minimap shows the Deep North. Switching HD Terrain's Deep North drawing on."
                    : ": the minimap no longer shows the Deep North. Leaving the value to HD Terrain."));
        }

        // true when the minimap biome label shows the Deep North name
        // in the game's current language
        private bool LabelSaysNorth()
        {
            // Typed as a Unity Object so that the null test also treats a destroyed minimap as
            // missing.
            var minimap = R.Instance(tMinimap) as Object;
            if (minimap == null) return false;

            var label = fSmall.GetValue(minimap) as Object;
            if (label == null) return false;

            var text = pText.GetValue(label, null) as string;
            if (string.IsNullOrEmpty(text)) return false;

            object loc = R.Instance(tLoc);
            if (loc == null) return false;

            // The key is localized on every read, so a change of language is picked up at the next
            // sample. An empty name never matches, and the comparison is exact and case-sensitive.
            var named = mLocalize.Invoke(loc, new object[] { NameKey }) as string;
            return !string.IsNullOrEmpty(named) &&
                   string.Equals(text, named, StringComparison.Ordinal);
        }

        protected override void LateRun()
        {
            if (!m_hd || !m_resolved || !m_north) return;
            // Written on every late frame while m_north holds, not once. Only 1 is ever written
            // here.
            Shader.SetGlobalFloat(m_flag, 1.0f);
        }

        protected override void OnDisable()
        {
            // Clearing m_north stops LateRun from writing. Resetting m_next makes the first Run
            // after re-enabling read the label at once, while m_checked and m_resolved are kept.
            m_north = false;
            m_next = 0.0f;
        }
    }
}
