/*
 * Each interval this finds the game's minimap, world generator, ship and weather members by
 * reflection, then keeps per-map state tied to the current minimap instance. Off a ship it only
 * puts back an overridden radius. On a ship in a configured fog weather it saves the minimap's
 * explore radius once and writes the fog radius. On a ship in other weather it restores that
 * radius and walks the texels in a circle around the player, asking the world generator whether
 * each one is water and calling Explore on those that are.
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
    /// While the local player is on a ship, reveal on the minimap, within the configured radius,
    /// every unexplored texel that lies in the ocean biome or whose terrain height is at or below
    /// sea level. Texels found not to be water are remembered and skipped afterwards. In the
    /// configured foggy weathers the game's own explore radius is replaced by the fog radius
    /// instead, and restored once the fog is gone.
    /// </summary>
    internal sealed class SeaExploring : Module
    {
        /// <summary>
        /// Value compared with the result of GetBiome; a texel in this biome counts as water
        /// without a height check.
        /// </summary>
        const int Ocean = 256;
        /// <summary>
        /// Height at or below which a texel outside the Ocean biome still counts as water; compared
        /// with GetHeight at the texel centre.
        /// </summary>
        const float SeaLevel = 30f;

        private ConfigEntry<float> m_radius;
        private ConfigEntry<float> m_fogRadius;
        private ConfigEntry<float> m_interval;
        private ConfigEntry<string> m_fogWeathers;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private Type tMinimap, tWorldGen;
        private FieldInfo fExploreRadius, fExplored, fPixelSize, fTextureSize, fFogTexture;
        private MethodInfo mExplore, mGetLocalShip, mGetHeight, mGetBiome, mCurrentEnv;
        private FieldInfo fEnvName;
        /// <summary>
        /// Parsed fog weather names, matched ignoring case; m_fogKey keeps the raw setting text it
        /// was built from, so the set is reparsed only when that text changes.
        /// </summary>
        private readonly HashSet<string> m_fogNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string m_fogKey;
        /// <summary>
        /// -1 off a ship, 0 on a ship in clear weather, 1 on a ship in fog; starting at -1 means
        /// the first boarding is logged.
        /// </summary>
        private int m_lastFogState = -1;

        private object m_map;
        /// <summary>
        /// Explore(int, int) bound to the current minimap, so each revealed texel avoids building a
        /// reflection argument array when a direct delegate could be made.
        /// </summary>
        private Func<int, int, bool> m_explore;
        private BitArray m_notWater;   // texels known not to be water
        /// <summary>
        /// True while the minimap's explore radius holds the fog radius and m_savedRadius holds the
        /// value to write back.
        /// </summary>
        private bool m_overriding;
        private float m_savedRadius;
        private float m_nextTick;

        public override string Title { get { return "Sea Exploring"; } }
        protected override string Section { get { return "06 - Sea Exploring"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get
            {
                return "While on a ship, reveal open water on the minimap within a larger radius, and reveal less than usual in every direction in foggy weather. Off by default.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_radius = cfg.Bind(Section, "Explore radius at sea", 80f, new ConfigDescription(
                "Radius (m) within which open water is revealed while on a ship. The game's own radius is 50 m.", new AcceptableValueRange<float>(0f, 500f)));
            m_fogWeathers = cfg.Bind(Section, "Fog weathers", "Misty", "Weather (environment) names that count as fog, comma separated.");
            m_fogRadius = cfg.Bind(Section, "Explore radius in fog", 20f, new ConfigDescription(
                "The game's explore radius (m), in every direction, while on a ship in foggy weather. Nothing extra is revealed then.", new AcceptableValueRange<float>(0f, 500f)));
            m_interval = cfg.Bind(Section, "Check interval", 1f, new ConfigDescription("Seconds between updates.", new AcceptableValueRange<float>(0.2f, 10f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when foggy weather starts or ends while on a ship.");
        }

        private bool Resolve()
        {
            if (m_resolved) return true;
            tMinimap = R.Type("Minimap");
            tWorldGen = R.Type("WorldGenerator");
            if (tMinimap == null || tWorldGen == null) return false;
            fExploreRadius = R.Field(tMinimap, "m_exploreRadius");
            fExplored = R.Field(tMinimap, "m_explored");
            fPixelSize = R.Field(tMinimap, "m_pixelSize");
            fTextureSize = R.Field(tMinimap, "m_textureSize");
            fFogTexture = R.Field(tMinimap, "m_fogTexture");
            mExplore = R.Method(tMinimap, "Explore", typeof(int), typeof(int));
            mGetLocalShip = R.Method(R.Type("Ship"), "GetLocalShip");
            mGetHeight = R.Method(tWorldGen, "GetHeight", typeof(float), typeof(float));
            mGetBiome = R.Method(tWorldGen, "GetBiome", typeof(Vector3));
            mCurrentEnv = R.Method(R.Type("EnvMan"), "GetCurrentEnvironment");
            fEnvName = R.Field(R.Type("EnvSetup"), "m_name");
            string missing = R.Missing(
                fExploreRadius, "Minimap.m_exploreRadius", fExplored, "Minimap.m_explored", fPixelSize, "Minimap.m_pixelSize",
                fTextureSize, "Minimap.m_textureSize", fFogTexture, "Minimap.m_fogTexture", mExplore, "Minimap.Explore(int, int)",
                mGetLocalShip, "Ship.GetLocalShip", mGetHeight, "WorldGenerator.GetHeight", mGetBiome, "WorldGenerator.GetBiome",
                mCurrentEnv, "EnvMan.GetCurrentEnvironment", fEnvName, "EnvSetup.m_name");
            // If any member is absent, m_resolved stays false and this tick does nothing further.
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        private void Restore()
        {
            if (!m_overriding) return;
            // The flag is cleared even when the map is gone; the saved value is only written into
            // a minimap object that still exists, as checked by Unity's overloaded null test.
            m_overriding = false;
            if (m_map as UnityEngine.Object != null) fExploreRadius.SetValue(m_map, m_savedRadius);
        }

        /// <summary>
        /// Before a successful Resolve, fExploreRadius is unset and nothing has been overridden, so
        /// there is nothing to put back.
        /// </summary>
        protected override void OnDisable() { if (m_resolved) Restore(); }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            m_nextTick = now + m_interval.Value;
            if (!Resolve()) return;

            object map = R.Instance(tMinimap);
            if (map as UnityEngine.Object == null) // null, or destroyed by the game
            {
                // With no live minimap there is nowhere to restore into, so the override flag is
                // simply dropped.
                m_map = null;
                m_overriding = false;
                return;
            }
            // A different minimap instance gets fresh per-map state: its radius is not overridden
            // yet and the old not-water cache no longer applies.
            if (!ReferenceEquals(map, m_map))
            {
                m_map = map;
                m_overriding = false;
                m_notWater = null;
                // A direct delegate needs Explore to return exactly bool; if CreateDelegate
                // throws, the fallback calls it through reflection with a new argument array on
                // each call.
                try { m_explore = (Func<int, int, bool>)Delegate.CreateDelegate(typeof(Func<int, int, bool>), map, mExplore); }
                catch (Exception) { MethodInfo mi = mExplore; object target = map; m_explore = (x, y) => (bool)mi.Invoke(target, new object[] { x, y }); }
            }

            Component player = R.LocalPlayer();
            bool onShip = player != null && mGetLocalShip.Invoke(null, null) != null;
            string weather = onShip ? CurrentWeather() : null;
            bool fog = weather != null && m_fogNames.Contains(weather);

            int state = onShip ? (fog ? 1 : 0) : -1;
            // Logs only when the state changes while on a ship; leaving the ship records -1
            // silently, so the next boarding logs again.
            if (m_log.Value && state != m_lastFogState && state >= 0)
            {
                Plugin.Log.LogInfo("Sea Exploring: weather '" + weather + "', " +
                    (fog ? "explore radius " + m_fogRadius.Value.ToString("0", CultureInfo.InvariantCulture) : "explore radius at sea " + m_radius.Value.ToString("0", CultureInfo.InvariantCulture)) + " m");
            }
            m_lastFogState = state;

            if (fog)
            {
                // The game's radius is saved only on entering fog; on later fog ticks the field
                // already holds the fog radius, and saving again would lose the original.
                if (!m_overriding)
                {
                    m_savedRadius = Convert.ToSingle(fExploreRadius.GetValue(map));
                    m_overriding = true;
                }
                // Written on every fog tick, so a changed fog setting takes effect at the next
                // interval; no water is revealed in fog.
                fExploreRadius.SetValue(map, m_fogRadius.Value);
                return;
            }

            Restore();
            // A sea radius of 0 turns off the extra reveal, while the fog override still works.
            if (!onShip || m_radius.Value <= 0f) return;
            RevealWater(map, player.transform.position);
        }

        private string CurrentWeather()
        {
            // The fog name set is rebuilt here rather than once in BindSettings, so edits made
            // while the game runs are picked up; empty entries between commas are dropped.
            string names = m_fogWeathers.Value ?? "";
            if (names != m_fogKey)
            {
                m_fogKey = names;
                m_fogNames.Clear();
                foreach (string n in names.Split(','))
                {
                    string t = n.Trim();
                    if (t.Length > 0) m_fogNames.Add(t);
                }
            }
            object envMan = R.Instance(R.Type("EnvMan"));
            if (envMan == null) return null;
            object env = mCurrentEnv.Invoke(envMan, null);
            return env == null ? null : fEnvName.GetValue(env) as string;
        }

        private void RevealWater(object map, Vector3 at)
        {
            float pixelSize = Convert.ToSingle(fPixelSize.GetValue(map));
            int texture = Convert.ToInt32(fTextureSize.GetValue(map));
            BitArray explored = fExplored.GetValue(map) as BitArray;
            object gen = R.Instance(tWorldGen);
            if (pixelSize <= 0f || texture <= 0 || explored == null || gen == null) return;
            // One bit per texel, rebuilt when the texture size changes because the old indices
            // would no longer match.
            if (m_notWater == null || m_notWater.Length != texture * texture) m_notWater = new BitArray(texture * texture);

            int half = texture / 2;
            // World x and z become texel coordinates with the world origin at the texture centre;
            // e.g. texture 256 and pixel size 12 give half 128, and a player at x = 60 lands in
            // column round(5 + 128) = 133.
            int cx = Mathf.RoundToInt(at.x / pixelSize + half), cy = Mathf.RoundToInt(at.z / pixelSize + half);
            // Radius in texels, rounded up: 80 m at 12 m per texel gives ceil(6.67) = 7, so a 15
            // by 15 square is scanned and then trimmed to a circle.
            int ext = Mathf.CeilToInt(m_radius.Value / pixelSize);
            bool refresh = false;
            object[] height = new object[2];
            object[] biome = new object[1];

            for (int y = cy - ext; y <= cy + ext; y++)
            {
                if (y < 0 || y >= texture) continue;
                for (int x = cx - ext; x <= cx + ext; x++)
                {
                    if (x < 0 || x >= texture) continue;
                    int dx = x - cx, dy = y - cy;
                    // Circle test in texel units: with ext 7 the corner (7, 7) is skipped because
                    // 98 > 49, while (7, 0) is kept.
                    if (dx * dx + dy * dy > ext * ext) continue;
                    int i = y * texture + x;
                    // Texels that are already explored or already known to be land cost no world
                    // generator calls.
                    if (explored.Get(i) || m_notWater.Get(i)) continue;
                    float wx = (x - half) * pixelSize, wz = (y - half) * pixelSize;
                    biome[0] = new Vector3(wx, 0f, wz);
                    bool water = Convert.ToInt32(mGetBiome.Invoke(gen, biome)) == Ocean;
                    if (!water)
                    {
                        height[0] = wx; height[1] = wz;
                        water = Convert.ToSingle(mGetHeight.Invoke(gen, height)) <= SeaLevel;
                    }
                    // Only land texels are cached; water texels go to Explore.
                    if (!water) { m_notWater.Set(i, true); continue; }
                    if (m_explore(x, y)) refresh = true;
                }
            }
            // The fog texture is uploaded with Apply once per pass, not once per revealed texel.
            if (refresh)
            {
                Texture2D tex = fFogTexture.GetValue(map) as Texture2D;
                if (tex != null) tex.Apply();
            }
        }
    }
}
