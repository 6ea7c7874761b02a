/*
 * Builds small scenes of game objects by hand, starts the plug-in through World with a config
 * section that switches one module's logging on, runs frames, then asserts on object fields and on
 * the exact log lines the module wrote. Make, View and Place create the objects, their ZNetViews
 * and the network objects listed by sector that a module reads. Each test runs inside a using
 * block, so World.Dispose resets the scene, the log and the game's statics before the next test
 * starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace VanillaFix.Tests
{
    public class WorldObjectTests
    {
        /// <summary>
        /// Every scene object in these tests comes from here: a new GameObject at p with T added.
        /// It is in no game list until the test adds it to one.
        /// </summary>
        static T Make<T>(string name, Vector3 p) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = p;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Gives go a ZNetView with a new ZDO at go's position. The owned flag is what separates
        /// this client's objects from other players' objects.
        /// </summary>
        static ZNetView View(GameObject go, bool owned)
        {
            var v = go.AddComponent<ZNetView>();
            v.m_zdo = new ZDO { m_owned = owned, m_position = go.transform.position };
            return v;
        }

        /// <summary>
        /// Prefix increment in Place makes the first id 1, so each placed ZDO has a distinct
        /// non-zero id.
        /// </summary>
        static long s_ids;

        // A network object of the prefab at p, listed in its sector.
        static ZDO Place(ZDOMan man, int prefab, Vector3 p, bool owned)
        {
            var z = new ZDO { m_prefab = prefab, m_position = p, m_owned = owned, m_uid = new ZDOID { m_id = ++s_ids } };
            // Sector from position with 64 m zones centred on multiples of 64. For example, the
            // fire at (5, 0, 0) gives floor(37/64) = 0, and the one at (0, 0, -30) gives
            // floor(2/64) = 0. All objects in the camp test therefore share sector (0, 0), and the
            // list is created on first use.
            uint s = ZoneSystem.SectorToIndex(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f)).Sector;
            (man.m_objectsBySector[s] ?? (man.m_objectsBySector[s] = new List<ZDO>())).Add(z);
            return z;
        }

        [Fact]
        public void CampFiresRefillsTheOwnedFiresASpawnerStillHolds()
        {
            using (var w = new World("[02 - Camp Fires]\nLog = true\n"))
            {
                var scene = ZNetScene.instance = Make<ZNetScene>("scene", Vector3.zero);
                var man = ZDOMan.instance = new ZDOMan();
                var net = ZNet.instance = Make<ZNet>("net", Vector3.zero);
                Player.m_localPlayer = Make<Player>("player", new Vector3(0f, 0f, 40f));
                // Prefab hashes 1 and 2 map to the fire pit and the camp spawner, so Place(man, 1
                // or 2, ...) names which kind a ZDO is.
                scene.m_namedPrefabs[1] = Make<Fireplace>("fire_pit", Vector3.zero).gameObject;
                scene.m_namedPrefabs[2] = Make<CreatureSpawner>("Spawner_Camp", Vector3.zero).gameObject;
                // The log expects the name without "(Clone)" and the position as (0, 0).
                Location.s_allLocations.Add(Make<Location>("GoblinCamp2(Clone)", Vector3.zero));
                // An unowned spawner ZDO with no creature, which the log counts as "not spawned
                // yet".
                Place(man, 2, Vector3.zero, false);
                // A player-base area at (0, 0, 10) over the inBase fire, which is why that fire is
                // dropped from the camp.
                var basePiece = Make<EffectArea>("piece_workbench", new Vector3(0f, 0f, 10f));
                basePiece.m_type = EffectArea.Type.PlayerBase;
                basePiece.m_collider = basePiece.gameObject.AddComponent<SphereCollider>();
                EffectArea.s_allAreas.Add(basePiece);

                // One minute before the net time, so the test can see whether a fire's last-burn
                // stamp was moved forward.
                long old = net.GetTime().Ticks - TimeSpan.TicksPerMinute;
                // Places an owned fire ZDO with the given fuel and stamp, and registers its view
                // in m_instances so the module can reach the Fireplace from the ZDO.
                Func<Vector3, float, Fireplace> fire = (p, fuel) =>
                {
                    ZDO z = Place(man, 1, p, true);
                    z.Set(ZDOVars.s_fuel, fuel);
                    z.Set(ZDOVars.s_lastTime, old);
                    var f = Make<Fireplace>("fire_pit(Clone)", p);
                    f.m_nview = f.gameObject.AddComponent<ZNetView>();
                    f.m_nview.m_zdo = z;
                    scene.m_instances[z] = f.m_nview;
                    return f;
                };
                Fireplace outFire = fire(new Vector3(5f, 0f, 0f), 0f), full = fire(new Vector3(-5f, 0f, 0f), 10f);
                // far is 30 m from the spawner at the origin, which gives "nothing within 20 m" in
                // the summary.
                Fireplace inBase = fire(new Vector3(0f, 0f, 10f), 0f), far = fire(new Vector3(0f, 0f, -30f), 0f);
                w.Frames(60);

                Assert.Equal(10f, outFire.m_nview.m_zdo.GetFloat(ZDOVars.s_fuel, 0f));
                Assert.True(outFire.m_burning);
                Assert.Equal(10f, full.m_nview.m_zdo.GetFloat(ZDOVars.s_fuel, 0f));
                // The full fire keeps 10 fuel, but its stamp advances so the minute since old is
                // not burned off.
                Assert.True(full.m_nview.m_zdo.GetLong(ZDOVars.s_lastTime, 0L) > old);
                // Fires dropped from the camp keep fuel, stamp and unlit state exactly as placed.
                foreach (Fireplace f in new[] { inBase, far })
                {
                    Assert.Equal(0f, f.m_nview.m_zdo.GetFloat(ZDOVars.s_fuel, 0f));
                    Assert.Equal(old, f.m_nview.m_zdo.GetLong(ZDOVars.s_lastTime, 0L));
                    Assert.False(f.m_burning);
                }
                Assert.Equal(1, w.Count("Camp Fires: GoblinCamp2 (0, 0): keeping 2 of 4 fires (1 inside a player base, 1 with nothing within 20 m; " +
                    "1 spawners: 1 not spawned yet, 0 with their creature alive)"));
                Assert.Equal(1, w.Count("Camp Fires: GoblinCamp2 (0, 0): refilled 1 fire(s), 1 of them were out"));
            }
        }

        [Fact]
        public void GroundItemMergingHoldsBackUntilTheNearCountPassesTheThreshold()
        {
            using (var w = new World("[03 - Ground Item Merging]\nLog = true\n"))
            {
                ZNet.instance = Make<ZNet>("net", Vector3.zero);
                // Expected counts: zone x is floor((x + 32) / 64). Stone at 50 is in zone 1 and
                // fish at -60 in zone -1, both inside the 5 x 5 around the reference. farWood at
                // 400 is in zone 6, outside, so 4 of 5 are counted.
                ZNet.instance.m_referencePosition = new Vector3(10f, 0f, 10f);
                Func<string, Vector3, bool, ItemDrop> drop = (name, p, owned) =>
                {
                    var d = Make<ItemDrop>(name, p);
                    d.m_nview = View(d.gameObject, owned);
                    ItemDrop.s_instances.Add(d);
                    return d;
                };
                ItemDrop wood = drop("Wood", Vector3.zero, true), wood2 = drop("Wood", Vector3.right, true);
                ItemDrop stone = drop("Stone", new Vector3(50f, 0f, 50f), false), fish = drop("Fish1", new Vector3(-60f, 0f, 0f), true);
                ItemDrop farWood = drop("Wood", new Vector3(400f, 0f, 0f), true);
                // The Fish component is what drops fish from the "without fish" count, giving 3.
                fish.gameObject.AddComponent<Fish>();
                w.Frames(60);

                // While held back, every drop is expected to be marked as already stacked.
                Assert.All(ItemDrop.s_instances, d => Assert.True(d.m_haveAutoStacked));
                Assert.True(w.Logged("Ground Item Merging: 5 ground items loaded, 4 in the 5 x 5 zones around you (3 without fish), threshold 200: merging held back"));

                // Set gives the file a later stamp, so the new threshold is expected to be picked
                // up while running.
                w.Set("03 - Ground Item Merging", "Threshold", "1");
                // 60 frames of 0.2 s make 12 s, which spans the 10 s log interval.
                w.Frames(60, 0.2f);
                // Logged at most every 10 s, so after the first drops merged.
                Assert.True(w.Logged("Ground Item Merging: 4 ground items loaded, 3 in the 5 x 5 zones around you (2 without fish), threshold 1: merging allowed"));
                // Only the unowned stone is expected to lose its mark. Both owned Wood drops
                // within reach merged into wood (stack 2), and farWood stays at 1.
                Assert.False(stone.m_haveAutoStacked);
                Assert.True(wood.m_haveAutoStacked && fish.m_haveAutoStacked && farWood.m_haveAutoStacked);
                Assert.Equal(2, wood.m_stack);
                // Unity's == reports a destroyed object as null, so this checks that wood2 was
                // removed by the merge.
                Assert.True(wood2 == null);
                Assert.Equal(1, farWood.m_stack);
            }
        }

        [Fact]
        public void StationRangeAppliesTheFullRadiusAtOnce()
        {
            using (var w = new World("[04 - Station Range]\nLog = true\n"))
            {
                Func<string, Vector3, SphereCollider> station = (name, p) =>
                {
                    var s = Make<CraftingStation>(name, p);
                    var col = s.gameObject.AddComponent<SphereCollider>();
                    col.radius = 20f;
                    s.m_effectAreaCollider = col;
                    CraftingStation.m_allStations.Add(s);
                    return col;
                };
                SphereCollider bench = station("piece_workbench(Clone)", new Vector3(10f, 0f, 5f)), forge = station("forge(Clone)", new Vector3(60f, 0f, 0f));
                // Two extensions at the origin both point to the workbench, for which the expected
                // radius is 30 m. The forge has none and keeps 20 m, with no log line.
                for (int i = 0; i < 2; i++) Make<StationExtension>("piece_workbench_ext1", Vector3.zero).m_craftingStation = bench.GetComponent<CraftingStation>();
                w.Frames(60);

                Assert.Equal(30f, bench.radius);
                Assert.Equal(20f, forge.radius);
                Assert.Equal(1, w.Count("Station Range: piece_workbench (10.0, 5.0): player-base radius 20 -> 30 m"));
                Assert.False(w.Logged("Station Range: forge"));
            }
        }

        [Fact]
        public void WaveDepthFollowsRaisedAndDugGround()
        {
            using (var w = new World("[05 - Wave Depth]\nEnabled = true\nRaised terrain weight = 0.5\nLog = true\n"))
            {
                // Width 2: corners NW, NE, SE, SW at 6, 8, 2 and 0; natural ground at 25 (depth 0.5).
                Func<Vector3, float[], WaterVolume> volume = (p, live) =>
                {
                    var hm = Make<Heightmap>("heightmap", p);
                    hm.m_width = 2;
                    hm.m_buildData = new Heightmap.BuildData();
                    // Width 2 means a 3 x 3 grid of 9 heights, all starting at the natural 25.
                    for (int i = 0; i < 9; i++) { hm.m_buildData.m_baseHeights.Add(25f); hm.m_heights.Add(25f); }
                    for (int c = 0; c < 4; c++) hm.m_heights[new[] { 6, 8, 2, 0 }[c]] = live[c];
                    var v = Make<WaterVolume>("WaterVolume", p);
                    v.m_heightmap = hm;
                    v.m_normalizedDepth = new[] { 0.5f, 0.5f, 0.5f, 0.5f };
                    v.m_oneDepth = 0.5f;
                    WaterVolume.Instances.Add(v);
                    return v;
                };
                // Live corners: NW raised by 4 m, SE dug by 7 m, NE and SW natural. The expected
                // depths are 0.5 -> 0.3 at NW and 0.5 -> 1 at SE.
                WaterVolume changed = volume(new Vector3(64f, 30f, -128f), new[] { 29f, 25f, 18f, 25f });
                WaterVolume forced = volume(Vector3.zero, new[] { 29f, 25f, 18f, 25f });
                // A volume with a forced depth is expected to be left untouched even with the same
                // changed ground.
                forced.m_forceDepth = 0.2f;
                WaterVolume same = volume(new Vector3(128f, 30f, 0f), new[] { 25f, 25f, 25f, 25f });
                w.Frames(60);

                Assert.Equal(new[] { 0.3f, 0.5f, 1f, 0.5f }, changed.m_normalizedDepth);
                // With per-corner depths set, the single-depth value is expected to become -1.
                Assert.Equal(-1f, changed.m_oneDepth);
                Assert.Equal(0.3f, changed.m_material.GetFloat(Shader.PropertyToID("_depth0")));
                Assert.Equal(1f, changed.m_material.GetFloat(Shader.PropertyToID("_depth2")));
                foreach (WaterVolume v in new[] { forced, same })
                {
                    Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 0.5f }, v.m_normalizedDepth);
                    Assert.Equal(0.5f, v.m_oneDepth);
                    Assert.False(v.m_material.HasProperty(Shader.PropertyToID("_depth0")));
                }
                Assert.Equal(1, w.Count("Wave Depth: zone (64, -128) corners [NW, NE, SE, SW] 0.5, 0.5, 0.5, 0.5 -> 0.3, 0.5, 1, 0.5"));
                // Only the changed volume logs, once in 60 frames.
                Assert.Equal(1, w.Count("Wave Depth: "));
            }
        }

        [Fact]
        public void FireWarmthClearsTheLeftoverOfAFireYouLeft()
        {
            // With no .cfg text, the module is still expected to act and log.
            using (var w = new World())
            {
                var me = Player.m_localPlayer = Make<Player>("player", new Vector3(14f, 0f, 0f));
                var boar = Make<Character>("boar", Vector3.zero);
                // Each heat area hangs under a fire_pit(Clone) parent placed at p, with a 3 m
                // radius, and already lists the player as standing in it.
                Func<Vector3, bool, EffectArea> area = (p, heat) =>
                {
                    var a = Make<EffectArea>("heat", Vector3.zero);
                    a.transform.SetParent(new GameObject("fire_pit(Clone)").transform);
                    a.transform.parent.position = p;
                    var col = a.gameObject.AddComponent<SphereCollider>();
                    col.radius = 3f;
                    a.m_collider = col;
                    a.m_isHeatType = heat;
                    a.m_collidedWithCharacter.Add(me);
                    EffectArea.s_allAreas.Add(a);
                    return a;
                };
                // left is 14 m from the player, standing sits on the player, and cold is not a
                // heat area. Only left should be cleared.
                EffectArea left = area(Vector3.zero, true), standing = area(new Vector3(14f, 0f, 0f), true), cold = area(Vector3.zero, false);
                // The boar must stay in left's list, so only the local player is removed.
                left.m_collidedWithCharacter.Add(boar);
                w.Frames(60);

                Assert.Equal(new Character[] { boar }, left.m_collidedWithCharacter);
                Assert.Equal(new Character[] { me }, standing.m_collidedWithCharacter);
                Assert.Equal(new Character[] { me }, cold.m_collidedWithCharacter);
                Assert.Equal(1, w.Count("Fire Warmth: fire_pit (0.0, 0.0) still counted you as standing in it 14 m away; cleared."));
                Assert.Equal(1, w.Count("Fire Warmth: "));
            }
        }

        [Fact]
        public void SmelterSyncBringsTheHoveredStationBackInStep()
        {
            using (var w = new World("[27 - Smelter Sync]\nLog = true\n"))
            {
                var me = Player.m_localPlayer = Make<Player>("player", Vector3.zero);
                Func<bool, float, float, int, Smelter> smelter = (owned, fuel, timer, ore) =>
                {
                    var s = Make<Smelter>("smelter(Clone)", Vector3.zero);
                    s.m_nview = View(s.gameObject, owned);
                    s.m_fuel = fuel;
                    s.m_bakeTimer = timer;
                    for (int i = 0; i < ore; i++) s.m_queue.Add("CopperOre");
                    // The child named door is what gets hovered, so the module has to find the
                    // smelter from a child object.
                    new GameObject("door").transform.SetParent(s.transform);
                    return s;
                };
                // 30 s and 2 fuel per product: one fuel pays for 15 s of the timer.
                Smelter drifted = smelter(true, 4.998f, 0f, 2), timed = smelter(true, 0f, 20f, 1);
                Smelter other = smelter(false, 4.998f, 0f, 2), inStep = smelter(true, 2.5f, 7.5f, 3);
                // Each smelter is hovered in turn for 10 frames.
                foreach (Smelter s in new[] { drifted, timed, other, inStep })
                {
                    me.m_hovering = s.transform.GetChild(0).gameObject;
                    w.Frames(10);
                }

                Assert.Equal(5f, drifted.m_fuel);
                Assert.Equal(15f, timed.m_bakeTimer);
                Assert.Equal(0f, timed.m_fuel);
                // A smelter this client does not own is expected to keep its fuel.
                Assert.Equal(4.998f, other.m_fuel);
                Assert.Equal(2.5f, inStep.m_fuel);
                Assert.Equal(7.5f, inStep.m_bakeTimer);
                // Matched by its tail only, to check the drifted smelter's rounding to 5 fuel.
                Assert.True(w.Logged("-> 5.0000000, timer 0 -> 0 s, ore 2."));
                Assert.True(w.Logged("Smelter Sync: smelter: fuel 0.0000000 -> 0.0000000, timer 20 -> 15 s, ore 1."));
                // Two lines: drifted and timed. The in-step smelter and the unowned one write
                // nothing.
                Assert.Equal(2, w.Count("Smelter Sync: "));
            }
        }
    }
}
