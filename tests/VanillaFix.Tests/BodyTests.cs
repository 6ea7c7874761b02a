/*
 * Drives six of the mod's player and world modules through a World harness built from config text.
 * Each test builds bare game objects by hand, runs frames, then checks component state and logged
 * lines. The static helpers build the shapes the modules look for: a local player with a child
 * animator, an oven with a trigger sphere and two doors, a mine room under a dungeon generator,
 * and a building piece with a snowy material. Several tests end by setting their module's Enabled
 * key to false with w.Set and running 301 frames, then check that the game's own values or objects
 * are back.
 */
using UnityEngine;
using Xunit;

namespace VanillaFix.Tests
{
    public class BodyTests
    {
        // The local player at a position, with an animator on a child as the game builds it.
        static Player MakePlayer(Vector3 at, out Animator anim)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            var player = go.AddComponent<Player>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            anim = visual.AddComponent<Animator>();
            player.m_animator = anim;
            // Setting Player.m_localPlayer makes this the character the modules treat as yours,
            // and each call replaces the previous one.
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>
        /// Elevation of a direction above the ground plane in degrees, from its height against its
        /// horizontal length; for (0, -0.5, 1) that is atan2(-0.5, 1) ≈ -26.57°.
        /// </summary>
        static float Pitch(Vector3 d)
        {
            return Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
        }

        [Fact]
        public void HeadPitchRaisesTheLookAtTarget()
        {
            using (var w = new World("[10 - Head Pitch]\nEnabled = true\nHead pitch offset = 20\nLog = true\n"))
            {
                Animator anim;
                MakePlayer(new Vector3(5f, 30f, 5f), out anim);
                var ev = anim.gameObject.AddComponent<CharacterAnimEvent>();
                var head = new GameObject("Head");
                head.transform.SetParent(anim.transform, false);
                head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
                ev.m_head = head.transform;
                // The game's own pitch for this look direction is about -26.57°, so an offset of
                // 20 must put the look-at target about -6.57° from the head while keeping it
                // straight ahead in x.
                ev.m_headLookDir = new Vector3(0f, -0.5f, 1f);
                ev.m_headRotation = true;
                ev.m_lookWeight = 1f;
                ev.m_headLookWeight = 1f;
                w.Frames(2);
                Assert.NotNull(anim.GetComponent<HeadPitchLook>());
                Assert.True(w.Logged("Head Pitch: attached to your character, offset 20 deg."));
                // The look-at target is measured from the head's world position, because the head
                // sits 1.7 up inside a player placed at (5, 30, 5), not at the origin.
                Vector3 look = anim.lookAtPosition - head.transform.position;
                Assert.Equal(Pitch(ev.m_headLookDir) + 20f, Pitch(look), 2);
                Assert.Equal(0f, look.x, 3);

                // With the module off, the HeadPitchLook component it put on the animator's object
                // must be gone once 301 frames have run.
                w.Set("10 - Head Pitch", "Enabled", "false");
                w.Frames(5 * 60 + 1);
                Assert.Null(anim.GetComponent<HeadPitchLook>());
            }
        }

