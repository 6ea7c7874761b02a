/*
 * Looks up the game's types and members by name through reflection and runs three fixes, each a
 * Module with its own settings section. Each fix has a Resolve step that caches its lookups and
 * sets m_resolved only once every required member is found, and a Run step that throttles itself
 * on Time.realtimeSinceStartup. SmelterSync finds the smelting station behind the local player's
 * hover target, passes its fuel, bake timer and queue size to the pure SmelterMath.Align, and
 * writes back only the values that changed. SoundVoices raises the real voice count once at load,
 * then every 0.25 s stops far 3D sound effects and restarts stopped loops when the listener
 * returns. StationRange calls GetExtensions on every loaded crafting station at each interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace VanillaFix
{
    /// Fuel left in a smelting station and its bake timer can drift off whole servings through rounding.
    /// This finds the small drift and brings both sides back in step.
    internal static class SmelterMath
    {
        /// With fuel and nothing queued, fuel is rounded down to whole units once the timer is empty. With fuel and ore
        /// queued, fuel plus the timer in servings is brought to the nearest whole number when it is off by a small amount.
        /// With no fuel and ore queued, the timer is lowered to a whole serving. False if the numbers are already in step.
        public static bool Align(float fuel, float timer, int queued, float secPerProduct, int fuelPerProduct, out float newFuel, out float newTimer)
        {
            // The outputs start as copies of the inputs, so on every false return they still equal
            // fuel and timer, and the caller can compare them to see which side changed.
            newFuel = fuel;
            newTimer = timer;
            // A NaN secPerProduct fails the "> 0" test, so NaN, zero and negative periods all
            // leave the station untouched, as do negative fuel or timer values.
            if (!(secPerProduct > 0f) || fuelPerProduct <= 0 || fuel < 0f || timer < 0f)
            {
                return false;
            }
            // This is the number of bake-timer seconds one unit of fuel pays for. For example, 30
            // s per product and 2 fuel per product give 15 s per unit of fuel.
            var period = (double)secPerProduct / fuelPerProduct;
            if (fuel > 0f)
            {
                if (queued == 0)
                {
                    if (timer != 0f)
                    {
                        return false;
                    }
                    // Adding 0.1 before the floor lifts values just below a whole number and cuts
                    // everything else down. For example, 2.95 becomes Floor(3.05) = 3, while 2.85
                    // becomes Floor(2.95) = 2.
                    newFuel = (float)Math.Floor(fuel + 0.1);
                    return newFuel != fuel;
                }
                // This expresses the whole stock in fuel units. For example, with a 15 s period,
                // fuel 2.5 and timer 7.5 give 2.5 + 0.5 = 3.0, which is already whole, so off = 0
                // and nothing changes.
                var total = fuel + timer / period;
                var off = total - Math.Round(total);
                // Only a drift inside a narrow band is corrected. Below 1e-7 (timer empty) or 2e-5
                // (timer running) the drift counts as aligned; above 0.005 it is a real partial
                // unit. For example, a 30 s period, timer 0 and fuel 4.998 give off = -0.002,
                // which is corrected; fuel 4.99 gives off = -0.01, which is left alone.
                if (Math.Abs(off) <= (timer == 0f ? 1e-07 : 2e-05) || Math.Abs(off) > 0.005)
                {
                    return false;
                }
                // Subtracting the drift moves fuel onto the whole total, for example 4.998 -
                // (-0.002) = 5. The clamp keeps fuel from going below zero.
                newFuel = (float)Math.Max(0d, fuel - off);
                return newFuel != fuel;
            }
            // With no fuel left, only a running timer with ore still queued is snapped. An idle or
            // empty station reports no change.
            if (queued == 0 || timer == 0f)
            {
                return false;
            }
            // This snaps the timer to a whole number of fuel periods. It rounds down unless the
            // timer is within a tenth of a period below the next multiple. For example, with a 15
            // s period, timer 20 gives Floor(1.43) * 15 = 15, timer 14.5 gives Floor(1.07) * 15 =
            // 15, and timer 10 gives 0.
            var lifted = Math.Floor(timer / period + 0.1) * period;
            // The snap is rejected when it would reach a full product time or more, and when it is
            // under 0.01 s from the current timer, since that already counts as aligned.
            if (lifted >= secPerProduct || Math.Abs(lifted - timer) < 0.01)
            {
                return false;
            }
            newTimer = (float)lifted;
            return true;
        }
    }

    /// <summary>
    /// Corrects only the station under the local player's hover target, checked at most every 0.1
    /// s, so stations nobody is looking at are never touched.
    /// </summary>
    internal sealed class SmelterSync : Module
    {
        private ConfigEntry<bool> m_log;

        /// <summary>
        /// This becomes true only after every lookup succeeds. Until then, each Run repeats Resolve
        /// from the start.
        /// </summary>
        private bool m_resolved;
        private Type tSmelter;
        private FieldInfo fHovering, fView, fMaxOre, fMaxFuel, fSec, fPer;
        private MethodInfo mGetFuel, mSetFuel, mGetTimer, mSetTimer, mQueue, mIsValid, mIsOwner;

        /// <summary>
        /// This caches the last hovered object, so GetComponentInParent runs only when the hover
        /// target changes. m_smelter is null when that object has no station above it.
        /// </summary>
        private GameObject m_hover;
        private Component m_smelter;
        private float m_nextCheck;

        public override string Title => "Smelter Sync";
        protected override string Section => "27 - Smelter Sync";
        protected override bool DefaultOn => true;
        protected override string Description =>
            "Keeps fuel and ore in step in the eitr refinery, the smelter and the blast furnace. In the vanilla game a rounding error " +
            "leaves a little sap in a refinery that you fill to the top, and the sap and the soft tissue drift apart.";

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false, "Log every correction, with the fuel and the timer before and after.");
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            tSmelter = R.Type("Smelter");
            var tPlayer = R.Type("Player");
            var tView = R.Type("ZNetView");
            if (tSmelter == null || tPlayer == null || tView == null)
            {
                return false;
            }
            fHovering = R.Field(tPlayer, "m_hovering");
            fView = R.Field(tSmelter, "m_nview");
            fMaxOre = R.Field(tSmelter, "m_maxOre");
            fMaxFuel = R.Field(tSmelter, "m_maxFuel");
            fSec = R.Field(tSmelter, "m_secPerProduct");
            fPer = R.Field(tSmelter, "m_fuelPerProduct");
            mGetFuel = R.Method(tSmelter, "GetFuel");
            mSetFuel = R.Method(tSmelter, "SetFuel", typeof(float));
            mGetTimer = R.Method(tSmelter, "GetBakeTimer");
            mSetTimer = R.Method(tSmelter, "SetBakeTimer", typeof(float));
            mQueue = R.Method(tSmelter, "GetQueueSize");
            mIsValid = R.Method(tView, "IsValid");
            mIsOwner = R.Method(tView, "IsOwner");
            // This pairs each lookup with its display name. A non-null result names whatever is
            // missing and is handed to Broken, and the module stays unresolved.
            var miss = R.Missing(fHovering, "Player.m_hovering", fView, "Smelter.m_nview", fMaxOre, "Smelter.m_maxOre", fMaxFuel, "Smelter.m_maxFuel",
                fSec, "Smelter.m_secPerProduct", fPer, "Smelter.m_fuelPerProduct", mGetFuel, "Smelter.GetFuel", mSetFuel, "Smelter.SetFuel(float)",
                mGetTimer, "Smelter.GetBakeTimer", mSetTimer, "Smelter.SetBakeTimer(float)", mQueue, "Smelter.GetQueueSize", mIsValid, "ZNetView.IsValid",
                mIsOwner, "ZNetView.IsOwner");
            if (miss != null)
            {
                Broken(miss);
                return false;
            }
            m_resolved = true;
            return true;
        }

        protected override void OnDisable()
        {
            // Dropping both references makes the next Run look up the hovered object afresh.
            m_hover = null;
            m_smelter = null;
        }

        protected override void Run()
        {
            if (!Resolve())
            {
                return;
            }
            var p = R.LocalPlayer();
            // A missing player or a hover value that is not a GameObject both lead to the null
            // branch, which clears the cache.
            var h = p != null ? fHovering.GetValue(p) as GameObject : null;
            if (h == null)
            {
                m_hover = null;
                m_smelter = null;
                return;
            }
            if (!ReferenceEquals(h, m_hover))
            {
                m_hover = h;
                m_smelter = h.GetComponentInParent(tSmelter);
                // Resetting the throttle checks a newly hovered station on this same call instead
                // of waiting up to 0.1 s.
                m_nextCheck = 0f;
            }
            if (m_smelter == null)
            {
                return;
            }
            var now = Time.realtimeSinceStartup;
            if (now < m_nextCheck)
            {
                return;
            }
            // Real time is used for the throttle, so the check rate does not depend on the game's
            // time scale.
            m_nextCheck = now + 0.1f;
            Align(m_smelter);
        }

        private void Align(Component s)
        {
            // Only stations that take both fuel and ore are handled. A zero capacity on either
            // side returns before anything is read.
            if ((int)fMaxFuel.GetValue(s) <= 0 || (int)fMaxOre.GetValue(s) <= 0)
            {
                return;
            }
            var view = fView.GetValue(s) as Component;
            // Values are written only when the network view is valid and IsOwner returns true.
            // Stations owned elsewhere are only skipped here.
            if (view == null || !(bool)mIsValid.Invoke(view, null) || !(bool)mIsOwner.Invoke(view, null))
            {
                return;
            }
            var fuel = (float)mGetFuel.Invoke(s, null);
            var timer = (float)mGetTimer.Invoke(s, null);
            var queued = (int)mQueue.Invoke(s, null);
            float nf, nt;
            if (!SmelterMath.Align(fuel, timer, queued, (float)fSec.GetValue(s), (int)fPer.GetValue(s), out nf, out nt))
            {
                return;
            }
            // Each setter runs only for the side that actually changed. When only the fuel moved,
            // SetBakeTimer is never called.
            if (nf != fuel)
            {
                mSetFuel.Invoke(s, new object[] { nf });
            }
            if (nt != timer)
            {
                mSetTimer.Invoke(s, new object[] { nt });
            }
            if (!m_log.Value)
            {
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            // The fuel is printed with seven decimals because the corrected drift is often only a
            // few thousandths or less.
            Plugin.Log.LogInfo("Smelter Sync: " + R.PrefabName(s.gameObject) + ": fuel " + fuel.ToString("0.0000000", inv) + " -> " +
                nf.ToString("0.0000000", inv) + ", timer " + timer.ToString("0.##", inv) + " -> " + nt.ToString("0.##", inv) + " s, ore " + queued + ".");
        }
    }

    /// Unity plays only a limited number of sounds at once, and far sounds that cannot be heard can hold those voices.
    /// Stop sound effects far beyond their range (looping ones start again when the listener comes back), raise the number
    /// of voices the mixer plays, and optionally log voice use every minute.
    internal sealed class SoundVoices : Module
    {
        /// <summary>
        /// This is the game's voice count. The Voices setting cannot go below it, and NoteRestart
        /// and OnDisable compare against it.
        /// </summary>
        private const int GameVoices = 32;
        private const float Interval = 0.25f;
        /// <summary>
        /// A stopped loop restarts at 0.8 of its stop distance. For example, with maxDistance 50
        /// and factor 4, a loop stops beyond 200 m and restarts within 160 m, so it does not flip
        /// on and off at one boundary.
        /// </summary>
        private const float Back = 0.8f;
        private const int TopCount = 6;

        private ConfigEntry<bool> m_stopFar;
        private ConfigEntry<float> m_factor;
        private ConfigEntry<int> m_voices;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private Type tZSFX, tAudioMan, tMusicMan;
        private Type[] tLeave;
        private PropertyInfo pInstances;
        private FieldInfo fSource, fMusicSource;
        private MethodInfo mListener;
        private FieldInfo[] fFixed;

        /// <summary>
        /// Caches the Leave answer by AudioSource instance ID.
        /// </summary>
        private readonly Dictionary<int, bool> m_skip = new Dictionary<int, bool>();

        /// <summary>
        /// Holds the loops this module stopped, keyed by instance ID. m_seen collects the IDs found
        /// in the current pass, and m_gone is a reusable list of entries to drop.
        /// </summary>
        private readonly Dictionary<int, AudioSource> m_stopped = new Dictionary<int, AudioSource>();
        private readonly HashSet<int> m_seen = new HashSet<int>();
        private readonly List<int> m_gone = new List<int>();
        /// <summary>
        /// This stays -1 until OnLoad runs. NoteRestart then assumes the game's 32.
        /// </summary>
        private int m_startVoices = -1;

        /// <summary>
        /// Holds the real voice count reported by Unity. A tick counts as full when voice use
        /// reaches it.
        /// </summary>
        private int m_limit;
        private bool m_notedStart, m_notedStay;

        private float m_nextTick, m_nextMinute;
        private int m_ticks, m_fullTicks, m_mostInUse, m_mostLoops, m_oneShots;
        private readonly Dictionary<string, int> m_names = new Dictionary<string, int>();

        public override string Title => "Sound Voices";
        protected override string Section => "16 - Sound Voices";
        protected override bool DefaultOn => true;
        protected override string Description =>
            "Unity plays at most 32 sounds at once, and far loops that cannot be heard (in the Infested Mines, the lanterns of the " +
            "Mistlands 5000 m below) keep most of them, so where many creatures call, sound effects cut in and out. Stop sounds far " +
            "beyond their range, and let Unity play more sounds at once.";

        protected override void BindSettings(ConfigFile cfg)
        {
            m_stopFar = cfg.Bind(Section, "Stop far sounds", true,
                "Stop sound effects that are much farther away than they can be heard, so their voices go to sounds that can. Loops start again when you come back.");
            m_factor = cfg.Bind(Section, "Far factor", 4f, new ConfigDescription(
                "Stop a sound when it is farther away than this many times its own max distance.",
                new AcceptableValueRange<float>(1.5f, 100f)));
            m_voices = cfg.Bind(Section, "Voices", 64, new ConfigDescription(
                "How many sounds Unity really plays at once. The game uses Unity's default, 32; 32 leaves it so. Read at start only: restart the game after changing it.",
                new AcceptableValueRange<int>(GameVoices, 255)));
            m_log = cfg.Bind(Section, "Log", false, "Every minute, log how many voices were in use at most and which far sounds are stopped.");
        }

        protected override void OnLoad()
        {
            // The value is captured once here. Later edits to the setting only trigger the restart
            // note.
            m_startVoices = m_voices.Value;
            var conf = AudioSettings.GetConfiguration();
            m_limit = conf.numRealVoices;
            var want = m_stopFar.Value ? "stopping sounds farther than " + Num(m_factor.Value) + " times their range" : "not stopping far sounds";
            // The audio system is reset only to raise the voice count. Equal or lower settings
            // leave Unity's configuration alone.
            if (m_startVoices <= conf.numRealVoices)
            {
                Plugin.Log.LogInfo("Sound Voices: " + want + "; Unity plays up to " + conf.numRealVoices + " sounds at once (left as it is).");
                return;
            }
            // This records the loops playing before the reset, so any of them no longer playing
            // afterwards can be started again. One-shot sounds are not restarted.
            var keep = new List<AudioSource>();
            var srcs = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            for (var i = 0; i < srcs.Length; i++)
            {
                if (srcs[i] != null && srcs[i].isPlaying && srcs[i].loop)
                {
                    keep.Add(srcs[i]);
                }
            }
            var old = conf.numRealVoices;
            conf.numRealVoices = m_startVoices;
            // The virtual voice count is raised to at least the new real count and never lowered.
            if (conf.numVirtualVoices < m_startVoices)
            {
                conf.numVirtualVoices = m_startVoices;
            }
            var ok = AudioSettings.Reset(conf);
            // The count is read back rather than assumed, so the success message and the full-tick
            // threshold use what Unity actually applied.
            m_limit = AudioSettings.GetConfiguration().numRealVoices;
            for (var i = 0; i < keep.Count; i++)
            {
                if (keep[i] != null && !keep[i].isPlaying)
                {
                    keep[i].Play();
                }
            }
            if (ok && m_limit == m_startVoices)
            {
                Plugin.Log.LogInfo("Sound Voices: " + want + "; Unity now plays up to " + m_limit + " sounds at once (was " + old + ")" +
                    (keep.Count > 0 ? "; started " + keep.Count + " looping sounds again" : "") + ".");
            }
            else
            {
                Plugin.Log.LogWarning("Sound Voices: " + want + "; could not raise the number of sounds played at once to " + m_startVoices + ", Unity plays up to " + m_limit + ".");
            }
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            tZSFX = R.Type("ZSFX");
            tAudioMan = R.Type("AudioMan");
            tMusicMan = R.Type("MusicMan");
            pInstances = tZSFX != null ? tZSFX.GetProperty("Instances", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
            fSource = R.Field(tZSFX, "m_audioSource");
            mListener = R.Method(tAudioMan, "GetActiveAudioListener");
            var miss = R.Missing(tZSFX, "ZSFX", pInstances, "ZSFX.Instances", fSource, "ZSFX.m_audioSource", tAudioMan, "AudioMan", mListener, "AudioMan.GetActiveAudioListener");
            if (miss != null)
            {
                Broken(miss);
                return false;
            }
            if (fSource.FieldType != typeof(AudioSource) || mListener.ReturnType != typeof(AudioListener))
            {
                Broken("ZSFX.m_audioSource / AudioMan.GetActiveAudioListener types");
                return false;
            }
            var lv = new List<Type>();
            var tShip = R.Type("ShipEffects");
            var tGrap = R.Type("GrapplingPoint");
            if (tShip != null)
            {
                lv.Add(tShip);
            }
            if (tGrap != null)
            {
                lv.Add(tGrap);
            }
            tLeave = lv.ToArray();
            var names = new string[] { "m_ambientLoopSource", "m_windLoopSource", "m_oceanAmbientSource", "m_shieldHumSource" };
            var lf = new List<FieldInfo>();
            for (var i = 0; i < names.Length; i++)
            {
                var f = R.Field(tAudioMan, names[i]);
                if (f != null && f.FieldType == typeof(AudioSource))
                {
                    lf.Add(f);
                }
            }
            fFixed = lf.ToArray();
            fMusicSource = R.Field(tMusicMan, "m_musicSource");
            m_resolved = true;
            return true;
        }

        /// Climbs past generic parents ("SFX", "_enabled") to a named object, and adds the root's name when that object is
        /// not the root itself.
        private static string Name(Transform t)
        {
            var shown = t;
            while (shown.parent != null && Generic(Clean(shown.name)))
            {
                shown = shown.parent;
            }
            var n = Clean(shown.name);
            // For example, an object "SFX" under "lantern" in root "Mine(Clone)" gives "lantern
            // @Mine".
            if (t.root != shown)
            {
                n = n + " @" + Clean(t.root.name);
            }
            return n;
        }

        private static bool Generic(string n)
        {
            return n == "SFX" || n == "sfx" || n == "_enabled" || n == "enabled";
        }

        private static string Clean(string n)
        {
            // Strips Unity's "(Clone)" suffix, which is 7 characters.
            if (n.EndsWith("(Clone)"))
            {
                n = n.Substring(0, n.Length - 7);
            }
            var i = n.LastIndexOf(" (");
            // A trailing " (n)" with at least one character between the brackets is removed only
            // when all of those characters are digits. For example, "Torch (3)" becomes "Torch",
            // while "Torch (a)" and "Torch ()" stay as they are.
            if (i > 0 && n.EndsWith(")") && i + 2 < n.Length - 1)
            {
                var digits = true;
                for (var k = i + 2; k < n.Length - 1; k++)
                {
                    if (!char.IsDigit(n[k]))
                    {
                        digits = false;
                        break;
                    }
                }
                if (digits)
                {
                    n = n.Substring(0, i);
                }
            }
            return n.TrimEnd();
        }

        private static string Num(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        protected override void Run()
        {
            var now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            m_nextTick = now + Interval;
            // The restart note is checked on every tick, even when both stopping and logging are
            // off.
            NoteRestart();
            var stop = m_stopFar.Value;
            var log = m_log.Value;
            // Turning stopping off restarts every remembered loop on the next tick.
            if (!stop && m_stopped.Count > 0)
            {
                StartAll();
            }
            if (!stop && !log)
            {
                return;
            }
            if (!Resolve())
            {
                return;
            }
            // When OnLoad did not set the limit, it is read here so the full-tick count has a
            // threshold.
            if (m_limit == 0)
            {
                m_limit = AudioSettings.GetConfiguration().numRealVoices;
            }
            // The Instances value is read as a non-generic IList. Entries that are not ZSFX
            // components, or that have no AudioSource, are skipped in the loop.
            var list = pInstances.GetValue(null, null) as IList;
            if (list == null)
            {
                return;
            }

            var listener = Vector3.zero;
            bool have = false;
            var am = R.Instance(tAudioMan);
            AudioListener al;
            if (am != null)
            {
                al = mListener.Invoke(am, null) as AudioListener;
                if (al != null)
                {
                    listener = al.transform.position;
                    have = true;
                }
            }
            // Without a listener no distance can be judged, so every stopped loop is restarted and
            // the list is cleared.
            if (!have && m_stopped.Count > 0)
            {
                StartAll();
            }

            // This enforces the setting's 1.5 minimum again, in case a value outside the range
            // reaches the code.
            var factor = Mathf.Max(1.5f, m_factor.Value);
            var inUse = 0;
            // Cleared on each tick so that Forget drops stopped loops that no longer appear among
            // the ZSFX instances.
            m_seen.Clear();
            for (var i = 0; i < list.Count; i++)
            {
                var c = list[i] as Component;
                if (c == null || !tZSFX.IsInstanceOfType(c))
                {
                    continue;
                }
                var s = fSource.GetValue(c) as AudioSource;
                if (s == null)
                {
                    continue;
                }
                if (stop && have)
                {
                    Decide(s, listener, factor);
                }
                // Virtual sources are playing but hold no real voice, so they are not counted.
                if (log && s.isPlaying && !s.isVirtual)
                {
                    inUse++;
                }
            }
            Forget();

            if (log)
            {
                // Sources outside ZSFX are added to the count as well: the ambient, wind, ocean
                // and shield loops, and the music source.
                inUse += FixedPlaying(am);
                m_ticks++;
                if (inUse > m_mostInUse)
                {
                    m_mostInUse = inUse;
                }
                if (inUse >= m_limit)
                {
                    m_fullTicks++;
                }
                if (m_stopped.Count > m_mostLoops)
                {
                    m_mostLoops = m_stopped.Count;
                }
                // On the first logged tick m_nextMinute is 0, so this only schedules the first
                // report and the first report covers a full minute.
                if (now >= m_nextMinute)
                {
                    if (m_nextMinute > 0f)
                    {
                        Minute();
                    }
                    m_nextMinute = now + 60f;
                }
            }
        }

        /// A stopped loop that plays again is forgotten, and one the listener has come back to starts again. A playing 3D
        /// source farther away than its max distance times the factor is stopped unless it belongs to a kept type; loops are
        /// remembered, one-shots are counted.
        private void Decide(AudioSource s, Vector3 at, float factor)
        {
            var id = s.GetInstanceID();
            if (m_stopped.ContainsKey(id))
            {
                m_seen.Add(id);
                // A remembered loop that is playing again was started by something else and is
                // only forgotten.
                if (s.isPlaying)
                {
                    m_stopped.Remove(id);
                    return;
                }
                // A restart also needs the source to be active and enabled. Otherwise it stays
                // remembered until it qualifies or Forget drops it.
                if (Vector3.Distance(at, s.transform.position) <= s.maxDistance * factor * Back && s.isActiveAndEnabled)
                {
                    s.Play();
                    m_stopped.Remove(id);
                }
                return;
            }
            // Sources with a spatial blend below 0.99 are left alone, since their volume does not
            // depend on distance.
            if (!s.isPlaying || s.spatialBlend < 0.99f)
            {
                return;
            }
            if (Vector3.Distance(at, s.transform.position) <= s.maxDistance * factor)
            {
                return;
            }
            if (Leave(s, id))
            {
                return;
            }
            s.Stop();
            // Only loops are remembered for a restart. A one-shot stays stopped and only raises
            // the per-minute count.
            if (s.loop)
            {
                m_stopped[id] = s;
                m_seen.Add(id);
            }
            else
            {
                m_oneShots++;
            }
        }

        /// Sources under a ship or a grappling point are left alone; the answer is cached per source.
        private bool Leave(AudioSource a, int id)
        {
            bool leave;
            if (m_skip.TryGetValue(id, out leave))
            {
                return leave;
            }
            // Clearing the whole cache above 4096 entries bounds its size. The answers are rebuilt
            // lazily.
            if (m_skip.Count > 4096)
            {
                m_skip.Clear();
            }
            leave = false;
            // If neither ShipEffects nor GrapplingPoint resolved, tLeave is empty and no source is
            // ever left alone.
            for (var i = 0; i < tLeave.Length && !leave; i++)
            {
                leave = a.GetComponentInParent(tLeave[i]) != null;
            }
            m_skip[id] = leave;
            return leave;
        }

        private void Forget()
        {
            if (m_stopped.Count == 0)
            {
                return;
            }
            m_gone.Clear();
            // Entries are collected first and removed afterwards, because removing entries while
            // enumerating a Dictionary throws.
            foreach (var kv in m_stopped)
            {
                // This drops destroyed sources, as well as loops that were not seen this pass
                // because they left the ZSFX instances.
                if (kv.Value == null || !m_seen.Contains(kv.Key))
                {
                    m_gone.Add(kv.Key);
                }
            }
            for (var i = 0; i < m_gone.Count; i++)
            {
                m_stopped.Remove(m_gone[i]);
            }
        }

        private void StartAll()
        {
            foreach (var kv in m_stopped)
            {
                var s = kv.Value;
                // Sources that are playing, destroyed or inactive are skipped, yet the whole list
                // is cleared anyway.
                if (s != null && !s.isPlaying && s.isActiveAndEnabled)
                {
                    s.Play();
                }
            }
            m_stopped.Clear();
        }

        private int FixedPlaying(object am)
        {
            var n = 0;
            if (am != null && fFixed != null)
            {
                for (var i = 0; i < fFixed.Length; i++)
                {
                    var s = fFixed[i].GetValue(am) as AudioSource;
                    if (s != null && s.isPlaying)
                    {
                        n++;
                    }
                }
            }
            // The music source is counted only when both the MusicMan instance and its field were
            // found.
            var mm = R.Instance(tMusicMan);
            if (mm != null && fMusicSource != null)
            {
                var s = fMusicSource.GetValue(mm) as AudioSource;
                if (s != null && s.isPlaying)
                {
                    n++;
                }
            }
            return n;
        }

        private void Minute()
        {
            m_names.Clear();
            foreach (var kv in m_stopped)
            {
                if (kv.Value == null)
                {
                    continue;
                }
                var n = Name(kv.Value.transform);
                int k;
                m_names.TryGetValue(n, out k);
                m_names[n] = k + 1;
            }
            // Sorting is by count descending, then by ordinal name, so the report order is stable.
            // Only the top six names are printed, followed by "+N kinds" for the rest.
            var top = new List<KeyValuePair<string, int>>(m_names);
            top.Sort((x, y) =>
            {
                var c = y.Value.CompareTo(x.Value);
                return c != 0 ? c : string.CompareOrdinal(x.Key, y.Key);
            });
            var sb = new StringBuilder();
            for (var i = 0; i < top.Count && i < TopCount; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(top[i].Key).Append(" x").Append(top[i].Value.ToString(CultureInfo.InvariantCulture));
            }
            if (top.Count > TopCount)
            {
                sb.Append(", +").Append((top.Count - TopCount).ToString(CultureInfo.InvariantCulture)).Append(" kinds");
            }
            Plugin.Log.LogInfo("Sound Voices, last minute: at most " + m_mostInUse + " of " + m_limit + " voices in use, all in use in " +
                m_fullTicks + " of " + m_ticks + " checks; far one-shot sounds stopped: " + m_oneShots + "; far loops stopped: at most " + m_mostLoops + ", now " + m_stopped.Count +
                (sb.Length > 0 ? " (" + sb.ToString() + ")" : ""));
            // All counters restart after each report, so every line describes only the minute just
            // past.
            m_ticks = m_fullTicks = m_mostInUse = m_mostLoops = m_oneShots = 0;
        }

        /// The voice count is read at start only; say once that a changed value takes effect at the next start.
        private void NoteRestart()
        {
            if (m_notedStart)
            {
                return;
            }
            // When OnLoad never ran, the game's 32 voices are taken as the starting value.
            var started = m_startVoices < 0 ? GameVoices : m_startVoices;
            // For example, starting with 64 and changing the setting to 96 gives the note once.
            // Without a load, a value of 32 gives no note, since nothing would change.
            if (m_voices.Value != started && (m_startVoices >= 0 || m_voices.Value > GameVoices))
            {
                m_notedStart = true;
                Plugin.Log.LogInfo("Sound Voices: the number of sounds played at once changes at the next start of the game.");
            }
        }

        protected override void OnDisable()
        {
            // Stopped loops are handed back before the module goes idle, because no later pass
            // would restart them.
            StartAll();
            m_skip.Clear();
            m_nextTick = m_nextMinute = 0f;
            m_ticks = m_fullTicks = m_mostInUse = m_mostLoops = m_oneShots = 0;
            // Disabling does not lower the voice count back, so this note is logged once.
            if (!m_notedStay && m_limit > GameVoices)
            {
                m_notedStay = true;
                Plugin.Log.LogInfo("Sound Voices: Unity keeps playing up to " + m_limit + " sounds at once until the game is started again.");
            }
        }
    }

    /// A crafting station's player-base radius is recomputed only when CraftingStation.GetExtensions() runs. Call it for
    /// every loaded station at a regular interval so the full radius, extensions included, applies right after loading.
    internal sealed class StationRange : Module
    {
        private ConfigEntry<float> m_interval;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private FieldInfo fAllStations;
        private FieldInfo fCollider;
        private MethodInfo mGetExtensions;
        /// <summary>
        /// Real-time deadline for the next pass over all stations.
        /// </summary>
        private float m_nextTick;

        public override string Title => "Station Range";
        protected override string Section => "04 - Station Range";
        protected override bool DefaultOn => true;
        protected override string Description =>
            "A freshly loaded workbench, forge or artisan table protects only 20 m against spawns until you walk up to it. " +
            "Apply its full radius (extensions included) as soon as it is loaded.";

        protected override void BindSettings(ConfigFile cfg)
        {
            m_interval = cfg.Bind(Section, "Check interval", 2f, new ConfigDescription(
                "Seconds between passes. The game recomputes a station at most every 2 s anyway.", new AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when a station's player-base radius changes.");
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            var t = R.Type("CraftingStation");
            if (t == null)
            {
                return false;
            }
            fAllStations = R.Field(t, "m_allStations");
            fCollider = R.Field(t, "m_effectAreaCollider");
            mGetExtensions = R.Method(t, "GetExtensions");
            var miss = R.Missing(fAllStations, "CraftingStation.m_allStations", fCollider, "CraftingStation.m_effectAreaCollider", mGetExtensions, "CraftingStation.GetExtensions");
            if (miss != null)
            {
                Broken(miss);
                return false;
            }
            m_resolved = true;
            return true;
        }

        /// Radius of a sphere or capsule collider; -1 for any other kind.
        private static float Radius(Collider c)
        {
            var sph = c as SphereCollider;
            if (sph != null)
            {
                return sph.radius;
            }
            var cap = c as CapsuleCollider;
            return cap != null ? cap.radius : -1f;
        }

        protected override void Run()
        {
            var now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            // The deadline is set before Resolve, so a failed lookup is retried at most once per
            // interval.
            m_nextTick = now + m_interval.Value;
            if (!Resolve())
            {
                return;
            }
            // The station list is read from a static field, so no instance is passed.
            var list = fAllStations.GetValue(null) as IList;
            if (list == null || list.Count == 0)
            {
                return;
            }
            // The loop runs over a copy, so changes to the game's list during the pass do not
            // disturb it.
            var arr = new object[list.Count];
            list.CopyTo(arr, 0);
            for (var i = 0; i < arr.Length; i++)
            {
                var c = arr[i] as Component;
                if (c == null)
                {
                    continue;
                }
                var col = fCollider.GetValue(c) as Collider;
                if (col == null)
                {
                    continue;
                }
                // The radius is read before and after the call only for the log line. Colliders
                // that are neither sphere nor capsule report -1.
                var before = Radius(col);
                // The return value is discarded. The call is made for its effect on the station's
                // radius.
                mGetExtensions.Invoke(c, null);
                if (!m_log.Value)
                {
                    continue;
                }
                var after = Radius(col);
                // Changes under 1 cm are not logged, so repeated passes over settled stations stay
                // quiet.
                if (Mathf.Abs(after - before) >= 0.01f)
                {
                    var p = c.transform.position;
                    Plugin.Log.LogInfo("Station Range: " + R.PrefabName(c.gameObject) + " (" + p.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                        p.z.ToString("0.0", CultureInfo.InvariantCulture) + "): player-base radius " + before.ToString("0.#", CultureInfo.InvariantCulture) +
                        " -> " + after.ToString("0.#", CultureInfo.InvariantCulture) + " m");
                }
            }
        }
    }
}
