/*
 * Tests the travel modules through the test World: Unload After Travel, Travel Pause, Location
 * Load Grace, Tomb Exit, Sea Exploring and Sacrificial Stone Dreams. Each test sets up the game
 * singletons and objects a module reads, advances frames, and checks fields and the log.
 * LocalPlayer, Teleport, Piece and Exit build the shared setup: the local player, a full teleport,
 * a snowable building piece of a given age, and a location with an interior exit.
 */
using System.Collections;
using UnityEngine;
using Xunit;

namespace VanillaFix.Tests
{
    public class TravelTests
    {
        /// <summary>
        /// Sets a fresh player as the local one and returns it.
        /// </summary>
        static Player LocalPlayer()
        {
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            return Player.m_localPlayer;
        }

        /// <summary>
        /// First 20 frames run with m_teleporting set and the from and target positions known. Then
        /// the player arrives and 20 more frames pass with the flag cleared.
        /// </summary>
        static void Teleport(World w, Player p, Vector3 to)
        {
            p.m_teleportFromPos = p.transform.position;
            p.m_teleportTargetPos = to;
            p.m_teleporting = true;
            w.Frames(20);
            p.transform.position = to;
            p.m_teleporting = false;
            w.Frames(20);
        }

        [Fact]
        public void UnloadAfterTravelFreesAfterLongTeleportsTheKeyAndLongVoyages()
        {
            using (var w = new World("[01 - Unload After Travel]\nUnload key = F5\nShow message = true\n"))
            {
                Player p = LocalPlayer();
                Game game = Game.instance = new GameObject("Game").AddComponent<Game>();
                // From the origin, 2000 m: one collection and one "Freed unused assets" message.
                Teleport(w, p, new Vector3(2000f, 0f, 0f));
                Assert.Equal(1, game.m_collections);
                Assert.Equal(new[] { "Freed unused assets" }, p.m_messages);
                // One frame of 0.2 s, which the log below reports as the longest frame after the
                // unload, 200 ms.
                w.Frames(1, 0.2f);
                w.Frames(30);
                Assert.True(w.Logged("Unload After Travel: freed unused assets (teleport of 2000 m), call "));
                Assert.True(w.Logged("longest frame after it 200 ms."));

                // Only 200 m, from 2000 to 2200. 70 frames of 0.5 s follow and there is still just
                // the one collection.
                Teleport(w, p, new Vector3(2200f, 0f, 0f));
                w.Frames(70, 0.5f);
                Assert.Equal(1, game.m_collections);

                // The unload key frees assets at once, without a teleport.
                Host.Press(KeyCode.F5);
                w.Frames(1);
                Host.Release(KeyCode.F5);
                Assert.Equal(2, game.m_collections);

                // With a local ship the move counts as a voyage. The jump from 2200 to 5200 makes
                // it 3000 m, as logged below.
                Ship.s_localShip = new GameObject("Ship").AddComponent<Ship>();
                p.transform.position = new Vector3(5200f, 0f, 0f);
                // 20 s of frames give no unload yet; 15 s more bring the third.
                w.Frames(40, 0.5f);
                Assert.Equal(2, game.m_collections);
                w.Frames(30, 0.5f);
                Assert.Equal(3, game.m_collections);
                w.Frames(30);
                Assert.True(w.Logged("(ship voyage of 3000 m)"));
            }
        }

        [Fact]
        public void TravelPauseHoldsTimersAndStatsWhileTeleporting()
        {
            // Harmful effects are not held, so the poison keeps running while the rest is held.
            using (var w = new World("[09 - Travel Pause]\nHold harmful effects = false\n"))
            {
                Player p = LocalPlayer();
                // rested is a plain status effect and is held. The poison is harmful and is not.
                var rested = new StatusEffect { m_ttl = 300f, m_time = 10f };
                var poison = new SE_Poison { m_ttl = 20f, m_time = 2f };
                p.m_seman.m_statusEffects.Add(rested);
                p.m_seman.m_statusEffects.Add(poison);
                p.m_health = 50f;
                p.m_stamina = 40f;
                p.m_eitr = 30f;
                p.m_guardianPowerCooldown = 600f;
                // Teleporting from the start, with 2 frames passing before the values change.
                p.m_teleporting = true;
                w.Frames(2);
                // Each frame every timer moves on by 1 and every stat drops by 5.
                for (int i = 0; i < 3; i++)
                {
                    rested.m_time += 1f;
                    poison.m_time += 1f;
                    p.m_health -= 5f;
                    p.m_stamina -= 5f;
                    p.m_eitr -= 5f;
                    p.m_guardianPowerCooldown -= 1f;
                    w.Frames(1);
                }
                // All but the poison are back at their start values. The poison ran 3 s, from 2 to
                // 5.
                Assert.Equal(new[] { 10f, 5f, 50f, 40f, 30f, 600f },
                    new[] { rested.m_time, poison.m_time, p.m_health, p.m_stamina, p.m_eitr, p.m_guardianPowerCooldown });
                // The summary waits until the teleport ends.
                Assert.False(w.Logged("Travel Pause: held"));
                p.m_teleporting = false;
                w.Frames(1);
                Assert.True(w.Logged("Travel Pause: held 1 status effect(s) and the Forsaken power cooldown for "));
            }
        }