        [Fact]
        public void GrappleReleaseClearsALeftoverHangAndItsEffect()
        {
            using (var w = new World())
            {
                Animator anim;
                Player player = MakePlayer(new Vector3(12f, 40f, -7f), out anim);
                anim.parameters = new[]
                {
                    new AnimatorControllerParameter { name = "grappling", type = AnimatorControllerParameterType.Bool },
                    new AnimatorControllerParameter { name = "repell", type = AnimatorControllerParameterType.Bool },
                };
                // The bool is raised with no grappling point held yet, which is the leftover hang
                // the module is meant to clear.
                anim.SetBool("grappling", true);
                player.m_zanim = player.gameObject.AddComponent<ZSyncAnimation>();
                // An m_ttl of 0 with 6 seconds elapsed is the stuck effect; after release the test
                // expects the prefab's 2.5 as the ttl and the elapsed time reset to 0.
                var effect = new StatusEffect { name = "SE_Grapple", m_ttl = 0f, m_time = 6f };
                player.m_seman = new SEMan();
                player.m_seman.m_statusEffects.Add(effect);

                // The 2.5 the effect must end up with comes from this prefab's m_ttlSE, reached
                // through ZNetScene.instance and its m_prefabs list.
                var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
                ZNetScene.instance = scene;
                var prefab = new GameObject("GrapplingPoint");
                var prefabPoint = prefab.AddComponent<GrapplingPoint>();
                prefabPoint.m_grappledSE = new StatusEffect { name = "SE_Grapple" };
                prefabPoint.m_ttlSE = 2.5f;
                scene.m_prefabs.Add(prefab);

                // Still hanging on our own point: nothing is touched.
                var held = new GameObject("point").AddComponent<GrapplingPoint>();
                held.m_character = player;
                GrapplingPoint.m_localGrappler = held;
                w.Frames(30);
                Assert.True(anim.GetBool("grappling"));
                Assert.Equal(0f, effect.m_ttl);

                // Dropping the local grappler while the bool is still true starts the clean-up.
                // Its log line must appear exactly once over 30 frames and carry the player's x
                // and z, (12, -7).
                GrapplingPoint.m_localGrappler = null;
                w.Frames(30);
                Assert.False(anim.GetBool("grappling"));
                Assert.Equal(1, w.Count("Grapple Release: no grappling hook point is left, but the game still had you hanging on one; cleared animator bool 'grappling' at (12, -7)."));
                Assert.Equal(2.5f, effect.m_ttl);
                Assert.Equal(0f, effect.m_time);
            }
        }

        // An oven with its trigger sphere in front and two doors under it.
        static GameObject MakeOven(string name, Vector3 at)
        {
            var oven = new GameObject(name);
            oven.transform.position = at;
            oven.AddComponent<Piece>();
            var prox = new GameObject("proximity");
            prox.transform.SetParent(oven.transform, false);
            prox.AddComponent<ProximityState>();
            var sphere = prox.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 2f;
            // The game's sphere sits 1.4 forward and 0.5 up. From the doors' midpoint (0, 1, 0.2)
            // that is √(0.5² + 1.2²) = 1.3 m, the distance the log reports.
            sphere.center = new Vector3(0f, 0.5f, 1.4f);
            var doors = new GameObject("doors");
            doors.transform.SetParent(prox.transform, false);
            doors.AddComponent<Animator>();
            // The two doors at x -0.5 and 0.5 put their midpoint straight ahead at x 0, which
            // becomes the new sphere centre.
            foreach (float x in new[] { -0.5f, 0.5f })
            {
                var door = new GameObject("door");
                door.transform.SetParent(doors.transform, false);
                door.transform.localPosition = new Vector3(x, 1f, 0.2f);
            }
            return oven;
        }

        [Fact]
        public void OvenDoorMovesTheTriggerToTheDoorsAndBack()
        {
            using (var w = new World("[11 - Oven Door]\nEnabled = true\nOpen radius = 0.8\nLog = true\n"))
            {
                var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
                ZNetScene.instance = scene;
                GameObject prefab = MakeOven("piece_oven", Vector3.zero);
                scene.m_prefabs.Add(prefab);
                // Only the two piece_oven(Clone) objects count as loaded ovens. piece_oven_2 has
                // another name, so it is left at radius 2 and is not in the count of 2.
                var ovens = new[] { MakeOven("piece_oven(Clone)", new Vector3(10f, 0f, 3f)), MakeOven("piece_oven(Clone)", new Vector3(-4f, 2f, 8f)), MakeOven("piece_oven_2", Vector3.one) };
                foreach (GameObject o in ovens) Piece.s_allPieces.Add(o.GetComponent<Piece>());

                w.Frames(2);
                Assert.True(w.Logged("Oven Door: radius 0.8 m around the doors (1.30 m from the game's centre) on the prefab and 2 loaded oven(s)."));
                foreach (GameObject o in new[] { prefab, ovens[0], ovens[1] })
                {
                    var s = o.GetComponentInChildren<SphereCollider>();
                    // The prefab and both clones must get the doors' midpoint as centre and the
                    // configured 0.8 as radius.
                    Assert.Equal(new Vector3(0f, 1f, 0.2f), s.center);
                    Assert.Equal(0.8f, s.radius);
                }
                Assert.Equal(2f, ovens[2].GetComponentInChildren<SphereCollider>().radius);

                w.Set("11 - Oven Door", "Enabled", "false");
                w.Frames(5 * 60 + 1);
                // Switching off must restore the game's centre (0, 0.5, 1.4) and radius 2 on the
                // prefab and on both loaded ovens.
                Assert.True(w.Logged("Oven Door: radius 2 m (the game's own) on the prefab and 2 loaded oven(s)."));
                foreach (GameObject o in new[] { prefab, ovens[0], ovens[1] })
                {
                    var s = o.GetComponentInChildren<SphereCollider>();
                    Assert.Equal(new Vector3(0f, 0.5f, 1.4f), s.center);
                    Assert.Equal(2f, s.radius);
                }

                // Switched off at the main menu: the prefab outlives the scene, so it still gets the game's sphere back.
                var trigger = prefab.GetComponentInChildren<SphereCollider>();
                w.Set("11 - Oven Door", "Enabled", "true");
                w.Frames(5 * 60 + 1);
                Assert.Equal(0.8f, trigger.radius);
                // Clearing ZNetScene.instance before switching off checks that the prefab's
                // trigger is restored even with no scene to look the prefab up in.
                ZNetScene.instance = null;
                w.Set("11 - Oven Door", "Enabled", "false");
                w.Frames(5 * 60 + 1);
                Assert.Equal(new Vector3(0f, 0.5f, 1.4f), trigger.center);
                Assert.Equal(2f, trigger.radius);
            }
        }

