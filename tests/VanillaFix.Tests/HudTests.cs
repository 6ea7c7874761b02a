/*
 * Tests five HUD and tooltip modules against hand-built InventoryGui, MessageHud, Minimap and
 * tooltip objects. Every rect's anchor and pivot share one point, so anchoredPosition is the
 * pivot's offset from that point of the parent. Screen makes a 1920 × 1080 root centred on the
 * origin, so world x runs from -960 to 960 and y from -540 to 540, and the expected positions are
 * worked out from that. Tests press keys with Host.Press, change config with w.Set and run frames
 * before reading text, positions, sizes or a global shader float.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using Xunit;

namespace VanillaFix.Tests
{
    public class HudTests
    {
        static T Add<T>(string name) where T : Component { return new GameObject(name).AddComponent<T>(); }

        /// <summary>
        /// Each call replaces InventoryGui.m_instance with a new object.
        /// </summary>
        static InventoryGui Gui() { return InventoryGui.m_instance = Add<InventoryGui>("InventoryGui"); }

        // A UI rect whose anchors and pivot are the same point of its parent.
        static RectTransform Ui(string name, Transform parent, float ax, float ay, float w, float h, float x, float y)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
            return rt;
        }

        static RectTransform Screen() { return Ui("Hud", null, 0.5f, 0.5f, 1920f, 1080f, 0f, 0f); }

        /// <summary>
        /// Builds a recipe that makes the given amount of an item whose shared name is the given
        /// key.
        /// </summary>
        static Recipe Craft(string name, int amount)
        {
            var item = Add<ItemDrop>("Item");
            item.m_itemData.m_shared.m_name = name;
            return new Recipe { m_amount = amount, m_item = item };
        }

        [Fact]
        public void MultiCraftCountShowsTheAmountForAOneItemRecipe()
        {
            using (var w = new World())
            {
                Localization.instance = new Localization();
                Localization.instance.m_translations["$item_bronze"] = "Bronze";
                var gui = Gui();
                var title = gui.m_recipeName = Add<TMP_Text>("Title");
                gui.m_multiCraftAmount = 5;
                var bronze = Craft("$item_bronze", 1);
                gui.m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = bronze };
                // The title only gets the count while AltPlace's key is held, and binding that key
                // to LeftShift lets Host.Press trigger it.
                ZInput.m_buttons["AltPlace"] = KeyCode.LeftShift;
                title.text = "Bronze";
                w.Frames(2);
                Assert.Equal("Bronze", title.text);

                Host.Press(KeyCode.LeftShift);
                w.Frames(2);
                // The translated name is followed by m_multiCraftAmount, 5.
                Assert.Equal("Bronze x5", title.text);

                // A recipe that makes two, and an upgrade, keep their titles.
                gui.m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = Craft("$item_bronze", 2) };
                title.text = "Bronze";
                w.Frames(2);
                Assert.Equal("Bronze", title.text);
                // Setting ItemData on the pair makes the selection an upgrade, which also keeps
                // the plain title.
                gui.m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = bronze, ItemData = new ItemDrop.ItemData() };
                w.Frames(2);
                Assert.Equal("Bronze", title.text);
            }
        }

        [Fact]
        public void MessageBelowInventoryMovesBelowOrBesideTheInventory()
        {
            using (var w = new World())
            {
                var screen = Screen();
                // The message's top edge is at 540 - 20 = 520. Its 40-high text is centred 30
                // below that, so the text's top edge is at 510.
                var message = Ui("Message", screen, 0f, 1f, 400f, 60f, 20f, -20f);
                var hud = MessageHud.m_instance = Add<MessageHud>("MessageHud");
                hud.m_messageText = Ui("Text", message, 0.5f, 0.5f, 300f, 40f, 0f, 0f);
                hud.m_messageIcon = Ui("Icon", message, 0.5f, 0.5f, 40f, 40f, -180f, 0f);
                var gui = Gui();
                gui.m_player = Ui("Player", screen, 0f, 1f, 700f, 350f, 20f, -20f);
                gui.m_container = Ui("Container", screen, 0f, 1f, 700f, 300f, 20f, -400f);
                gui.m_container.gameObject.SetActive(false);

                // Player panel bottom at y 170, text top at 510: 352 down.
                w.Frames(1);
                // The text moves from 510 to 12 below the player panel's bottom at 170, which is
                // 352 down.
                Assert.Equal(new Vector2(20f, -372f), message.anchoredPosition);

                // Container bottom at -160: the text's top goes to -172.
                gui.m_container.gameObject.SetActive(true);
                w.Frames(1);
                // The y is -20 - (510 + 172) = -702.
                Assert.Equal(new Vector2(20f, -702f), message.anchoredPosition);
                var c = new Vector3[4];
                ((RectTransform)hud.m_messageText).GetWorldCorners(c);
                Assert.Equal(-172f, c[1].y, 3);

                // A container reaching -510 would push the text off the screen: beside it, icon
                // 12 right of the container's right edge (-240), text bottom at its bottom.
                gui.m_container.sizeDelta = new Vector2(700f, 650f);
                w.Frames(1);
                // The container's bottom is at 140 - 650 = -510, so text placed below it would end
                // at -562, past -540. Its right edge is at -960 + 20 + 700 = -240, so the icon's
                // left edge is at -228, and that is also the message's left edge (200 - 180 - 20 =
                // 0). This gives x = -228 + 960 = 732. The text's bottom is 50 below the message
                // top, so the top is at -460, which is y -1000.
                Assert.Equal(new Vector2(732f, -1000f), message.anchoredPosition);

                gui.enabled = false;
                w.Frames(1);
                // Disabling InventoryGui must put the message back at the game's (20, -20).
                Assert.Equal(new Vector2(20f, -20f), message.anchoredPosition);
            }
        }

        [Fact]
        public void SkillBreakdownAddsTheCostAfterSkill()
        {
            using (var w = new World("[14 - Skill Breakdown]\nEnabled = true\n"))
            {
                Localization.instance = new Localization();
                var player = Player.m_localPlayer = Add<Player>("Player");
                player.m_skills = player.gameObject.AddComponent<Skills>();
                player.m_skills.m_skillData[Skills.SkillType.Swords] = new Skills.Skill { m_level = 50f };
                var sword = Add<ItemDrop>("Sword");
                sword.m_itemData.m_shared.m_skillType = Skills.SkillType.Swords;
                sword.m_itemData.m_shared.m_attack.m_attackStamina = 20f;
                // The line ends in the game's stamina entry, and the module adds its numbers after
                // it.
                const string line = "Sword\n$item_staminause: <color=orange>20</color>";

                // Hovered in the player grid, and selected in the crafting panel.
                var gui = Gui();
                var slot = Add<UITooltip>("Slot");
                gui.m_playerGrid = Add<InventoryGrid>("Grid");
                gui.m_playerGrid.m_inventory = new Inventory { m_slots = new[] { sword.m_itemData } };
                gui.m_playerGrid.m_elements.Add(new InventoryElement { m_tooltip = slot });
                UITooltip.m_current = slot;
                UITooltip.m_tooltip = new GameObject("Tooltip");
                var tip = Add<TMP_Text>("Text");
                tip.transform.SetParent(UITooltip.m_tooltip.transform);
                tip.text = line;
                var desc = gui.m_recipeDecription = Add<TMP_Text>("Description");
                desc.text = line;
                gui.m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = new Recipe { m_item = sword } };

                // Level 50 takes a sixth off: 16.7.
                w.Frames(2);
                Assert.Equal(line + " <color=yellow>(16.7)</color>", tip.text);
                Assert.Equal(line + " <color=yellow>(16.7)</color>", desc.text);

                Host.Press(KeyCode.LeftShift);
                w.Frames(2);
                // With shift held the base 20 is shown, then the split: the skill part is 16.7 -
                // 20 = -3.3, and effects are +0 because nothing else changes the cost here.
                string held = line + " <color=yellow>(20)</color> <color=#00BDFF>skill -3.3, effects +0</color>";
                Assert.Equal(held, tip.text);
                Assert.Equal(held, desc.text);

                w.Set("14 - Skill Breakdown", "Enabled", "false");
                w.Frames(5 * 60 + 1);
                // Switching off must give the tooltip back the game's line.
                Assert.Equal(line, tip.text);
            }
        }

        [Fact]
        public void FullContainerViewShowsEveryRow()
        {
            using (var w = new World("[28 - Full Container View]\nEnabled = true\nSmallest scale = 0.9\nLog = true\n"))
            {
                var screen = Screen();
                var gui = Gui();
                // The gui starts disabled so that the first enabled frame counts as the container
                // opening.
                gui.enabled = false;
                // Top edge at y 40, 540 above the screen's bottom, less the margin: room 540.
                var panel = gui.m_container = Ui("Container", screen, 0.5f, 1f, 600f, 340f, 0f, -500f);
                var grid = gui.m_containerGrid = Ui("Grid", panel, 0.5f, 0.5f, 560f, 300f, 0f, 0f).gameObject.AddComponent<InventoryGrid>();
                var bar = Ui("Scrollbar", panel, 1f, 0.5f, 10f, 300f, 0f, 0f);
                grid.m_scrollbar = bar;
                grid.m_height = 7;
                // The scroll of 100 must go back to 0 once every row fits.
                grid.m_scroll = 100f;
                w.Frames(1);

                // 300 / 70 shows 4 rows: 3 more make 550, scaled to 540 / 550.
                gui.enabled = true;
                w.Frames(1);
                // With rows 70 high, 300 / 70 shows 4 of 7 rows. The 3 missing rows add 210, so
                // the panel is 550 high and the scrollbar 510, and the scale 540 / 550 ≈ 0.982 is
                // logged as 98 %.
                Assert.Equal(new Vector2(600f, 550f), panel.sizeDelta);
                Assert.Equal(540f / 550f, panel.localScale.y, 4);
                Assert.Equal(new Vector2(10f, 510f), bar.sizeDelta);
                Assert.Equal(0f, grid.m_scroll);
                Assert.True(w.Logged("Full Container View: 7 rows -> panel 550 high (+210) at 98 %, room 540."));

                // 12 rows would need 0.6, below 0.9: full size, 2 more rows.
                grid.m_height = 12;
                w.Frames(1);
                // The 8 missing rows would make 900, and 540 / 900 = 0.6 is below the smallest
                // scale. The scale stays 1 and only whole rows that fit are added: (540 - 340) /
                // 70 ≈ 2.86 gives 2, so the panel is 480 high.
                Assert.Equal(new Vector2(600f, 480f), panel.sizeDelta);
                Assert.Equal(1f, panel.localScale.y);

                gui.enabled = false;
                w.Frames(1);
                // Closing the inventory must restore the panel to 600 × 340 and the scrollbar to
                // 300.
                Assert.Equal(new Vector2(600f, 340f), panel.sizeDelta);
                Assert.Equal(new Vector2(10f, 300f), bar.sizeDelta);
                Assert.True(w.Logged("Full Container View: panel back to the game's size."));

                gui.enabled = true;
                w.Frames(1);
                Assert.Equal(new Vector2(600f, 480f), panel.sizeDelta);
                w.Set("28 - Full Container View", "Enabled", "false");
                w.Frames(5 * 60 + 1);
                // Switching the module off while the gui is open must also restore the game's
                // panel size.
                Assert.Equal(new Vector2(600f, 340f), panel.sizeDelta);
            }
        }

        [Fact]
        public void HdTerrainLanguageSetsTheFlagOnTheLocalizedName()
        {
            // Reads the private static HdGuid by reflection, so the test registers the same key
            // the module looks for in Chainloader.PluginInfos.
            string guid = (string)typeof(Plugin).Assembly.GetType("VanillaFix.HdTerrainLanguage")
                .GetField("HdGuid", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (var w = new World("[24 - HD Terrain Language]\nEnabled = true\nLog = true\n"))
            {
                Chainloader.PluginInfos[guid] = new PluginInfo();
                // The German translation of $biome_deepnorth is the text the minimap's small biome
                // label is compared against.
                Localization.instance = new Localization { m_language = "German" };
                Localization.instance.m_translations["$biome_deepnorth"] = "Tiefer Norden";
                var label = (Minimap.instance = Add<Minimap>("Minimap")).m_biomeNameSmall = Add<TMP_Text>("Biome");
                label.text = "Tiefer Norden";
                int flag = Shader.PropertyToID("_InDeepNorth");
                w.Frames(1);
                Assert.Equal(1f, Shader.GetGlobalFloat(flag));
                // The flag is zeroed by hand and then set again on the next frame while the label
                // still names the Deep North.
                Shader.SetGlobalFloat(flag, 0f);
                w.Frames(1);
                Assert.Equal(1f, Shader.GetGlobalFloat(flag));
                Assert.True(w.Logged("HD Terrain Language: the minimap shows the Deep North."));

                label.text = "Berge";
                w.Frames(30);
                // After 30 frames with another biome name, a hand-set 0 must no longer be
                // overwritten.
                Shader.SetGlobalFloat(flag, 0f);
                w.Frames(1);
                Assert.Equal(0f, Shader.GetGlobalFloat(flag));
                Assert.True(w.Logged("HD Terrain Language: the minimap no longer shows the Deep North."));
            }
            // This world adds no PluginInfo and expects the "not loaded" message exactly once
            // across 60 frames.
            using (var w = new World("[24 - HD Terrain Language]\nEnabled = true\n"))
            {
                w.Frames(60);
                Assert.Equal(1, w.Count("is not loaded. The module does nothing."));
            }
        }
    }
}
