/*
 * Adds a chat command to the game's terminal table and answers it by turning the local character
 * toward the nearest chest holding a named item, then speaking a line. Every game type, field and
 * method is found by reflection. Run polls once a second: it resolves the reflected members once,
 * then keeps the command registered under the configured name, registering again when the name
 * changes and refusing a name that is already taken. When the command fires, OnCommand passes the
 * typed text to Seek, which checks the player is in a base, maps the text to item tokens through
 * Items and scans nearby pieces for accessible chests that Holds a wanted token. Line picks the
 * text, Say speaks it, and OnDisable removes only this module's own table entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // A /seek chat command that points the local player's character at the
    // nearest base chest holding a named item. It does not move the character,
    // pick anything up or touch the inventory: it only turns the body toward
    // the chest and says how far away it is, sideways. So it is off by
    // default, as a gift to try, not a correction of the game.
    //
    // Everything the game exposes is reached by name (Types, FieldInfo,
    // MethodInfo, Enum.Parse): nothing references a game class at compile
    // time.
    internal sealed class ChestFinder : Module
    {
        /// <summary>
        /// Auto reads the game's selected language on every line, so changing the game language
        /// takes effect at once; Custom falls back to English for each line left blank.
        /// </summary>
        public enum LineSet { Auto, English, Japanese, Custom }

        const string DefaultCommand = "seek";

        /// <summary>
        /// These index s_english, s_japanese and m_custom, so all three must keep five entries in
        /// this exact order, or Line reads the wrong text or runs past the end.
        /// </summary>
        const int Found = 0, FoundMore = 1, NotFound = 2, Unknown = 3, OutsideBase = 4;

        // Index-matched with the constants above. Placeholders: {item} is
        // the item's name as the game itself shows it, {distance} an integer
        // number of metres.
        static readonly string[] s_english = { "{item}... {distance}m ahead...?",
                                               "{item}... {distance}m ahead... maybe more around...",
                                               "{item}... doesn't seem to be here...",
                                               "...?",
                                               "I can't look for things here..." };
        /// <summary>
        /// Same five slots, same order as s_english.
        /// </summary>
        static readonly string[] s_japanese = { "{item}……{distance}m先……？",
                                                "{item}……{distance}m先……他にもありそう……",
                                                "{item}……ここにはなさそう……",
                                                "……？",
                                                "ここでは探せない……" };

        ConfigEntry<string> m_command;
        ConfigEntry<float> m_radius;
        ConfigEntry<LineSet> m_lines;
        /// <summary>
        /// Filled by BindSettings in line-constant order, so m_custom[NotFound] is the not-found
        /// line.
        /// </summary>
        ConfigEntry<string>[] m_custom;
        ConfigEntry<bool> m_log;

        public override string Title { get { return "Chest Finder"; } }
        protected override string Section { get { return "21 - Chest Finder"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get
            {
                return "A bonus, not a fix. Inside your base, type /seek and an item's name in chat (/seek Wood): " +
                    "your character turns toward the nearest chest within \"Search radius\" that holds it and says how " +
                    "far it is, sideways only. Only chests that players built, that you may open and that stand inside " +
                    "a base; ground items, smelters and the like are not searched. Off by default.";
            }
        }

        /// <summary>
        /// Run, Seek and Line read these entries without null checks, so they depend on the entries
        /// having been bound here first.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            m_command = cfg.Bind(Section, "Command", DefaultCommand,
                "The chat command, typed after a slash and followed by an ASCII space: /seek Wood. One word. " +
                "A name the game or another mod already uses is not taken over (\"find\" is the game's own).");
            // The range limits what the configuration accepts; Seek also clamps the value to
            // 20–40, so an out-of-range value in the file still cannot widen or narrow the search.
            m_radius = cfg.Bind(Section, "Search radius", 30f,
                new ConfigDescription("How far from you chests are searched (m, straight-line distance). Only chests that " +
                "stand inside a player base count, whatever this radius.", new AcceptableValueRange<float>(20f, 40f)));
            m_lines = cfg.Bind(Section, "Lines", LineSet.Auto,
                "What your character says. Auto: the built-in Japanese lines when the game is in Japanese, " +
                "the English ones otherwise. English, Japanese: always those. Custom: your own lines below, in any language.");

            // names and texts match each other by index and match the line constants, so each
            // bound entry lines up with the slot Line reads.
            string[] names = { "Custom line - found", "Custom line - found, more", "Custom line - not found",
                               "Custom line - unknown item", "Custom line - outside a base" };
            string[] texts =
            {
                "Said when one chest in range holds the item. {item} becomes the item's name as the game shows it " +
                "(never the text you typed), {distance} the distance in metres.",
                "Said when more chests in range hold it; {item} and {distance} are those of the nearest one.",
                "Said when no chest in range holds the item; {item} as above.",
                "Said when no item has that name, or the item cannot be stored in a chest.",
                "Said when you are outside a player base."
            };
            m_custom = new ConfigEntry<string>[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // An empty default is what Line treats as "use the English line"; the description
                // quotes that English line so the user sees what is replaced.
                m_custom[i] = cfg.Bind(Section, names[i], "", texts[i] +
                    " Used with Lines = Custom; left empty, the English line is used. English: \"" + s_english[i] + "\"");
            }
            m_log = cfg.Bind(Section, "Log", false,
                "Log each search: the items the name matched, the chests in range and the result.");
        }

        // ---- the game, by reflection ----

        Type tPlayer, tContainer, tShip, tVagon, tIncinerator, tItemDrop, tObjectDB, tLocalization, tChat, tPieceList;
        FieldInfo fCommands, fArgsAll, fItemData, fShared, fName, fItemType, fItems;
        ConstructorInfo cCommand;
        MethodInfo mInsideArea, mAllInRadius, mIsPlaced, mCheckAccess, mGetInventory, mGetAllItems,
                   mLocalize, mLanguage, mSendText, mPlayerID, mSetLookDir, mFace, mAttached;
        /// <summary>
        /// Boxed enum values of game types, built once in Resolve: two are passed back into
        /// reflected calls and one is compared with Equals in Items.
        /// </summary>
        object m_playerBase, m_talkNormal, m_customization;
        /// <summary>
        /// A Terminal+ConsoleEvent delegate bound to this instance's OnCommand, handed to the
        /// command's constructor.
        /// </summary>
        Delegate m_handler;
        /// <summary>
        /// Set only after every lookup succeeds; until then Run calls Resolve again on each tick.
        /// </summary>
        bool m_resolved;
        object m_registered;        // our Terminal.ConsoleCommand, if registered
        string m_registeredKey;     // ...and the exact (lower-case) name it was built with
        string m_refusedKey;        // a name we chose not to take over (already used), logged once
        /// <summary>
        /// The realtime value before which Run does nothing.
        /// </summary>
        float m_nextTick;

        /// <summary>
        /// Returns true once every needed type, member, enum value and the handler delegate are in
        /// hand. If Terminal, Player or Chat cannot be found, it returns false without reporting;
        /// other gaps are reported together through Broken.
        /// </summary>
        bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }

            Type tTerminal = R.Type("Terminal");
            Type tCommand = R.Type("Terminal+ConsoleCommand");
            Type tEvent = R.Type("Terminal+ConsoleEvent");
            Type tArgs = R.Type("Terminal+ConsoleEventArgs");
            Type tEffectArea = R.Type("EffectArea");
            Type tEffectAreaType = R.Type("EffectArea+Type");
            Type tPiece = R.Type("Piece");
            Type tInventory = R.Type("Inventory");
            Type tItemData = R.Type("ItemDrop+ItemData");
            Type tShared = R.Type("ItemDrop+ItemData+SharedData");
            Type tItemType = R.Type("ItemDrop+ItemData+ItemType");
            Type tTalkerType = R.Type("Talker+Type");
            Type tCharacter = R.Type("Character");

            tPlayer = R.Type("Player");
            tContainer = R.Type("Container");
            tShip = R.Type("Ship");
            tVagon = R.Type("Vagon");
            tIncinerator = R.Type("Incinerator");
            tItemDrop = R.Type("ItemDrop");
            tObjectDB = R.Type("ObjectDB");
            tLocalization = R.Type("Localization");
            tChat = R.Type("Chat");
            if (tTerminal == null || tPlayer == null || tChat == null)
            {
                return false;
            }

            // Everything below is resolved first and reported together: which
            // members this game build lacks is then one line in the log, and
            // the module stays off instead of failing part-way on each question.
            fCommands = R.Field(tTerminal, "commands");
            fArgsAll = R.Field(tArgs, "ArgsAll");
            fItemData = R.Field(tItemDrop, "m_itemData");
            fShared = R.Field(tItemData, "m_shared");
            fName = R.Field(tShared, "m_name");
            fItemType = R.Field(tShared, "m_itemType");
            fItems = R.Field(tObjectDB, "m_items");
            // The constructor taking (string, string, ConsoleEvent, ...).
            if (tCommand != null)
            {
                // Takes the first constructor whose first three parameters are (string, string,
                // ConsoleEvent); Run fills any further parameters with false for bool and null for
                // everything else.
                foreach (ConstructorInfo c in tCommand.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ParameterInfo[] ps = c.GetParameters();
                    if (ps.Length >= 3 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string) &&
                        ps[2].ParameterType == tEvent)
                    {
                        cCommand = c;
                        break;
                    }
                }
            }
            // Looked up only when the nested area type exists, so a missing type surfaces as this
            // method missing in the report below.
            mInsideArea = tEffectAreaType != null ? R.Method(tEffectArea, "IsPointInsideArea", typeof(Vector3), tEffectAreaType, typeof(float)) : null;
            if (tPiece != null)
            {
                // GetAllPiecesInRadius fills a list the caller supplies, so the closed List<Piece>
                // type is kept for Seek to create that list with Activator.
                tPieceList = typeof(System.Collections.Generic.List<>).MakeGenericType(tPiece);
                mAllInRadius = R.Method(tPiece, "GetAllPiecesInRadius", typeof(Vector3), typeof(float), tPieceList);
            }
            mIsPlaced = R.Method(tPiece, "IsPlacedByPlayer");
            mCheckAccess = R.Method(tContainer, "CheckAccess", typeof(long));
            mGetInventory = R.Method(tContainer, "GetInventory");
            mGetAllItems = R.Method(tInventory, "GetAllItems");
            mLocalize = R.Method(tLocalization, "Localize", typeof(string));
            mLanguage = R.Method(tLocalization, "GetSelectedLanguage");
            mSendText = tTalkerType != null ? R.Method(tChat, "SendText", tTalkerType, typeof(string)) : null;
            mPlayerID = R.Method(tPlayer, "GetPlayerID");
            mSetLookDir = R.Method(tCharacter, "SetLookDir", typeof(Vector3), typeof(float));
            mFace = R.Method(tPlayer, "FaceLookDirection");
            mAttached = R.Method(tPlayer, "IsAttached");
            var missing = R.Missing(
                fCommands, "Terminal.commands",
                cCommand, "Terminal.ConsoleCommand(string, string, ConsoleEvent, ...)",
                fArgsAll, "ConsoleEventArgs.ArgsAll",
                fItemData, "ItemDrop.m_itemData", fShared, "ItemData.m_shared", fName, "SharedData.m_name",
                fItemType, "SharedData.m_itemType", fItems, "ObjectDB.m_items",
                mInsideArea, "EffectArea.IsPointInsideArea", mAllInRadius, "Piece.GetAllPiecesInRadius",
                mIsPlaced, "Piece.IsPlacedByPlayer", mCheckAccess, "Container.CheckAccess(long)",
                mGetInventory, "Container.GetInventory", mGetAllItems, "Inventory.GetAllItems",
                mLocalize, "Localization.Localize(string)", mLanguage, "Localization.GetSelectedLanguage",
                mSendText, "Chat.SendText(Talker.Type, string)", mPlayerID, "Player.GetPlayerID",
                mSetLookDir, "Character.SetLookDir(Vector3, float)", mFace, "Player.FaceLookDirection",
                mAttached, "Player.IsAttached");
            if (missing != null)
            {
                Broken(missing);
                return false;
            }
            try
            {
                // Any failure building or parsing these three values makes the module report
                // itself broken and stop resolving for this call.
                m_playerBase = Enum.ToObject(tEffectAreaType, 4);
                m_talkNormal = Enum.Parse(tTalkerType, "Normal");
                m_customization = Enum.Parse(tItemType, "Customization");
            }
            catch (Exception)
            {
                Broken("Talker.Type.Normal, MessageHud.MessageType.Center or ItemType.Customization");
                return false;
            }
            // OnCommand is private, hence NonPublic; CreateDelegate binds it to this instance and
            // throws if its signature does not fit ConsoleEvent, which is caught and reported.
            MethodInfo handler = typeof(ChestFinder).GetMethod("OnCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                m_handler = Delegate.CreateDelegate(tEvent, this, handler);
            }
            catch (Exception)
            {
                m_handler = null;
            }
            if (m_handler == null)
            {
                Broken("a Terminal.ConsoleEvent for the command");
                return false;
            }
            m_resolved = true;
            return true;
        }

        // ---- the command ----

        protected override void Run()
        {
            // Checked once a second.
            float now = Time.realtimeSinceStartup;
            // realtimeSinceStartup keeps advancing while the game's time scale is zero, so the
            // check still runs when the game is paused.
            if (now < m_nextTick)
            {
                return;
            }
            m_nextTick = now + 1f;
            if (!Resolve())
            {
                return;
            }
            // commands is a static field, read with a null target; the command is registered into
            // this dictionary.
            var commands = fCommands.GetValue(null) as System.Collections.IDictionary;
            if (commands == null)
            {
                return;
            }
            string name = (m_command.Value ?? "").Trim();
            string key = name.ToLower();
            // Nothing to do while the name is unchanged and the table still maps it to our own
            // object. If another mod replaced or removed the entry, this falls through and
            // registers again. Example: Command changed from "seek" to "look" gives key "look",
            // which differs from m_registeredKey "seek", so the old entry is dropped and a new one
            // is built.
            if (key == m_registeredKey && m_registered != null && ReferenceEquals(commands[key], m_registered))
            {
                return;
            }

            // Unregister always clears the remembered entry, so an empty name or one containing a
            // space leaves no command registered at all.
            Unregister(commands);
            if (key.Length == 0 || key.IndexOf(' ') >= 0)
            {
                return;
            }
            // Without m_refusedKey this warning would be logged every second; it is logged once
            // per refused name, and it is logged again only after another name has been refused or
            // registered.
            if (commands.Contains(key))
            {
                if (key != m_refusedKey)
                {
                    m_refusedKey = key;
                    Plugin.Log.LogWarning("Chest Finder: the command \"" + name + "\" is already used by the game or " +
                        "another mod; choose another name under Command.");
                }
                return;
            }
            // Sized to the constructor's full parameter list; the first three slots are filled
            // below.
            object[] args = new object[cCommand.GetParameters().Length];
            ParameterInfo[] ps = cCommand.GetParameters();
            for (int i = 3; i < ps.Length; i++)
            {
                args[i] = ps[i].ParameterType == typeof(bool) ? (object)false : null;
            }
            args[0] = name;
            args[1] = "[item name] - turn toward the nearest chest in your base that holds the item (Vanilla Fix)";
            args[2] = m_handler;
            // Nothing is written into the table here; the check at the top of the next tick
            // compares commands[key] with this object.
            m_registered = cCommand.Invoke(args);
            m_registeredKey = key;
            m_refusedKey = null;
        }

        // The command is taken back off the table when this module stops.
        protected override void OnDisable()
        {
            // Before a successful Resolve nothing was ever registered, so there is nothing to
            // remove.
            if (!m_resolved)
            {
                return;
            }
            var commands = fCommands.GetValue(null) as System.Collections.IDictionary;
            if (commands != null)
            {
                Unregister(commands);
            }
        }

        /// <summary>
        /// Only removes the entry when the table still holds our exact object under our key, then
        /// forgets it either way.
        /// </summary>
        void Unregister(System.Collections.IDictionary commands)
        {
            // Only what we registered: another mod or the game reusing the
            // name is left alone.
            if (m_registered != null && m_registeredKey != null && commands.Contains(m_registeredKey) &&
                ReferenceEquals(commands[m_registeredKey], m_registered))
            {
                commands.Remove(m_registeredKey);
            }
            m_registered = null;
            m_registeredKey = null;
        }

        // Called by the game's terminal with the command's ConsoleEventArgs.
        void OnCommand(object args)
        {
            try
            {
                if (!Enabled)
                {
                    return;
                }
                Seek(((fArgsAll.GetValue(args) as string) ?? "").Trim());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Chest Finder: " + e);
            }
        }

        /// <summary>
        /// Order of checks: the player must be in a base, then the query must name items, then
        /// chests in range are scanned; each failing step speaks its own line and stops.
        /// </summary>
        void Seek(string query)
        {
            Component player = R.LocalPlayer();
            if (player == null)
            {
                return;
            }
            Vector3 here = player.transform.position;
            // A null result from IsPointInsideArea is read as "not in a player base"; the same
            // test is applied later to each chest that holds a match.
            if (mInsideArea.Invoke(null, new object[] { here, m_playerBase, 0f }) == null)
            {
                Say(Line(OutsideBase, 0, null));
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Chest Finder: \"" + query + "\" - not inside a player base.");
                }
                return;
            }
            // An empty query skips the item scan and ends at the unknown-item line.
            Dictionary<string, string> wanted = query.Length == 0 ? new Dictionary<string, string>() : Items(query);
            if (wanted.Count == 0)
            {
                Say(Line(Unknown, 0, null));
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Chest Finder: \"" + query + "\" - no item by that name.");
                }
                return;
            }
            float radius = Mathf.Clamp(m_radius.Value, 20f, 40f);
            string within = " within " + radius.ToString("0.#", CultureInfo.InvariantCulture) + " m";
            // Activator builds the List<Piece> that GetAllPiecesInRadius fills in place.
            System.Collections.IList pieces = (System.Collections.IList)Activator.CreateInstance(tPieceList);
            mAllInRadius.Invoke(null, new object[] { here, radius, pieces });
            // The player ID is passed to CheckAccess, so only chests this player may open are
            // counted.
            long uid = (long)mPlayerID.Invoke(player, null);

            Transform nearest = null;
            string nearestName = null;
            float nearestDistance = float.MaxValue;
            // inside counts accessible chests whatever they hold, outside counts holding chests
            // that stand outside a base, and found counts holding chests inside one; only found
            // chests can be nearest.
            int found = 0, inside = 0, outside = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                Component piece = pieces[i] as Component;
                if (piece == null || !(bool)mIsPlaced.Invoke(piece, null))
                {
                    continue;
                }
                GameObject go = piece.gameObject;
                // Not chests on ships or carts.
                if (tShip != null && go.GetComponent(tShip) != null || tVagon != null && go.GetComponent(tVagon) != null)
                {
                    continue;
                }
                Component container = go.GetComponent(tContainer);
                if (container == null)
                {
                    continue;
                }
                // Checked after the Container test: a piece with both Container and Incinerator
                // components is skipped.
                if (tIncinerator != null && go.GetComponent(tIncinerator) != null)
                {
                    continue;
                }
                if (!(bool)mCheckAccess.Invoke(container, new object[] { uid }))
                {
                    continue;
                }
                inside++;
                object inventory = mGetInventory.Invoke(container, null);
                // Holds returns the matched item's display label; the base test below runs only
                // for chests that hold a match.
                string item = inventory != null ? Holds(inventory, wanted) : null;
                if (item == null)
                {
                    continue;
                }
                if (mInsideArea.Invoke(null, new object[] { container.transform.position, m_playerBase, 0f }) == null)
                {
                    outside++;
                    continue;
                }
                found++;
                float distance = Vector3.Distance(here, container.transform.position);
                // The strict comparison keeps the earlier of two equally distant chests in list
                // order.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = container.transform;
                    nearestName = item;
                }
            }
            if (nearest == null)
            {
                // Names the Closest of all wanted labels. Example: a query matching "Wood" and
                // "Fine wood" names "Wood", because it is shorter.
                Say(Line(NotFound, 0, Closest(wanted.Values)));
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Chest Finder: \"" + query + "\" (" + wanted.Count + " item(s)) - none in " + inside +
                        " chest(s)" + within + (outside > 0 ? " (" + outside + " holding it stand outside a base)" : "") + ".");
                }
                return;
            }

            // Straight across to the chest, sideways only: the view is taken at
            // the character's height.
            Vector3 ahead = nearest.position - here;
            // Dropping the height makes the spoken distance horizontal. Example: a chest 3 m
            // across, 4 m along and 5 m up gives ahead (3, 0, 4), magnitude 5, so "5m", while the
            // log's straight-line distance is about 7.1 m.
            ahead.y = 0f;
            // At least 1, so a chest almost straight above says 1 m rather than 0.
            int metres = Mathf.Max(1, Mathf.RoundToInt(ahead.magnitude));
            // 0.04 is 0.2 m squared; closer than that horizontally, no direction is set, but the
            // line is still spoken.
            if (ahead.sqrMagnitude > 0.04f)
            {
                mSetLookDir.Invoke(player, new object[] { ahead.normalized, 0f });
                // While attached, the body is left as it is.
                if (!(bool)mAttached.Invoke(player, null))
                {
                    mFace.Invoke(player, null);
                }
            }
            // Two or more holding chests inside a base choose FoundMore, still naming the nearest
            // chest's item and distance.
            Say(Line(found > 1 ? FoundMore : Found, metres, nearestName));
            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Chest Finder: \"" + query + "\" (" + wanted.Count + " item(s)) - " + nearestName + " in " +
                    found + " of " + inside + " chest(s)" + within + (outside > 0 ? " (" + outside + " more outside a base)" : "") +
                    "; nearest " + nearestDistance.ToString("0.0", CultureInfo.InvariantCulture) + " m, " + metres + " m sideways.");
            }
        }

        // The items whose localized name, or prefab name, equals the query;
        // failing that, every item whose localized name contains it (both
        // folded the same way). Keyed by the item's name token, valued by the
        // name as the game shows it.
        Dictionary<string, string> Items(string query)
        {
            // Keyed by item token, so an item matched twice appears once; exact matches win
            // outright over partial ones.
            var exact = new Dictionary<string, string>();
            var partial = new Dictionary<string, string>();
            object objectDB = R.Instance(tObjectDB);
            object localization = R.Instance(tLocalization);
            System.Collections.IList items = objectDB != null ? fItems.GetValue(objectDB) as System.Collections.IList : null;
            if (items == null || localization == null)
            {
                // With no ObjectDB item list or no localization there is nothing to match, and
                // Seek speaks the unknown-item line.
                return exact;
            }
            string wanted = Norm(query);
            for (int i = 0; i < items.Count; i++)
            {
                GameObject prefab = items[i] as GameObject;
                if (prefab == null)
                {
                    continue;
                }
                Component itemDrop = prefab.GetComponent(tItemDrop);
                if (itemDrop == null)
                {
                    continue;
                }
                object data = fItemData.GetValue(itemDrop);
                object shared = data != null ? fShared.GetValue(data) : null;
                string key = shared != null ? fName.GetValue(shared) as string : null;
                if (string.IsNullOrEmpty(key) || fItemType.GetValue(shared).Equals(m_customization))
                {
                    continue;   // Not a storable item
                }
                string display = mLocalize.Invoke(localization, new object[] { key }) as string;
                string label = (display ?? "").Trim();
                string name = Norm(label);
                if (label.Length == 0)
                {
                    continue;
                }
                // The prefab name counts only for an exact match, never for a partial one.
                // Example: query "wood" exactly matches the label "Wood", so "Fine wood" is
                // dropped; query "woo" has no exact match, so both come back.
                if (name == wanted || Norm(prefab.name) == wanted)
                {
                    exact[key] = label;
                }
                else if (name.Contains(wanted))
                {
                    partial[key] = label;
                }
            }
            return exact.Count > 0 ? exact : partial;
        }

        // Never null.
        static string Norm(string s)
        {
            // Invariant lowercasing, so matching does not depend on the machine's culture.
            return (s ?? "").Trim().ToLowerInvariant();
        }

        // The shortest name, ties broken ordinally, so the answer does not
        // change with the order the names come in.
        static string Closest(System.Collections.Generic.IEnumerable<string> names)
        {
            // Empty input returns null; Line then puts an empty string where {item} stood.
            string best = null;
            foreach (string name in names)
            {
                if (best == null || name.Length < best.Length || name.Length == best.Length && string.CompareOrdinal(name, best) < 0)
                {
                    best = name;
                }
            }
            return best;
        }

        // The item's name as the game shows it. Every matching stack counts,
        // wherever it sits in the chest; among the matches, the one Closest
        // picks.
        string Holds(object inventory, Dictionary<string, string> wanted)
        {
            // Tokens are compared as the game stores them, ordinally and without Norm, so a chest
            // item matches only an ObjectDB token spelled identically.
            System.Collections.IList all = mGetAllItems.Invoke(inventory, null) as System.Collections.IList;
            if (all == null)
            {
                return null;
            }
            System.Collections.Generic.List<string> held = null;
            for (int i = 0; i < all.Count; i++)
            {
                object item = all[i];
                object shared = item != null ? fShared.GetValue(item) : null;
                string key = shared != null ? fName.GetValue(shared) as string : null;
                string label;
                if (key != null && wanted.TryGetValue(key, out label))
                {
                    if (held == null)
                    {
                        held = new System.Collections.Generic.List<string>();
                    }
                    held.Add(label);
                }
            }
            return held == null ? null : Closest(held);
        }

        /// <summary>
        /// which must be one of the five line constants. Custom text that is empty or only
        /// whitespace falls back to English; other Custom text is used untrimmed. {distance} is
        /// written with invariant digits.
        /// </summary>
        string Line(int which, int metres, string item)
        {
            LineSet set = m_lines.Value;
            string text = null;
            if (set == LineSet.Custom)
            {
                string value = m_custom[which].Value;
                text = value != null && value.Trim().Length > 0 ? value : null;
            }
            else if (set == LineSet.Japanese || (set == LineSet.Auto && IsJapanese()))
            {
                text = s_japanese[which];
            }
            if (text == null)
            {
                text = s_english[which];
            }
            return text.Replace("{item}", item ?? "").Replace("{distance}", metres.ToString(CultureInfo.InvariantCulture));
        }

        bool IsJapanese()
        {
            object localization = R.Instance(tLocalization);
            // Compares the selected-language string exactly with "Japanese"; without localization
            // the lines stay English.
            return localization != null && mLanguage.Invoke(localization, null) as string == "Japanese";
        }

        void Say(string text)
        {
            // If there is no chat instance, nothing is said and no error is raised; the Normal
            // talker type is used for every line.
            object chat = R.Instance(tChat);
            if (chat != null)
            {
                mSendText.Invoke(chat, new object[] { m_talkNormal, text });
            }
        }
    }
}