        [Fact]
        public void CloseUpViewDrawsFromTheMinimumWhileTheBodyIsClose()
        {
            using (var w = new World("[29 - Close-Up View]\nEnabled = true\nLog = true\n"))
            {
                Animator anim;
                Player player = MakePlayer(new Vector3(0f, 1f, 3f), out anim);
                // Distance is taken to the capsule's surface, not to the player's origin. Each
                // listed distance is 0.5 less than the player's z.
                player.m_collider = player.gameObject.AddComponent<CapsuleCollider>();
                var cam = new GameObject("camera").AddComponent<GameCamera>();
                cam.transform.position = new Vector3(0f, 1f, 0f);
                cam.m_nearClipPlaneMin = 0.1f;
                cam.m_nearClipPlaneMax = 0.5f;
                GameCamera.m_instance = cam;

                // Body surface distances: 0.8 (close), 1.05 (between), 1.2 (far again).
                foreach (float z in new[] { 1.3f, 1.55f, 1.7f })
                {
                    player.transform.position = new Vector3(0f, 1f, z);
                    w.Frames(1);
                    // Only the first two positions expect the 0.1 minimum. At 1.05 m the view
                    // stays close because it went close at 0.8 m, and only 1.2 m switches back, so
                    // the limits differ going in and coming out.
                    Assert.Equal(z < 1.6f ? 0.1f : 0.5f, cam.m_nearClipPlaneMax);
                }
                // Each line is counted, so staying close at 1.05 m must write nothing further.
                Assert.Equal(1, w.Count("Close-Up View: your character is 0.80 m from the camera; the camera draws from 0.1 m instead of 0.5 m."));
                Assert.Equal(1, w.Count("Close-Up View: your character is 1.20 m from the camera; the camera draws from 0.5 m again."));
            }
        }

        // A dvergr_stone_open01 room under a generator, with its gate at the given local z.
        static GameObject MakeRoom(Transform generator, Vector3Int size, float gateZ)
        {
            var room = new GameObject("dvergr_stone_open01(Clone)");
            room.transform.SetParent(generator, false);
            // The Room size and the 24 × 16 × 16 box match, so the room's +z face lies 8 in front
            // of its centre.
            room.AddComponent<Room>().m_size = size;
            room.AddComponent<BoxCollider>().size = new Vector3(24f, 16f, 16f);
            var inner = new GameObject("room");
            inner.transform.SetParent(room.transform, false);
            var gate = new GameObject("dvergrtown_gate");
            gate.transform.SetParent(inner.transform, false);
            gate.transform.localPosition = new Vector3(0f, 0f, gateZ);
            return room;
        }

