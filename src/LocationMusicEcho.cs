/*
 * Finds every location music source near the player and makes copies of one clip sound as a single
 * track. Run rebuilds the source list about once a second, or at once when the number of locations
 * changes, and flags the next LateRun to check drift. LateRun gathers the copies that are playing,
 * groups them by clip and hands each group to Settle. Settle picks the copy heard, gives it the
 * loudest volume, silences the rest and writes the heard copy's playback position into them,
 * marking each as in step or being moved. All state lives in instance collections shared across
 * calls, and OnDisable clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Several locations side by side can carry the same music. Places made of
    // several pieces, such as the Ashlands ruined cities, start the track once
    // per piece, each when you first come near it, so it was heard several
    // times over, seconds apart.
    //
    // The player hears one copy, at the volume of the loudest, which is the
    // nearest piece. The rest are silenced but keep running in step with it,
    // and when they drift apart they are moved back into step. Network copies
    // of location music near the player, found through their ZDOs, are
    // handled the same way.
    internal sealed class LocationMusicEcho : Module
    {
        // How far round the player a location counts as "here".
        private const float LocationReach = 250f;

        // How far round the player a network copy of location music is looked
        // for, through its ZDO.
        private const float NetworkReach = 80f;

        // How often the list of what could be playing is rebuilt.
        private const float ScanInterval = 1f;

        // How far apart copies of one track are allowed to be before one is
        // moved into step again.
        private const float StepTolerance = 0.25f;

        // Longest a copy may take to land where it was sent before the
        // position is written again.
        private const float RetryInterval = 0.2f;

        private ConfigEntry<bool> m_log;
        /// <summary>
        /// Set once every member below has been found, so later Resolve calls return at once.
        /// </summary>
        private bool m_resolved;

        // Populated by Resolve().
        private Type tMusicLocation, tScene, tZdoMan;
        private System.Reflection.FieldInfo fAudio, fAllLocations, fInstances, fNamedPrefabs, fBySector,
            fSector, fLocalPlayer;
        private System.Reflection.MethodInfo mSectorToIndex;

        public override string Title { get { return "Location Music Echo"; } }
        protected override string Section { get { return "19 - Location Music Echo"; } }
        protected override bool DefaultOn { get { return true; } }

        protected override string Description
        {
            get
            {
                return
                    "Let copies of the same location music play as one. Places made of several locations side by side, such as the Ashlands ruined cities, play the same track once per piece, each started when you first came near it, so it was heard several times over, seconds apart. The copy heard first goes on, at the volume of the nearest piece; the others play silently in step with it.";
            }
        }

        /// <summary>
        /// Built here rather than in a field initializer because it reads m_known, an instance
        /// field, which a C# field initializer cannot reference; the one delegate is reused by
        /// every RemoveWhere and check in Scan.
        /// </summary>
        public LocationMusicEcho()
        {
            m_gone = c => c == null || !m_known.Contains(c);
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false,
                "Log when a copy of a location track is moved into step with the one heard, and when another copy takes over.");
        }

        /// <summary>
        /// Looks every member up by name once. When the MusicLocation type itself is absent it
        /// returns false without calling Broken, so each later call tries again; any other missing
        /// member reports Broken with its name and leaves m_resolved false.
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
            mSectorToIndex = R.Method(R.Type("ZoneSystem"), "SectorToIndex", new[] { typeof(int), typeof(int) });

            fLocalPlayer = R.Field(R.Type("Player"), "m_localPlayer");

            var missing = R.Missing(fAudio, "MusicLocation.m_audioSource",
                fAllLocations, "Location.s_allLocations",
                fInstances, "ZNetScene.m_instances", fNamedPrefabs, "ZNetScene.m_namedPrefabs",
                fBySector, "ZDOMan.m_objectsBySector", fSector, "SectorIndex.Sector",
                mSectorToIndex, "ZoneSystem.SectorToIndex", fLocalPlayer, "Player.m_localPlayer");
            // The ZDO accessors are only checked once every field was found, so the report names a
            // single cause.
            if (missing == null && !Zdo.Ready()) missing = "ZDO accessors";
            if (missing != null)
            {
                Broken(missing);
                return false;
            }

            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            if (!Resolve()) return;

            // Real time, so a paused or scaled game clock does not hold scans back.
            float now = Time.realtimeSinceStartup;
            var all = fAllLocations.GetValue(null) as System.Collections.IList;
            int count = all != null ? all.Count : 0;
            // Skips until ScanInterval has passed, unless the location count changed: with a scan
            // due at 10.0 and now at 9.4, nothing happens unless a location appeared or vanished.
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
            // Nothing to do before the first successful Resolve and Scan, or while there is no
            // player.
            if (!m_resolved || m_sources.Count == 0) return;
            if (LocalPlayer() == null) return;

            bool check = m_check;
            m_check = false;

            // First pass: m_playing and m_grouped are filled in parallel, one entry per copy that
            // is sounding. Add keeps m_sources and m_audio on the same indices, so m_audio[i]
            // belongs to m_sources[i].
            m_playing.Clear();
            m_grouped.Clear();
            for (int i = 0; i < m_sources.Count; i++)
            {
                var c = m_sources[i];
                var src = m_audio[i];
                var b = c as Behaviour;
                // Unity's == on b and src also reports destroyed objects as null.
                if (b == null || !b.isActiveAndEnabled || src == null || !src.isPlaying)
                {
                    // A copy that stops is neither in step nor being moved any
                    // more.
                    m_inStep.Remove(c);
                    m_moving.Remove(c);
                    continue;
                }

                AudioClip clip = src.clip;
                // A source with any spatial blend is left alone.
                if (clip == null || src.spatialBlend > 0f) continue;

                Copy cp;
                cp.C = c;
                cp.Src = src;
                cp.Clip = clip;
                m_playing.Add(cp);
                m_grouped.Add(false);
            }

            // Second pass groups copies by clip reference: each ungrouped copy starts a group and
            // claims every later ungrouped copy of the same clip, so every copy lands in exactly
            // one group. With clips X, Y, X the groups are {0, 2} and {1}. m_group is shared with
            // Settle and is filled just before each call.
            for (int i = 0; i < m_playing.Count; i++)
            {
                if (m_grouped[i]) continue;

                AudioClip clip = m_playing[i].Clip;
                m_group.Clear();
                for (int j = i; j < m_playing.Count; j++)
                {
                    if (m_grouped[j]) continue;
                    if (!ReferenceEquals(m_playing[j].Clip, clip)) continue;
                    m_grouped[j] = true;
                    m_group.Add(j);
                }
                Settle(clip, check);
            }

            // Stale clips are swept only on scan frames, about once per ScanInterval.
            if (check) Forget();
        }

        /// <summary>
        /// Decides which copy of one clip is heard and brings the others into step with it, reading
        /// the indices in m_group into m_playing and keeping per-clip memory in m_heard.
        /// </summary>
        private void Settle(AudioClip clip, bool check)
        {
            int frame = Time.frameCount;
            Heard heard;
            bool known = m_heard.TryGetValue(clip, out heard);

            // keep stays -1 unless the copy heard last time is still in this group.
            int keep = -1;
            if (known)
            {
                for (int j = 0; j < m_group.Count; j++)
                {
                    if (!ReferenceEquals(m_playing[m_group[j]].C, heard.C)) continue;
                    keep = m_group[j];
                    break;
                }
            }
            if (keep < 0)
            {
                // True when the clip was settled this frame or the one before, so the heard copy
                // has only just stopped; it only decides whether the change is logged.
                bool fresh = known && heard.Frame >= frame - 1;

                // The copy that was heard goes on while it plays. Otherwise a
                // copy already in step with it takes over, the loudest of them,
                // so the track heard does not skip; failing that, the loudest.
                float hVol = -1f;
                bool hIn = false;
                // Being in step beats being louder: with A at volume 0.8 not in step and B at 0.3
                // in step, B is kept. Among equals a copy must be strictly louder to win, so ties
                // keep the earlier one. hVol starts at -1, so the first copy is always taken and
                // keep cannot stay -1.
                for (int j = 0; j < m_group.Count; j++)
                {
                    Copy ch = m_playing[m_group[j]];
                    bool chIn = m_inStep.Contains(ch.C);
                    if (!chIn && hIn) continue;
                    if (chIn == hIn && ch.Src.volume <= hVol) continue;
                    keep = m_group[j];
                    hVol = ch.Src.volume;
                    hIn = chIn;
                }

                if (fresh && heard.Copies > 1 && m_log.Value)
                    Plugin.Log.LogInfo("Location Music Echo: the copy of '" + clip.name + "' heard so far is gone; " +
                        (hIn ? "another copy in step with it goes on" : "no copy was in step with it, the loudest goes on") +
                        " (" + m_group.Count + " cop" + (m_group.Count == 1 ? "y" : "ies") + " left).");

                // A newly chosen copy starts with no pending report and no counted retries.
                heard.C = m_playing[keep].C;
                heard.Report = false;
                heard.Retries = 0;
            }
            // Frame and Copies are refreshed on every call, whether or not the heard copy changed.
            heard.Frame = frame;
            heard.Copies = m_group.Count;

            // The copy heard is in step by definition.
            Copy kept = m_playing[keep];
            m_inStep.Add(kept.C);
            m_moving.Remove(kept.C);

            // A lone copy keeps its own volume and position.
            if (m_group.Count < 2)
            {
                m_heard[clip] = heard;
                return;
            }

            int samples = clip.samples;
            // Tolerance in samples, at least 1: at 44100 Hz, 0.25 s gives 11025 samples.
            int tol = Mathf.Max(1, (int)(StepTolerance * clip.frequency));
            float now = Time.realtimeSinceStartup;

            // The copy heard takes the volume of the loudest copy, so the
            // nearest piece sets the level.
            float loudest = 0f;
            for (int j = 0; j < m_group.Count; j++)
                loudest = Mathf.Max(loudest, m_playing[m_group[j]].Src.volume);

            int moved = 0;
            int unsettled = 0;
            float maxApart = 0f;
            float worst = 0f;
            // Each other copy takes one of three paths: already in step and checked for drift only
            // on scan frames; moved earlier and awaiting confirmation; or new and moved at once.
            // Every path ends with the copy silenced.
            for (int j = 0; j < m_group.Count; j++)
            {
                Copy cj = m_playing[m_group[j]];
                if (ReferenceEquals(cj.C, kept.C)) continue;

                float started;
                if (m_inStep.Contains(cj.C))
                {
                    if (check)
                    {
                        int drift = Apart(cj.Src, kept.Src, samples);
                        if (drift > tol)
                        {
                            MoveInStep(cj.Src, kept.Src, samples);
                            m_inStep.Remove(cj.C);
                            // Recorded as moving, so later frames confirm it or write the position
                            // again.
                            m_moving[cj.C] = now;
                            moved++;
                            unsettled++;
                            // maxApart is in seconds and only feeds the log line.
                            maxApart = Mathf.Max(maxApart, (float)drift / clip.frequency);
                        }
                        else
                        {
                            worst = Mathf.Max(worst, (float)drift / clip.frequency);
                        }
                    }
                }
                // A move that has been given time to land but has not is tried
                // again, the next frame being too soon to have found out by.
                else if (m_moving.TryGetValue(cj.C, out started))
                {
                    // Once within tolerance the copy counts as in step and is no longer rewritten
                    // each frame.
                    if (Apart(cj.Src, kept.Src, samples) <= tol)
                    {
                        m_moving.Remove(cj.C);
                        m_inStep.Add(cj.C);
                    }
                    else
                    {
                        unsettled++;
                        if (now - started >= RetryInterval)
                        {
                            MoveInStep(cj.Src, kept.Src, samples);
                            m_moving[cj.C] = now;
                            // Counted on the Heard record and reported, then reset, when the group
                            // is next found fully in step.
                            heard.Retries++;
                        }
                    }
                }
                else
                {
                    // The skew is measured before the move, for the log.
                    int skew = Apart(cj.Src, kept.Src, samples);
                    MoveInStep(cj.Src, kept.Src, samples);
                    m_moving[cj.C] = now;
                    moved++;
                    unsettled++;
                    maxApart = Mathf.Max(maxApart, (float)skew / clip.frequency);
                }

                cj.Src.volume = 0f;
            }
            // The loop skips the kept copy, so it is the only one left sounding, at the loudest
            // copy's level.
            kept.Src.volume = loudest;

            // Logged when a copy had to be moved, and once more when all copies
            // are found in step again.
            if (m_log.Value)
            {
                if (moved > 0)
                {
                    Plugin.Log.LogInfo("Location Music Echo: moving " + moved +
                        " cop" + (moved == 1 ? "y" : "ies") + " of '" + clip.name +
                        "' into step with the one heard (up to " + maxApart.ToString("0.0") + " s apart); " +
                        m_group.Count + " copies play as one.");
                    heard.Report = true;
                }
                else if (check && heard.Report && unsettled == 0)
                {
                    Plugin.Log.LogInfo("Location Music Echo: copies of '" + clip.name + "' in step within " +
                        (worst * 1000f).ToString("0") + " ms" +
                        (heard.Retries > 0 ? " (" + heard.Retries + " position write" + (heard.Retries == 1 ? "" : "s") + " had to be repeated)" : "") + ".");
                    heard.Report = false;
                    heard.Retries = 0;
                }
            }

            // Heard is a struct, so changes reach m_heard only through this write-back, as at the
            // early return above.
            m_heard[clip] = heard;
        }

        /// <summary>
        /// Writes the heard copy's sample position into the other copy, clamped to 0 through
        /// samples - 1; with samples 0 the position becomes 0.
        /// </summary>
        private static void MoveInStep(AudioSource copy, AudioSource heard, int samples)
        {
            copy.timeSamples = Mathf.Clamp(heard.timeSamples, 0, Mathf.Max(0, samples - 1));
        }

        // The shortest way round when both loop the same clip, or nearly a
        // whole loop of nothing is reported as a mismatch after a restart.
        private static int Apart(AudioSource a, AudioSource b, int samples)
        {
            // With 1000 samples, positions 990 and 10 on two looping sources are 980 apart
            // directly but 20 round the loop, so 20 is returned; if either does not loop, 980
            // stands.
            int d = Math.Abs(a.timeSamples - b.timeSamples);
            if (a.loop && b.loop && samples > 0) d = Math.Min(d, samples - d);
            return d;
        }

        /// <summary>
        /// Drops clips not settled this frame or the previous one, and destroyed clips, which
        /// Unity's == reports as null. Keys are collected first because a Dictionary cannot change
        /// while it is enumerated.
        /// </summary>
        private void Forget()
        {
            int frame = Time.frameCount;
            m_stale.Clear();
            foreach (KeyValuePair<AudioClip, Heard> kv in m_heard)
                if (kv.Key == null || kv.Value.Frame < frame - 1)
                    m_stale.Add(kv.Key);
            for (int i = 0; i < m_stale.Count; i++)
                m_heard.Remove(m_stale[i]);
        }

        /// <summary>
        /// Drops every tracked copy and cache, and resets m_nextScan and m_locCount so the first
        /// Run after re-enabling scans at once.
        /// </summary>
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
            m_nextScan = 0f;
            m_locCount = -1;
        }

        // Rebuilds the list of location music sources near the player: those of
        // every location within LocationReach, and those of every network copy
        // whose ZDO lies within NetworkReach. Then drops what is stale.
        private void Scan()
        {
            // m_scans counts scans; MusicZdos stamps zones with it so idle ones can be forgotten
            // below.
            m_sources.Clear();
            m_audio.Clear();
            m_known.Clear();
            m_scans++;

            var player = LocalPlayer();
            if (player != null)
            {
                Vector3 at = player.transform.position;

                var all = fAllLocations.GetValue(null) as IList;
                if (all != null)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        var loc = all[i] as Component;
                        if (loc == null || R.Flat(loc.transform.position, at) > LocationReach) continue;

                        Component[] music;
                        // Each location's music components, inactive children included, are looked
                        // up once and reused while the location lives.
                        if (!m_locMusic.TryGetValue(loc, out music))
                        {
                            music = loc.GetComponentsInChildren(tMusicLocation, true);
                            m_locMusic[loc] = music;
                        }
                        Add(music);
                    }
                }

                object scene = R.Instance(tScene);
                // The cast makes == Unity's own comparison, so a destroyed scene counts as
                // missing.
                if ((scene as UnityEngine.Object) == null)
                {
                    m_scene = null;
                }
                else
                {
                    // A different scene instance means a new world, so prefab hashes and caches
                    // are rebuilt before they are used.
                    if (!ReferenceEquals(scene, m_scene)) NewWorld(scene);

                    object zdoman = R.Instance(tZdoMan);
                    var instances = fInstances.GetValue(scene) as IDictionary;
                    // Skipped while no prefab carries location music, since no ZDO could match.
                    if (m_netHashes.Count > 0 && zdoman != null && instances != null)
                    {
                        Sectors(zdoman, at, NetworkReach);
                        for (int s = 0; s < m_sectors.Count; s++)
                        {
                            List<object> zdos = MusicZdos(m_sectors[s]);
                            for (int z = 0; z < zdos.Count; z++)
                            {
                                object zdo = zdos[z];
                                // Sectors covers a square; this keeps only ZDOs within the reach
                                // itself.
                                if (R.Flat(Zdo.Position(zdo), at) > NetworkReach) continue;

                                // Only ZDOs with a live instance in the scene have components to
                                // add.
                                var view = instances.Contains(zdo) ? instances[zdo] as Component : null;
                                if (view != null) Add(view.GetComponentsInChildren(tMusicLocation, true));
                            }
                        }
                    }
                }
            }

            // Unity's == makes destroyed locations compare as null; they are collected first and
            // removed after, since the dictionary cannot change while enumerated.
            m_deadLocs.Clear();
            foreach (KeyValuePair<Component, Component[]> kv in m_locMusic)
                if (kv.Key == null)
                    m_deadLocs.Add(kv.Key);
            for (int i = 0; i < m_deadLocs.Count; i++)
                m_locMusic.Remove(m_deadLocs[i]);

            // Zones not looked at for 30 scans are forgotten.
            m_oldZones.Clear();
            foreach (KeyValuePair<IList, ZoneMusic> kv in m_zoneMusic)
                if (m_scans - kv.Value.Seen > 30)
                    m_oldZones.Add(kv.Key);
            for (int i = 0; i < m_oldZones.Count; i++)
                m_zoneMusic.Remove(m_oldZones[i]);

            // Copies that were destroyed or not found by this scan lose their in-step and moving
            // marks.
            m_inStep.RemoveWhere(m_gone);
            m_dropMoving.Clear();
            foreach (KeyValuePair<Component, float> kv in m_moving)
                if (m_gone(kv.Key))
                    m_dropMoving.Add(kv.Key);
            for (int i = 0; i < m_dropMoving.Count; i++)
                m_moving.Remove(m_dropMoving[i]);
        }

        // The ZDOs of one zone's list whose prefab carries location music,
        // examined again only when the list's size changes.
        private List<object> MusicZdos(IList list)
        {
            // A list seen for the first time gets a record whose Count of -1 forces it to be
            // examined.
            ZoneMusic zone;
            if (!m_zoneMusic.TryGetValue(list, out zone))
            {
                zone = new ZoneMusic();
                m_zoneMusic[list] = zone;
            }
            zone.Seen = m_scans;
            // Same size as last time: the cached ZDOs are returned without reading the list.
            if (zone.Count == list.Count) return zone.Zdos;

            zone.Count = list.Count;
            zone.Zdos.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                object zdo = list[i];
                if (zdo != null && m_netHashes.Contains(Zdo.Prefab(zdo)))
                    zone.Zdos.Add(zdo);
            }
            return zone.Zdos;
        }

        private void Add(Component[] found)
        {
            // Duplicates are dropped through m_known, so a source found both through a location
            // and through a network copy is added once.
            if (found == null) return;
            for (int i = 0; i < found.Length; i++)
            {
                var c = found[i];
                if (c == null || !m_known.Add(c)) continue;
                m_sources.Add(c);
                // Stores null when the field holds no AudioSource; LateRun skips such entries.
                m_audio.Add(fAudio.GetValue(c) as AudioSource);
            }
        }

        // A new scene: the prefabs that carry location music are found again,
        // and every cache of the old world is dropped.
        private void NewWorld(object scene)
        {
            m_scene = scene;
            m_netHashes.Clear();
            m_locMusic.Clear();
            m_zoneMusic.Clear();

            // A prefab counts when it or any child, active or not, carries MusicLocation; its
            // dictionary key is stored as the hash.
            var named = fNamedPrefabs.GetValue(scene) as IDictionary;
            if (named == null) return;

            foreach (DictionaryEntry entry in named)
            {
                var prefab = entry.Value as GameObject;
                if (prefab != null && prefab.GetComponentInChildren(tMusicLocation, true) != null)
                    m_netHashes.Add(Convert.ToInt32(entry.Key));
            }
        }

        private static int ZoneCoord(float v)
        {
            // Zones are 64 wide and centred on multiples of 64: 100 gives floor(132 / 64) = 2, and
            // -40 gives floor(-8 / 64) = -1.
            return Mathf.FloorToInt((v + 32f) / 64f);
        }

        // The ZDO lists of every zone the square round centre touches.
        private void Sectors(object zdoman, Vector3 centre, float radius)
        {
            m_sectors.Clear();
            var bySector = fBySector.GetValue(zdoman) as Array;
            if (bySector == null) return;

            // For centre x 100 and radius 80, x runs from ZoneCoord(20) = 0 to ZoneCoord(180) = 3.
            int x0 = ZoneCoord(centre.x - radius);
            int x1 = ZoneCoord(centre.x + radius);
            int z0 = ZoneCoord(centre.z - radius);
            int z1 = ZoneCoord(centre.z + radius);
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    object index = mSectorToIndex.Invoke(null, new object[] { x, z });
                    int sector = (int)Convert.ToUInt32(fSector.GetValue(index));
                    // Indices outside 0 to Length - 1 are skipped.
                    if (sector < 0 || sector >= bySector.Length) continue;

                    var list = bySector.GetValue(sector) as IList;
                    if (list != null) m_sectors.Add(list);
                }
            }
        }

        // Every location music source that could be sounding, found by Scan,
        // with its AudioSource alongside; m_known holds the same sources as a
        // set.
        private readonly List<Component> m_sources = new List<Component>();
        private readonly List<AudioSource> m_audio = new List<AudioSource>();
        private readonly HashSet<Component> m_known = new HashSet<Component>();

        // Hashes of the scene's named prefabs that carry location music.
        private readonly HashSet<int> m_netHashes = new HashSet<int>();

        // The music sources of each location, found once. Entries of destroyed
        // locations are dropped on each scan, and all of them with the world.
        private readonly Dictionary<Component, Component[]> m_locMusic =
            new Dictionary<Component, Component[]>();
        private readonly List<Component> m_deadLocs = new List<Component>();

        // Each zone's music-bearing ZDOs, keyed on the zone's own list.
        private readonly Dictionary<IList, ZoneMusic> m_zoneMusic =
            new Dictionary<IList, ZoneMusic>();
        private readonly List<IList> m_oldZones = new List<IList>();

        // The Location list's count at the last scan, so that a location being
        // created or destroyed brings the next scan forward.
        //
        // -1 before the first Scan().
        private int m_locCount = -1;
        /// <summary>
        /// Real time at which the next scan falls due; 0 lets the first Run scan.
        /// </summary>
        private float m_nextScan;

        // Set by each scan, so the next LateRun checks copies in step for drift.
        private bool m_check;

        /// <summary>
        /// Scratch collections reused each frame: m_playing and m_grouped share indices, and
        /// m_group holds indices into m_playing for the group being settled.
        /// </summary>
        private readonly List<Component> m_dropMoving = new List<Component>();
        private readonly List<Copy> m_playing = new List<Copy>();
        private readonly List<bool> m_grouped = new List<bool>();
        private readonly List<int> m_group = new List<int>();

        // Copies known to be in step with the one heard, so they are only
        // checked for drift once a scan rather than moved again each frame.
        private readonly HashSet<Component> m_inStep = new HashSet<Component>();

        // Copies that have been moved, with the time of the last write, until
        // they are found in step.
        private readonly Dictionary<Component, float> m_moving =
            new Dictionary<Component, float>();

        // What was heard last for each clip, forgotten once a frame has gone
        // past without any copy of it playing.
        private readonly Dictionary<AudioClip, Heard> m_heard =
            new Dictionary<AudioClip, Heard>();

        private readonly List<AudioClip> m_stale = new List<AudioClip>();

        private readonly List<IList> m_sectors = new List<IList>();
        /// <summary>
        /// The scene last seen, compared by reference to spot a new world.
        /// </summary>
        private object m_scene;
        private int m_scans;

        // Whether a copy is destroyed or was not found by the last scan.
        private readonly System.Predicate<Component> m_gone;

        private sealed class ZoneMusic
        {
            /// <summary>
            /// Scan number when last looked at; zones idle for more than 30 scans are dropped.
            /// </summary>
            public int Seen;

            // -1 until the zone has been examined once.
            public int Count = -1;
            public readonly List<object> Zdos = new List<object>();
        }

        /// <summary>
        /// One sounding copy with its source and clip, gathered afresh each frame.
        /// </summary>
        private struct Copy
        {
            public Component C;
            public AudioSource Src;
            public AudioClip Clip;
        }

        /// <summary>
        /// Per-clip memory: C is the copy heard, Frame the frame it was last settled, Copies how
        /// many played then, Retries the position rewrites since the last report, and Report
        /// whether an in-step message is still due.
        /// </summary>
        private struct Heard
        {
            public Component C;
            public int Frame;
            public int Copies;
            public int Retries;
            public bool Report;
        }
    }
}
