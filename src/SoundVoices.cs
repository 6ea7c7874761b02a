/*
 * Keeps far, unheard sound effects from using up Unity's voices, and raises how many voices Unity
 * plays. At load, if the configured voice count is above Unity's current real-voice count, it
 * resets the audio configuration to that count and replays the loops the reset silenced. Four
 * times a second of real time, Run reads the game's ZSFX instance list through reflection. For
 * each playing, fully 3D source it asks Decide whether the source lies beyond a multiple of its
 * max distance from the active listener. Stopped loops wait in m_stopped until they come back in
 * range, until Forget drops them, or until StartAll releases them. With logging on, the same pass
 * counts voices in use, and Minute reports each minute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    internal sealed class SoundVoices : Module
    {
        /// <summary>
        /// Unity's default real-voice count. It is also the lowest allowed setting, and NoteRestart
        /// assumes it was in force when OnLoad has not run.
        /// </summary>
        private const int GameVoices = 32;
        /// <summary>
        /// Seconds of real time between passes in Run, so there are four passes a second.
        /// </summary>
        private const float Interval = 0.25f;
        /// <summary>
        /// Gives a margin between stopping and restarting. With maxDistance 50 and factor 4, a loop
        /// stops past 200 m but restarts only within 160 m, so standing near 200 m does not toggle
        /// it on every pass.
        /// </summary>
        private const float Back = 0.8f;
        /// <summary>
        /// How many sound names the minute log lists by name; the remaining names are only counted
        /// as "+N kinds".
        /// </summary>
        private const int TopCount = 6;

        private ConfigEntry<bool> m_stopFar;
        private ConfigEntry<float> m_factor;
        private ConfigEntry<int> m_voices;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private Type tZSFX;
        private Type tAudioMan;
        private Type tMusicMan;
        private Type[] tLeave;
        private PropertyInfo pInstances;
        private FieldInfo fSource;
        private FieldInfo fMusicSource;
        private MethodInfo mListener;
        private FieldInfo[] fFixed;

        /// <summary>
        /// The real-voice count Unity reports. It is used as the "all in use" threshold and is zero
        /// until OnLoad or the first logging pass reads it.
        /// </summary>
        private int m_limit;

        /// <summary>
        /// Loops stopped here, keyed by AudioSource instance ID. One-shots are never kept, only
        /// counted in m_oneShots.
        /// </summary>
        private readonly Dictionary<int, AudioSource> m_stopped = new Dictionary<int, AudioSource>();
        /// <summary>
        /// Cached answers from Leave, per source ID. The cache is cleared once it grows past 4096
        /// entries, and also on disable.
        /// </summary>
        private readonly Dictionary<int, bool> m_skip = new Dictionary<int, bool>();
        /// <summary>
        /// IDs of stopped loops met during the current pass. Forget drops every entry of m_stopped
        /// not found here.
        /// </summary>
        private readonly HashSet<int> m_seen = new HashSet<int>();
        /// <summary>
        /// Reused buffer of keys to remove, because m_stopped cannot change while it is being
        /// enumerated.
        /// </summary>
        private readonly List<int> m_gone = new List<int>();
        /// <summary>
        /// Reused by Minute to count stopped loops under each cleaned name.
        /// </summary>
        private readonly Dictionary<string, int> m_names = new Dictionary<string, int>();
        private bool m_notedStart;
        private bool m_notedStay;
        /// <summary>
        /// Voice setting captured in OnLoad. The value -1 means OnLoad never ran, which NoteRestart
        /// checks.
        /// </summary>
        private int m_startVoices = -1;
        private float m_nextTick;
        /// <summary>
        /// Stays zero until the first logging pass. That pass only arms the timer, so the first
        /// report covers a full minute.
        /// </summary>
        private float m_nextMinute;
        private int m_ticks;
        private int m_fullTicks;
        private int m_mostInUse;
        private int m_mostLoops;
        private int m_oneShots;

        public override string Title { get { return "Sound Voices"; } }
        protected override string Section { get { return "16 - Sound Voices"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return "Unity plays at most 32 sounds at once, and far loops that cannot be heard (in the Infested Mines, the lanterns of the Mistlands 5000 m below) keep most of them, so where many creatures call, sound effects cut in and out. Stop sounds far beyond their range, and let Unity play more sounds at once."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_stopFar = cfg.Bind(Section, "Stop far sounds", true,
                "Stop sound effects that are much farther away than they can be heard, so their voices go to sounds that can. Loops start again when you come back.");
            m_factor = cfg.Bind(Section, "Far factor", 4f,
                new ConfigDescription("Stop a sound when it is farther away than this many times its own max distance.",
                    new AcceptableValueRange<float>(1.5f, 100f)));
            m_voices = cfg.Bind(Section, "Voices", 64,
                new ConfigDescription("How many sounds Unity really plays at once. The game uses Unity's default, 32; 32 leaves it so. Read at start only: restart the game after changing it.",
                    new AcceptableValueRange<int>(GameVoices, 255)));
            m_log = cfg.Bind(Section, "Log", false,
                "Every minute, log how many voices were in use at most and which far sounds are stopped.");
        }

        protected override void OnLoad()
        {
            // The setting is read once. Later edits only lead to NoteRestart's one-time message.
            m_startVoices = m_voices.Value;
            AudioConfiguration cfg = AudioSettings.GetConfiguration();
            m_limit = cfg.numRealVoices;
            string far = m_stopFar.Value
                ? "stopping sounds farther than " + Num(m_factor.Value) + " times their range"
                : "not stopping far sounds";
            // Voices are only ever raised. The setting's range starts at 32, so a value at or
            // below the current count leaves Unity untouched.
            if (m_startVoices <= cfg.numRealVoices)
            {
                Plugin.Log.LogInfo("Sound Voices: " + far + "; Unity plays up to " + cfg.numRealVoices + " sounds at once (left as it is).");
                return;
            }

            // Resetting the audio system stops every sound; looping ones are started again.
            List<AudioSource> looping = new List<AudioSource>();
            AudioSource[] all = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].isPlaying && all[i].loop)
                    looping.Add(all[i]);
            }

            int before = cfg.numRealVoices;
            cfg.numRealVoices = m_startVoices;
            // Unity expects at least as many virtual voices as real ones, so the virtual count is
            // raised along with the real count when it is smaller.
            if (cfg.numVirtualVoices < m_startVoices)
                cfg.numVirtualVoices = m_startVoices;
            bool reset = AudioSettings.Reset(cfg);

            // Read back rather than assumed, so the log and the voice counting use what Unity
            // actually applied.
            m_limit = AudioSettings.GetConfiguration().numRealVoices;
            for (int i = 0; i < looping.Count; i++)
            {
                // Only sources the reset left silent are played again. The null check covers
                // sources destroyed in the meantime.
                if (looping[i] != null && !looping[i].isPlaying)
                    looping[i].Play();
            }

            // Success needs both a true result from Reset and a read-back count equal to the
            // request; otherwise the warning shows the count Unity really uses.
            if (reset && m_limit == m_startVoices)
                Plugin.Log.LogInfo("Sound Voices: " + far + "; Unity now plays up to " + m_limit + " sounds at once (was " + before + ")" + (looping.Count > 0 ? "; started " + looping.Count + " looping sounds again" : "") + ".");
            else
                Plugin.Log.LogWarning("Sound Voices: " + far + "; could not raise the number of sounds played at once to " + m_startVoices + ", Unity plays up to " + m_limit + ".");
        }

        /// <summary>
        /// Looks game members up by reflection and stores them, setting m_resolved only on success.
        /// A missing required member calls Broken and returns false, so Run stops before using any
        /// field. The members that exempt sounds or are only counted (tLeave, fFixed, fMusicSource)
        /// are optional and are left out when absent.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) return true;
            tZSFX = R.Type("ZSFX");
            tAudioMan = R.Type("AudioMan");
            tMusicMan = R.Type("MusicMan");
            pInstances = tZSFX != null ? tZSFX.GetProperty("Instances", BindingFlags.Public | BindingFlags.Static) : null;
            fSource = R.Field(tZSFX, "m_audioSource");
            mListener = R.Method(tAudioMan, "GetActiveAudioListener");

            string missing = R.Missing(tZSFX, "ZSFX", pInstances, "ZSFX.Instances",
                fSource, "ZSFX.m_audioSource", tAudioMan, "AudioMan", mListener, "AudioMan.GetActiveAudioListener");
            if (missing != null) { Broken(missing); return false; }
            // The later casts use "as", which would silently yield null for other types. Checking
            // the types here reports the module broken instead.
            if (fSource.FieldType != typeof(AudioSource) || mListener.ReturnType != typeof(AudioListener))
            {
                Broken("ZSFX.m_audioSource / AudioMan.GetActiveAudioListener types");
                return false;
            }

            // Sounds below these components are never stopped.
            System.Collections.Generic.List<Type> leave = new System.Collections.Generic.List<Type>();
            Type tShip = R.Type("ShipEffects");
            Type tGrapple = R.Type("GrapplingPoint");
            if (tShip != null) leave.Add(tShip);
            if (tGrapple != null) leave.Add(tGrapple);
            tLeave = leave.ToArray();

            // AudioMan's own sources, counted as voices in use.
            string[] names = { "m_ambientLoopSource", "m_windLoopSource", "m_oceanAmbientSource", "m_shieldHumSource" };
            System.Collections.Generic.List<FieldInfo> fixedOnes = new System.Collections.Generic.List<FieldInfo>();
            for (int i = 0; i < names.Length; i++)
            {
                FieldInfo f = R.Field(tAudioMan, names[i]);
                if (f != null && f.FieldType == typeof(AudioSource)) fixedOnes.Add(f);
            }
            fFixed = fixedOnes.ToArray();

            // Optional; FixedPlaying skips the music source when this is null.
            fMusicSource = R.Field(tMusicMan, "m_musicSource");
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            // Real time keeps passes at the same pace while game time is paused or scaled.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            m_nextTick = now + Interval;

            NoteRestart();
            bool stop = m_stopFar.Value;
            bool log = m_log.Value;
            // When stopping is switched off, held loops are released at once rather than left
            // silent.
            if (!stop && m_stopped.Count > 0) StartAll();
            if (!stop && !log) return;
            if (!Resolve()) return;
            // Covers the case where OnLoad has not filled m_limit.
            if (m_limit == 0)
                m_limit = UnityEngine.AudioSettings.GetConfiguration().numRealVoices;

            // Read as a non-generic IList, so the element type does not have to be known at
            // compile time.
            IList live = pInstances.GetValue(null, null) as IList;
            if (live == null) return;

            Vector3 at = Vector3.zero;
            bool haveListener = false;
            object manager = R.Instance(tAudioMan);
            if (manager != null)
            {
                AudioListener listener = mListener.Invoke(manager, null) as AudioListener;
                if (listener != null)
                {
                    at = listener.transform.position;
                    haveListener = true;
                }
            }
            // Without a listener there is no position to measure from, so held loops are released
            // rather than kept stopped.
            if (!haveListener && m_stopped.Count > 0) StartAll();

            // Repeats the setting's lower bound, in case the config file holds a smaller value.
            float factor = Mathf.Max(1.5f, m_factor.Value);
            int inUse = 0;
            m_seen.Clear();
            for (int i = 0; i < live.Count; i++)
            {
                Component c = live[i] as Component;
                if (c == null || !tZSFX.IsInstanceOfType(c)) continue;
                AudioSource source = fSource.GetValue(c) as AudioSource;
                if (source == null) continue;

                if (stop)
                {
                    // Stopping is skipped without a listener, but counting for the log still goes
                    // on.
                    if (haveListener) Decide(source, at, factor);
                }
                // Virtual voices are tracked by Unity but not heard, so only real playing voices
                // count toward the limit.
                if (log && source.isPlaying && !source.isVirtual) inUse++;
            }
            // Must follow the loop, since it relies on m_seen being filled in this pass. Loops
            // whose ZSFX left the list are dropped without being replayed.
            Forget();

            if (log)
            {
                inUse += FixedPlaying(manager);
                m_ticks++;
                if (inUse > m_mostInUse) m_mostInUse = inUse;
                // A pass counts as full when usage reaches the limit, for example 64 voices
                // playing with a limit of 64.
                if (inUse >= m_limit) m_fullTicks++;
                if (m_stopped.Count > m_mostLoops) m_mostLoops = m_stopped.Count;
                if (now >= m_nextMinute)
                {
                    // On the first logging pass m_nextMinute is still zero, so no report is
                    // written; the timer is only armed.
                    if (m_nextMinute > 0) Minute();
                    m_nextMinute = now + 60f;
                }
            }
        }

        // Stops a sound far beyond its range; a stopped loop plays again once it is back in range.
        private void Decide(AudioSource source, Vector3 at, float factor)
        {
            int id = source.GetInstanceID();
            if (m_stopped.ContainsKey(id))
            {
                m_seen.Add(id);
                // Something else started this loop again, so it is forgotten and will be judged
                // afresh as a new sound on the next pass.
                if (source.isPlaying)
                {
                    m_stopped.Remove(id);
                    return;
                }
                // With maxDistance 30 and factor 4, the loop was stopped beyond 120 m and plays
                // again within 96 m. A disabled source stays held and is tried again on the next
                // pass.
                if (Vector3.Distance(at, source.transform.position) <= source.maxDistance * factor * Back && source.isActiveAndEnabled)
                {
                    source.Play();
                    m_stopped.Remove(id);
                }
                return;
            }

            // Only playing, fully 3D sources are judged, because a 2D sound does not fade with
            // distance.
            if (!source.isPlaying || source.spatialBlend < 0.99f) return;
            if (Vector3.Distance(at, source.transform.position) <= source.maxDistance * factor) return;
            // Checked last because, when not cached, it walks up the parent hierarchy for each
            // exempt type.
            if (Leave(source, id)) return;

            source.Stop();
            // Loops are remembered so they can be restarted; a stopped one-shot just ends and is
            // counted.
            if (source.loop)
            {
                m_stopped[id] = source;
                m_seen.Add(id);
                return;
            }
            m_oneShots++;
        }

        private bool Leave(AudioSource source, int id)
        {
            bool leave;
            // A cached answer avoids repeating the parent search on every pass.
            if (m_skip.TryGetValue(id, out leave)) return leave;
            if (m_skip.Count > 4096) m_skip.Clear();
            leave = false;
            // The loop stops at the first exempt component it finds.
            for (int i = 0; i < tLeave.Length && !leave; i++)
                leave = source.GetComponentInParent(tLeave[i]) != null;
            m_skip[id] = leave;
            return leave;
        }

        private void Forget()
        {
            // Drops stopped loops that are destroyed or were not seen in this pass.
            if (m_stopped.Count == 0) return;
            m_gone.Clear();
            foreach (KeyValuePair<int, AudioSource> pair in m_stopped)
            {
                // A destroyed Unity object compares equal to null here.
                if (pair.Value == null || !m_seen.Contains(pair.Key)) m_gone.Add(pair.Key);
            }
            for (int i = 0; i < m_gone.Count; i++) m_stopped.Remove(m_gone[i]);
        }

        private void StartAll()
        {
            // Replays every held loop that is still alive, silent and enabled. The dictionary is
            // then cleared regardless, so a disabled loop is not retried.
            foreach (KeyValuePair<int, AudioSource> pair in m_stopped)
            {
                AudioSource source = pair.Value;
                if (source != null && !source.isPlaying && source.isActiveAndEnabled) source.Play();
            }
            m_stopped.Clear();
        }

        /// <summary>
        /// Counts the playing sources held in AudioMan's fields and MusicMan's music source, to be
        /// added to the ZSFX count for the log. Either one is skipped when its object or field is
        /// missing.
        /// </summary>
        private int FixedPlaying(object am)
        {
            int playing = 0;
            if (am != null && fFixed != null)
            {
                for (int i = 0; i < fFixed.Length; i++)
                {
                    AudioSource source = fFixed[i].GetValue(am) as AudioSource;
                    if (source != null && source.isPlaying) playing++;
                }
            }

            object music = R.Instance(tMusicMan);
            if (music != null && fMusicSource != null)
            {
                AudioSource source = fMusicSource.GetValue(music) as AudioSource;
                if (source != null && source.isPlaying) playing++;
            }
            return playing;
        }

        /// <summary>
        /// Groups the held loops by display name, then sorts by count from highest down, with ties
        /// broken by ordinal name so the order is stable. With eight names, six are listed and ",
        /// +2 kinds" is appended. Afterwards the counters reset, but m_stopped is kept.
        /// </summary>
        private void Minute()
        {
            m_names.Clear();
            foreach (KeyValuePair<int, AudioSource> pair in m_stopped)
            {
                if (pair.Value == null) continue;
                string name = Name(pair.Value.transform);
                int n;
                m_names.TryGetValue(name, out n);
                m_names[name] = n + 1;
            }

            List<KeyValuePair<string, int>> top = new List<KeyValuePair<string, int>>(m_names);
            top.Sort(delegate (KeyValuePair<string, int> x, KeyValuePair<string, int> y)
            {
                int order = y.Value.CompareTo(x.Value);
                return order != 0 ? order : string.CompareOrdinal(x.Key, y.Key);
            });
            StringBuilder list = new StringBuilder();
            for (int i = 0; i < top.Count && i < TopCount; i++)
            {
                if (i > 0) list.Append(", ");
                list.Append(top[i].Key).Append(" x").Append(top[i].Value.ToString(CultureInfo.InvariantCulture));
            }
            if (top.Count > TopCount) list.Append(", +").Append((top.Count - TopCount).ToString(CultureInfo.InvariantCulture)).Append(" kinds");

            Plugin.Log.LogInfo("Sound Voices, last minute: at most " + m_mostInUse + " of " + m_limit + " voices in use, all in use in " + m_fullTicks + " of " + m_ticks + " checks; far one-shot sounds stopped: " + m_oneShots + "; far loops stopped: at most " + m_mostLoops + ", now " + m_stopped.Count + (list.Length > 0 ? " (" + list + ")" : ""));
            m_ticks = m_fullTicks = m_mostInUse = m_mostLoops = m_oneShots = 0;
        }

        private static string Name(Transform t)
        {
            Transform shown = t;
            while (shown.parent != null && Generic(Clean(shown.name))) shown = shown.parent;
            string name = Clean(shown.name);
            if (t.root != shown) name += " @" + Clean(t.root.name);
            return name;
        }

        private static bool Generic(string n)
        {
            return n == "SFX" || n == "sfx" || n == "_enabled" || n == "enabled";
        }

        private static string Clean(string n)
        {
            // Removes the seven-character "(Clone)" suffix.
            if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
            int open = n.LastIndexOf(" (");
            // Requires at least one character between " (" and the final ")". All of those
            // characters must be digits, so "Lantern (12)" becomes "Lantern" while "Lantern (big)"
            // stays as it is.
            if (open > 0 && n.EndsWith(")") && open + 2 < n.Length - 1)
            {
                bool digits = true;
                for (int i = open + 2; i < n.Length - 1; i++)
                {
                    if (!char.IsDigit(n[i])) { digits = false; break; }
                }
                if (digits) n = n.Substring(0, open);
            }
            // Trims the space left behind by a name such as "Torch (Clone)".
            return n.TrimEnd();
        }

        private static string Num(float v)
        {
            // Uses invariant culture with up to two decimals, so 4 prints as "4" and 2.5 as "2.5".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs once when the voice setting no longer matches the count applied at start. For
        /// example, starting at 64 and then setting 96 gives one message. If OnLoad never ran, the
        /// start value is taken as 32, and only a setting above 32 is noted.
        /// </summary>
        private void NoteRestart()
        {
            if (m_notedStart) return;
            int started = m_startVoices < 0 ? GameVoices : m_startVoices;
            if (m_voices.Value == started) return;
            if (m_startVoices < 0 && m_voices.Value <= GameVoices) return;
            m_notedStart = true;
            Plugin.Log.LogInfo("Sound Voices: the number of sounds played at once changes at the next start of the game.");
        }

        /// <summary>
        /// Releases held loops and clears the cache, timers and counters, so a later enable starts
        /// fresh. A raised voice count stays in force until restart, which is noted once.
        /// </summary>
        protected override void OnDisable()
        {
            StartAll();
            m_skip.Clear();
            m_nextTick = m_nextMinute = 0f;
            m_ticks = m_fullTicks = m_mostInUse = m_mostLoops = m_oneShots = 0;
            if (!m_notedStay && m_limit > GameVoices)
            {
                m_notedStay = true;
                Plugin.Log.LogInfo("Sound Voices: Unity keeps playing up to " + m_limit + " sounds at once until the game is started again.");
            }
        }
    }
}
