/*
 * Tests the /seek chat command of the Chest Finder module. The command must find the nearest chest
 * holding the item that the local player may open, turn the player toward it and answer in the
 * English, Japanese or custom lines picked by the Lines key. The helpers register an item in
 * ObjectDB with a translation and place a chest with a given owner and one item, and the player
 * stays at the origin inside a 25 m player base.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaFix.Tests
{
    public class ChatTests
    {
        [Fact]
        public void SeekTurnsTowardTheNearestChestHoldingTheItem()
        {
            using (var w = new World("[21 - Chest Finder]\nEnabled = true\n"))
            {
                Player player = new GameObject("Player").AddComponent<Player>();
                player.m_playerID = 7;
                Player.m_localPlayer = player;
                Chat chat = Chat.instance = new GameObject("Chat").AddComponent<Chat>();
                ObjectDB.instance = new GameObject("ObjectDB").AddComponent<ObjectDB>();
                Localization.instance = new Localization();
                ItemDrop.ItemData wood = Item("Wood");
                Item("Stone");
                var area = new GameObject("Base").AddComponent<EffectArea>();
                area.m_type = EffectArea.Type.PlayerBase;
                var zone = area.gameObject.AddComponent<SphereCollider>();
                zone.radius = 25f;
                area.m_collider = zone;
                EffectArea.s_allAreas.Add(area);
                // An owner-0 chest 5 m away at (3, 0, 4) lies in direction (0.6, 0, 0.8), the
                // direction both look and forward are checked against.
                Chest(new Vector3(3f, 0f, 4f), 0, wood);
                Chest(new Vector3(-1f, 0f, 1f), 99, wood);   // nearer, but not the player's to open
                w.Frames(2);

                // With a single usable chest the line ends in "...?".
                Assert.True(chat.TryRunCommand("/seek Wood"));
                Assert.Equal("Wood... 5m ahead...?", chat.m_sent.Last());
                Assert.True(player.m_lookDir == new Vector3(0.6f, 0f, 0.8f));
                Assert.True(player.transform.forward == new Vector3(0.6f, 0f, 0.8f));
                // A second usable chest 12 m away adds "maybe more around" to the line, while the
                // player still turns to the 5 m one.
                Chest(new Vector3(0f, 0f, -12f), 0, wood);
                chat.TryRunCommand("/seek wood");
                Assert.Equal("Wood... 5m ahead... maybe more around...", chat.m_sent.Last());
                chat.TryRunCommand("/seek Stone");
                Assert.Equal("Stone... doesn't seem to be here...", chat.m_sent.Last());
                chat.TryRunCommand("/seek Gold");
                chat.TryRunCommand("/seek");
                // Entries 3 and 4 of the sent list come from the unknown item Gold and the bare
                // command, and both are answered "...?".
                Assert.Equal(new[] { "...?", "...?" }, chat.m_sent.Skip(3));
                // At x 60 the player is outside the 25 m base sphere, so the search is refused.
                player.transform.position = new Vector3(60f, 0f, 0f);
                chat.TryRunCommand("/seek Wood");
                Assert.Equal("I can't look for things here...", chat.m_sent.Last());
                player.transform.position = Vector3.zero;

                w.Set("21 - Chest Finder", "Lines", "Japanese");
                w.Frames(6, 1f);
                chat.TryRunCommand("/seek Wood");
                Assert.Equal("Wood……5m先……他にもありそう……", chat.m_sent.Last());
                w.Set("21 - Chest Finder", "Lines", "Custom");
                w.Set("21 - Chest Finder", "Custom line - not found", "No {item} here.");
                w.Frames(6, 1f);
                chat.TryRunCommand("/seek Stone");
                chat.TryRunCommand("/seek Wood");
                // Skip(7) leaves the two custom-mode lines. Only the not-found line was replaced,
                // so the found line keeps its English text.
                Assert.Equal(new[] { "No Stone here.", "Wood... 5m ahead... maybe more around..." }, chat.m_sent.Skip(7));

                w.Set("21 - Chest Finder", "Enabled", "false");
                w.Frames(6, 1f);
                // Switching off must remove "seek" from Terminal.commands, so TryRunCommand no
                // longer handles it and returns false.
                Assert.False(Terminal.commands.ContainsKey("seek"));
                Assert.False(chat.TryRunCommand("/seek Wood"));
            }
        }

        static ItemDrop.ItemData Item(string name)
        {
            var drop = new GameObject(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLower();
            Localization.instance.m_translations[drop.m_itemData.m_shared.m_name] = name;
            ObjectDB.instance.m_items.Add(drop.gameObject);
            return drop.m_itemData;
        }

        static void Chest(Vector3 at, long owner, ItemDrop.ItemData item)
        {
            var go = new GameObject("Chest");
            go.transform.position = at;
            // Every chest has creator 1 and the given owner. With player id 7, chests with owner 0
            // are found and the one with owner 99 is skipped.
            go.AddComponent<Piece>().m_creator = 1;
            var chest = go.AddComponent<Container>();
            chest.m_owner = owner;
            chest.m_inventory.m_inventory.Add(item);
        }
    }
}