        [Fact]
        public void MineLandingKeepsAFloorAtTheGate()
        {
            using (var w = new World("[15 - Mine Landing]\nEnabled = true\nLog = true\n"))
            {
                Animator anim;
                // The player stands 10 m from the generator at the same height, close enough for
                // the module to act on its rooms.
                MakePlayer(new Vector3(100f, 5000f, 200f), out anim);
                var generator = new GameObject("generator");
                generator.transform.position = new Vector3(100f, 5000f, 210f);
                generator.AddComponent<DungeonGenerator>();
                // A gate at local z 7.5 is the expected build. The floor must sit at (0, 1.5, 7),
                // 6 wide, 0.8 high and 2.3 deep, and be solid rather than a trigger.
                GameObject room = MakeRoom(generator.transform, new Vector3Int(24, 16, 16), 7.5f);
                // A gate at z 9 does not match the expected build, so this room must get no floor
                // and a single warning.
                GameObject odd = MakeRoom(generator.transform, new Vector3Int(24, 16, 16), 9f);

                w.Frames(60);
                Transform floor = room.transform.Find("VanillaFix_LandingFloor");
                Assert.NotNull(floor);
                Assert.Equal(new Vector3(0f, 1.5f, 7f), floor.localPosition);
                var box = floor.GetComponent<BoxCollider>();
                Assert.Equal(new Vector3(6f, 0.8f, 2.3f), box.size);
                Assert.False(box.isTrigger);
                // The log names the room without its (Clone) suffix. It gives the room's x and z,
                // which here are the generator's (100, 210) because the room sits at its origin.
                Assert.True(w.Logged("Mine Landing: floor kept at the +z doorway of dvergr_stone_open01 at (100, 210)"));
                Assert.Null(odd.transform.Find("VanillaFix_LandingFloor"));
                // The warning is counted, not just found, so it must be written only once across
                // 60 frames.
                Assert.Equal(1, w.Count("Mine Landing: dvergr_stone_open01 at (100, 210) is not built as expected (doorway at"));

                w.Set("15 - Mine Landing", "Enabled", "false");
                w.Frames(5 * 60 + 1);
                // Switching off must remove the floor object, found again by its name.
                Assert.Null(room.transform.Find("VanillaFix_LandingFloor"));
            }
        }

        // A building piece with a snowy material on its mesh.
        static GameObject MakePiece(Vector3 at, Material mat)
        {
            var piece = new GameObject("stone_wall(Clone)");
            piece.transform.position = at;
            WearNTear.s_allInstances.Add(piece.AddComponent<WearNTear>());
            var mesh = new GameObject("mesh");
            mesh.transform.SetParent(piece.transform, false);
            mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { mat };
            return piece;
        }

        [Fact]
        public void IndoorSnowTakesTheSnowOffACoveredPiece()
        {
            using (var w = new World("[23 - Indoor Snow]\nEnabled = true\nLog = true\n"))
            {
                // _AddSnow at 1 on the shared material is the snow to be taken off. Results are
                // read from MaterialMan.instance's per-object value table, not from the material.
                int addSnow = Shader.PropertyToID("_AddSnow");
                var mat = new Material(new Shader("Custom/StaticRock"));
                mat.SetFloat(addSnow, 1f);
                var man = new MaterialMan();
                MaterialMan.instance = man;
                // A ray mask of 1 covers layer 0, where the new roof collider sits. The roof is 4
                // m above the covered piece at x 0 and has nothing to do with the piece at x 50.
                WearNTear.s_rayMask = 1;
                GameObject covered = MakePiece(new Vector3(0f, 100f, 0f), mat);
                GameObject open = MakePiece(new Vector3(50f, 100f, 0f), mat);
                var roof = new GameObject("roof");
                roof.transform.position = new Vector3(0f, 104f, 0f);
                roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.5f, 4f);

                w.Frames(10);
                // The covered piece gets a per-object override of 0, while the open piece gets no
                // entry at all.
                Assert.Equal(0f, man.m_values[covered][addSnow]);
                Assert.False(man.m_values.ContainsKey(open));
                Assert.True(w.Logged("Indoor Snow: took the snow off 1 covered piece(s), gave it back to 0"));

                Object.Destroy(roof);
                w.Frames(5 * 60);
                // With the roof gone, the covered piece's _AddSnow key is removed rather than set
                // back to 1, so the material's own value shows again.
                Assert.False(man.m_values[covered].ContainsKey(addSnow));
                Assert.False(man.m_values.ContainsKey(open));
            }
        }
    }
}