        /// <summary>
        /// A building piece at x 10 and the given z, marked to get snow, created age seconds ago.
        /// </summary>
        static WearNTear Piece(string name, float z, float age)
        {
            var piece = new GameObject(name).AddComponent<WearNTear>();
            piece.transform.position = new Vector3(10f, 0f, z);
            piece.m_addPreSnow = true;
            piece.m_createTime = Time.time - age;
            WearNTear.s_allInstances.Add(piece);
            return piece;
        }

        [Fact]
        public void LocationLoadGraceGivesYoungPiecesOutsideTheDeepNorthTheGrace()
        {
            using (var w = new World("[20 - Location Load Grace]\nLog = true\n"))
            {
                // North of z 5000 is the Deep North, elsewhere the Ash Lands.
                WorldGenerator.instance = new WorldGenerator
                {
                    m_biomeAt = (x, z) => z > 5000f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands
                };
                // wall and gate are 5 s old in the Ash Lands. north is as young but in the Deep
                // North, and old is 40 s old.
                WearNTear wall = Piece("Wall(Clone)", 0f, 5f), gate = Piece("Gate(Clone)", 20f, 5f);
                WearNTear north = Piece("Wall(Clone)", 6000f, 5f), old = Piece("Wall(Clone)", 0f, 40f);
                // The gate has already measured its biome and lava. The grace clears these so it
                // measures them again.
                gate.m_heightmap = new GameObject("Heightmap").AddComponent<Heightmap>();
                gate.m_biome = Heightmap.Biome.AshLands;
                gate.m_lavaValue = 0.5f;
                gate.m_lavaTimer = 3f;
                w.Frames(1);
                Assert.False(wall.m_addPreSnow);
                Assert.False(gate.m_addPreSnow);
                Assert.Equal(Heightmap.Biome.None, gate.m_biome);
                Assert.Null(gate.m_heightmap);
                Assert.Equal(0f, gate.m_lavaValue);
                Assert.Equal(0f, gate.m_lavaTimer);
                // The Deep North piece and the piece past the 30 s grace keep their snow flag.
                Assert.True(north.m_addPreSnow);
                Assert.True(old.m_addPreSnow);
                // The piece is logged by its name without "(Clone)" and by its x and z.
                Assert.True(w.Logged("Location Load Grace: Gate (10.0, 20.0) had measured lava 0.5 5.02 s after loading"));
                Assert.True(w.Logged("gave the 30 s grace to 2 location piece(s), 1 of them to be measured again."));
            }
        }

        /// <summary>
        /// A location at (640, 5000, 320) with a custom interior holding a Teleport exit 1 m up and
        /// turned 90 degrees about y.
        /// </summary>
        static Transform Exit(string location)
        {
            var loc = new GameObject(location).AddComponent<Location>();
            Location.s_allLocations.Add(loc);
            loc.transform.position = new Vector3(640f, 5000f, 320f);
            loc.m_interiorTransform = new GameObject("Interior").transform;
            loc.m_interiorTransform.SetParent(loc.transform, false);
            loc.m_useCustomInteriorTransform = true;
            Transform exit = new GameObject("Teleport").AddComponent<Teleport>().transform;
            exit.SetParent(loc.m_interiorTransform, false);
            exit.localPosition = new Vector3(0f, 1f, 0f);
            exit.localRotation = Quaternion.Euler(0f, 90f, 0f);
            return exit;
        }

        [Fact]
        public void TombExitMovesTheExitOfAListedLocationAndBack()
        {
            using (var w = new World("[07 - Tomb Exit]\nEnabled = true\nLog = true\n"))
            {
                // Only the crypt is moved; Other stays as built.
                Transform crypt = Exit("Hildir_crypt(Clone)"), other = Exit("Other(Clone)");
                w.Frames(10);
                // Turned 90 degrees about y, the exit faces +x, so 1 m forward takes it from (0,
                // 1, 0) to (1, 1, 0).
                Assert.True((crypt.localPosition - new Vector3(1f, 1f, 0f)).magnitude < 0.001f);
                Assert.Equal(new Vector3(0f, 1f, 0f), other.localPosition);
                Assert.True(w.Logged("Tomb Exit: Hildir_crypt (640, 320): exit moved 1 m into the entrance room"));
                w.Set("07 - Tomb Exit", "Enabled", "false");
                // 12 frames of 0.5 s after switching off, the exit is back.
                w.Frames(12, 0.5f);
                Assert.True((crypt.localPosition - new Vector3(0f, 1f, 0f)).magnitude < 0.001f);
            }
        }

