/*
 * Exercises three audio sections of the mod through a simulated game loop, and each test follows
 * the same order. Scene objects are built with the helpers at the bottom, and the singletons the
 * mod reads are filled in. A World is then opened with one config section, frames are stepped with
 * a fixed time step, and both source state and log lines are checked. Sfx registers sounds in
 * ZSFX.Instances. Music either adds a Location to Location.s_allLocations or registers a ZDO in
 * ZNetScene and ZDOMan, so the same check runs for locations and for networked objects.
 */
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace VanillaFix.Tests
{
    public class AudioTests
    {
        [Fact]
        public void SoundVoicesRestartsLoopsAndStopsFarSounds()
        {
            // Playing before the start: the reset that raises the voices stops them all.
            AudioSource near = Sfx("Torch", 10f, true), far = Sfx("lantern", 300f, true), shot = Sfx("Troll", 300f, false);
            // The wake sound is also 300 m out, but it sits under a ShipEffects object, which the
            // far-sound stop must spare.
            AudioSource wake = Sfx("Wake", 300f, true);
            wake.transform.SetParent(new GameObject("Ship", typeof(ShipEffects)).transform);
            // A ZSFX with no audio source set is put in the list too, so the voice reset and the
            // distance checks must step over it.
            ZSFX.Instances.Add(new GameObject("Empty").AddComponent<ZSFX>());
            var listener = new GameObject("Listener").AddComponent<AudioListener>();
            AudioMan.instance = new GameObject("AudioMan").AddComponent<AudioMan>();
            AudioMan.instance.m_activeListener = listener;
            using (var w = new World("[16 - Sound Voices]\nLog = true\n"))
            {
                // Three loops were playing before the World started: near, far and wake; shot is a
                // one-shot and is not counted.
                Assert.True(w.Logged("Unity now plays up to 64 sounds at once (was 32); started 3 looping sounds again."));
                Assert.False(shot.isPlaying);
                shot.Play();
                // The listener sits at the origin. With maxDistance 50 the cut-off is 4 x 50 = 200
                // m, so near at 10 m plays on while far and shot at 300 m stop.
                w.Frames(4, 0.25f);
                // 300 m away, beyond 4 x 50 m: stopped, but not under the ship.
                Assert.True(near.isPlaying);
                Assert.False(far.isPlaying);
                Assert.False(shot.isPlaying);
                Assert.True(wake.isPlaying);
                listener.transform.position = new Vector3(130f, 0f, 0f); // within 200 m, not yet within 160 m
                // 240 frames of 0.25 s make the one minute the summary covers. By then only near
                // and wake play, hence at most 2 voices.
                w.Frames(240, 0.25f);
                Assert.False(far.isPlaying);
                Assert.True(w.Logged("Sound Voices, last minute: at most 2 of 64 voices in use, all in use in 0 of 241 checks; " +
                    "far one-shot sounds stopped: 1; far loops stopped: at most 1, now 1 (lantern x1)"));
                // At 150 m the far loop is within 4 x 40 = 160 m; the stop line is 200 m, so the
                // gap between the two keeps a loop at the edge from flickering.
                listener.transform.position = new Vector3(150f, 0f, 0f);
                w.Frames(1, 0.25f);
                Assert.True(far.isPlaying);
            }
        }

        [Fact]
        public void RaidMusicFadesLocationMusicOutAndBackFromWhereItWas()
        {
            // Fade in time = 1 governs only the way back; the fade out follows the raid track's
            // own m_fadeInTime of 2 s.
            using (var w = new World("[18 - Raid Music]\nFade in time = 1\nLog = true\n"))
            {
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
                // Ruin is a location and Camp a networked object, so both lookup paths are faded;
                // Far at 400 m is out of range and must keep full volume.
                AudioSource ruin = Music("Ruin", new Vector3(100f, 0f, 0f), Clip("location_ruins"), false);
                AudioSource camp = Music("Camp", new Vector3(20f, 0f, 10f), Clip("location_camp"), true);
                AudioSource far = Music("Far", new Vector3(400f, 0f, 0f), Clip("location_far"), false);
                var mixer = new AudioMixer();
                mixer.m_params["Music_ontop_ducking"] = -20f;
                MusicMan mm = MusicMan.instance = new GameObject("MusicMan").AddComponent<MusicMan>();
                mm.m_musicMixer = new AudioMixerGroup { audioMixer = mixer };
                mm.m_music.Add(new MusicMan.NamedMusic { m_name = "army_theme", m_fadeInTime = 2f });
                RandEventSystem.instance = new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
                RandEventSystem.instance.m_activeEvent = new RandomEvent { m_musicOverride = "army_theme" };

                w.Frames(10, 0.1f); // halfway through the raid track's 2 s fade
                Assert.InRange(ruin.volume, 0.1f, 0.9f);
                Assert.Equal(ruin.volume, camp.volume);
                // While the location music fades, the ducking parameter is held at 0; once the
                // raid track is current it is left at the game's -20.
                Assert.Equal(0f, mixer.m_params["Music_ontop_ducking"]);
                mixer.m_params["Music_ontop_ducking"] = -20f;
                mm.m_currentMusic = mm.m_music[0]; // the raid track takes over
                w.Frames(100, 0.1f);
                Assert.Equal(-20f, mixer.m_params["Music_ontop_ducking"]);
                Assert.Equal(0f, ruin.volume);
                Assert.Equal(0f, camp.volume);
                Assert.Equal(1f, far.volume);
                Assert.True(w.Logged("Raid Music: raid music 'army_theme' on, fading out location music over 2 s: Ruin, Camp."));

                RandEventSystem.instance.m_activeEvent = null;
                // The event has ended but m_currentMusic still holds the raid track, so location
                // music stays down until it is cleared.
                w.Frames(10, 0.1f); // the game still plays the raid track
                Assert.Equal(0f, ruin.volume);
                mm.m_currentMusic = null;
                w.Frames(15, 0.1f);
                // Back at full volume from where they went quiet at 2 s, 1.5 s ago.
                Assert.Equal(1f, ruin.volume);
                // Total time is (10 + 100 + 10) x 0.1 = 12 s before the return. Ruin resumes from
                // 2 s, where the fade ended, and after 1.5 s more sits near 3.5 s.
                Assert.InRange(ruin.time, 3.4f, 3.7f);
                Assert.Equal(ruin.timeSamples, camp.timeSamples);
                // Far was never touched, so it ran all 135 frames: 13.5 s.
                Assert.True(far.time > 13f);
                Assert.True(w.Logged("location music back over 1 s (2 from where it was, 0 from the start): Ruin, Camp."));
            }
        }

        [Fact]
        public void LocationMusicEchoPlaysCopiesOfOneTrackAsOne()
        {
            using (var w = new World("[19 - Location Music Echo]\nLog = true\n"))
            {
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
                AudioClip clip = Clip("location_ruins");
                // Three copies of one clip are used. Loud, a networked object at about 22 m, is
                // the one heard. Quiet, at 200 m, is 5 s ahead, and Tower has no source, which the
                // grouping must skip.
                AudioSource quiet = Music("Ruin", new Vector3(200f, 0f, 0f), clip, false), loud = Music("Camp", new Vector3(20f, 0f, 10f), clip, true);
                quiet.GetComponent<MusicLocation>().m_baseVolume = 0.4f;
                loud.GetComponent<MusicLocation>().m_baseVolume = 0.9f;
                quiet.time = 5f; // started five seconds earlier
                Music("Tower", new Vector3(50f, 0f, 0f), clip, false).GetComponent<MusicLocation>().m_audioSource = null;

                w.Frames(2, 0.1f);
                // Quiet is silenced and jumped to loud's sample position, so the two copies sound
                // as one.
                Assert.Equal(0f, quiet.volume);
                Assert.Equal(0.9f, loud.volume);
                Assert.Equal(loud.timeSamples, quiet.timeSamples);
                Assert.True(w.Logged("moving 1 copy of 'location_ruins' into step with the one heard (up to 5.0 s apart); 2 copies play as one."));
                w.Frames(20, 0.1f);
                Assert.Equal(loud.timeSamples, quiet.timeSamples);
                Assert.True(w.Logged("copies of 'location_ruins' in step within 0 ms."));
                // At 44100 samples per second (two minutes = 44100 x 120), this puts quiet one
                // second ahead; the second "moving" line in the log shows the resync ran again.
                quiet.timeSamples += 44100; // drifts a second ahead
                w.Frames(12, 0.1f);
                Assert.Equal(loud.timeSamples, quiet.timeSamples);
                Assert.Equal(2, w.Count("moving 1 copy of 'location_ruins'"));

                loud.Stop();
                w.Frames(1, 0.1f);
                Assert.True(quiet.isPlaying);
                // With loud stopped, quiet becomes the copy heard and gets back its own base
                // volume of 0.4.
                Assert.Equal(0.4f, quiet.volume);
                Assert.True(w.Logged("heard so far is gone; another copy in step with it goes on (1 copy left)."));
            }
        }

        // A two-minute track.
        static AudioClip Clip(string name) { return new AudioClip { name = name, samples = 44100 * 120 }; }

        // A fully 3D sound effect heard up to 50 m, playing at x.
        static AudioSource Sfx(string name, float x, bool loop)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            var s = go.AddComponent<AudioSource>();
            s.loop = loop;
            s.spatialBlend = 1f;
            s.maxDistance = 50f;
            // Playing starts before the World exists, so the Sound Voices reset at startup finds
            // these sources already playing.
            s.Play();
            var z = go.AddComponent<ZSFX>();
            z.m_audioSource = s;
            ZSFX.Instances.Add(z);
            return s;
        }

        // A location's looping music playing at a place: on a location, or (net) on a spawned object
        // found through its ZDO.
        static AudioSource Music(string name, Vector3 at, AudioClip clip, bool net)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.Play();
            go.AddComponent<MusicLocation>().m_audioSource = s;
            if (!net)
            {
                Location.s_allLocations.Add(go.AddComponent<Location>());
                return s;
            }
            if (ZNetScene.instance == null)
            {
                ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
                ZDOMan.instance = new ZDOMan();
            }
            var prefab = new GameObject(name, typeof(MusicLocation));
            // The prefab is kept inactive so it never counts as a live scene object; only its
            // MusicLocation marks the prefab hash as location music.
            prefab.SetActive(false);
            // Hashes start at 1 and grow with each networked call, so every prefab gets its own
            // key.
            int hash = ZNetScene.instance.m_namedPrefabs.Count + 1;
            ZNetScene.instance.m_namedPrefabs[hash] = prefab;
            var zdo = new ZDO { m_prefab = hash, m_position = at };
            ZNetScene.instance.m_instances[zdo] = go.AddComponent<ZNetView>();
            // Zones are 64 m wide and centred on multiples of 64, hence the +32 offset. For (20,
            // 0, 10): floor(52 / 64) = 0 and floor(42 / 64) = 0, giving zone (0, 0).
            uint sector = ZoneSystem.SectorToIndex(Mathf.FloorToInt((at.x + 32f) / 64f), Mathf.FloorToInt((at.z + 32f) / 64f)).Sector;
            (ZDOMan.instance.m_objectsBySector[sector] = ZDOMan.instance.m_objectsBySector[sector] ?? new System.Collections.Generic.List<ZDO>()).Add(zdo);
            return s;
        }
    }
}
