/*
 * Fades out nearby location music while a raid's music override is active, then brings it back
 * once the raid track is over. Run polls the random-event system each frame and moves a shared
 * gain from 1 towards 0 over the raid track's own fade time. LateRun multiplies the volume of
 * every playing MusicLocation source by a smoothed form of that gain. Scan refreshes those sources
 * once per second, from Location.s_allLocations and from nearby networked objects found through
 * the ZDO sector grid. When the gain first reaches 0, each source's clip position is recorded;
 * after the raid ends, PutBack restores it and the gain climbs back to 1 over the configured
 * fade-in time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace VanillaFix
{
    /// <summary>
    /// The game fades out just the biome music while a raid track plays,
    /// because raids are heard over it. Location music (a Fuling camp, a Dvergr
    /// ruin, a trader, a mining site...) is left playing at whatever volume it
    /// was at. This fades that out too while a raid is on, and fades it back
    /// in, from where it was stopped, when the raid is over – the same
    /// handshake as the biome music.
    /// </summary>
    internal sealed class RaidMusic : Module
    {
        /// <summary>
        /// Radius (m) around the player within which a Location's MusicLocation children are
        /// collected; compared against R.Flat's result.
        /// </summary>
        private const float LocationReach = 200f;
        /// <summary>
        /// Radius (m) for networked objects. It also sets how many ZDO sectors Sectors walks on
        /// each Scan.
        /// </summary>
        private const float NetworkReach = 80f;
        /// <summary>
        /// Seconds of real time between Scans while a fade is in progress.
        /// </summary>
        private const float ScanInterval = 1f;
        /// <summary>
        /// Fade-out time used when the music list has no entry for the raid track, or its fade time
        /// is not positive.
        /// </summary>
        private const float DefaultRaidFade = 5f;
        /// <summary>
        /// Longest wait, in real-time seconds after the override clears, for the raid track to stop
        /// being MusicMan's current track before PutBack runs anyway.
        /// </summary>
        private const float MaxWait = 15f;
        /// <summary>
        /// Exposed mixer parameter that HoldDuck writes while location music is still audible.
        /// </summary>
        private const string DuckParam = "Music_ontop_ducking";
        /// <summary>
        /// Value written to DuckParam on each frame the duck is held.
        /// </summary>
        private const float DuckOn = 0f;

        private ConfigEntry<float> m_fadeIn;
        private ConfigEntry<bool> m_log;

        /// <summary>
        /// Set once Resolve has found every type and member, so reflection lookups happen only
        /// once. Every other method assumes the fields below are filled.
        /// </summary>
        private bool m_resolved;
        private Type tMusicLocation, tScene, tZdoMan, tRandEvent, tMusicMan;
        private FieldInfo fAudio, fAllLocations, fInstances, fNamedPrefabs, fBySector, fSector,
            fMusicList, fCurrentMusic, fMusicName, fMusicFade, fMixer;
        private MethodInfo mMusicOverride, mSectorToIndex;

        // A spawned camp's MusicLocation is not in Location.s_allLocations.
        private readonly HashSet<int> m_netHashes = new HashSet<int>();
        /// <summary>
        /// Sources found by the last Scan. LateRun scales them, FadeOut marks them and PutBack
        /// rewinds them.
        /// </summary>
        private readonly List<Component> m_sources = new List<Component>();
        /// <summary>
        /// Mirrors m_sources so that a source reached both through a Location and through a
        /// networked object is added only once.
        /// </summary>
        private readonly HashSet<Component> m_known = new HashSet<Component>();
        // Where each location source was stopped, so it can be put back there.
        private readonly Dictionary<Component, Mark> m_marks = new Dictionary<Component, Mark>();
        /// <summary>
        /// Per-sector object lists from ZDOMan for the current Scan; reused between Scans.
        /// </summary>
        private readonly List<IList> m_sectors = new List<IList>();

        /// <summary>
        /// ZNetScene instance that m_netHashes was built from; a different instance triggers
        /// NewWorld.
        /// </summary>
        private object m_scene;
        private float m_nextScan;
        /// <summary>
        /// Shared fade level: 1 is full location volume and 0 is silent. It starts at 1 and is
        /// reset to 1 by OnDisable.
        /// </summary>
        private float m_gain = 1f;
        /// <summary>
        /// Real time at which the override cleared; MaxWait is measured from here.
        /// </summary>
        private float m_waitStart;
        private bool m_raidOn;
        /// <summary>
        /// True from the moment the override clears until PutBack has run.
        /// </summary>
        private bool m_waiting;
        /// <summary>
        /// True once positions have been recorded for this fade-out, so FadeOut records them only
        /// once.
        /// </summary>
        private bool m_marked;
        /// <summary>
        /// The "raid on" log line waits for the next Scan, so it can list the sources actually
        /// found.
        /// </summary>
        private bool m_logOut;
        private string m_raidName;
        private float m_outTime = DefaultRaidFade; // the raid track's own fade time, read at the start
        // Keeps the biome music down while the location music fades.
        private bool m_holding;
        /// <summary>
        /// Set once the mixer lacks DuckParam; after that HoldDuck stops trying and warns no
        /// further.
        /// </summary>
        private bool m_duckMissing;
        private float m_holdStart;

        /// <summary>
        /// Time is the clip position in seconds when the source was silenced; At is Time.time at
        /// that moment, used by PutBack to judge staleness.
        /// </summary>
        private struct Mark { public float Time, At; }

        public override string Title { get { return "Raid Music"; } }
        protected override string Section { get { return "18 - Raid Music"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "Let the music of the place you are in (a Fuling camp, a Dvergr ruin, a trader, " +
                         "...) give way to a raid's music the way the biome music does: faded out when " +
                         "the raid music comes, and back from where it was after the raid music has " +
                         "ended. The game otherwise plays both at once."; }
        }

        /// <summary>
        /// Fade-in is clamped to 0.1–20 s by its range. Both settings are read live on every use.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            m_fadeIn = cfg.Bind(Section, "Fade in time", 3.0f, new ConfigDescription(
                "Seconds the location music takes to come back once the raid music has ended. The " +
                "game's own location tracks (location_*) fade in over 3 s. Fading out always takes " +
                "the raid track's own fade time, as for the biome music.",
                new AcceptableValueRange<float>(0.1f, 20f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log when location music is faded out for raid music, and when it comes back.");
        }

        /// <summary>
        /// Returns false without reporting when MusicLocation does not exist. When members are
        /// missing it reports them through Broken, and because m_resolved stays false it is tried
        /// again on the next Run.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            tMusicLocation = R.Type("MusicLocation");
            if (tMusicLocation == null)
            {
                return false;
            }
            Type tLocation = R.Type("Location");
            Type tNamedMusic = R.Type("MusicMan+NamedMusic");
            tScene = R.Type("ZNetScene");
            tZdoMan = R.Type("ZDOMan");
            tRandEvent = R.Type("RandEventSystem");
            tMusicMan = R.Type("MusicMan");

            fAudio = R.Field(tMusicLocation, "m_audioSource");
            fAllLocations = R.Field(tLocation, "s_allLocations");
            fInstances = R.Field(tScene, "m_instances");
            fNamedPrefabs = R.Field(tScene, "m_namedPrefabs");
            fBySector = R.Field(tZdoMan, "m_objectsBySector");
            fSector = R.Field(R.Type("ZoneSystem+SectorIndex"), "Sector");
            fMusicList = R.Field(tMusicMan, "m_music");
            fCurrentMusic = R.Field(tMusicMan, "m_currentMusic");
            fMusicName = R.Field(tNamedMusic, "m_name");
            fMusicFade = R.Field(tNamedMusic, "m_fadeInTime");
            fMixer = R.Field(tMusicMan, "m_musicMixer");
            mMusicOverride = R.Method(tRandEvent, "GetMusicOverride", new Type[0]);
            mSectorToIndex = R.Method(R.Type("ZoneSystem"), "SectorToIndex", new[] { typeof(int), typeof(int) });
            string bad = R.Missing(
                fAudio, "MusicLocation.m_audioSource",
                fAllLocations, "Location.s_allLocations",
                fInstances, "ZNetScene.m_instances",
                fNamedPrefabs, "ZNetScene.m_namedPrefabs",
                fBySector, "ZDOMan.m_objectsBySector",
                fSector, "SectorIndex.Sector",
                fMusicList, "MusicMan.m_music",
                fCurrentMusic, "MusicMan.m_currentMusic",
                fMusicName, "NamedMusic.m_name",
                fMusicFade, "NamedMusic.m_fadeInTime",
                fMixer, "MusicMan.m_musicMixer",
                mMusicOverride, "RandEventSystem.GetMusicOverride",
                mSectorToIndex, "ZoneSystem.SectorToIndex");
            // The ZDO accessors are checked only when every reflected member was found, so a
            // single message names the first problem.
            if (bad == null && !Zdo.Ready())
            {
                bad = "ZDO accessors";
            }
            if (bad != null)
            {
                Broken(bad);
                return false;
            }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            if (!Resolve())
            {
                return;
            }
            string raid = RaidMusicName();
            // Unscaled time keeps the fade running while game time is paused or slowed.
            float dt = Time.unscaledDeltaTime;
            // Clamping stops a long hitch from jumping the fade. For example, with a 5 s fade and
            // a clamp of 0.1 s, one frame moves the gain by at most 0.02.
            if (dt > Time.maximumDeltaTime)
            {
                dt = Time.maximumDeltaTime;
            }
            float rt = Time.realtimeSinceStartup;
            if (raid != null)
            {
                // Runs on a new raid and also when the override switches to another track. The
                // gain is not reset, so the fade continues from its current level.
                if (!m_raidOn || raid != m_raidName)
                {
                    m_raidOn = true;
                    m_raidName = raid;
                    m_outTime = RaidFadeTime(raid);
                    m_waiting = false;
                    m_marked = false;
                    m_marks.Clear();
                    m_logOut = true;
                    m_nextScan = 0; // something to fade is wanted as soon as it is found
                }
                FadeOut(dt);
            }
            else
            {
                // First frame without an override after a raid: waiting starts here.
                if (m_raidOn)
                {
                    m_raidOn = false;
                    m_waiting = true;
                    m_waitStart = rt;
                }
                if (m_waiting)
                {
                    FadeOut(dt); // finish the fade before the returning track starts
                    // Also wait until the game no longer plays the raid track, or
                    // until the wait has taken too long.
                    if (m_gain <= 0f && (!RaidTrackCurrent() || rt - m_waitStart >= MaxWait))
                    {
                        m_waiting = false;
                        // Bring the location music in at the time it was stopped.
                        // Re-read the sources first: only sources still playing count.
                        Scan();
                        // The Scan just done counts as this interval's scan, so the regular scan
                        // below does not repeat it.
                        m_nextScan = rt + ScanInterval;
                        PutBack();
                    }
                }
                else if (m_gain < 1f)
                {
                    // Example: with a 3 s fade-in and dt 0.02, the gain rises by about 0.0067 per
                    // frame and is back to 1 after about 150 frames.
                    m_gain = Mathf.MoveTowards(m_gain, 1f, dt / Mathf.Max(0.1f, m_fadeIn.Value));
                }
                if (!m_waiting && m_gain >= 1f) // nothing is being changed any more
                {
                    // Dropping the sources leaves LateRun with nothing to scale until the next
                    // raid.
                    if (m_sources.Count > 0)
                    {
                        m_sources.Clear();
                        m_known.Clear();
                    }
                    m_marks.Clear();
                    return;
                }
            }
            // Scans are throttled to ScanInterval. A new raid sets m_nextScan to 0, so its first
            // scan runs at once.
            if (rt < m_nextScan)
            {
                return;
            }
            m_nextScan = rt + ScanInterval;
            Scan();
            if (m_logOut && m_raidOn)
            {
                m_logOut = false;
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Raid Music: raid music '" + m_raidName + "' on, fading out " +
                        "location music over " + m_outTime.ToString("0.#") + " s: " + Playing() + ".");
                }
            }
        }

        // Fades every source that actually makes a sound; records where they stopped.
        private void FadeOut(float dt)
        {
            // Linear step towards 0. Example: a 5 s raid fade with dt 0.02 gives 0.004 per frame,
            // so silence comes after 250 frames.
            m_gain = Mathf.MoveTowards(m_gain, 0f, dt / Mathf.Max(0.1f, m_outTime));
            // Positions are recorded once, on the first frame the gain reaches 0, before anything
            // can change the clips.
            if (m_gain > 0f || m_marked)
            {
                return;
            }
            m_marked = true;
            // Only enabled, playing sources get a mark; the others will restart from the beginning
            // in PutBack.
            for (int i = 0; i < m_sources.Count; i++)
            {
                AudioSource a = Source(m_sources[i]);
                if (a != null)
                {
                    Mark mark;
                    mark.Time = a.time;
                    mark.At = Time.time;
                    m_marks[m_sources[i]] = mark;
                }
            }
        }

        /// <summary>
        /// Runs once per raid, after the fade-out is complete and the wait is over. It rewinds the
        /// current sources before the fade-in starts.
        /// </summary>
        private void PutBack()
        {
            int same = 0, restart = 0;
            for (int i = 0; i < m_sources.Count; i++)
            {
                AudioSource a = Source(m_sources[i]);
                // Only looping sources with a clip are repositioned; other sources are left where
                // they are.
                if (a == null || !a.loop || a.clip == null)
                {
                    continue;
                }
                float clipLength = a.clip.length;
                Mark mark;
                // A mark is used only if less than two clip lengths of game time have passed and
                // the position lies inside the clip. Example: a 60 s clip stopped at 42 s resumes
                // at 42 s after 100 s, but restarts at 0 after 130 s.
                if (m_marks.TryGetValue(m_sources[i], out mark) && Time.time - mark.At < clipLength * 2f && mark.Time < clipLength)
                {
                    a.time = Mathf.Max(0f, mark.Time);
                    same++;
                }
                else
                {
                    a.time = 0f; // the old position is no use on a clip that may have changed
                    restart++;
                }
            }
            // Clearing the marks and the flag lets the next raid record fresh positions.
            m_marks.Clear();
            m_marked = false;
            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Raid Music: raid music '" + m_raidName + "' stopped, location music back over " +
                    m_fadeIn.Value.ToString("0.#") + " s (" + same + " from where it was, " + restart +
                    " from the start): " + Playing() + ".");
            }
        }

        /// <summary>
        /// Runs after Run each frame and applies the gain to the sources. Nothing is scaled at full
        /// gain, with no sources, or without a local player, and the duck is released in each of
        /// those cases.
        /// </summary>
        protected override void LateRun()
        {
            if (m_gain >= 1f || m_sources.Count == 0)
            {
                ReleaseDuck();
                return;
            }
            if (R.LocalPlayer() == null)
            {
                ReleaseDuck();
                return;
            }
            // Eased like the game's own music fade, so the two handshake exactly
            // where they meet.
            float eased = Mathf.SmoothStep(0f, 1f, m_gain);
            int audible = 0;
            for (int i = 0; i < m_sources.Count; i++)
            {
                AudioSource a = Source(m_sources[i]);
                if (a != null)
                {
                    // Scales whatever volume the source has at this point in the frame.
                    a.volume *= eased;
                    audible++;
                }
            }
            // Hold the biome music down only while location music is still
            // audible and the raid track has not yet taken over.
            if (m_raidOn && m_gain > 0f && audible > 0 && !RaidTrackCurrent())
            {
                HoldDuck();
            }
            else
            {
                ReleaseDuck();
            }
        }

        // Sets the mixer's ducking parameter while location music is still audible.
        private void HoldDuck()
        {
            if (m_duckMissing)
            {
                return;
            }
            // Every failure below is silent, except a missing parameter; the duck is simply not
            // held on that frame.
            object mm = R.Instance(tMusicMan);
            if (!R.Alive(mm))
            {
                return;
            }
            AudioMixerGroup g = fMixer.GetValue(mm) as AudioMixerGroup;
            AudioMixer mixer = g != null ? g.audioMixer : null;
            if (mixer == null)
            {
                return;
            }
            float v;
            // GetFloat fails when the parameter is not exposed on this mixer. The flag makes this
            // warning appear only once.
            if (!mixer.GetFloat(DuckParam, out v))
            {
                m_duckMissing = true;
                Plugin.Log.LogWarning("Raid Music: the mixer has no exposed parameter '" + DuckParam + "'; the " +
                    "biome music is no longer kept down while the location music fades out.");
                return;
            }
            mixer.SetFloat(DuckParam, DuckOn);
            // Only the first frame of a hold stores the start time, which is used for the duration
            // in ReleaseDuck's log.
            if (!m_holding)
            {
                m_holding = true;
                m_holdStart = Time.realtimeSinceStartup;
            }
        }

        private void ReleaseDuck()
        {
            if (!m_holding)
            {
                return;
            }
            m_holding = false;
            // The setting is re-pushed every frame while held, so stopping the
            // pushes is the whole release.
            if (m_log.Value)
            {
                // The reason is chosen in order: the raid track became current, then the location
                // music reached silence, otherwise the raid ended.
                Plugin.Log.LogInfo("Raid Music: kept the biome music down under the location music for " +
                    (Time.realtimeSinceStartup - m_holdStart).ToString("0.0") + " s, until " +
                    (RaidTrackCurrent() ? "the raid music started" : m_gain <= 0f ? "the location music was silent" : "the raid music ended") + ".");
            }
        }

        /// <summary>
        /// Returns the module to idle at full gain, so re-enabling it never starts with muted
        /// sources. m_netHashes and m_duckMissing are kept.
        /// </summary>
        protected override void OnDisable()
        {
            m_gain = 1f;
            m_raidOn = false;
            m_waiting = false;
            m_marked = false;
            m_holding = false;
            m_sources.Clear();
            m_known.Clear();
            m_marks.Clear();
        }

        // ---- the raid's own music -------------------------------------------

        // The name of the music the running event asks for, or null while
        // there is none.
        private string RaidMusicName()
        {
            // Returns null whenever no live RandEventSystem instance is found, or the override is
            // not a string.
            object re = R.Instance(tRandEvent);
            if (!R.Alive(re))
            {
                return null;
            }
            return mMusicOverride.Invoke(re, null) as string;
        }

        // The fade read from the game's own music list (MusicMan.m_music), by
        // the track's name.
        private float RaidFadeTime(string name)
        {
            // Scans the whole list, and the first entry with this name and a positive fade time
            // wins. Entries with a fade of zero or less are passed over, ending in
            // DefaultRaidFade.
            object mm = R.Instance(tMusicMan);
            IList all = R.Alive(mm) ? fMusicList.GetValue(mm) as IList : null;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    object t = all[i];
                    if (t != null && (fMusicName.GetValue(t) as string) == name)
                    {
                        float f = Convert.ToSingle(fMusicFade.GetValue(t));
                        if (f > 0f)
                        {
                            return f;
                        }
                    }
                }
            }
            return DefaultRaidFade;
        }

        // Whether MusicMan's current track is the raid's track.
        private bool RaidTrackCurrent()
        {
            object mm = R.Instance(tMusicMan);
            if (!R.Alive(mm))
            {
                return false;
            }
            // m_raidName keeps the last raid's name after the override clears, which is what lets
            // the post-raid wait test it.
            object t = fCurrentMusic.GetValue(mm);
            return t != null && (fMusicName.GetValue(t) as string) == m_raidName;
        }

        // ---- the location music playing right now ---------------------------

        // The location's audio source if it is enabled and playing, else null.
        private AudioSource Source(Component c)
        {
            // Disabled or inactive components yield null, as do sources that are not playing. Such
            // sources are neither scaled, marked nor listed.
            Behaviour b = c as Behaviour;
            if (b == null || !b.isActiveAndEnabled)
            {
                return null;
            }
            AudioSource a = fAudio.GetValue(c) as AudioSource;
            return a != null && a.isPlaying ? a : null;
        }

        /// <summary>
        /// Lists the prefab names of the sources that are currently playing, for log lines only.
        /// </summary>
        private string Playing()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < m_sources.Count; i++)
            {
                if (Source(m_sources[i]) != null)
                {
                    names.Add(R.PrefabName(m_sources[i].gameObject));
                }
            }
            return names.Count == 0 ? "none playing" : string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Rebuilds m_sources from scratch each time, so sources that are gone or out of reach drop
        /// out.
        /// </summary>
        private void Scan()
        {
            m_sources.Clear();
            m_known.Clear();
            Component player = R.LocalPlayer();
            if (player == null)
            {
                return;
            }
            Vector3 me = player.transform.position;

            // s_allLocations is static, so it is read with a null target.
            IList locations = fAllLocations.GetValue(null) as IList;
            if (locations != null)
            {
                for (int i = 0; i < locations.Count; i++)
                {
                    Component loc = locations[i] as Component;
                    if (loc == null || R.Flat(loc.transform.position, me) > LocationReach)
                    {
                        continue;
                    }
                    // Inactive children are included here; Source filters them out at use.
                    Add(loc.GetComponentsInChildren(tMusicLocation, true));
                }
            }

            object scene = R.Instance(tScene);
            if (!R.Alive(scene))
            {
                m_scene = null;
                return;
            }
            // The hash set depends on the scene's prefab table, so it is rebuilt whenever the
            // instance changes.
            if (!ReferenceEquals(scene, m_scene))
            {
                NewWorld(scene);
            }
            // When no networked prefab carries a MusicLocation, the sector walk is skipped.
            if (m_netHashes.Count == 0)
            {
                return;
            }
            object zdoman = R.Instance(tZdoMan);
            IDictionary instances = fInstances.GetValue(scene) as IDictionary;
            if (zdoman == null || instances == null)
            {
                return;
            }
            Sectors(zdoman, me, NetworkReach);
            for (int s = 0; s < m_sectors.Count; s++)
            {
                IList objs = m_sectors[s];
                for (int k = 0; k < objs.Count; k++)
                {
                    object z = objs[k];
                    // An object is kept only if its prefab hash is in m_netHashes and it lies
                    // within NetworkReach. Sector lists can hold objects beyond the radius.
                    if (z != null && m_netHashes.Contains(Zdo.Prefab(z)) && R.Flat(Zdo.Position(z), me) <= NetworkReach)
                    {
                        // Only objects with a live instance in ZNetScene.m_instances contribute
                        // components.
                        Component view = instances.Contains(z) ? instances[z] as Component : null;
                        if (view != null)
                        {
                            Add(view.GetComponentsInChildren(tMusicLocation, true));
                        }
                    }
                }
            }
        }

        private void Add(Component[] found)
        {
            if (found == null)
            {
                return;
            }
            for (int i = 0; i < found.Length; i++)
            {
                // HashSet.Add returns false for a component already seen, which keeps m_sources
                // free of duplicates.
                if (found[i] != null && m_known.Add(found[i]))
                {
                    m_sources.Add(found[i]);
                }
            }
        }

        // Which networked prefabs carry a MusicLocation, worked out once per
        // scene from ZNetScene.m_namedPrefabs (the hash -> prefab map).
        private void NewWorld(object scene)
        {
            // Stores the scene first, so a missing prefab table is not retried until the scene
            // changes.
            m_scene = scene;
            m_netHashes.Clear();
            IDictionary named = fNamedPrefabs.GetValue(scene) as IDictionary;
            if (named == null)
            {
                return;
            }
            foreach (DictionaryEntry e in named)
            {
                GameObject prefab = e.Value as GameObject;
                if (prefab != null && prefab.GetComponentInChildren(tMusicLocation, true) != null)
                {
                    // Keys are converted to int to match the value compared in Scan.
                    m_netHashes.Add(Convert.ToInt32(e.Key));
                }
            }
        }

        /// <summary>
        /// Examples: v = 31 gives floor(63/64) = 0, v = 33 gives 1, and v = -33 gives floor(-1/64)
        /// = -1.
        /// </summary>
        private static int ZoneCoord(float v) { return Mathf.FloorToInt((v + 32f) / 64f); }

        private void Sectors(object zdoman, Vector3 centre, float radius)
        {
            m_sectors.Clear();
            Array bySector = fBySector.GetValue(zdoman) as Array;
            if (bySector == null)
            {
                return;
            }
            // Example: centre x = 0 and radius 80 give ZoneCoord(-80) = -1 and ZoneCoord(80) = 1.
            // The same holds for z, so 3×3 = 9 sectors are visited.
            int minX = ZoneCoord(centre.x - radius), maxX = ZoneCoord(centre.x + radius);
            int minZ = ZoneCoord(centre.z - radius), maxZ = ZoneCoord(centre.z + radius);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    object sec = mSectorToIndex.Invoke(null, new object[] { x, z });
                    // The sector value is read through an unsigned conversion and wrapped to int,
                    // so any value outside the array, negative ones included, is skipped below.
                    int index = unchecked((int)Convert.ToUInt32(fSector.GetValue(sec)));
                    if (index < 0 || index >= bySector.Length)
                    {
                        continue;
                    }
                    IList objs = bySector.GetValue(index) as IList;
                    if (objs != null)
                    {
                        m_sectors.Add(objs);
                    }
                }
            }
        }
    }
}
