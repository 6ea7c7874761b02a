/*
 * Checks the plugin as a whole through the test World: the config file it writes, how it upgrades
 * old files and values, reloading after the file is edited, and how a module that throws is
 * handled. Each test builds a World from a config text, advances frames and reads the written file
 * and the log.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaFix.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Every section header, in the order the written file must list them. There is no 25.
        /// </summary>
        static readonly string[] Sections =
        {
            "01 - Unload After Travel", "02 - Camp Fires", "03 - Ground Item Merging", "04 - Station Range",
            "05 - Wave Depth", "06 - Sea Exploring", "07 - Tomb Exit", "08 - Fire Warmth", "09 - Travel Pause",
            "10 - Head Pitch", "11 - Oven Door", "12 - Multi-Craft Count", "13 - Message Below Inventory",
            "14 - Skill Breakdown", "15 - Mine Landing", "16 - Sound Voices", "17 - Grapple Release",
            "18 - Raid Music", "19 - Location Music Echo", "20 - Location Load Grace", "21 - Chest Finder",
            "22 - Auto Outfit", "23 - Indoor Snow", "24 - HD Terrain Language", "26 - Hidden Armor Lights",
            "27 - Smelter Sync", "28 - Full Container View", "29 - Close-Up View", "30 - Sacrificial Stone Dreams",
        };

        [Fact]
        public void StartWritesEverySectionAndListsTheModulesOn()
        {
            using (var w = new World())
            {
                w.Frames(120);
                string cfg = File.ReadAllText(w.CfgPath);
                // Any line starting with "[" counts as a header, and the list must match Sections
                // in order and number.
                var headers = cfg.Split('\n').Where(l => l.StartsWith("[")).ToArray();
                Assert.Equal(Sections.Select(s => "[" + s + "]"), headers);
                // A blank line follows each header, then the "## " description.
                Assert.Contains("[04 - Station Range]\n\n## ", cfg);
                Assert.Contains("# Default value: 1000\n# Acceptable value range: From 0 to 20000\nMinimum teleport distance = 1000", cfg);
                // The start line names only the modules on by default. Sea Exploring, Tomb Exit,
                // Auto Outfit and the others not named stay off until enabled.
                Assert.Contains("Vanilla Fix 1.11.0 ready. Modules on: Unload After Travel, Camp Fires, Ground Item Merging, Station Range, " +
                    "Fire Warmth, Travel Pause, Multi-Craft Count, Message Below Inventory, Mine Landing, Sound Voices, Grapple Release, " +
                    "Raid Music, Location Music Echo, Location Load Grace, Indoor Snow, Smelter Sync, Sacrificial Stone Dreams", string.Join("\n", w.Log));
            }
            // In a world with no player and no singletons nothing throws out of a module, on or off
            // by default.
            using (var w = new World(string.Concat(Sections.Select(s => "[" + s + "]\nEnabled = true\n"))))
            {
                w.Frames(600);
                // Close-Up View, off by default, is now listed.
                Assert.Contains(w.Log, l => l.Contains("Modules on: ") && l.Contains("Close-Up View"));
                // Neither an exception nor a module being switched off may appear in the log.
                Assert.DoesNotContain(w.Log, l => l.Contains("Exception") || l.Contains("switched off"));
            }
        }

        [Fact]
        public void OneDigitSectionsAreRenumberedOnce()
        {
            // A one-digit section from an old file is renamed to two digits, and its value 45
            // comes along.
            using (var w = new World("[1 - Unload After Travel]\n\nMinimum interval = 45\n"))
            {
                string cfg = File.ReadAllText(w.CfgPath);
                Assert.Contains("[01 - Unload After Travel]", cfg);
                Assert.DoesNotContain("[1 - Unload After Travel]", cfg);
                Assert.Contains("Minimum interval = 45", cfg);
                Assert.True(w.Logged("Renamed 1 config sections from 1.0.0"));
            }
            // Already two digits, so no rename is logged and the value stays.
            using (var w = new World("[01 - Unload After Travel]\n\nMinimum interval = 45\n"))
            {
                Assert.False(w.Logged("Renamed"));
                Assert.Contains("Minimum interval = 45", File.ReadAllText(w.CfgPath));
            }
        }

        [Fact]
        public void SettingStillAtTheOldDefaultIsRaised()
        {
            // A file written with the old default of 0. The value follows after the = sign.
            const string old = "[01 - Unload After Travel]\n\n# Setting type: Single\n# Default value: 0\n# Acceptable value range: From 0 to 20000\nMinimum teleport distance = ";
            // Still 0, the old default, so it is raised to 1000 and logged once.
            using (var w = new World(old + "0\n"))
            {
                Assert.Contains("Minimum teleport distance = 1000", File.ReadAllText(w.CfgPath));
                Assert.Equal(1, w.Count("Moved settings still at an old default to the new one: [01 - Unload After Travel] Minimum teleport distance 0 -> 1000."));
            }
            // 500 differs from the old default, so it is kept and nothing is logged.
            using (var w = new World(old + "500\n"))
            {
                Assert.Contains("Minimum teleport distance = 500", File.ReadAllText(w.CfgPath));
                Assert.False(w.Logged("Moved settings"));
            }
        }

        [Fact]
        public void EditedConfigIsReloadedAndASwitchedOffModuleGivesBack()
        {
            using (var w = new World())
            {
                // Logged at start, before any frame is run.
                Assert.True(w.Logged("Unity now plays up to 64 sounds at once (was 32)"));
                w.Frames(60);
                w.Set("16 - Sound Voices", "Enabled", "false");
                // 5 * 60 frames let the edit be picked up. Single requires exactly one reload
                // line.
                w.Frames(5 * 60);
                string reload = w.Log.Single(l => l.Contains("Config reloaded. Modules on: "));
                Assert.DoesNotContain("Sound Voices", reload);
                // The sound limit is not put back, and the module says so once.
                Assert.Equal(1, w.Count("Sound Voices: Unity keeps playing up to 64 sounds at once until the game is started again."));
            }
        }

        [Fact]
        public void AModuleThatThrowsIsLoggedOnceAMinuteAndTheOthersRunOn()
        {
            using (var w = new World())
            {
                // Location Load Grace asks for the biome, and every call throws.
                WorldGenerator.instance = new WorldGenerator { m_biomeAt = (x, z) => { throw new InvalidOperationException("no world yet"); } };
                var piece = new GameObject("Wall(Clone)").AddComponent<WearNTear>();
                piece.m_addPreSnow = true;
                WearNTear.s_allInstances.Add(piece);
                var cm = CinematicsManager.s_instance = new GameObject("Cinematics").AddComponent<CinematicsManager>();
                cm.m_videos.Add(new CinematicsManager.VideoEntry { m_name = "$biome_swamp" });
                for (int i = 0; i < 90; i++)
                {
                    // Resetting the create time each frame keeps the piece young, so the module
                    // tries, and throws, on every frame.
                    piece.m_createTime = Time.time;
                    // Each frame counts as 1 s, so 90 s pass in all, and logging at most once a
                    // minute gives the 2 warnings counted below.
                    w.Frames(1, 1f);
                    // Set a third of the way in. The stone-dream module still renames it, so the
                    // other modules keep running.
                    if (i == 30) CinematicsManager.m_dreamCinematic = "Swamp";
                }
                Assert.Equal(2, w.Count("[Warning:Vanilla Fix] Location Load Grace: System.InvalidOperationException: no world yet"));
                Assert.Equal("$biome_swamp", CinematicsManager.m_dreamCinematic);
            }
        }
    }
}