        [Fact]
        public void SeaExploringRevealsWaterAtSeaAndShrinksTheRadiusInFog()
        {
            using (var w = new World("[06 - Sea Exploring]\nEnabled = true\n"))
            {
                LocalPlayer();
                Ship.s_localShip = new GameObject("Ship").AddComponent<Ship>();
                Minimap map = Minimap.instance = new GameObject("Minimap").AddComponent<Minimap>();
                // Reveal radius 50 m on a 64 by 64 map of 12 m pixels.
                map.m_exploreRadius = 50f;
                map.m_pixelSize = 12f;
                map.m_textureSize = 64;
                map.m_explored = new BitArray(64 * 64);
                map.m_fogTexture = new Texture2D();
                WorldGenerator.instance = new WorldGenerator
                {
                    m_biomeAt = (x, z) => x < 0f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows,
                    m_heightAt = (x, z) => x < 40f ? 20f : 50f,
                };
                EnvMan env = EnvMan.instance = new GameObject("EnvMan").AddComponent<EnvMan>();
                env.m_currentEnv = new EnvSetup { m_name = "Clear" };
                w.Frames(1);
                // The player stands on pixel (32, 32); 80 m are 7 pixels of 12 m.
                Assert.True(map.m_explored[32 * 64 + 26]);   // ocean, 72 m west
                Assert.True(map.m_explored[32 * 64 + 34]);   // ground 20 high, 24 m east
                // 48 m is inside the 50 m radius, yet the 50-high ground stays hidden, while the
                // 20-high ground at 24 m shows.
                Assert.False(map.m_explored[32 * 64 + 36]);  // ground 50 high, 48 m east
                // 96 m is past the 80 m reach, even over ocean.
                Assert.False(map.m_explored[32 * 64 + 24]);  // ocean, 96 m west
                // The fog texture is applied once for the whole reveal.
                Assert.Equal(1, map.m_fogTexture.applied);

                env.m_currentEnv = new EnvSetup { m_name = "Misty" };
                w.Frames(3, 0.5f);
                // Misty at sea cuts the radius to 20 m. Clear gives back 50.
                Assert.Equal(20f, map.m_exploreRadius);
                env.m_currentEnv = new EnvSetup { m_name = "Clear" };
                w.Frames(3, 0.5f);
                Assert.Equal(50f, map.m_exploreRadius);
                env.m_currentEnv = new EnvSetup { m_name = "Misty" };
                w.Frames(3, 0.5f);
                Ship ship = Ship.s_localShip;
                // Off the ship the radius is restored though it is still misty. Back on the ship
                // it drops again.
                Ship.s_localShip = null;
                w.Frames(3, 0.5f);
                Assert.Equal(50f, map.m_exploreRadius);
                Ship.s_localShip = ship;
                w.Frames(3, 0.5f);
                Assert.Equal(20f, map.m_exploreRadius);
                // Switching the module off restores 50 m.
                w.Set("06 - Sea Exploring", "Enabled", "false");
                w.Frames(12, 0.5f);
                Assert.Equal(50f, map.m_exploreRadius);
            }
        }

        [Fact]
        public void StoneDreamsNamesTheVideoTheGameKnows()
        {
            using (var w = new World())
            {
                var cm = CinematicsManager.s_instance = new GameObject("Cinematics").AddComponent<CinematicsManager>();
                // Two videos are named by key and one by a plain name.
                foreach (string name in new[] { "$biome_swamp", "Black Forest", "$biome_blackforest" })
                    cm.m_videos.Add(new CinematicsManager.VideoEntry { m_name = name });
                CinematicsManager.m_dreamCinematic = "Swamp";
                w.Frames(1);
                // "Swamp" is not a video name, so it is replaced by the matching key.
                Assert.Equal("$biome_swamp", CinematicsManager.m_dreamCinematic);
                Assert.True(w.Logged("Sacrificial Stone Dreams: the stone's dream \"Swamp\" is now \"$biome_swamp\""));
                CinematicsManager.m_dreamCinematic = "Plains";
                w.Frames(1);
                // No video matches Plains, so it is left as it is.
                Assert.Equal("Plains", CinematicsManager.m_dreamCinematic);
                CinematicsManager.m_dreamCinematic = "Black Forest";
                w.Frames(1);
                // Black Forest is already a video name and is left. Only the first change was
                // logged.
                Assert.Equal("Black Forest", CinematicsManager.m_dreamCinematic);
                Assert.Equal(1, w.Count("Sacrificial Stone Dreams: the stone's dream"));
            }
        }
    }
}
