/*
 * Rewrites the depth values that water volumes use to calm waves, so that they follow terrain that
 * has been raised or dug since generation. WaveDepth.Run works on a timer. It resolves game
 * members by reflection once. Then, for each water volume, it reads four corner heights from the
 * volume's heightmap, turns them into depths through Targets, and writes them back only when one
 * differs, refreshing the volume's material afterwards. Zdo is a separate static helper that
 * compiles typed delegates for game ZDO methods and falls back to reflection calls when compiling
 * fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{

static class Zdo
{
    /// <summary>
    /// Each delegate takes the ZDO instance as object. They stay unset until Ready succeeds, and
    /// IsOwner can stay null even then.
    /// </summary>
    public static Func<object, int> Prefab;
    public static Func<object, Vector3> Position;
    public static Func<object, int, float, float> GetFloat;
    public static Func<object, int, long, long> GetLong;
    public static Action<object, int, float> SetFloat;
    public static Action<object, int, long> SetLong;
    public static Func<object, bool> IsOwner;

    static bool s_tried, s_ok;

    /// <summary>
    /// Expression-compile ZDO accessors. When that fails, the MethodInfo
    /// wrappers are used instead.
    /// </summary>
    public static bool Ready()
    {
        // The outcome is cached once the type is found. If a required method is missing, every
        // later call returns false without looking again.
        if (s_tried) return s_ok;
        s_tried = true;

        var t = R.Type("ZDO");
        if (t == null) { s_tried = false; return false; }   // may not be loaded yet

        var mPrefab = R.Method(t, "GetPrefab");
        var mPos    = R.Method(t, "GetPosition");
        var mGetF   = R.Method(t, "GetFloat", typeof(int), typeof(float));
        var mGetL   = R.Method(t, "GetLong",  typeof(int), typeof(long));
        var mSetF   = R.Method(t, "Set", typeof(int), typeof(float));
        var mSetL   = R.Method(t, "Set", typeof(int), typeof(long));
        if (mPrefab == null || mPos == null || mGetF == null || mGetL == null ||
            mSetF == null || mSetL == null) return false;

        try
        {
            var o = Expression.Parameter(typeof(object), "o");
            var k = Expression.Parameter(typeof(int), "k");
            var f = Expression.Parameter(typeof(float), "f");
            var l = Expression.Parameter(typeof(long), "l");
            // Every delegate casts its object argument to the ZDO type, so passing any other type
            // throws InvalidCastException.
            var inst = Expression.Convert(o, t);

            Prefab = Expression.Lambda<Func<object, int>>(
                Expression.Call(inst, mPrefab), o).Compile();
            Position = Expression.Lambda<Func<object, Vector3>>(
                Expression.Call(inst, mPos), o).Compile();
            GetFloat = Expression.Lambda<Func<object, int, float, float>>(
                Expression.Call(inst, mGetF, k, f), o, k, f).Compile();
            GetLong = Expression.Lambda<Func<object, int, long, long>>(
                Expression.Call(inst, mGetL, k, l), o, k, l).Compile();
            SetFloat = Expression.Lambda<Action<object, int, float>>(
                Expression.Call(inst, mSetF, k, f), o, k, f).Compile();
            SetLong = Expression.Lambda<Action<object, int, long>>(
                Expression.Call(inst, mSetL, k, l), o, k, l).Compile();
        }
        catch
        {
            // The fallback wraps the same MethodInfos with Invoke, boxing the arguments into a new
            // object array on each call and unboxing the result to the declared type.
            Prefab   = x => (int)mPrefab.Invoke(x, null);
            Position = x => (Vector3)mPos.Invoke(x, null);
            GetFloat = (x, key, d) => (float)mGetF.Invoke(x, new object[] { key, d });
            GetLong  = (x, key, d) => (long)mGetL.Invoke(x, new object[] { key, d });
            SetFloat = (x, key, v) => mSetF.Invoke(x, new object[] { key, v });
            SetLong  = (x, key, v) => mSetL.Invoke(x, new object[] { key, v });
        }

        try
        {
            // IsOwner is optional and is looked up apart from the required six methods. A missing
            // method or a failed compile leaves it null while Ready still succeeds.
            var mOwner = R.Method(t, "IsOwner");
            var o = Expression.Parameter(typeof(object), "o");
            if (mOwner != null)
                IsOwner = Expression.Lambda<Func<object, bool>>(
                    Expression.Call(Expression.Convert(o, t), mOwner), o).Compile();
        }
        catch { IsOwner = null; }

        s_ok = true;
        return true;
    }

    public static int Var(string name)
    {
        // Reads a static field on ZDOVars and returns it as an int. It yields 0 when no field is
        // found or when the value cannot convert.
        var f = R.Field(R.Type("ZDOVars"), name);
        if (f == null) return 0;
        try { return Convert.ToInt32(f.GetValue(null)); } catch { return 0; }
    }
}

// Waves calm down on shallow ground, but the game reads that ground only at
// generation time. Re-read the depths from the terrain's current state and
// rewrite them.
sealed class WaveDepth : Module
{
    /// <summary>
    /// These are corner offsets in grid steps. Index k pairs s_cx[k] with s_cz[k], giving (0,1),
    /// (1,1), (1,0) and (0,0), which is the order in which targets are compared and logged.
    /// </summary>
    static readonly int[] s_cx = { 0, 1, 1, 0 }, s_cz = { 1, 1, 0, 0 };
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    ConfigEntry<float> m_interval, m_weight;
    ConfigEntry<bool> m_log;

    /// <summary>
    /// This is set only once every required member is found. Until then, Resolve repeats the
    /// lookups on each tick.
    /// </summary>
    bool m_resolved;
    PropertyInfo pInstances;
    FieldInfo fHeightmap, fNormalized, fOneDepth, fForceDepth;
    FieldInfo fHeights, fWidth, fBuildData, fBaseHeights;
    MethodInfo mSetup;

    float m_nextTick;

    public override string Title { get { return "Wave Depth"; } }
    protected override string Section { get { return "05 - Wave Depth"; } }
    protected override bool DefaultOn { get { return false; } }
    protected override string Description
    {
        get { return "Waves are calmed by shallow ground, but the game only looks at the ground as it was generated. Make the waves follow raised and dug terrain too. Off by default."; }
    }

    protected override void BindSettings(ConfigFile cfg)
    {
        m_weight = cfg.Bind(Section, "Raised terrain weight", 1f, new ConfigDescription(
            "How much of each raise counts for the waves. Effective height = natural + raise * weight. " +
            "1 = the terrain as it is now, 0.5 = half of every raise, 0 = natural height. Digging always counts in full.",
            new AcceptableValueRange<float>(0f, 1f)));
        m_interval = cfg.Bind(Section, "Check interval", 2f, new ConfigDescription(
            "Seconds between checks. Only four numbers per water volume are compared.",
            new AcceptableValueRange<float>(0.5f, 30f)));
        m_log = cfg.Bind(Section, "Log", false, "Log every water volume that is re-read.");
    }

    bool Resolve()
    {
        if (m_resolved) return true;

        var wvType = R.Type("WaterVolume");
        var hmType = R.Type("Heightmap");
        if (wvType == null || hmType == null) return false;

        pInstances  = wvType.GetProperty("Instances", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        fHeightmap  = R.Field(wvType, "m_heightmap");
        fNormalized = R.Field(wvType, "m_normalizedDepth");
        fOneDepth   = R.Field(wvType, "m_oneDepth");
        fForceDepth = R.Field(wvType, "m_forceDepth");
        mSetup      = R.Method(wvType, "SetupMaterial");

        fHeights    = R.Field(hmType, "m_heights");
        fWidth      = R.Field(hmType, "m_width");
        fBuildData  = R.Field(hmType, "m_buildData");
        // m_baseHeights is declared on the build-data field's type, so it can only be looked up
        // after m_buildData is found.
        if (fBuildData != null) fBaseHeights = fBuildData.FieldType.GetField("m_baseHeights", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // fForceDepth is left out of this check. When it is missing, Run simply skips the
        // forced-depth test instead of treating the module as broken.
        var bad = R.Missing(
            pInstances, "WaterVolume.Instances",
            fHeightmap, "WaterVolume.m_heightmap",
            fNormalized, "WaterVolume.m_normalizedDepth",
            fOneDepth, "WaterVolume.m_oneDepth",
            mSetup, "WaterVolume.SetupMaterial",
            fHeights, "Heightmap.m_heights",
            fWidth, "Heightmap.m_width",
            fBuildData, "Heightmap.m_buildData",
            fBaseHeights, "m_baseHeights");
        if (bad != null) { Broken(bad); return false; }

        m_resolved = true;
        return true;
    }

    protected override void Run()
    {
        float now = Time.realtimeSinceStartup;
        // The next tick is scheduled before Resolve, so a failed lookup is retried once per
        // interval rather than every frame.
        if (now < m_nextTick) return;
        m_nextTick = now + m_interval.Value;

        if (!Resolve()) return;

        var list = pInstances.GetValue(null, null) as IList;
        if (list == null) return;

        float w = Mathf.Clamp01(m_weight.Value);
        // One buffer is reused for every volume. Targets overwrites all four entries before it
        // returns true and writes none when it returns false.
        float[] target = new float[4];

        for (int i = 0; i < list.Count; i++)
        {
            var wv = list[i] as Component;
            if (wv == null) continue;
            var hm = fHeightmap.GetValue(wv) as UnityEngine.Object;
            if (hm == null) continue;

            // A forced depth is deliberately set somewhere else; respect that.
            if (fForceDepth != null)
            {
                var fd = fForceDepth.GetValue(wv);
                // A boxed float of 0 or more counts as forced. A negative value leaves the volume
                // to this module.
                if (fd is float && (float)fd >= 0f) continue;
            }

            var normalized = fNormalized.GetValue(wv) as float[];
            if (normalized == null || normalized.Length != 4) continue;

            // Any structure failure must skip the volume: writing zeroes is worse than doing nothing.
            if (!Targets(hm, w, target)) continue;

            bool diff = false;
            // The tolerance of 0.0005 keeps tiny float differences from rewriting the depths and
            // re-running the material setup on every tick.
            for (int k = 0; k < 4; k++) if (Mathf.Abs(target[k] - normalized[k]) > 0.0005f) { diff = true; break; }
            if (!diff) continue;

            // This is captured before the copy, because normalized is the volume's own array and
            // is overwritten in place.
            string before = m_log.Value ? Fmt(normalized) : null;
            for (int k = 0; k < 4; k++) normalized[k] = target[k];

            // This is true only when all four corners are exactly equal. In that case the single
            // depth goes to m_oneDepth; otherwise -1 is stored.
            bool uniform = normalized[0] == normalized[2] && normalized[1] == normalized[3] && normalized[0] == normalized[1];
            fOneDepth.SetValue(wv, uniform ? normalized[0] : -1f);
            // This is invoked only after both the corner array and m_oneDepth hold the new values.
            mSetup.Invoke(wv, null);

            if (m_log.Value)
            {
                var p = wv.transform.position;
                Plugin.Log.LogInfo("Wave Depth: zone (" + p.x.ToString("0", Inv) + ", " + p.z.ToString("0", Inv) +
                    ") corners [NW, NE, SE, SW] " + before + " -> " + Fmt(normalized));
            }
        }
    }

    /// <summary>Effective height per corner: natural + weight * (raise above natural), dug below the natural floor.</summary>
    bool Targets(object hm, float weight, float[] target)
    {
        var heights = fHeights.GetValue(hm) as IList;
        var bd = fBuildData.GetValue(hm);
        var baseH = bd == null ? null : fBaseHeights.GetValue(bd) as IList;
        // The heights form a (res+1) by (res+1) grid of vertices. With res 32 that is 1089
        // entries, and both lists must hold at least that many.
        int res = (int)fWidth.GetValue(hm);
        int cells = (res + 1) * (res + 1);

        if (heights == null || baseH == null || res <= 0 || heights.Count < cells || baseH.Count < cells) return false;

        for (int k = 0; k < 4; k++)
        {
            // The index is row-major: the z row times (res+1), plus the x column. With res 32,
            // corners k=0..3 map to indices 1056, 1088, 32 and 0.
            int j = s_cz[k] * res * (res + 1) + s_cx[k] * res;
            float nat = (float)baseH[j];
            float cur = (float)heights[j];
            // Only raises are scaled; dug ground keeps its current height. For example, natural
            // 25, current 29 and weight 0.5 give 27, while natural 25 and current 22 give 22.
            float eff = cur > nat ? nat + (cur - nat) * weight : cur;
            // This is a linear ramp clamped to [0,1]. An effective height of 27 gives 0.3, heights
            // of 30 or more give 0, and heights of 20 or less give 1.
            target[k] = Mathf.Clamp01((30f - eff) / 10f);
        }
        return true;
    }

    static string Fmt(float[] a)
    {
        // Prints the four values with up to three decimals in the invariant culture, so the log
        // reads the same under any locale.
        return a[0].ToString("0.###", Inv) + ", " + a[1].ToString("0.###", Inv) + ", " +
               a[2].ToString("0.###", Inv) + ", " + a[3].ToString("0.###", Inv);
    }
}
}
