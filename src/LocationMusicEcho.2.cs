/*
 * Makes nearby copies of the same location music play as one: a single copy is audible, and the
 * other copies are muted and kept at its playback position. Run rescans at most once a second, or
 * at once when the global location count changes. Each scan collects music components from
 * locations near the local player and from networked objects whose prefab holds music. Run then
 * sets a flag so the next LateRun also re-measures drift. Every LateRun gathers the playing copies
 * and groups them by clip. Settle keeps or picks a lead copy per clip and records it in a per-clip
 * entry that persists across frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    internal sealed class LocationMusicEcho : Module
    {
        /// <summary>
        /// One playing, non-spatial music component together with its source and clip, as gathered
        /// in LateRun.
        /// </summary>
        private struct Copy
        {
            public Component C;
            public AudioSource Src;
            public AudioClip Clip;
        }

        /// <summary>
        /// Cached filtered view of one sector's object list. Zdos holds the entries whose prefab
        /// hash is in m_netHashes, Count is the list length when it was last filtered (-1 forces
        /// the first fill), and Seen is the number of the last scan that used it.
        /// </summary>
        private sealed class ZoneMusic
        {
            public int Seen;
            public int Count = -1;
            public readonly List<object> Zdos = new List<object>();
        }

        /// <summary>
        /// Per-clip record: C is the lead copy, Frame the last frame it was settled, Copies the
        /// group size then, Retries the repeated position writes since the last report, and Report
        /// whether a "moving" log line still awaits its "in step" follow-up.
        /// </summary>
        private struct Heard
        {
            public Component C;
            public int Frame;
            public int Copies;
            public int Retries;
            public bool Report;
        }

        /// <summary>
        /// Distance limit, measured with R.Flat from the player, for locations scanned;
        /// NetworkReach is the limit for networked objects.
        /// </summary>
        private const float LocationReach = 250f;
        private const float NetworkReach = 80f;
        private const float ScanInterval = 1f;
        /// <summary>
        /// Drift allowed between copies, turned into samples per clip; at 44100 Hz this is a band
        /// of 11025 samples.
        /// </summary>
        private const float StepTolerance = 0.25f;
        /// <summary>
        /// Time to wait after a position write before writing again to a copy that is still apart.
        /// </summary>
        private const float RetryInterval = 0.2f;

        public override string Title { get { return "Location Music Echo"; } }
        protected override string Section { get { return "19 - Location Music Echo"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return "Let copies of the same location music play as one. Places made of several locations side by side, such as the Ashlands ruined cities, play the same track once per piece, each started when you first came near it, so it was heard several times over, seconds apart. The copy heard first goes on, at the volume of the nearest piece; the others play silently in step with it."; } }

        private ConfigEntry<bool> m_log;
        private bool m_resolved;
        private Type tMusicLocation, tScene, tZdoMan;
        private FieldInfo fAudio, fAllLocations, fInstances, fNamedPrefabs, fBySector, fSector, fLocalPlayer;
        private MethodInfo mSectorToIndex;

        /// <summary>
        /// Hashes of named prefabs that contain a music component, rebuilt by NewWorld whenever the
        /// scene instance changes.
        /// </summary>
        private readonly HashSet<int> m_netHashes = new HashSet<int>();
        /// <summary>
        /// Music components found under each location, cached so each location is searched once;
        /// destroyed locations are pruned in Scan.
        /// </summary>
        private readonly Dictionary<Component, Component[]> m_locMusic = new Dictionary<Component, Component[]>();
        private readonly List<Component> m_deadLocs = new List<Component>();
        private readonly Dictionary<IList, ZoneMusic> m_zoneMusic = new Dictionary<IList, ZoneMusic>();
        private readonly List<IList> m_oldZones = new List<IList>();
        private int m_locCount = -1;
        private object m_scene;
        private int m_scans;

        /// <summary>
        /// m_sources and m_audio are parallel lists; m_known removes duplicates and also defines
        /// which components the latest scan still found.
        /// </summary>
        private readonly List<Component> m_sources = new List<Component>();
        private readonly List<AudioSource> m_audio = new List<AudioSource>();
        private readonly HashSet<Component> m_known = new HashSet<Component>();
        private readonly List<IList> m_sectors = new List<IList>();
        private float m_nextScan;
        /// <summary>
        /// Set by Run after each scan and consumed by the next LateRun, which then re-measures
        /// copies already in step.
        /// </summary>
        private bool m_check;

        /// <summary>
        /// m_playing and m_grouped are parallel; m_group holds the indices into m_playing of the
        /// clip being settled.
        /// </summary>
        private readonly List<Copy> m_playing = new List<Copy>();
        private readonly List<bool> m_grouped = new List<bool>();
        private readonly List<int> m_group = new List<int>();
        /// <summary>
        /// m_inStep holds copies aligned with their lead; m_moving maps copies whose position was
        /// written to the time of the last write.
        /// </summary>
        private readonly HashSet<Component> m_inStep = new HashSet<Component>();
        private readonly Dictionary<Component, float> m_moving = new Dictionary<Component, float>();
        private readonly List<Component> m_dropMoving = new List<Component>();
        private readonly Dictionary<AudioClip, Heard> m_heard = new Dictionary<AudioClip, Heard>();
        private readonly List<AudioClip> m_stale = new List<AudioClip>();
        /// <summary>
        /// True for destroyed components and for ones the latest scan did not find; used to prune
        /// m_inStep and m_moving.
        /// </summary>
        private readonly Predicate<Component> m_gone;

        public LocationMusicEcho()
        {
            m_gone = delegate(Component c) { return c == null || !m_known.Contains(c); };
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false, "Log when a copy of a location track is moved into step with the one heard, and when another copy takes over.");
        }

        /// <summary>
        /// Looks up the game members by name. Only success is cached, so after a failure the lookup
        /// is tried again on the next call. Broken is reported when a member is missing or the Zdo
        /// accessors are not ready.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) return true;
            tMusicLocation = R.Type("MusicLocation");
            if (tMusicLocation == null) return false;
            tScene = R.Type("ZNetScene");
            tZdoMan = R.Type("ZDOMan");
            fAudio = R.Field(tMusicLocation, "m_audioSource");
            fAllLocations = R.Field(R.Type("Location"), "s_allLocations");
            fInstances = R.Field(tScene, "m_instances");
            fNamedPrefabs = R.Field(tScene, "m_namedPrefabs");
            fBySector = R.Field(tZdoMan, "m_objectsBySector");
            fSector = R.Field(R.Type("ZoneSystem+SectorIndex"), "Sector");
            mSectorToIndex = R.Method(R.Type("ZoneSystem"), "SectorToIndex", typeof(int), typeof(int));
            fLocalPlayer = R.Field(R.Type("Player"), "m_localPlayer");
            string missing = R.Missing(fAudio, "MusicLocation.m_audioSource", fAllLocations, "Location.s_allLocations",
                fInstances, "ZNetScene.m_instances", fNamedPrefabs, "ZNetScene.m_namedPrefabs", fBySector, "ZDOMan.m_objectsBySector",
                fSector, "SectorIndex.Sector", mSectorToIndex, "ZoneSystem.SectorToIndex", fLocalPlayer, "Player.m_localPlayer");
            if (missing == null && !Zdo.Ready()) missing = "ZDO accessors";
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            if (!Resolve()) return;
            float now = Time.realtimeSinceStartup;
            IList all = fAllLocations.GetValue(null) as IList;
            int count = all != null ? all.Count : 0;
            // The interval is skipped when the location count changed, so newly loaded locations
            // are picked up in the same frame.
            if (now < m_nextScan && count == m_locCount) return;
            m_locCount = count;
            m_nextScan = now + ScanInterval;
            Scan();
            m_check = true;
        }

        private Component LocalPlayer()
        {
            return fLocalPlayer.GetValue(null) as Component;
        }

        protected override void LateRun()
        {
            if (!m_resolved || m_sources.Count == 0) return;
            Component player = LocalPlayer();
            if (player == null) return;
            bool check = m_check;
            m_check = false;

            m_playing.Clear();
            m_grouped.Clear();
            for (int i = 0; i < m_sources.Count; i++)
            {
                Component c = m_sources[i];
                AudioSource s = m_audio[i];
                Behaviour b = c as Behaviour;
                // Copies that are inactive or stopped lose their in-step and moving state, so they
                // are treated as new if they start again.
                if (b == null || !b.isActiveAndEnabled || s == null || !s.isPlaying)
                {
                    m_inStep.Remove(c);
                    m_moving.Remove(c);
                    continue;
                }
                AudioClip clip = s.clip;
                // Only 2D sources (spatialBlend 0) are merged; positional copies are left
                // untouched.
                if (clip == null || s.spatialBlend > 0f) continue;
                Copy k;
                k.C = c;
                k.Src = s;
                k.Clip = clip;
                m_playing.Add(k);
                m_grouped.Add(false);
            }

            // Each unmarked entry starts a group that collects every later entry with the same
            // clip reference, and each group is settled once.
            for (int i = 0; i < m_playing.Count; i++)
            {
                if (m_grouped[i]) continue;
                AudioClip clip = m_playing[i].Clip;
                m_group.Clear();
                for (int j = i; j < m_playing.Count; j++)
                {
                    if (m_grouped[j] || !ReferenceEquals(m_playing[j].Clip, clip)) continue;
                    m_grouped[j] = true;
                    m_group.Add(j);
                }
                Settle(clip, check);
            }
            // Clip records are pruned only on check frames.
            if (check) Forget();
        }

        private void Settle(AudioClip clip, bool check)
        {
            int frame = Time.frameCount;
            Heard h;
            bool found = m_heard.TryGetValue(clip, out h);
            int lead = -1;
            // The previous lead is kept while it is still among the playing copies of this clip.
            if (found)
            {
                for (int j = 0; j < m_group.Count; j++)
                {
                    if (ReferenceEquals(m_playing[m_group[j]].C, h.C)) { lead = m_group[j]; break; }
                }
            }
            if (lead < 0)
            {
                // The lead counts as lost only if the record was settled this frame or the last
                // one, meaning it vanished while the clip kept playing.
                bool lost = found && h.Frame >= frame - 1;
                bool inStep = false;
                float loudest = -1f;
                for (int j = 0; j < m_group.Count; j++)
                {
                    Copy k = m_playing[m_group[j]];
                    bool step = m_inStep.Contains(k.C);
                    // A copy in step wins over one that is not; among copies of equal status, the
                    // louder wins. For example, an in-step copy at 0.1 beats a copy at 0.3 that is
                    // not in step.
                    if ((step && !inStep) || (step == inStep && k.Src.volume > loudest))
                    {
                        lead = m_group[j];
                        loudest = k.Src.volume;
                        inStep = step;
                    }
                }
                if (lost && h.Copies > 1 && m_log.Value)
                    Plugin.Log.LogInfo("Location Music Echo: the copy of '" + clip.name + "' heard so far is gone; " +
                        (inStep ? "another copy in step with it goes on" : "no copy was in step with it, the loudest goes on") +
                        " (" + m_group.Count + " cop" + (m_group.Count == 1 ? "y" : "ies") + " left).");
                // A new lead starts with no pending report and no retries.
                h.C = m_playing[lead].C;
                h.Report = false;
                h.Retries = 0;
            }
            h.Frame = frame;
            h.Copies = m_group.Count;

            Copy leadCopy = m_playing[lead];
            m_inStep.Add(leadCopy.C);
            m_moving.Remove(leadCopy.C);
            // A single copy has nothing to align with, so only the record is saved.
            if (m_group.Count < 2) { m_heard[clip] = h; return; }

            int samples = clip.samples;
            int band = Mathf.Max(1, (int)(StepTolerance * clip.frequency));
            float now = Time.realtimeSinceStartup;
            float maxVolume = 0f;
            // The loudest current volume is read before this pass mutes anything, and it is given
            // to the lead at the end.
            for (int j = 0; j < m_group.Count; j++) maxVolume = Mathf.Max(maxVolume, m_playing[m_group[j]].Src.volume);

            int moved = 0, settling = 0;
            float worst = 0f, left = 0f;
            for (int j = 0; j < m_group.Count; j++)
            {
                Copy k = m_playing[m_group[j]];
                if (ReferenceEquals(k.C, leadCopy.C)) continue;
                float started;
                if (m_inStep.Contains(k.C))
                {
                    // Copies already in step are re-measured only on check frames. One that
                    // drifted past the band is written again and goes back to moving.
                    if (check)
                    {
                        int apart = Apart(k.Src, leadCopy.Src, samples);
                        if (apart > band)
                        {
                            MoveInStep(k.Src, leadCopy.Src, samples);
                            m_inStep.Remove(k.C);
                            // The time is stamped one interval early, so a retry is allowed on the
                            // very next frame if the write did not take.
                            m_moving[k.C] = now - RetryInterval;
                            moved++;
                            settling++;
                            worst = Mathf.Max(worst, (float)apart / clip.frequency);
                        }
                        else left = Mathf.Max(left, (float)apart / clip.frequency);
                    }
                }
                else if (m_moving.TryGetValue(k.C, out started))
                {
                    // A moving copy is promoted to in step once it is within the band. Otherwise
                    // it is rewritten every RetryInterval, and each rewrite counts as a retry.
                    if (Apart(k.Src, leadCopy.Src, samples) <= band) { m_moving.Remove(k.C); m_inStep.Add(k.C); }
                    else
                    {
                        settling++;
                        if (now - started >= RetryInterval)
                        {
                            MoveInStep(k.Src, leadCopy.Src, samples);
                            m_moving[k.C] = now;
                            h.Retries++;
                        }
                    }
                }
                else
                {
                    // The gap is measured before the write so that the log can report how far
                    // apart the copies were.
                    int apart = Apart(k.Src, leadCopy.Src, samples);
                    MoveInStep(k.Src, leadCopy.Src, samples);
                    m_moving[k.C] = now - RetryInterval;
                    moved++;
                    settling++;
                    worst = Mathf.Max(worst, (float)apart / clip.frequency);
                }
                // Every copy except the lead is muted, in every frame it plays.
                k.Src.volume = 0f;
            }
            leadCopy.Src.volume = maxVolume;

            if (m_log.Value)
            {
                if (moved > 0)
                {
                    Plugin.Log.LogInfo("Location Music Echo: moving " + moved + " cop" + (moved == 1 ? "y" : "ies") +
                        " of '" + clip.name + "' into step with the one heard (up to " + worst.ToString("0.0") +
                        " s apart); " + m_group.Count + " copies play as one.");
                    h.Report = true;
                }
                else if (check && h.Report && settling == 0)
                {
                    Plugin.Log.LogInfo("Location Music Echo: copies of '" + clip.name + "' in step within " + (left * 1000f).ToString("0") + " ms" +
                        (h.Retries > 0 ? " (" + h.Retries + " position write" + (h.Retries == 1 ? "" : "s") + " had to be repeated)" : "") + ".");
                    h.Report = false;
                    h.Retries = 0;
                }
            }
            m_heard[clip] = h;
        }

        private static void MoveInStep(AudioSource copy, AudioSource heard, int samples)
        {
            // The copy takes the lead's sample position, clamped to the clip's last sample (0 when
            // the clip reports no samples).
            copy.timeSamples = Mathf.Clamp(heard.timeSamples, 0, Mathf.Max(0, samples - 1));
        }

        private static int Apart(AudioSource a, AudioSource b, int samples)
        {
            int gap = Math.Abs(a.timeSamples - b.timeSamples);
            // For two looping sources the gap wraps around the clip end. In a 1000-sample clip,
            // positions 50 and 980 give a gap of 70, not 930.
            if (a.loop && b.loop && samples > 0) gap = Math.Min(gap, samples - gap);
            return gap;
        }

        private void Forget()
        {
            int frame = Time.frameCount;
            m_stale.Clear();
            foreach (KeyValuePair<AudioClip, Heard> e in m_heard)
            {
                // Records for destroyed clips and for clips not settled this frame or the last one
                // are dropped.
                if (e.Key == null || e.Value.Frame < frame - 1) m_stale.Add(e.Key);
            }
            for (int i = 0; i < m_stale.Count; i++) m_heard.Remove(m_stale[i]);
        }

        protected override void OnDisable()
        {
            m_sources.Clear();
            m_audio.Clear();
            m_known.Clear();
            m_inStep.Clear();
            m_moving.Clear();
            m_heard.Clear();
            m_locMusic.Clear();
            m_zoneMusic.Clear();
            // Zeroing the timer and setting the count to -1 forces a scan on the next Run.
            m_nextScan = 0f;
            m_locCount = -1;
        }

        /// <summary>
        /// Rebuilds the source list around the player. Nearby locations use their cached music
        /// components, including inactive children. Networked instances come from the object lists
        /// of the surrounding sectors. Afterwards the caches and per-copy state are pruned.
        /// </summary>
        private void Scan()
        {
            m_sources.Clear();
            m_audio.Clear();
            m_known.Clear();
            m_scans++;
            Component player = LocalPlayer();
            if (player != null)
            {
                Vector3 centre = player.transform.position;
                IList all = fAllLocations.GetValue(null) as IList;
                if (all != null)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        Component loc = all[i] as Component;
                        if (loc == null || R.Flat(loc.transform.position, centre) > LocationReach) continue;
                        Component[] found;
                        if (!m_locMusic.TryGetValue(loc, out found))
                        {
                            found = loc.GetComponentsInChildren(tMusicLocation, true);
                            m_locMusic[loc] = found;
                        }
                        Add(found);
                    }
                }
                object scene = R.Instance(tScene);
                // Casting to UnityEngine.Object makes a destroyed scene count as absent.
                if (scene as UnityEngine.Object == null) m_scene = null;
                else
                {
                    // A different scene instance means a new world, so the prefab hashes and
                    // caches are rebuilt before use.
                    if (!ReferenceEquals(scene, m_scene)) NewWorld(scene);
                    object zdoman = R.Instance(tZdoMan);
                    IDictionary instances = fInstances.GetValue(scene) as IDictionary;
                    if (m_netHashes.Count > 0 && zdoman != null && instances != null)
                    {
                        Sectors(zdoman, centre, NetworkReach);
                        for (int s = 0; s < m_sectors.Count; s++)
                        {
                            List<object> zdos = MusicZdos(m_sectors[s]);
                            for (int i = 0; i < zdos.Count; i++)
                            {
                                object zdo = zdos[i];
                                if (R.Flat(Zdo.Position(zdo), centre) > NetworkReach) continue;
                                // The instance dictionary is keyed by the object itself; entries
                                // with no spawned instance are skipped.
                                Component obj = instances.Contains(zdo) ? instances[zdo] as Component : null;
                                if (obj != null) Add(obj.GetComponentsInChildren(tMusicLocation, true));
                            }
                        }
                    }
                }
            }
            m_deadLocs.Clear();
            foreach (KeyValuePair<Component, Component[]> e in m_locMusic)
            {
                if (e.Key == null) m_deadLocs.Add(e.Key);
            }
            for (int i = 0; i < m_deadLocs.Count; i++) m_locMusic.Remove(m_deadLocs[i]);
            m_oldZones.Clear();
            foreach (KeyValuePair<IList, ZoneMusic> e in m_zoneMusic)
            {
                // Sector caches not used for more than 30 scans are evicted.
                if (m_scans - e.Value.Seen > 30) m_oldZones.Add(e.Key);
            }
            for (int i = 0; i < m_oldZones.Count; i++) m_zoneMusic.Remove(m_oldZones[i]);
            m_inStep.RemoveWhere(m_gone);
            m_dropMoving.Clear();
            foreach (KeyValuePair<Component, float> e in m_moving)
            {
                if (m_gone(e.Key)) m_dropMoving.Add(e.Key);
            }
            for (int i = 0; i < m_dropMoving.Count; i++) m_moving.Remove(m_dropMoving[i]);
        }

        private List<object> MusicZdos(IList list)
        {
            ZoneMusic zone;
            if (!m_zoneMusic.TryGetValue(list, out zone)) { zone = new ZoneMusic(); m_zoneMusic[list] = zone; }
            zone.Seen = m_scans;
            // The cached filter is reused while the list length is unchanged.
            if (zone.Count == list.Count) return zone.Zdos;
            zone.Count = list.Count;
            zone.Zdos.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                object zdo = list[i];
                if (zdo != null && m_netHashes.Contains(Zdo.Prefab(zdo))) zone.Zdos.Add(zdo);
            }
            return zone.Zdos;
        }

        private void Add(Component[] found)
        {
            if (found == null) return;
            for (int i = 0; i < found.Length; i++)
            {
                Component c = found[i];
                // m_known.Add rejects components already added, for example ones found both under
                // a location and as a networked object.
                if (c == null || !m_known.Add(c)) continue;
                m_sources.Add(c);
                // The source may be null; LateRun skips such entries.
                m_audio.Add(fAudio.GetValue(c) as AudioSource);
            }
        }

        private void NewWorld(object scene)
        {
            m_scene = scene;
            m_netHashes.Clear();
            m_locMusic.Clear();
            m_zoneMusic.Clear();
            IDictionary named = fNamedPrefabs.GetValue(scene) as IDictionary;
            if (named == null) return;
            foreach (DictionaryEntry e in named)
            {
                GameObject prefab = e.Value as GameObject;
                if (prefab != null && prefab.GetComponentInChildren(tMusicLocation, true) != null) m_netHashes.Add(Convert.ToInt32(e.Key));
            }
        }

        private const float ZoneSize = 64f;

        private static int ZoneCoord(float v)
        {
            // Zones are 64 units wide and centred on multiples of 64, so x = 31 falls in zone 0
            // and x = 32 falls in zone 1.
            return Mathf.FloorToInt((v + ZoneSize / 2f) / ZoneSize);
        }

        /// <summary>
        /// Collects the object list of every zone overlapping the square of the given radius. With
        /// radius 80 and centre x 0, the zones run from -1 to 1.
        /// </summary>
        private void Sectors(object zdoman, Vector3 centre, float radius)
        {
            m_sectors.Clear();
            Array bySector = fBySector.GetValue(zdoman) as Array;
            if (bySector == null) return;
            int minX = ZoneCoord(centre.x - radius), maxX = ZoneCoord(centre.x + radius);
            int minY = ZoneCoord(centre.z - radius), maxY = ZoneCoord(centre.z + radius);
            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    object sector = mSectorToIndex.Invoke(null, new object[] { x, y });
                    // Indices outside the sector array, including values that turn negative when
                    // cast to int, are skipped.
                    int index = (int)Convert.ToUInt32(fSector.GetValue(sector));
                    if (index < 0 || index >= bySector.Length) continue;
                    IList list = bySector.GetValue(index) as IList;
                    if (list != null) m_sectors.Add(list);
                }
            }
        }
    }
}
