/*
 * Clears the m_addPreSnow flag on loaded pieces that are younger than 30 s and still have it set,
 * unless the world generator puts them in the DeepNorth biome. Resolve finds the members once and
 * compiles delegates for the fields read on every piece, falling back to reflection closures when
 * compiling throws. LateRun scans the whole list when its count changes, or every 0.5 s. If a
 * handled piece already recorded a positive lava value, its biome, heightmap, lava value and lava
 * timer are cleared.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    internal sealed class LocationLoadGrace : Module
    {
        /// <summary>
        /// Grace is the age window in seconds after m_createTime. DeepNorth is compared with the
        /// biome enum cast to int.
        /// </summary>
        private const float Grace = 30.0f;
        private const int DeepNorth = 64;

        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private FieldInfo fAll;
        private FieldInfo fHeightmap;
        private FieldInfo fBiome;
        private FieldInfo fLava;
        private FieldInfo fLavaTimer;
        private Type tBiome;
        /// <summary>
        /// All four delegates take the piece or the generator as object, so list items can be
        /// passed straight in.
        /// </summary>
        private Func<object, float> m_createTime;
        private Func<object, bool> m_addPreSnow;
        private Action<object, bool> m_setAddPreSnow;
        private Func<object, Vector3, int> m_getBiome;
        private object m_worldGen;
        private Type tWorldGen;

        /// <summary>
        /// -1 forces a scan on the first LateRun and after OnDisable, because no list has that
        /// count.
        /// </summary>
        private int m_lastCount = -1;
        private float m_nextScan;
        private float m_nextLog;
        private int m_given;
        private int m_remeasured;

        public override string Title { get { return "Location Load Grace"; } }
        protected override string Section { get { return "20 - Location Load Grace"; } }
        protected override bool DefaultOn { get { return true; } }

        protected override string Description
        {
            get { return "Pieces of generated locations (ruins, forts) skip the 30 s grace after loading that every other piece gets, so they are checked while the area is still loading: Charred fortress gate doors and wall spikes burn down on lava the fortress has not cleared yet. Give them the grace (outside the Deep North, where the snow on them needs it)."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false, "Log how many location pieces got the grace (every 10 s while it happens), and each piece whose lava had to be measured again.");
        }

        /// <summary>
        /// A missing member or a wrong field type calls Broken and returns false, and LateRun does
        /// nothing in that frame.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved)
                return true;

            var wear = R.Type("WearNTear");
            tWorldGen = R.Type("WorldGenerator");
            if (wear == null || tWorldGen == null)
            {
                Broken("WearNTear / WorldGenerator");
                return false;
            }

            fAll = R.Field(wear, "s_allInstances");
            var fCreate = R.Field(wear, "m_createTime");
            var fSnow = R.Field(wear, "m_addPreSnow");
            fHeightmap = R.Field(wear, "m_heightmap");
            fBiome = R.Field(wear, "m_biome");
            fLava = R.Field(wear, "m_lavaValue");
            fLavaTimer = R.Field(wear, "m_lavaTimer");
            var mGetBiome = R.Method(tWorldGen, "GetBiome", typeof(Vector3));

            var miss = R.Missing(fAll, "WearNTear.s_allInstances", fCreate, "WearNTear.m_createTime",
                fSnow, "WearNTear.m_addPreSnow",
                fHeightmap, "WearNTear.m_heightmap", fBiome, "WearNTear.m_biome",
                fLava, "WearNTear.m_lavaValue", fLavaTimer, "WearNTear.m_lavaTimer",
                mGetBiome, "WorldGenerator.GetBiome(Vector3)");
            // The biome field must be an enum because Scan writes 0 into it through Enum.ToObject.
            if (miss == null && (fCreate.FieldType != typeof(float) || fSnow.FieldType != typeof(bool)
                || fLava.FieldType != typeof(float) || fLavaTimer.FieldType != typeof(float) || !fBiome.FieldType.IsEnum))
                miss = "field types";
            if (miss != null)
            {
                Broken(miss);
                return false;
            }

            tBiome = fBiome.FieldType;
            try
            {
                // Each lambda casts the object parameter to the concrete type inside. GetBiome's
                // enum result is converted to int so it can be compared with DeepNorth.
                var o = Expression.Parameter(typeof(object), "o");
                var b = Expression.Parameter(typeof(bool), "b");
                var p = Expression.Parameter(typeof(Vector3), "p");
                var inst = Expression.Convert(o, wear);
                m_createTime = Expression.Lambda<Func<object, float>>(Expression.Field(inst, fCreate), o).Compile();
                m_addPreSnow = Expression.Lambda<Func<object, bool>>(Expression.Field(inst, fSnow), o).Compile();
                m_setAddPreSnow = Expression.Lambda<Action<object, bool>>(Expression.Assign(Expression.Field(inst, fSnow), b), o, b).Compile();
                var gen = Expression.Convert(o, tWorldGen);
                m_getBiome = Expression.Lambda<Func<object, Vector3, int>>(
                    Expression.Convert(Expression.Call(gen, mGetBiome, p), typeof(int)), o, p).Compile();
            }
            catch (Exception)
            {
                // Locals captured by the reflection fallbacks, which behave like the compiled
                // delegates but slower.
                var gc = fCreate;
                var gs = fSnow;
                var gb = mGetBiome;
                m_createTime = x => (float)gc.GetValue(x);
                m_addPreSnow = x => (bool)gs.GetValue(x);
                m_setAddPreSnow = (x, v) => gs.SetValue(x, v);
                m_getBiome = (g, pos) => Convert.ToInt32(gb.Invoke(g, new object[] { pos }));
            }

            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
        }

        // Scans the loaded pieces twice a second and whenever their number changes.
        protected override void LateRun()
        {
            if (!Resolve())
                return;

            // A null list skips the frame and leaves m_lastCount as it was.
            var list = fAll.GetValue(null) as IList;
            if (list == null)
                return;

            float now = Time.time;
            int count = list.Count;
            if (count != m_lastCount || now >= m_nextScan)
            {
                m_lastCount = count;
                m_nextScan = now + 0.5f;
                Scan(list, count, now);
            }

            // The counters keep adding up until a line is written, and only then reset.
            if (m_log.Value && (m_given > 0 || m_remeasured > 0) && Time.realtimeSinceStartup >= m_nextLog)
            {
                m_nextLog = Time.realtimeSinceStartup + 10.0f;
                Plugin.Log.LogInfo("Location Load Grace: gave the 30 s grace to " + m_given + " location piece(s)" + (m_remeasured > 0 ? ", " + m_remeasured + " of them to be measured again" : "") + ".");
                m_given = 0;
                m_remeasured = 0;
            }
        }

        private void Scan(IList list, int count, float now)
        {
            // Fetched once per scan. When it is absent, InDeepNorth treats every piece as Deep
            // North, so nothing changes.
            m_worldGen = R.Instance(tWorldGen);
            for (int i = 0; i < count; i++)
            {
                Component c = list[i] as Component;
                if (c == null)
                    continue;

                // Only pieces still within the grace after loading that wait for their pre-snow.
                float age = now - m_createTime(c);
                // Example: created at 100 and scanned at 112, the age is 12, so the piece is
                // handled. A negative age or an age of 30 or more skips it. Once its flag is
                // cleared, later scans skip it too.
                if (age < 0.0f || age >= Grace || !m_addPreSnow(c))
                    continue;
                if (InDeepNorth(c.transform.position))
                    continue;   // the snow on Deep North pieces needs this path

                m_setAddPreSnow(c, false);
                m_given++;

                // Without a heightmap the lava was not measured yet.
                if (fHeightmap.GetValue(c) as UnityEngine.Object == null)
                    continue;
                float lava = (float)fLava.GetValue(c);
                // A zero or negative lava value leaves the measurement untouched.
                if (lava <= 0.0f)
                    continue;

                // Drop the measurement so it is taken again.
                fBiome.SetValue(c, Enum.ToObject(tBiome, 0));
                fHeightmap.SetValue(c, null);
                fLava.SetValue(c, 0.0f);
                fLavaTimer.SetValue(c, 0.0f);
                m_remeasured++;

                if (m_log.Value)
                {
                    Vector3 pos = c.transform.position;
                    Plugin.Log.LogInfo("Location Load Grace: " + R.PrefabName(c.gameObject) + " ("
                        + pos.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + pos.z.ToString("0.0", CultureInfo.InvariantCulture) + ") had measured lava "
                        + lava.ToString("0.###", CultureInfo.InvariantCulture) + " " + age.ToString("0.00", CultureInfo.InvariantCulture)
                        + " s after loading; it will measure again when the grace ends.");
                }
            }
        }

        /// <summary>
        /// A missing world generator counts as Deep North, so the piece is left alone.
        /// </summary>
        private bool InDeepNorth(Vector3 pos)
        {
            if (m_worldGen == null)
                return true;
            return m_getBiome(m_worldGen, pos) == DeepNorth;
        }

        /// <summary>
        /// Forces a full scan on the next LateRun and drops the generator reference. The resolved
        /// accessors stay cached.
        /// </summary>
        protected override void OnDisable()
        {
            m_lastCount = -1;
            m_worldGen = null;
        }
    }
}
