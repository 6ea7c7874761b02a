/*
 * While the player is aboard a ship, changes what the minimap reveals, on a throttled tick. In a
 * weather listed as fog, Run saves the minimap's explore radius, writes the fog radius in its
 * place, and reveals nothing extra. Restore puts the saved radius back once fog ends, the player
 * leaves the ship, or the module is disabled. Otherwise RevealWater walks minimap pixels within
 * the configured radius and calls the game's explore for unexplored pixels that are ocean or at or
 * below sea level. Pixels found to be land are remembered per minimap and not tested again.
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
    /// On a ship, reveal open water on the minimap over a larger radius, and
    /// reveal less than usual in every direction while the weather is foggy.
    /// </summary>
    internal sealed class SeaExploring : Module
    {
        /// <summary>
        /// Compared with the integer value of WorldGenerator.GetBiome's result.
        /// </summary>
        private const int Ocean = 256;
        /// <summary>
        /// Terrain at or below this height counts as water even when its biome is not ocean.
        /// </summary>
        private const float SeaLevel = 30f;

        private ConfigEntry<float> m_radius, m_fogRadius, m_interval;
        private ConfigEntry<string> m_fogWeathers;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private Type tMinimap, tWorldGen;
        private FieldInfo fExploreRadius, fExplored, fPixelSize, fTextureSize, fFogTexture;
        private MethodInfo mExplore, mGetLocalShip, mGetHeight, mGetBiome, mCurrentEnv;
        private FieldInfo fEnvName;

        /// <summary>
        /// Fog names from the configuration, matched without regard to case.
        /// </summary>
        private readonly HashSet<string> m_fogNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The configuration string last parsed into m_fogNames; a different string triggers a
        /// re-parse.
        /// </summary>
        private string m_fogKey;
        /// <summary>
        /// -1 when off the ship, 0 in clear weather and 1 in fog. Starting at -1 makes the first
        /// state on a ship get logged.
        /// </summary>
        private int m_lastFogState = -1;

        // the game's explore is private, so it is reached once through a delegate
        private object m_map;
        private Func<int, int, bool> m_explore;
        // pixels already found not to be water, so they are checked only once
        private BitArray m_notWater;
        /// <summary>
        /// True while fExploreRadius holds the fog radius and m_savedRadius holds the value it
        /// replaced.
        /// </summary>
        private bool m_overriding;
        private float m_savedRadius;
        /// <summary>
        /// Real time of the next update; the throttle also limits how often Resolve is retried.
        /// </summary>
        private float m_nextTick;

        public override string Title { get { return "Sea Exploring"; } }
        protected override string Section { get { return "06 - Sea Exploring"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get { return "While on a ship, reveal open water on the minimap within a larger radius, and " +
                         "reveal less than usual in every direction in foggy weather. Off by default."; }
        }

        /// <summary>
        /// Both radii accept 0–500 m. A sea radius of 0 turns off the extra reveal but not the fog
        /// radius.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            m_radius = cfg.Bind(Section, "Explore radius at sea", 80.0f, new ConfigDescription(
                "Radius (m) within which open water is revealed while on a ship. The game's own " +
                "radius is 50 m.",
                new AcceptableValueRange<float>(0f, 500f)));
            m_fogWeathers = cfg.Bind(Section, "Fog weathers", "Misty",
                "Weather (environment) names that count as fog, comma separated.");
            m_fogRadius = cfg.Bind(Section, "Explore radius in fog", 20.0f, new ConfigDescription(
                "The game's explore radius (m), in every direction, while on a ship in foggy " +
                "weather. Nothing extra is revealed then.",
                new AcceptableValueRange<float>(0f, 500f)));
            m_interval = cfg.Bind(Section, "Check interval", 1.0f, new ConfigDescription(
                "Seconds between updates.",
                new AcceptableValueRange<float>(0.2f, 10f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log when foggy weather starts or ends while on a ship.");
        }

        /// <summary>
        /// Returns false without reporting when Minimap or WorldGenerator does not exist yet.
        /// Missing members are reported through Broken, and resolving is tried again on a later
        /// tick.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            tMinimap = R.Type("Minimap");
            tWorldGen = R.Type("WorldGenerator");
            if (tMinimap == null || tWorldGen == null)
            {
                return false;
            }
            fExploreRadius = R.Field(tMinimap, "m_exploreRadius");
            fExplored = R.Field(tMinimap, "m_explored");
            fPixelSize = R.Field(tMinimap, "m_pixelSize");
            fTextureSize = R.Field(tMinimap, "m_textureSize");
            fFogTexture = R.Field(tMinimap, "m_fogTexture");
            mExplore = R.Method(tMinimap, "Explore", new[] { typeof(int), typeof(int) });
            mGetLocalShip = R.Method(R.Type("Ship"), "GetLocalShip", new Type[0]);
            mGetHeight = R.Method(tWorldGen, "GetHeight", new[] { typeof(float), typeof(float) });
            mGetBiome = R.Method(tWorldGen, "GetBiome", new[] { typeof(Vector3) });
            mCurrentEnv = R.Method(R.Type("EnvMan"), "GetCurrentEnvironment", new Type[0]);
            fEnvName = R.Field(R.Type("EnvSetup"), "m_name");
            string bad = R.Missing(
                fExploreRadius, "Minimap.m_exploreRadius",
                fExplored, "Minimap.m_explored",
                fPixelSize, "Minimap.m_pixelSize",
                fTextureSize, "Minimap.m_textureSize",
                fFogTexture, "Minimap.m_fogTexture",
                mExplore, "Minimap.Explore(int, int)",
                mGetLocalShip, "Ship.GetLocalShip",
                mGetHeight, "WorldGenerator.GetHeight",
                mGetBiome, "WorldGenerator.GetBiome",
                mCurrentEnv, "EnvMan.GetCurrentEnvironment",
                fEnvName, "EnvSetup.m_name");
            if (bad != null)
            {
                Broken(bad);
                return false;
            }
            m_resolved = true;
            return true;
        }

        // puts the game's explore radius back when the module is switched off or
        // the fog is over, so it never stays changed
        private void Restore()
        {
            if (!m_overriding)
            {
                return;
            }
            m_overriding = false;
            // If the minimap is gone, there is nothing to write back, but the flag is still
            // cleared.
            if (R.Alive(m_map))
            {
                fExploreRadius.SetValue(m_map, m_savedRadius);
            }
        }

        protected override void OnDisable()
        {
            // Before Resolve succeeds the fields are null and no radius can have been changed.
            if (!m_resolved)
            {
                return;
            }
            Restore();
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
            // The throttle runs before Resolve, so a failing Resolve is retried only once per
            // interval.
            object map = R.Instance(tMinimap);
            if (!R.Alive(map))
            {
                m_map = null;
                m_overriding = false;
                return;
            }
            // A new minimap instance invalidates the saved radius, the land cache and the bound
            // explore, so all three are reset or rebuilt here.
            if (!ReferenceEquals(map, m_map))
            {
                m_map = map;
                m_overriding = false;
                m_notWater = null;
                try
                {
                    // A direct delegate to the private method avoids reflection cost on each
                    // pixel. If binding fails, a lambda that calls Invoke is used instead.
                    m_explore = (Func<int, int, bool>)Delegate.CreateDelegate(
                        typeof(Func<int, int, bool>), map, mExplore);
                }
                catch (Exception)
                {
                    MethodInfo mi = mExplore;
                    object target = map;
                    m_explore = (x, y) => (bool)mi.Invoke(target, new object[] { x, y });
                }
            }

            Component player = R.LocalPlayer();
            // The player test comes first; GetLocalShip is only queried when a local player
            // exists.
            bool onShip = player != null && mGetLocalShip.Invoke(null, null) != null;
            string weather = onShip ? CurrentWeather() : null;
            bool foggy = weather != null && m_fogNames.Contains(weather);

            int state = onShip ? (foggy ? 1 : 0) : -1;
            // Logged only on a change of state while on a ship; leaving the ship sets the state to
            // -1 without a log line.
            if (m_log.Value && state != m_lastFogState && state >= 0)
            {
                Plugin.Log.LogInfo("Sea Exploring: weather '" + weather + "', " + (foggy
                    ? "explore radius " + m_fogRadius.Value.ToString("0", CultureInfo.InvariantCulture) + " m"
                    : "explore radius at sea " + m_radius.Value.ToString("0", CultureInfo.InvariantCulture) + " m"));
            }
            m_lastFogState = state;

            if (foggy)
            {
                // The radius is saved only on the first foggy tick, so the stored value is the
                // game's own and not the fog radius.
                if (!m_overriding)
                {
                    m_savedRadius = Convert.ToSingle(fExploreRadius.GetValue(map));
                    m_overriding = true;
                }
                fExploreRadius.SetValue(map, m_fogRadius.Value);
                return; // the game reveals with the fog radius itself; nothing extra
            }
            // Runs in clear weather and when off the ship, so the radius is put back as soon as
            // either is true.
            Restore();
            if (!onShip || m_radius.Value <= 0f)
            {
                return;
            }
            // player is non-null here, because onShip requires it.
            RevealWater(map, player.transform.position);
        }

        private string CurrentWeather()
        {
            // Example: "Misty, Fog ,," is parsed into {Misty, Fog}; the empty and blank parts are
            // dropped.
            string key = m_fogWeathers.Value ?? "";
            if (key != m_fogKey)
            {
                m_fogKey = key;
                m_fogNames.Clear();
                string[] parts = key.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string n = parts[i].Trim();
                    if (n.Length > 0)
                    {
                        m_fogNames.Add(n);
                    }
                }
            }
            // Parsing happens first, so m_fogNames is current before Run compares against it. It
            // returns null when no EnvMan instance is found.
            object env = R.Instance(R.Type("EnvMan"));
            if (env == null)
            {
                return null;
            }
            object setup = mCurrentEnv.Invoke(env, null);
            return setup == null ? null : fEnvName.GetValue(setup) as string;
        }

        // Reveals every unexplored pixel within the radius that is ocean or lies
        // at or below sea level; other pixels are remembered and not asked again.
        private void RevealWater(object map, Vector3 at)
        {
            float pixel = Convert.ToSingle(fPixelSize.GetValue(map));
            int size = Convert.ToInt32(fTextureSize.GetValue(map));
            BitArray explored = fExplored.GetValue(map) as BitArray;
            object world = R.Instance(tWorldGen);
            if (pixel <= 0f || size <= 0 || explored == null || world == null)
            {
                return;
            }
            // The cache is tied to the texture size and is replaced when the size changes.
            if (m_notWater == null || m_notWater.Length != size * size)
            {
                m_notWater = new BitArray(size * size);
            }
            int half = size / 2;
            // Converts from world to pixel coordinates. Example: with a pixel size of 12 and a
            // texture size of 2048 (half 1024), x = 120 maps to 10 + 1024 = 1034.
            int px = Mathf.RoundToInt(at.x / pixel + half);
            int py = Mathf.RoundToInt(at.z / pixel + half);
            // Rounded up, so that with a radius of 80 and a pixel size of 12 the walk covers 7
            // pixels each way.
            int r = Mathf.CeilToInt(m_radius.Value / pixel);
            bool changed = false;
            object[] heightArgs = new object[2];
            object[] posArg = new object[1];
            for (int y = py - r; y <= py + r; y++)
            {
                if (y < 0 || y >= size)
                {
                    continue;
                }
                for (int x = px - r; x <= px + r; x++)
                {
                    if (x < 0 || x >= size)
                    {
                        continue;
                    }
                    int dx = x - px, dy = y - py;
                    // Keeps only pixels inside the circle of radius r around the player's pixel;
                    // corners of the square are skipped.
                    if (dx * dx + dy * dy > r * r)
                    {
                        continue;
                    }
                    int index = y * size + x;
                    // Explored pixels and known land are skipped before any world-generator call.
                    if (explored.Get(index) || m_notWater.Get(index))
                    {
                        continue;
                    }
                    // The inverse of the mapping above, giving the world position of the pixel
                    // that is sampled.
                    float wx = (x - half) * pixel, wz = (y - half) * pixel;
                    posArg[0] = new Vector3(wx, 0f, wz);
                    // The biome is tested first; the height is sampled only for pixels that are
                    // not ocean.
                    bool water = Convert.ToInt32(mGetBiome.Invoke(world, posArg)) == Ocean;
                    if (!water)
                    {
                        heightArgs[0] = wx;
                        heightArgs[1] = wz;
                        water = Convert.ToSingle(mGetHeight.Invoke(world, heightArgs)) <= SeaLevel;
                    }
                    if (!water)
                    {
                        m_notWater.Set(index, true);
                        continue;
                    }
                    // A true result from the game's explore counts as a change to the fog texture.
                    if (m_explore(x, y))
                    {
                        changed = true;
                    }
                }
            }
            // The texture is uploaded once per pass, and only when some pixel was revealed.
            if (changed)
            {
                Texture2D fog = fFogTexture.GetValue(map) as Texture2D;
                if (fog != null)
                {
                    fog.Apply();
                }
            }
        }
    }
}
