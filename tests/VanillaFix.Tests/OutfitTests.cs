/*
 * Drives two VanillaFix modules through a test World by advancing frames and checking the config
 * file, chat lines, log and scene objects. Auto Outfit is tested end to end. The /outfitbase and
 * /outfitgear chat commands write bases and gear sets into the config. The avatar's
 * OutfitController is then switched by whichever rule applies, after a hold, and a manual change
 * is kept until the rule changes. Hidden Armor Lights is tested by hiding lit armor pieces and
 * checking that their lights move to a holder, follow the vanilla head for a helmet, and return
 * when the piece shows or the module is switched off.
 */
using System.IO;
using System.Linq;
using EnhancedValheimVRM;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace VanillaFix.Tests
{
    public class OutfitTests
    {
        /// <summary>
        /// Passing this assembly to World makes EnhancedValheimVRM count as installed. The second
        /// World in the Auto Outfit test leaves it out and expects the module to warn and do
        /// nothing.
        /// </summary>
        static readonly System.Reflection.Assembly Vrm = typeof(VrmAnimator).Assembly;

        // A local player at (100, 20, 50) in the world "Home" by day, wearing "Casual" from an
        // outfit file of three, a chat box, and an iron sword known to the item list.
        static OutfitController Avatar(out Player player, out Terminal chat, out GameObject sword)
        {
            player = new GameObject("Player").AddComponent<Player>();
            player.transform.position = new Vector3(100f, 20f, 50f);
            // Set as the local player, whose position the chat command saves as the base position
            // checked below.
            Player.m_localPlayer = player;
            var avatar = new GameObject("Avatar");
            avatar.transform.SetParent(player.transform, false);
            var ctl = avatar.AddComponent<OutfitController>();
            foreach (string n in new[] { "Casual", "Winter", "Knight" })
                ctl._config.Outfits.Add(new OutfitDefinition { Name = n, Default = n == "Casual" });
            // Casual is worn at the start, so each later switch shows as CurrentName moving away
            // from it.
            ctl.Apply("Casual");
            ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
            ZNet.instance.m_worldName = "Home";
            EnvMan.instance = new GameObject("EnvMan").AddComponent<EnvMan>();
            EnvMan.instance.m_day = true;
            chat = new GameObject("Chat").AddComponent<Terminal>();
            sword = new GameObject("SwordIron");
            // The item's name is a translation key. With the translation set below, gear sets list
            // the item as prefab name plus text, "SwordIron (Iron sword)".
            sword.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_sword_iron";
            ObjectDB.instance = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            ObjectDB.instance.m_items.Add(sword);
            Localization.instance = new Localization();
            Localization.instance.m_translations["$item_sword_iron"] = "Iron sword";
            return ctl;
        }

        [Fact]
        public void AutoOutfitFollowsBasesAndGearSetsSetByChat()
        {
            // Base 1 has only its day outfit here. Its world, position and radius come from the
            // chat command.
            const string cfg = "[22 - Auto Outfit]\nEnabled = true\nLog = true\nBase 1 - day = Winter\n";
            using (var w = new World(cfg, Vrm))
            {
                Player player; Terminal chat; GameObject sword;
                OutfitController ctl = Avatar(out player, out chat, out sword);
                w.Frames(30);
                // With no radius given the base gets 30 m, and the position is written with one
                // decimal. No night outfit is set, so the reply shows an empty one.
                Assert.True(chat.TryRunCommand("/outfitbase 1"));
                string file = File.ReadAllText(w.CfgPath);
                Assert.Contains("Base 1 - world = Home\n", file);
                Assert.Contains("Base 1 - position = 100.0, 20.0, 50.0\n", file);
                Assert.Contains("Base 1 - radius = 30\n", file);
                Assert.Contains("Base 1 is set here with a radius of 30 m. Day: \"Winter\". Night: \"\".", chat.m_lines);
                // The hold time waits while the loading screen is up and counts from when it goes.
                Hud.instance = new GameObject("Hud").AddComponent<Hud>();
                // While this loading screen object is active the rule is held back: 600 frames
                // later the outfit is still Casual.
                Hud.instance.m_loadingScreen = new GameObject("Loading").transform;
                w.Frames(600);
                Assert.Equal("Casual", ctl.CurrentName);
                Hud.instance.m_loadingScreen.gameObject.SetActive(false);
                // Counting from when the screen goes, the switch has not come after 180 frames but
                // has by 210.
                w.Frames(180);
                Assert.Equal("Casual", ctl.CurrentName);
                w.Frames(30);
                Assert.Equal("Winter", ctl.CurrentName);
                Assert.True(w.Logged("Auto Outfit: \"Casual\" -> \"Winter\" (Base 1 - day)."));

                // The sword in the right hand is what the gear command records and what Gear 2
                // later matches.
                player.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = sword };
                // The command name is accepted in mixed case.
                chat.TryRunCommand("/OutfitGear 2 Knight");
                file = File.ReadAllText(w.CfgPath);
                Assert.Contains("Gear 2 - items = SwordIron (Iron sword)\n", file);
                Assert.Contains("Gear 2 - outfit = Knight\n", file);
                Assert.Contains("Gear set 2: SwordIron (Iron sword). Outfit: \"Knight\".", chat.m_lines);
                // The gear set wins over the base, again after a hold: still Winter 30 frames
                // after the command, Knight by 80.
                w.Frames(30);
                Assert.Equal("Winter", ctl.CurrentName);
                w.Frames(50);
                Assert.Equal("Knight", ctl.CurrentName);
                Assert.True(w.Logged("\"Winter\" -> \"Knight\" (Gear 2)."));

                // Changed another way: kept while the gear set still decides, replaced once the base does.
                ctl.Apply("Casual");
                // Though Gear 2 wants Knight, 300 frames leave Casual on, because only a change of
                // the deciding rule ends the manual choice.
                w.Frames(300);
                Assert.Equal("Casual", ctl.CurrentName);
                Assert.True(w.Logged("the outfit was changed to \"Casual\" by another way. It is kept until the rule changes (now Gear 2)."));
                // Putting the sword away ends Gear 2, so Base 1 decides again and, after the hold,
                // brings back Winter.
                player.m_rightItem = null;
                w.Frames(215);
                Assert.Equal("Winter", ctl.CurrentName);

                // Cleared so the status reply can be compared line for line.
                chat.m_lines.Clear();
                chat.TryRunCommand("/outfitbase");
                // Alone, the command prints the current outfit and rule, one line per base with
                // distance and whether you are inside, then the usage. The player has not moved,
                // so the distance is 0 m.
                Assert.Equal(new[]
                {
                    "Auto Outfit: now \"Winter\". The rule Base 1 - day wants \"Winter\".",
                    "Base 1: radius 30 m, 0 m away, you are inside.", "Base 2: not set.", "Base 3: not set.",
                    "/outfitbase <1-3> [radius] sets a base here. /outfitbase <1-3> clear removes it.",
                }, chat.m_lines);
                // Bases are numbered 1 to 3, so 4 gets the usage line.
                chat.TryRunCommand("/outfitbase 4");
                Assert.Equal("Usage: /outfitbase <1-3> [radius], /outfitbase <1-3> clear, or /outfitbase alone to see the bases.", chat.m_lines.Last());
            }
            // Same config with the base already placed, but World is built without the VRM
            // assembly.
            using (var w = new World(cfg + "Base 1 - position = 100, 20, 50\n"))
            {
                Player player; Terminal chat; GameObject sword;
                OutfitController ctl = Avatar(out player, out chat, out sword);
                w.Frames(600);
                Assert.Equal("Casual", ctl.CurrentName);
                // Over 600 frames the warning is logged exactly once and the outfit never changes.
                Assert.Equal(1, w.Count("Auto Outfit is on, but EnhancedValheimVRM is not installed. Auto Outfit does nothing without it."));
            }
        }

        [Fact]
        public void HiddenArmorLightsMoveToAHolderAndBack()
        {
            // Only Hidden Armor Lights is switched on.
            using (var w = new World("[26 - Hidden Armor Lights]\nEnabled = true\n", Vrm))
            {
                var player = new GameObject("Player").AddComponent<Player>();
                var vis = player.gameObject.AddComponent<VisEquipment>();
                var anim = new GameObject("Avatar").AddComponent<VrmAnimator>();
                // The pieces the test hides are set on this VisEquipment, which the animator is
                // tied to.
                anim._visEquipment = vis;
                anim._player = player;
                Transform spine = Bone("Spine", player.transform), head = Bone("Head", player.transform);
                // The spine is raised 1.2 m and turned 90 degrees about y, so a holder under it
                // has to undo that turn, as the local position check in the loop shows.
                spine.localPosition = new Vector3(0f, 1.2f, 0f);
                spine.localRotation = Quaternion.Euler(0f, 90f, 0f);
                // The Player prefab's helmet point sits turned under its "Head".
                ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
                var prefab = new GameObject("Player");
                ZNetScene.instance.m_prefabs.Add(prefab);
                // The helmet point, turned 90 degrees about z under the prefab's Head, gives the
                // vanilla helmet pose the step follows.
                Transform point = Bone("Helmet", Bone("Head", prefab.transform));
                point.localRotation = Quaternion.Euler(0f, 0f, 90f);
                prefab.AddComponent<VisEquipment>().m_helmet = point;
                // On the avatar the helmet hangs from the spine, not the head, offset and tilted
                // 10 degrees, so its pose differs from the vanilla one.
                GameObject helmet = Armor("HelmetDverger(Clone)", spine, new Vector3(0f, 0.5f, 0.1f));
                helmet.transform.localRotation = Quaternion.Euler(10f, 0f, 0f);
                vis.m_helmetItemInstance = helmet;
                Transform lamp = helmet.transform.Find("Glow");
                GameObject hidden = Armor("ArmorDvergerChest(Clone)", spine, new Vector3(0f, 0.1f, 0.2f));
                GameObject shown = Armor("ArmorCapeChest(Clone)", spine, Vector3.zero);
                Transform glow = hidden.transform.Find("Glow"), spare = hidden.transform.Find("Spare");
                // Only enabled lights are moved: Spare stays put, as the log's count of 1 light
                // and the check on spare.parent confirm.
                spare.GetComponent<Light>().enabled = false;
                vis.m_chestItemInstances.Add(hidden);
                vis.m_chestItemInstances.Add(shown);
                // Glow's world position before anything moves. The holder must keep it exactly.
                Vector3 at = glow.position;
                // Deactivating a piece is what hides it. The cape stays active, so its lights
                // stay.
                hidden.SetActive(false);
                helmet.SetActive(false);
                w.Frames(2);

                Transform holder = glow.parent;
                // The holder is named after the piece without "(Clone)" and hangs from the same
                // parent at the piece's local position.
                Assert.Equal("VanillaFix Hidden Armor Lights (ArmorDvergerChest)", holder.name);
                Assert.Same(spine, holder.parent);
                Assert.Equal(hidden.transform.localPosition, holder.localPosition);
                Assert.Equal(at, glow.position);
                Assert.Same(hidden.transform, spare.parent);
                Assert.Same(shown.transform, shown.transform.Find("Glow").parent);
                Assert.True(w.Logged("Hidden Armor Lights: ArmorDvergerChest: kept 1 light(s) and 0 particle effect(s)."));
                // The module's step runs in the player loop right after the scripts' LateUpdate.
                PlayerLoopSystem[] late = LateSteps();
                // The index found plus one is the slot just after the scripts' LateUpdate.
                int after = System.Array.FindIndex(late, s => s.type == typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)) + 1;
                Assert.Equal("VanillaFix.ArmorLights+Step", late[after].type.FullName);
                // Each frame, after the late update copied the helmet's own pose onto its holder,
                // the step turns the holder with the vanilla head and sets it where the helmet sits on it.
                for (int f = 1; f <= 3; f++)
                {
                    // The vanilla head turns to 30, 60 and then 90 degrees about y over the three
                    // frames.
                    head.localRotation = Quaternion.Euler(0f, 30f * f, 0f);
                    w.Frames(1);
                    // The vanilla helmet point's world rotation this frame.
                    Quaternion on = head.rotation * point.localRotation;
                    Assert.Equal(0f, Quaternion.Angle(on * helmet.transform.localRotation, lamp.parent.rotation));
                    // The holder's local position under the spine: the helmet's own offset turned
                    // by the vanilla helmet point, then taken out of the spine's 90-degree turn.
                    Assert.Equal(Quaternion.Inverse(spine.rotation) * on * helmet.transform.localPosition, lamp.parent.localPosition);
                }
                // Logged once, though the pose is checked over three frames.
                Assert.Equal(1, w.Count("Hidden Armor Lights: the helmet on the avatar's head is turned 120 degrees from the vanilla head; its lights follow the vanilla head."));

                hidden.SetActive(true);
                w.Frames(1);
                // Showing the piece returns Glow to it as its first child again and destroys the
                // holder, which Unity's == then reports as null.
                Assert.Same(hidden.transform, glow.parent);
                Assert.Equal(0, glow.GetSiblingIndex());
                Assert.True(holder == null);

                hidden.SetActive(false);
                w.Frames(1);
                Assert.NotSame(hidden.transform, glow.parent);
                // Switching the module off through the config. 5 * 60 + 10 frames are given for
                // the reload to take effect.
                w.Set("26 - Hidden Armor Lights", "Enabled", "false");
                w.Frames(5 * 60 + 10);
                Assert.Same(hidden.transform, glow.parent);
                // Back at the local position Armor gave it, so no offset from the holder is left
                // behind.
                Assert.Equal(new Vector3(0f, 0.3f, 0f), glow.localPosition);
                Assert.Same(helmet.transform, lamp.parent);
                // Switching off also takes the step out of the player loop and removes every
                // holder object.
                Assert.DoesNotContain(LateSteps(), s => s.type != null && s.type.FullName == "VanillaFix.ArmorLights+Step");
                Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("VanillaFix Hidden Armor Lights"));
            }
        }

        // A piece of armor under parent with two lights, "Glow" and "Spare".
        static GameObject Armor(string name, Transform parent, Vector3 pos)
        {
            var armor = new GameObject(name);
            armor.transform.SetParent(parent, false);
            armor.transform.localPosition = pos;
            foreach (string n in new[] { "Glow", "Spare" })
            {
                var light = new GameObject(n).AddComponent<Light>();
                light.transform.SetParent(armor.transform, false);
                // Both lights sit 0.3 m above the piece. This local position is what the
                // switch-off check expects back.
                light.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            }
            return armor;
        }

        static Transform Bone(string name, Transform parent)
        {
            var bone = new GameObject(name).transform;
            // Passing false keeps the new bone's local pose at identity under parent.
            bone.SetParent(parent, false);
            return bone;
        }

        static PlayerLoopSystem[] LateSteps()
        {
            // The PreLateUpdate phase's steps. First throws if the phase is missing.
            return PlayerLoop.GetCurrentPlayerLoop().subSystemList
                .First(s => s.type == typeof(UnityEngine.PlayerLoop.PreLateUpdate)).subSystemList;
        }
    }
}
