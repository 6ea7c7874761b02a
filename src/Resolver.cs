/*
 * Resolves game types, fields, methods and singletons by name through reflection, caching types
 * once found, and edits the plugin's .cfg text with whole-line regular expressions. Zdo turns
 * resolved ZDO methods into compiled delegates once, falling back to MethodInfo.Invoke, and
 * Ready() must return true before any of its delegates are used. WaveDepth runs on a throttled
 * tick. On its first successful tick it resolves the WaterVolume and Heightmap members. On every
 * tick it rebuilds each live volume's four corner depths from base and live terrain heights,
 * writes changed values into the volume's own array and reapplies its material. Failed lookups
 * give null or false, so nothing here throws from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace VanillaFix
{
    // Name-based member resolver. Valheim's internals have changed repeatedly; a hard reference to any
    // of them turns a cosmetic change into "every fix on this page is dead". Everything is looked up by
    // name, and a module that cannot resolve its targets stays off with one line saying why instead of
    // throwing from Update().
    internal static class R
    {
        /// <summary>
        /// Combined with Stat in Field and Method, so a name matches whatever its visibility and
        /// whether it is static or not.
        /// </summary>
        public const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        public const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Keyed by full type name with ordinal comparison. Only successful lookups are stored, so
        /// a name not found yet is searched again on the next call, and types from assemblies
        /// loaded later are still picked up.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Type> s_types =
            new System.Collections.Generic.Dictionary<string, Type>(StringComparer.Ordinal);

        public static Type Type(string name)
        {
            // Found types are cached; lookups would otherwise walk every loaded assembly each time.
            Type t;
            if (s_types.TryGetValue(name, out t) && t != null)
            {
                return t;
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetType with throwOnError false returns null when the type is absent. The
                    // catch covers assemblies that still throw when probed, so one such assembly
                    // does not end the search.
                    t = asm.GetType(name, false);
                }
                catch (Exception)
                {
                    t = null;
                }
                if (t != null)
                {
                    s_types[name] = t;
                    return t;
                }
            }
            return null;
        }

        public static FieldInfo Field(Type t, string name)
        {
            // Instance and static fields both match. A null type gives null, so chained lookups
            // need no checks of their own.
            return t == null ? null : t.GetField(name, Inst | Stat);
        }

        public static MethodInfo Method(Type t, string name, params Type[] args)
        {
            // The parameter types must match exactly, which picks one overload among methods of
            // the same name. With no args given, only a parameterless overload matches.
            return t == null ? null : t.GetMethod(name, Inst | Stat, null, args, null);
        }

        // Valheim's singletons: "public static X instance { get; private set; }".
        public static object Instance(Type t)
        {
            if (t == null)
            {
                return null;
            }
            // The property is tried first. A null value or a throwing getter falls through to the
            // field names below.
            var prop = t.GetProperty("instance", Stat);
            if (prop != null)
            {
                try
                {
                    object v = prop.GetValue(null, null);
                    if (v != null)
                    {
                        return v;
                    }
                }
                catch (Exception)
                {
                }
            }
            // s_instance is preferred over m_instance, and a type with neither gives null.
            var f = t.GetField("s_instance", Stat) ?? t.GetField("m_instance", Stat);
            return f == null ? null : f.GetValue(null);
        }

        // Returns the members that are missing as one comma separated line.
        public static string Missing(params object[] pairs)
        {
            var missing = new System.Collections.Generic.List<string>();
            // Arguments come in pairs of a resolved handle and its display name. The test i + 1 <
            // Length drops a trailing unpaired item.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i] == null)
                {
                    // A name that is not a string becomes a null entry, which string.Join writes
                    // as empty.
                    missing.Add(pairs[i + 1] as string);
                }
            }
            // Null, not an empty string, means nothing is missing, so the result is tested against
            // null.
            return missing.Count == 0 ? null : string.Join(", ", missing.ToArray());
        }

        /// <summary>
        /// Distance in the horizontal X–Z plane, ignoring height: (0,5,0) to (3,-2,4) gives 5.
        /// </summary>
        public static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Registry key of a spawned clone: "Arrow_Wood(Clone)" -> "Arrow_Wood".
        public static string PrefabName(GameObject go)
        {
            if (go == null)
            {
                return "";
            }
            string n = go.name;
            // Cuts at the first '(' only when it is not the first character, and Trim then drops
            // the space in names like "Arrow_Wood (1)". A name beginning with '(' is kept whole
            // apart from trimming.
            int p = n.IndexOf('(');
            if (p > 0)
            {
                n = n.Substring(0, p);
            }
            return n.Trim();
        }

        /// <summary>
        /// -1 means not yet read, 0 means read but unknown, and a positive value packs
        /// major*1000000 + minor*1000 + patch, so 1.2.3 becomes 1002003.
        /// </summary>
        static int s_gameVersion = -1;

        // True if the running game is at least the given version (major.minor.patch).
        public static bool GameAtLeast(int major, int minor, int patch)
        {
            if (s_gameVersion < 0)
            {
                // Set to 0 before reading, so a failure anywhere below, including the catch,
                // leaves the version unknown for good and it is never read again.
                s_gameVersion = 0;
                try
                {
                    Type pl = Type("Player");
                    if (pl == null)
                    {
                        // Player is not found yet, so the unread marker is restored and the next
                        // call tries again.
                        s_gameVersion = -1;
                        return false;
                    }
                    // Looked up by plain name in the same assembly that defines Player.
                    Type vt = pl.Assembly.GetType("Version", false);
                    object cur = null;
                    if (vt != null)
                    {
                        var p = vt.GetProperty("CurrentVersion", Stat);
                        if (p != null)
                        {
                            cur = p.GetValue(null, null);
                        }
                        else
                        {
                            // The compiler-generated backing field of an auto-property, used when
                            // the property itself is not found.
                            var f = vt.GetField("<CurrentVersion>k__BackingField", Stat);
                            if (f != null)
                            {
                                cur = f.GetValue(null);
                            }
                        }
                    }
                    if (cur != null)
                    {
                        Type ct = cur.GetType();
                        var fm = ct.GetField("m_major");
                        var fn = ct.GetField("m_minor");
                        var fp = ct.GetField("m_patch");
                        if (fm != null && fn != null && fp != null)
                        {
                            // The packing keeps versions in order only while minor and patch stay
                            // below 1000.
                            s_gameVersion = (int)fm.GetValue(cur) * 1000000 + (int)fn.GetValue(cur) * 1000 +
                                            (int)fp.GetValue(cur);
                        }
                    }
                }
                catch (Exception)
                {
                    s_gameVersion = 0;
                }
            }
            // An unknown version (0) always answers false, whatever version is asked for.
            return s_gameVersion > 0 && s_gameVersion >= major * 1000000 + minor * 1000 + patch;
        }

        // True for a live object: false for null or a Unity object that has been destroyed.
        public static bool Alive(object o)
        {
            // The cast makes the test use Unity's equality, which also catches destroyed objects.
            return o is UnityEngine.Object ? (UnityEngine.Object)o != null : o != null;
        }

        // The game's local Player, or null outside a world.
        public static Component LocalPlayer()
        {
            Type pt = Type("Player");
            var f = pt == null ? null : pt.GetField("m_localPlayer", Stat);
            return f == null ? null : f.GetValue(null) as Component;
        }

        /// <summary>
        /// The Canvas type and its rootCanvas property are resolved once. s_canvasResolved stays
        /// true even if that lookup fails, so a missing Canvas is not searched for again.
        /// </summary>
        static bool s_canvasResolved;
        static Type s_canvas;
        static PropertyInfo s_rootCanvas;

        // The screen rect of the root canvas a HUD element lives on, or its topmost RectTransform.
        public static RectTransform ScreenRect(Transform t)
        {
            if (t == null) return null;
            if (!s_canvasResolved)
            {
                s_canvasResolved = true;
                s_canvas = Type("UnityEngine.Canvas");
                if (s_canvas != null) s_rootCanvas = s_canvas.GetProperty("rootCanvas", BindingFlags.Public | BindingFlags.Instance);
            }
            if (s_canvas != null)
            {
                // Nearest Canvas on the element itself or on one of its parents.
                var c = t.GetComponentInParent(s_canvas);
                if (c != null)
                {
                    Component root = null;
                    // rootCanvas gives the outermost canvas when canvases are nested. If the
                    // property is missing or throws, the nearest canvas is used instead.
                    try { root = s_rootCanvas != null ? s_rootCanvas.GetValue(c, null) as Component : null; }
                    catch (Exception) { }
                    var rt = ((root != null ? root.transform : c.transform) as RectTransform);
                    if (rt != null) return rt;
                }
            }
            // Without a usable canvas, climbs while the parent is still a RectTransform. The
            // result is null if the topmost transform reached is not a RectTransform.
            var cur = t;
            while (cur.parent is RectTransform) cur = cur.parent;
            return cur as RectTransform;
        }

    }

    // Text surgery for the .cfg files: renaming section headers and raising values that still hold
    // an old default.
    internal static class ConfigSections
    {
        // For every listed section that starts with '0' and has no header in the text, renames the
        // header of the same name without the leading '0' to it.
        public static string Renumber(string text, IList<string> sections, out int renamed)
        {
            renamed = 0;
            for (int i = 0; i < sections.Count; i++)
            {
                string s = sections[i];
                // Skips null or one-character names, names not starting with '0', and sections
                // whose header already exists, so a second run changes nothing. Example: with "05
                // - Wave Depth" listed and only "[5 - Wave Depth]" in the text, that header
                // becomes "[05 - Wave Depth]" and renamed becomes 1.
                if (s == null || s.Length < 2 || s[0] != '0' || HasHeader(text, s))
                {
                    continue;
                }
                string plain = s.Substring(1);
                // Matches the header only as a whole line, with spaces or tabs allowed around it.
                // The lookahead stops before an optional \r, so CRLF files keep their line ends.
                var re = new Regex(@"^[ \t]*\[" + Regex.Escape(plain) + @"\][ \t]*(?=\r?$)",
                                   RegexOptions.Multiline);
                if (re.IsMatch(text))
                {
                    // Only the first matching header is renamed.
                    text = re.Replace(text, "[" + s + "]", 1);
                    renamed++;
                }
            }
            return text;
        }

        public static string Rename(string text, string oldSection, string newSection, out bool changed)
        {
            changed = false;
            // Nothing is renamed when the new header already exists, so the text never gains a
            // second section of that name.
            if (HasHeader(text, newSection))
            {
                return text;
            }
            var re = new Regex(@"^[ \t]*\[" + Regex.Escape(oldSection) + @"\][ \t]*(?=\r?$)",
                               RegexOptions.Multiline);
            if (!re.IsMatch(text))
            {
                return text;
            }
            changed = true;
            return re.Replace(text, "[" + newSection + "]", 1);
        }

        // Replaces a key's value in one section with a new one, only where the value still equals the
        // old default named in the "Default value:" comment above it.
        public static string RaiseDefault(string text, string section, string key, string oldValue,
                                          string newValue, out bool changed)
        {
            changed = false;
            // Finds the first header of the section. The body runs from just after that header to
            // the next line starting with '[', or to the end of the text.
            var sm = new Regex(@"^[ \t]*\[" + Regex.Escape(section) + @"\][ \t]*(?=\r?$)",
                               RegexOptions.Multiline).Match(text);
            if (!sm.Success)
            {
                return text;
            }
            int start = sm.Index + sm.Length;
            var nx = new Regex(@"^[ \t]*\[", RegexOptions.Multiline).Match(text, start);
            int end = nx.Success ? nx.Index : text.Length;
            string body = text.Substring(start, end - start);
            string esc = Regex.Escape(oldValue);
            // Group 1 holds the "Default value" comment, any further # lines and the key up to its
            // '=', and only the value after it is replaced. The default and the current value must
            // both equal oldValue as exact text, so "2" does not match "2.0". Example: "# Default
            // value: 2" followed by "Check interval = 2", with newValue 5, becomes "Check interval
            // = 5" while the comment line stays as it was.
            var m = new Regex(@"(^#[ \t]*Default value:[ \t]*" + esc + @"[ \t]*\r?\n(?:#[^\n]*\n)*[ \t]*" +
                              Regex.Escape(key) + @"[ \t]*=[ \t]*)" + esc + @"(?=[ \t]*\r?$)",
                              RegexOptions.Multiline).Match(body);
            if (!m.Success)
            {
                return text;
            }
            changed = true;
            body = body.Substring(0, m.Index) + m.Groups[1].Value + newValue +
                   body.Substring(m.Index + m.Length);
            // Text before and after the section is rejoined unchanged.
            return text.Substring(0, start) + body + text.Substring(end);
        }

        private static bool HasHeader(string text, string section)
        {
            // The same whole-line header pattern the other methods use, here only tested for a
            // match.
            return new Regex(@"^[ \t]*\[" + Regex.Escape(section) + @"\][ \t]*(?=\r?$)",
                             RegexOptions.Multiline).IsMatch(text);
        }
    }

    // Compiled accessors for ZDO. Delegates built once from the reflection handles avoid boxing
    // through MethodInfo.Invoke on every call.
    internal static class Zdo
    {
        /// <summary>
        /// These delegates are null until Ready() returns true. Each takes the ZDO as object and
        /// casts it inside.
        /// </summary>
        public static Func<object, int> Prefab;
        public static Func<object, Vector3> Position;
        public static Func<object, int, float, float> GetFloat;
        public static Func<object, int, long, long> GetLong;
        public static Action<object, int, float> SetFloat;   // Set(int hash, float value)
        public static Action<object, int, long> SetLong;     // Set(int hash, long value)
        public static Func<object, bool> IsOwner;

        /// <summary>
        /// s_tried and s_ok make the outcome sticky: once member lookup has run, later calls return
        /// the same answer.
        /// </summary>
        static bool s_tried;
        static bool s_ok;

        // Degrades to reflection where Expression.Compile is unavailable.
        public static bool Ready()
        {
            if (s_tried)
            {
                return s_ok;
            }
            s_tried = true;
            Type zdo = R.Type("ZDO");
            if (zdo == null)
            {
                s_tried = false; // game assemblies may load later
                return false;
            }
            MethodInfo mPrefab = R.Method(zdo, "GetPrefab"), mPos = R.Method(zdo, "GetPosition");
            MethodInfo mGetF = R.Method(zdo, "GetFloat", typeof(int), typeof(float));
            MethodInfo mGetL = R.Method(zdo, "GetLong", typeof(int), typeof(long));
            MethodInfo mSetF = R.Method(zdo, "Set", typeof(int), typeof(float));
            MethodInfo mSetL = R.Method(zdo, "Set", typeof(int), typeof(long));
            // A missing method leaves s_tried true and s_ok false, so Ready() stays false from
            // then on without looking again.
            if (mPrefab == null || mPos == null || mGetF == null || mGetL == null || mSetF == null || mSetL == null)
            {
                return false;
            }
            try
            {
                var o = Expression.Parameter(typeof(object), "o");
                var k = Expression.Parameter(typeof(int), "k");
                var f = Expression.Parameter(typeof(float), "f");
                var l = Expression.Parameter(typeof(long), "l");
                // Every lambda casts its object parameter to ZDO, so passing any other type throws
                // an invalid cast when the delegate is called.
                var zo = Expression.Convert(o, zdo);
                Prefab = Expression.Lambda<Func<object, int>>(Expression.Call(zo, mPrefab), o).Compile();
                Position = Expression.Lambda<Func<object, Vector3>>(Expression.Call(zo, mPos), o).Compile();
                GetFloat = Expression.Lambda<Func<object, int, float, float>>(
                               Expression.Call(zo, mGetF, k, f), o, k, f).Compile();
                GetLong = Expression.Lambda<Func<object, int, long, long>>(
                               Expression.Call(zo, mGetL, k, l), o, k, l).Compile();
                SetFloat = Expression.Lambda<Action<object, int, float>>(
                               Expression.Call(zo, mSetF, k, f), o, k, f).Compile();
                SetLong = Expression.Lambda<Action<object, int, long>>(
                               Expression.Call(zo, mSetL, k, l), o, k, l).Compile();
            }
            catch (Exception)
            {
                // The same signatures through MethodInfo.Invoke, boxing each argument. If
                // compilation failed partway, some delegates were already set, and these
                // assignments overwrite all six.
                Prefab = x => (int)mPrefab.Invoke(x, null);
                Position = x => (Vector3)mPos.Invoke(x, null);
                GetFloat = (x, hash, d) => (float)mGetF.Invoke(x, new object[] { hash, d });
                GetLong = (x, hash, d) => (long)mGetL.Invoke(x, new object[] { hash, d });
                SetFloat = (x, hash, v) => mSetF.Invoke(x, new object[] { hash, v });
                SetLong = (x, hash, v) => mSetL.Invoke(x, new object[] { hash, v });
            }
            try
            {
                // IsOwner is optional: its absence never makes Ready() return false.
                MethodInfo mOwner = R.Method(zdo, "IsOwner");
                var oo = Expression.Parameter(typeof(object), "o");
                IsOwner = mOwner != null
                    ? Expression.Lambda<Func<object, bool>>(
                          Expression.Call(Expression.Convert(oo, zdo), mOwner), oo).Compile()
                    : null;
            }
            catch (Exception)
            {
                // Also reached where compilation itself is unavailable, so the reflection fallback
                // never provides IsOwner.
                IsOwner = null;
            }
            s_ok = true;
            return true;
        }

        /// <summary>
        /// Reads a static field of ZDOVars converted to int. It returns 0 when the type or field is
        /// missing and when conversion fails, so that case cannot be told apart from a real value
        /// of 0.
        /// </summary>
        public static int Var(string name)
        {
            FieldInfo f = R.Field(R.Type("ZDOVars"), name);
            if (f == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt32(f.GetValue(null));
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    // 05 Wave Depth. A water volume's corner depths are taken from the terrain as it was generated.
    // Every few seconds each volume's four corner depths are recomputed from the live heights, with
    // raises counted by the configured weight and digging in full, and written back when they differ.
    internal sealed class WaveDepth : Module
    {
        private BepInEx.Configuration.ConfigEntry<float> m_interval;
        private BepInEx.Configuration.ConfigEntry<float> m_weight;
        private BepInEx.Configuration.ConfigEntry<bool> m_log;

        /// <summary>
        /// Set only after every required member resolves. Until then Resolve() repeats the whole
        /// lookup on each tick that gets past the interval.
        /// </summary>
        bool m_resolved;
        PropertyInfo pInstances;
        /// <summary>
        /// fForceDepth is optional and is left out of the missing list; without it no volume is
        /// treated as forced.
        /// </summary>
        FieldInfo fHeightmap, fNormalized, fOneDepth, fForceDepth;
        FieldInfo fHeights, fWidth, fBuildData, fBaseHeights;
        MethodInfo mSetup;

        /// <summary>
        /// Real seconds since startup at which Run() next does work.
        /// </summary>
        float m_nextTick;

        // Grid corner of each entry of WaterVolume.m_normalizedDepth: NW, NE, SE, SW.
        static readonly int[] s_cx = { 0, 1, 1, 0 };
        static readonly int[] s_cz = { 1, 1, 0, 0 };

        static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        public override string Title { get { return "Wave Depth"; } }
        protected override string Section { get { return "05 - Wave Depth"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get
            {
                return "Waves are calmed by shallow ground, but the game only looks at the ground as it " +
                       "was generated. Make the waves follow raised and dug terrain too. Off by default.";
            }
        }

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
            // The acceptable range keeps the stored value within 0..1.
            m_weight = cfg.Bind(Section, "Raised terrain weight", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "How much of each raise counts for the waves. Effective height = natural + raise * weight. " +
                    "1 = the terrain as it is now, 0.5 = half of every raise, 0 = natural height. Digging " +
                    "always counts in full.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            m_interval = cfg.Bind(Section, "Check interval", 2f,
                new BepInEx.Configuration.ConfigDescription(
                    "Seconds between checks. Only four numbers per water volume are compared.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log every water volume that is re-read.");
        }

        bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            Type wv = R.Type("WaterVolume");
            Type hmType = R.Type("Heightmap");
            if (wv == null || hmType == null)
            {
                return false;
            }
            pInstances = wv.GetProperty("Instances", R.Stat);
            fHeightmap = R.Field(wv, "m_heightmap");
            fNormalized = R.Field(wv, "m_normalizedDepth");
            fOneDepth = R.Field(wv, "m_oneDepth");
            fForceDepth = R.Field(wv, "m_forceDepth");
            mSetup = R.Method(wv, "SetupMaterial");
            fHeights = R.Field(hmType, "m_heights");
            fWidth = R.Field(hmType, "m_width");
            fBuildData = R.Field(hmType, "m_buildData");
            if (fBuildData != null)
            {
                // Only attempted when m_buildData exists, because the field's declared type is
                // searched for m_baseHeights.
                fBaseHeights = fBuildData.FieldType.GetField("m_baseHeights", R.Inst);
            }
            string missing = R.Missing(
                pInstances, "WaterVolume.Instances",
                fHeightmap, "WaterVolume.m_heightmap",
                fNormalized, "WaterVolume.m_normalizedDepth",
                fOneDepth, "WaterVolume.m_oneDepth",
                mSetup, "WaterVolume.SetupMaterial",
                fHeights, "Heightmap.m_heights",
                fWidth, "Heightmap.m_width",
                fBuildData, "Heightmap.m_buildData",
                fBaseHeights, "m_baseHeights");
            if (missing != null)
            {
                // Broken receives the comma-separated list. m_resolved stays false, so resolution
                // is tried again on later ticks.
                Broken(missing);
                return false;
            }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            // realtimeSinceStartup counts real seconds, so the interval holds even when game time
            // is scaled or paused.
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            // The next tick is scheduled before Resolve(), so a failing lookup is retried at most
            // once per interval.
            m_nextTick = now + m_interval.Value;
            if (!Resolve())
            {
                return;
            }
            var instances = pInstances.GetValue(null, null) as System.Collections.IList;
            if (instances == null)
            {
                return;
            }
            // Clamp01 keeps the blend within 0..1 whatever the entry holds.
            float weight = Mathf.Clamp01(m_weight.Value);
            // One buffer is reused for every volume; Targets fills all four entries before any of
            // them is read.
            var target = new float[4];
            for (int i = 0; i < instances.Count; i++)
            {
                var wv = instances[i] as Component;
                if (wv == null)
                {
                    continue;
                }
                // Casting to UnityEngine.Object makes the == null test use Unity's overload, which
                // also skips heightmaps that have been destroyed.
                var hmObj = fHeightmap.GetValue(wv) as UnityEngine.Object;
                if (hmObj == null)
                {
                    continue;
                }
                // A volume with a forced depth is left alone.
                object force = (fForceDepth != null) ? fForceDepth.GetValue(wv) : null;
                // A negative value, or a field that is not a float, counts as unforced.
                if (force is float && (float)force >= 0f)
                {
                    continue;
                }
                // The array is the volume's own field, so writing into cur below changes the
                // volume directly. Only a four-element array is handled.
                var cur = fNormalized.GetValue(wv) as float[];
                if (cur == null || cur.Length != 4)
                {
                    continue;
                }
                if (!Targets(hmObj, weight, target))
                {
                    continue;
                }
                bool diff = false;
                for (int c = 0; c < 4; c++)
                {
                    // A tolerance of 0.0005 ignores float noise: 0.3 against 0.3004 counts as
                    // equal, while 0.3 against 0.301 is written.
                    if (Mathf.Abs(target[c] - cur[c]) > 0.0005f)
                    {
                        diff = true;
                        break;
                    }
                }
                if (!diff)
                {
                    continue;
                }
                // The old values are formatted before being overwritten, so the log can show both.
                var before = m_log.Value ? Fmt(cur) : null;
                for (int c = 0; c < 4; c++)
                {
                    cur[c] = target[c];
                }
                // Equal corners use the single-depth shortcut; otherwise it is cleared.
                bool flat = cur[0] == cur[2] && cur[1] == cur[3] && cur[0] == cur[1];
                fOneDepth.SetValue(wv, flat ? cur[0] : -1f);
                // Pushes the new depths to the volume's material.
                mSetup.Invoke(wv, null);
                if (m_log.Value)
                {
                    Vector3 pos = wv.transform.position;
                    // Position is rounded to whole units in the invariant culture, so the log
                    // reads the same in every locale.
                    Plugin.Log.LogInfo("Wave Depth: zone (" + pos.x.ToString("0", Inv) + ", " +
                                       pos.z.ToString("0", Inv) + ") corners [NW, NE, SE, SW] " + before +
                                       " -> " + Fmt(cur));
                }
            }
        }

        // Corner depths from the base and live corner heights: a raise counts by weight, digging in
        // full, and the effective height is mapped to 0..1 over heights 30 down to 20.
        bool Targets(object hm, float weight, float[] target)
        {
            // Both height lists must hold at least (width+1)² entries, one per grid vertex, which
            // is 4225 for width 64.
            var live = fHeights.GetValue(hm) as System.Collections.IList;
            object build = fBuildData.GetValue(hm);
            var baseH = (build == null) ? null : fBaseHeights.GetValue(build) as System.Collections.IList;
            int width = (int)fWidth.GetValue(hm);
            int count = (width + 1) * (width + 1);
            if (live == null || baseH == null || width <= 0 || live.Count < count || baseH.Count < count)
            {
                return false;
            }
            for (int c = 0; c < 4; c++)
            {
                // Vertices are stored row by row with width+1 per row, so the corner at (x,z),
                // counted in units of width, sits at z*width*(width+1) + x*width. For width 64, NW
                // is 4160, NE 4224, SE 64 and SW 0.
                int idx = s_cz[c] * width * (width + 1) + s_cx[c] * width;
                // Elements are unboxed as float, so both lists must hold floats.
                float natural = (float)baseH[idx];
                float height = (float)live[idx];
                // Only the part above natural height is scaled. Natural 25, live 29 and weight 0.5
                // give 27, while a dug corner at 18 keeps 18.
                float effective = height > natural ? natural + (height - natural) * weight : height;
                // Height 30 or more gives 0 and 20 or less gives 1, linear in between: 27 gives
                // 0.3, and 18 gives 1.2, clamped to 1.
                target[c] = Mathf.Clamp01((30f - effective) / 10f);
            }
            return true;
        }

        /// <summary>
        /// Each corner gets up to three decimals in the invariant culture, in stored order NW, NE,
        /// SE, SW.
        /// </summary>
        static string Fmt(float[] a)
        {
            return a[0].ToString("0.###", Inv) + ", " + a[1].ToString("0.###", Inv) + ", " +
                   a[2].ToString("0.###", Inv) + ", " + a[3].ToString("0.###", Inv);
        }
    }
}
