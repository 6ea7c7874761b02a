/*
 * Picks an avatar outfit at most four times a second from a fixed order of rules, and asks the
 * avatar mod's outfit controller to apply it once the same choice has been wanted for long enough.
 * The controller is found by reflection. Run drives everything: once a second it keeps the two
 * chat commands in the game's command table, then it resolves the game and controller members on
 * first use and calls Step. Step measures which bases the avatar is in, asks BedWanted or Wanted
 * for a name and a rule, and applies the name through a hold timer. Fields such as m_applied,
 * m_manual and m_wantName carry state from tick to tick, and Forget resets them whenever the
 * avatar or its controller changes. The chat handlers write bases and gear sets back into the
 * config entries that the rules read on later ticks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    /// <summary>
    /// Changes the outfit of your avatar by what you hold, by place and by time of day.
    /// </summary>
    /// <remarks>
    /// This is a bonus and changes your character. It needs <c>EnhancedValheimVRM</c> and asks its outfit controller to apply an outfit.
    /// </remarks>
    internal sealed class AutoOutfit : Module
    {
        /// <summary>
        /// Plugin key looked up in the chainloader's plugin table. When it is absent, ResolveVrm
        /// marks the avatar mod as missing, and nothing in this class sets that flag back.
        /// </summary>
        private const string VrmGuid = "com.rawrtastic.plugins.enhancedvalheimvrm";

        /// <summary>
        /// Default chat command words. They are the config defaults, and Description and the
        /// setting texts are built from these constants, not from the current setting.
        /// </summary>
        private const string DefaultCommand = "outfitbase";

        private const string DefaultGearCommand = "outfitgear";

        /// <summary>
        /// Number of bases. It sizes every per-base array, including m_inside, and sets the range
        /// the base command accepts, although its usage text writes 1-3 directly.
        /// </summary>
        private const int Bases = 3;

        // The number of gear sets.
        private const int GearSets = 10;

        /// <summary>
        /// Lower bound of a base radius. The config range, the clamps in InBase, Command and
        /// Status, and the check on a typed radius all use it together with MaxRadius.
        /// </summary>
        private const float MinRadius = 5f;

        private const float MaxRadius = 500f;

        /// <summary>
        /// Radius a new base entry gets in the config file. The base command keeps the current
        /// radius unless one is typed.
        /// </summary>
        private const float DefaultRadius = 30f;

        // A base ends this far past its radius.
        private const float ExitMargin = 5f;

        // The vertical range a base reaches from its center: a dungeon is far outside it.
        private const float HalfHeight = 500f;

        // A character above this height is in a dungeon; a base is not set there.
        private const float DungeonHeight = 3000f;

        // config
        private ConfigEntry<float> m_hold;

        /// <summary>
        /// Hold time for a change chosen by a gear-set rule. Step uses it when the rule name starts
        /// with "Gear " and clamps it to 0-10 s, so 0 means the outfit is applied on the first tick
        /// after the choice appears.
        /// </summary>
        private ConfigEntry<float> m_gearHold;

        /// <summary>
        /// When true, Effect spawns its prefabs at the character after each successful Apply.
        /// </summary>
        private ConfigEntry<bool> m_effect;

        /// <summary>
        /// Base command word. KeepCommand reads it again every second and registers the command
        /// under the new word when it changes.
        /// </summary>
        private ConfigEntry<string> m_command;

        /// <summary>
        /// When true, Wanted checks bases before the ship; when false, the ship comes first.
        /// </summary>
        private ConfigEntry<bool> m_baseFirst;

        /// <summary>
        /// When true, Step never calls BedWanted, so lying in a bed is treated like standing.
        /// </summary>
        private ConfigEntry<bool> m_noBed;

        private ConfigEntry<string> m_gearCommand;

        /// <summary>
        /// Per gear set: comma-separated item codes or shown names. GearNeeds parses the text and
        /// caches the result together with m_gearText.
        /// </summary>
        private ConfigEntry<string>[] m_gearItems;

        /// <summary>
        /// Per gear set: the outfit name. A set with an empty or unknown name falls through to the
        /// next set.
        /// </summary>
        private ConfigEntry<string>[] m_gearOutfit;

        /// <summary>
        /// Per base: the world name (empty matches any world), the center as "x, y, z" in invariant
        /// culture, and the day and night outfit names.
        /// </summary>
        private ConfigEntry<string>[] m_baseWorld, m_basePos, m_baseDay, m_baseNight;

        /// <summary>
        /// Per base radius in metres. It is clamped to MinRadius-MaxRadius each time it is read.
        /// </summary>
        private ConfigEntry<float>[] m_baseRadius;

        /// <summary>
        /// Ship outfits. ShipWanted uses them only while the game reports a local ship.
        /// </summary>
        private ConfigEntry<string> m_shipDay, m_shipNight;

        /// <summary>
        /// Last config rule in Wanted. When it is empty or unknown, the outfit the file marks as
        /// default is used.
        /// </summary>
        private ConfigEntry<string> m_default;

        /// <summary>
        /// Per biome, indexed like s_biomeKeys and s_biomeEnum, so all three arrays must keep the
        /// same order.
        /// </summary>
        private ConfigEntry<string>[] m_biomeDay, m_biomeNight;

        private ConfigEntry<bool> m_log;

        /// <summary>
        /// Registration state of the base command. ResolveCommand creates its handler and
        /// KeepCommand puts it into the game's table.
        /// </summary>
        private readonly ChatCommand m_baseCmd = new ChatCommand();

        /// <summary>
        /// Registration state of the gear command, handled the same way as m_baseCmd.
        /// </summary>
        private readonly ChatCommand m_gearCmd = new ChatCommand();

        // the item text of each gear set as last read; null: not read yet
        private readonly string[] m_gearText = new string[GearSets];

        /// <summary>
        /// Per gear set: one set of alternative codes for each listed item. The set matches only if
        /// every entry overlaps the held codes. Null means the set is unused or could not be
        /// parsed.
        /// </summary>
        private readonly List<HashSet<string>>[] m_gearNeeds = new List<HashSet<string>>[GearSets];

        // the item codes the avatar holds in the four hand slots
        private readonly HashSet<string> m_carried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // when the outfit names were last read from the avatar
        private float m_namesAt = -100f;

        // EVV

        private bool m_vrmChecked;

        /// <summary>
        /// Set once when the chainloader has no such plugin. From then on, ResolveVrm returns false
        /// at once on every call without searching again.
        /// </summary>
        private bool m_vrmMissing;

        /// <summary>
        /// True after all required controller members were found. From then on, ResolveVrm returns
        /// at once.
        /// </summary>
        private bool m_vrmResolved;

        private Type tController;

        /// <summary>
        /// Apply(string), CurrentName and Names are required. mDefault may stay null, and then
        /// FileDefault falls back to the first name seen.
        /// </summary>
        private MethodInfo mApply, mCurrent, mNames, mDefault;

        /// <summary>
        /// Optional: the controller's config field and the default outfit's name field. Only
        /// FileDefault uses them.
        /// </summary>
        private FieldInfo fConfig, fDefName;

        // game

        private bool m_gameResolved;

        /// <summary>
        /// Found by name. A missing m_loadingScreen on tHud only turns off the black-screen wait.
        /// </summary>
        private Type tZNet, tZNetScene, tHud;

        /// <summary>
        /// All required: ResolveGame returns false if any of them is missing.
        /// </summary>
        private MethodInfo mDead, mTeleporting, mInBed, mSleeping, mBiome, mIsDay, mLocalShip, mWorldName;

        /// <summary>
        /// Looks up the effect prefabs by name for Effect.
        /// </summary>
        private MethodInfo mGetPrefab;

        /// <summary>
        /// The HUD's loading-screen object. BlackScreen reports a black screen while this object is
        /// active.
        /// </summary>
        private FieldInfo fBlack;

        // the chat commands
        private bool m_commandResolved;

        /// <summary>
        /// The static Terminal.commands table, and the ArgsAll and Context fields of the event args
        /// handed to the handlers.
        /// </summary>
        private FieldInfo fCommands, fArgsAll, fContext;

        /// <summary>
        /// First ConsoleCommand constructor whose first three parameters are (string, string,
        /// ConsoleEvent). KeepCommand fills any further parameters with false or null.
        /// </summary>
        private ConstructorInfo cCommand;

        /// <summary>
        /// Writes a reply line into the terminal that ran the command. Tell uses it.
        /// </summary>
        private MethodInfo mAddString;

        // gear sets

        private bool m_gearChecked;

        /// <summary>
        /// Result of the one-time check. m_gearChecked stays false while the base types are not
        /// found yet, so the check runs again later.
        /// </summary>
        private bool m_gearOk;

        /// <summary>
        /// Hand slots: the right and left items, and the hidden ones that the setting texts
        /// describe as put away on the back.
        /// </summary>
        private FieldInfo fRightItem, fLeftItem, fHiddenRight, fHiddenLeft;

        /// <summary>
        /// m_dropPrefab gives the item code through the prefab name. m_shared and SharedData.m_name
        /// give the token that Localize turns into the shown name.
        /// </summary>
        private FieldInfo fDropPrefab, fGearShared, fItemName;

        /// <summary>
        /// The ObjectDB item list and the ItemData inside each ItemDrop prefab, both read by
        /// BuildNames.
        /// </summary>
        private FieldInfo fDbItems, fDropData;

        private Type tObjectDB, tLocalization, tItemDrop;

        private MethodInfo mLocalize;

        // item code or shown name -> item codes, and item code -> shown name
        private Dictionary<string, HashSet<string>> m_codesByName;

        /// <summary>
        /// Item code to shown name, used by Noted for chat answers. BuildNames replaces both maps
        /// together.
        /// </summary>
        private Dictionary<string, string> m_shownByCode;

        // What is in effect

        private Component m_controller, m_controllerPlayer;

        /// <summary>
        /// Outfit name the controller reported when it was found. FileDefault returns it when the
        /// file default cannot be read.
        /// </summary>
        private string m_firstName;

      // The outfit the game last showed on this avatar.
      private string m_applied;

      // Another mod changed it. Auto Outfit stops until the rule changes.
      private bool m_manual;

        /// <summary>
        /// Rule string that was in effect when another mod changed the outfit. Step waits until
        /// Wanted or BedWanted returns a different rule string.
        /// </summary>
        private string m_manualRule;

        // Holding time

        private string m_wantName, m_wantRule;

        /// <summary>
        /// Time.time at the moment m_wantName was first wanted. The hold time counts from here.
        /// </summary>
        private float m_wantSince;

        /// <summary>
        /// Outfit names cached from the controller, compared case-insensitive. Names refreshes them
        /// at most every 5 seconds, and Forget drops them.
        /// </summary>
        private HashSet<string> m_names;

        /// <summary>
        /// Real-time deadlines: rule tick every 0.25 s, controller search at most once per second,
        /// command check once per second.
        /// </summary>
        private float m_nextTick, m_nextSearch, m_nextCommandCheck;

        public override string Title { get { return "Auto Outfit"; } }

        protected override string Section { get { return "22 - Auto Outfit"; } }

        protected override bool DefaultOn { get { return false; } }

        protected override string Description
        {
            get
            {
                // The order given here follows Wanted. With "Bases have priority" on, the bases
                // come before the ship, and a bed in a base comes before every rule.
                return
                    "A bonus, not a fix. It needs EnhancedValheimVRM. It changes the outfit of your avatar by what you hold, by place " +
                    "and by time of day. The outfit changes when the same outfit is wanted for \"Hold time\" seconds (\"Gear hold time\" " +
                    "for gear sets). The first rule that matches decides: gear sets, ship, base 1, base 2, base 3, biome, default " +
                    "outfit. Type /" + DefaultCommand + " 1 in chat to make the spot where you stand base 1. Type /" + DefaultGearCommand +
                    " 1 and an outfit name to make what you hold gear set 1. " +
                    "Off by default.";
            }
        }

        /// <summary>
        /// Binds every setting once. Per-set and per-base entries are named from a 1-based number,
        /// so i = 0 gives "Gear 1 - items", and the rules and commands look the entries up by
        /// index.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg)
        {
            // Allowed range 0.5-10 s. Step clamps the value to the same range again when it reads
            // it.
            m_hold = cfg.Bind(Section, "Hold time", 3f, new ConfigDescription(
                "Seconds. The avatar's clothes change to a new outfit only after the same outfit has been wanted for this long. The count waits while the screen is black. So after loading, teleporting or sleeping, it starts when the screen is clear again. Gear sets use \"Gear hold time\".", new AcceptableValueRange<float>(0.5f, 10f)));
            m_effect = cfg.Bind(Section, "Effect", true,
                "Show a small puff of smoke with a short jingle at your character when the outfit changes. It is the effect of a fermenter when the mead comes out. Players nearby see it too.");
            m_command = cfg.Bind(Section, "Base command", DefaultCommand,
                "The chat command for bases, typed after a slash. /" + DefaultCommand + " 1 30 makes the spot where you stand base 1 with a radius of 30 m. /" + DefaultCommand + " 1 keeps the radius. /" + DefaultCommand + " 1 clear removes base 1. /" + DefaultCommand + " alone shows the bases. One word. A name that the game or another mod uses is not taken over.");
            m_baseFirst = cfg.Bind(Section, "Bases have priority", false,
                "Off: a ship has priority over a base. On a ship, you wear the outfit of the ship, also inside a base. On: a base has priority over a ship. On a ship inside a base, you wear the outfit of the base.");
            m_noBed = cfg.Bind(Section, "Disable bed rule", false,
                "Off: when you lie in a bed in a base, you put on the night outfit of the base at once. On: lying in a bed does not change the outfit. The outfit changes only by place and by time of day.");
            m_gearCommand = cfg.Bind(Section, "Gear command", DefaultGearCommand,
                "The chat command for gear sets, typed after a slash. /" + DefaultGearCommand + " 1 Winter makes what you hold gear set 1 with the outfit Winter. Items put away on your back count too. /" + DefaultGearCommand + " 1 keeps the outfit. /" + DefaultGearCommand + " 1 clear removes gear set 1. /" + DefaultGearCommand + " alone shows what you hold and the gear sets. One word. A name that the game or another mod uses is not taken over.");
            m_gearHold = cfg.Bind(Section, "Gear hold time", 1f, new ConfigDescription(
                "Seconds. Like \"Hold time\", but for gear sets: the outfit changes this long after you take the items in your hands. When the items no longer match and the place decides again, \"Hold time\" is used.", new AcceptableValueRange<float>(0f, 10f)));
            m_gearItems = new ConfigEntry<string>[GearSets];
            m_gearOutfit = new ConfigEntry<string>[GearSets];
            for (int i = 0; i < GearSets; i++)
            {
                string name = "Gear " + (i + 1);
                // Only gear set 1 carries the full explanation; the other nine refer back to it.
                m_gearItems[i] = cfg.Bind(Section, name + " - items", "",
                    i == 0
                        ? "The items of gear set 1, separated by commas: weapons, shields, torches or tools. The set matches when all of them are in your hands. Items put away on your back count too. A gear set comes before the rules for ships, bases and biomes. Only a bed in a base comes first. Write the item code (for example SwordIron) or the name of the item in the language of the game. Text in brackets is a note and is skipped. The chat command fills it in. Empty: gear set 1 is not used."
                        : "The items of gear set " + (i + 1) + ". Write them like the items of gear set 1.");
                m_gearOutfit[i] = cfg.Bind(Section, name + " - outfit", "",
                    "The outfit name for gear set " + (i + 1) + ", in the day and at night. Empty: gear set " + (i + 1) + " is not used.");
            }
            m_baseWorld = new ConfigEntry<string>[Bases];
            m_basePos = new ConfigEntry<string>[Bases];
            m_baseRadius = new ConfigEntry<float>[Bases];
            m_baseDay = new ConfigEntry<string>[Bases];
            m_baseNight = new ConfigEntry<string>[Bases];
            for (int i = 0; i < Bases; i++)
            {
                string name = "Base " + (i + 1);
                m_baseWorld[i] = cfg.Bind(Section, name + " - world", "",
                    "The world of " + name.ToLowerInvariant() + ". The base works only in this world. Empty: every world. The chat command fills it in.");
                m_basePos[i] = cfg.Bind(Section, name + " - position", "",
                    "The center of " + name.ToLowerInvariant() + " as x, y, z. Empty: " + name.ToLowerInvariant() + " is not used. The chat command fills it in.");
                // The entry's range matches the clamp applied when the radius is read, so every
                // reader sees 5-500 m.
                m_baseRadius[i] = cfg.Bind(Section, name + " - radius", DefaultRadius, new ConfigDescription(
                    "The radius of " + name.ToLowerInvariant() + " in metres, measured sideways. The base reaches 500 m up and down from the center, so dungeons are not part of it. You leave the base 5 m past the radius.", new AcceptableValueRange<float>(MinRadius, MaxRadius)));
                m_baseDay[i] = cfg.Bind(Section, name + " - day", "",
                    OutfitText("in " + name.ToLowerInvariant(), true));
                // Besides the night rule, BedWanted reads this entry for a bed in the base at any
                // hour.
                m_baseNight[i] = cfg.Bind(Section, name + " - night", "",
                    OutfitText("in " + name.ToLowerInvariant(), false) +
                    " When you lie in a bed in the base, this outfit changes at once, also in the afternoon. \"" +
                    "Disable bed rule\" turns this off.");
            }
            m_shipDay = cfg.Bind(Section, "Ship - day", "",
                OutfitText("on a ship", true) + " Standing on the deck counts.");
            m_shipNight = cfg.Bind(Section, "Ship - night", "",
                OutfitText("on a ship", false) + " Standing on the deck counts.");
            // Sized by s_biomeKeys. That static array is declared further down but is initialized
            // before any instance member of the class runs, so it is ready here.
            m_biomeDay = new ConfigEntry<string>[s_biomeKeys.Length];
            m_biomeNight = new ConfigEntry<string>[s_biomeKeys.Length];
            for (int i = 0; i < s_biomeKeys.Length; i++)
            {
                // Keys use the spaced names, such as "Black Forest - day". Wanted matches the
                // game's biome through s_biomeEnum at the same index.
                m_biomeDay[i] = cfg.Bind(Section, s_biomeKeys[i] + " - day", "",
                    OutfitText("in the " + s_biomeKeys[i], true));
                m_biomeNight[i] = cfg.Bind(Section, s_biomeKeys[i] + " - night", "",
                    OutfitText("in the " + s_biomeKeys[i], false));
            }
            m_default = cfg.Bind(Section, "Default outfit", "",
                "The outfit name when no rule above matches. Empty: the outfit marked Default=True in the outfit file of your avatar.");
            m_log = cfg.Bind(Section, "Log", false,
                "Log each outfit change, each change made by another way, and each base that the chat command sets.");
        }

        /// <summary>
        /// Shared help text. It states day as 6:00 to 18:00, while the rules ask the game's
        /// EnvMan.IsDay.
        /// </summary>
        private static string OutfitText(string where, bool day)
        {
            return "The outfit name " + where + (day ? " in the day (6:00 to 18:00)." : " at night (18:00 to 6:00).") +
                   " Empty: the next rule decides.";
        }

        // ----------------------------------------------------------------
        // EnhancedValheimVRM
        // ----------------------------------------------------------------

        private bool ResolveVrm()
        {
            // Three states: resolved returns true at once, missing returns false at once, and
            // otherwise the members are searched on each call.
            if (m_vrmResolved)
            {
                return true;
            }
            if (m_vrmMissing)
            {
                return false;
            }

            // The plugin check runs only once. If the member search below fails, both flags stay
            // false and the search is repeated on the next tick.
            if (!m_vrmChecked)
            {
                m_vrmChecked = true;
                if (!Chainloader.PluginInfos.ContainsKey(VrmGuid))
                {
                    m_vrmMissing = true;
                    Plugin.Log.LogWarning("Auto Outfit is on, but EnhancedValheimVRM is not installed. Auto Outfit does nothing without it.");
                    return false;
                }
            }
            // If the type is not found, false is returned without setting any flag, so the next
            // call searches again.
            tController = R.Type("EnhancedValheimVRM.OutfitController");
            if (tController == null)
            {
                return false;
            }

            mApply = R.Method(tController, "Apply", typeof(string));
            mCurrent = R.Method(tController, "get_CurrentName");
            mNames = R.Method(tController, "get_Names");
            string why = R.Missing(mApply, "EnhancedValheimVRM OutfitController.Apply(string)", mCurrent, "EnhancedValheimVRM OutfitController.CurrentName", mNames, "EnhancedValheimVRM OutfitController.Names");
            // A non-null why stops resolution here. Because nothing is marked resolved, the
            // members are looked up again on the next call.
            if (why != null)
            {
                Broken(why);
                return false;
            }
            // These three are optional. A null here only makes FileDefault use m_firstName.
            fConfig = R.Field(tController, "_config");
            mDefault = R.Method(R.Type("EnhancedValheimVRM.OutfitConfig"), "get_Default");
            fDefName = R.Field(R.Type("EnhancedValheimVRM.OutfitDefinition"), "Name");
            m_vrmResolved = true;
            return true;
        }

        // ----------------------------------------------------------------
        // game
        // ----------------------------------------------------------------

        private bool ResolveGame()
        {
            if (m_gameResolved)
            {
                return true;
            }

            // Without the Player and Character types, false is returned and nothing is cached, so
            // the next tick tries again.
            Type tPlayer = R.Type("Player");
            Type tCharacter = R.Type("Character");
            if (tPlayer == null || tCharacter == null)
            {
                return false;
            }
            tZNet = R.Type("ZNet");
            tZNetScene = R.Type("ZNetScene");
            tHud = R.Type("Hud");

            mDead = R.Method(tCharacter, "IsDead");
            mTeleporting = R.Method(tCharacter, "IsTeleporting");
            mInBed = R.Method(tPlayer, "InBed");
            mSleeping = R.Method(tPlayer, "IsSleeping");
            mBiome = R.Method(tPlayer, "GetCurrentBiome");
            mIsDay = R.Method(R.Type("EnvMan"), "IsDay");
            mLocalShip = R.Method(R.Type("Ship"), "GetLocalShip");
            mWorldName = R.Method(tZNet, "GetWorldName");
            mGetPrefab = R.Method(tZNetScene, "GetPrefab", typeof(string));
            string why = R.Missing(mDead, "Character.IsDead", mTeleporting, "Character.IsTeleporting", mInBed, "Player.InBed", mSleeping, "Player.IsSleeping", mBiome, "Player.GetCurrentBiome", mIsDay, "EnvMan.IsDay", mLocalShip, "Ship.GetLocalShip", mWorldName, "ZNet.GetWorldName", mGetPrefab, "ZNetScene.GetPrefab(string)");
            if (why != null)
            {
                Broken(why);
                return false;
            }
            // The only optional game member. Without it, BlackScreen always reports a clear
            // screen, as the warning below says.
            fBlack = R.Field(tHud, "m_loadingScreen");
            if (fBlack == null)
            {
                Plugin.Log.LogWarning("Auto Outfit: Hud.m_loadingScreen was not found. The hold time also counts while the screen is black.");
            }
            m_gameResolved = true;
            return true;
        }

        // ----------------------------------------------------------------
        // the chat commands
        // ----------------------------------------------------------------

        /// <summary>
        /// Finds <c>Terminal.commands</c> and <c>Terminal.ConsoleCommand</c>, the words that the game completes in its chat box.
        /// </summary>
        private bool ResolveCommand()
        {
            if (m_commandResolved)
            {
                return true;
            }

            Type tTerminal = R.Type("Terminal");
            Type tCommand = R.Type("Terminal+ConsoleCommand");
            Type tEvent = R.Type("Terminal+ConsoleEvent");
            Type tArgs = R.Type("Terminal+ConsoleEventArgs");
            // Only Terminal itself is checked here. Members found through the nested types are
            // checked together below.
            if (tTerminal == null)
            {
                return false;
            }

            fCommands = R.Field(tTerminal, "commands");
            fArgsAll = R.Field(tArgs, "ArgsAll");
            fContext = R.Field(tArgs, "Context");
            mAddString = R.Method(tTerminal, "AddString", typeof(string));
            if (tCommand != null)
            {
                // The constructor is matched by its first three parameter types, not by its full
                // signature, so extra trailing parameters are accepted.
                foreach (ConstructorInfo c in tCommand.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    ParameterInfo[] p = c.GetParameters();
                    if (p.Length >= 3 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(string) && p[2].ParameterType == tEvent)
                    {
                        cCommand = c;
                        break;
                    }
                }
            }
            string why = R.Missing(fCommands, "Terminal.commands", cCommand, "Terminal.ConsoleCommand(string, string, ConsoleEvent, ...)", fArgsAll, "ConsoleEventArgs.ArgsAll", fContext, "ConsoleEventArgs.Context", mAddString, "Terminal.AddString(string)");
            if (why != null)
            {
                Broken(why);
                return false;
            }
            // Name holds the config entry itself, not its value, so KeepCommand sees a renamed
            // command within a second.
            m_baseCmd.Name = m_command;
            m_baseCmd.Setting = "Base command";
            m_baseCmd.Help = "[1-3] [radius] - make the spot where you stand an Auto Outfit base (Vanilla Fix)";
            // Handlers are the private OnCommand and OnGearCommand, bound to this instance as the
            // game's ConsoleEvent delegate type.
            m_baseCmd.Handler = Handler(tEvent, "OnCommand");
            m_gearCmd.Name = m_gearCommand;
            m_gearCmd.Setting = "Gear command";
            m_gearCmd.Help = "[1-10] [outfit] - make what you hold an Auto Outfit gear set (Vanilla Fix)";
            m_gearCmd.Handler = Handler(tEvent, "OnGearCommand");
            if (m_baseCmd.Handler == null || m_gearCmd.Handler == null)
            {
                Broken("a Terminal.ConsoleEvent for the commands");
                return false;
            }
            m_commandResolved = true;
            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when the method cannot be bound to the delegate type,
        /// for example because of a different parameter list. ResolveCommand treats that null as a
        /// failure.
        /// </summary>
        private Delegate Handler(Type tEvent, string method)
        {
            MethodInfo m = typeof(AutoOutfit).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                return Delegate.CreateDelegate(tEvent, this, m);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ----------------------------------------------------------------
        // gear sets
        // ----------------------------------------------------------------

        /// <summary>
        /// Finds what is needed to name the items the avatar holds: the hand slots, the item codes and the localized names.
        /// </summary>
        private bool ResolveGear()
        {
            // Returns the cached result once the check has run. Before the three types exist
            // nothing is cached, so the check repeats.
            if (m_gearChecked)
            {
                return m_gearOk;
            }

            Type tHumanoid = R.Type("Humanoid");
            Type tItemData = R.Type("ItemDrop+ItemData");
            Type tShared = R.Type("ItemDrop+ItemData+SharedData");
            if (tHumanoid == null || tItemData == null || tShared == null)
            {
                return false;
            }
            // Marked as checked only after the types exist. From here on, a missing member turns
            // gear sets off for as long as the module lives, while the other rules keep working.
            m_gearChecked = true;

            tObjectDB = R.Type("ObjectDB");
            tLocalization = R.Type("Localization");
            tItemDrop = R.Type("ItemDrop");
            fRightItem = R.Field(tHumanoid, "m_rightItem");
            fLeftItem = R.Field(tHumanoid, "m_leftItem");
            fHiddenRight = R.Field(tHumanoid, "m_hiddenRightItem");
            fHiddenLeft = R.Field(tHumanoid, "m_hiddenLeftItem");
            fDropPrefab = R.Field(tItemData, "m_dropPrefab");
            fGearShared = R.Field(tItemData, "m_shared");
            fItemName = R.Field(tShared, "m_name");
            fDbItems = R.Field(tObjectDB, "m_items");
            fDropData = R.Field(tItemDrop, "m_itemData");
            mLocalize = R.Method(tLocalization, "Localize", typeof(string));

            string why = R.Missing(fRightItem, "Humanoid.m_rightItem", fLeftItem, "Humanoid.m_leftItem", fHiddenRight, "Humanoid.m_hiddenRightItem", fHiddenLeft, "Humanoid.m_hiddenLeftItem", fDropPrefab, "ItemData.m_dropPrefab", fGearShared, "ItemData.m_shared", fItemName, "SharedData.m_name", fDbItems, "ObjectDB.m_items", fDropData, "ItemDrop.m_itemData", mLocalize, "Localization.Localize(string)");
            if (why != null)
            {
                Plugin.Log.LogWarning("Auto Outfit: game members for gear sets were not found (" + why + "). Gear sets do nothing; the other rules work.");
                return false;
            }
            m_gearOk = true;
            return true;
        }

        /// <summary>
        /// Throttles itself with real-time deadlines: the command table is checked once per second,
        /// and the rules run at most four times per second.
        /// </summary>
        protected override void Run()
        {
            float t = Time.realtimeSinceStartup;
            if (t >= m_nextCommandCheck)
            {
                // A command name changed in the config file is taken up here, once every second.
                m_nextCommandCheck = t + 1f;
                if (ResolveCommand())
                {
                    // The table is static, hence GetValue(null). If it is not a dictionary,
                    // nothing is registered in this round.
                    IDictionary commands = fCommands.GetValue(null) as IDictionary;
                    if (commands != null)
                    {
                        KeepCommand(m_baseCmd, commands);
                        KeepCommand(m_gearCmd, commands);
                    }
                }
            }
            if (t < m_nextTick)
            {
                return;
            }
            // The deadline is pushed forward before resolution, so a failed lookup is also retried
            // only every 0.25 s.
            m_nextTick = t + 0.25f;
            // Game members come first because Step invokes them on every tick. Without the avatar
            // mod nothing below runs, but the commands above are still registered.
            if (!ResolveGame() || !ResolveVrm())
            {
                return;
            }
            Step();
        }

        /// <summary>
        /// Removes only the table entries that still point to this module's command objects, then
        /// drops all avatar state.
        /// </summary>
        protected override void OnDisable()
        {
            // The chat commands are removed with the module.
            if (m_commandResolved)
            {
                IDictionary commands = fCommands.GetValue(null) as IDictionary;
                if (commands != null)
                {
                    Unregister(m_baseCmd, commands);
                    Unregister(m_gearCmd, commands);
                }
            }
            // Forget(null, null) also clears m_inside, so the wider exit radius does not carry
            // over to the next enable.
            Forget(null, null);
        }

        // ----------------------------------------------------------------
        // the rules
        // ----------------------------------------------------------------

        private void Step()
        {
            Component player = R.LocalPlayer();
            if (player == null || (bool) mDead.Invoke(player, null) || (bool) mTeleporting.Invoke(player, null))
            {
                // The outfit is changed only when this avatar is ready and standing on the ground, not while the place is being loaded.
                m_wantName = null;
                return;
            }
            // A null controller, also during the one-second pause between searches, clears the
            // pending choice as well.
            Component ctl = Controller(player);
            if (ctl == null)
            {
                m_wantName = null;
                return;
            }


            // The place is checked first: the hold time counts only while the screen is clear.
            UpdateInside(player.transform.position);
            // Lying in a bed or sleeping counts only while the bed rule is on. BedWanted then
            // picks the night outfit of the first base the avatar is inside.
            bool staysInBed = !m_noBed.Value && ((bool) mInBed.Invoke(player, null) || (bool) mSleeping.Invoke(player, null));
            string rule = null;
            // rule is set by whichever of BedWanted or Wanted runs. A bed with no usable night
            // outfit in any base falls through to the normal rules.
            string wanted = staysInBed ? BedWanted(ctl, out rule) : null;
            // instant marks the bed rule, which skips both the black-screen wait and the hold
            // time.
            bool instant = wanted != null;
            if (!instant)
            {
                // During a black screen the normal rules are not evaluated at all and the pending
                // choice is dropped, so the hold time restarts once the screen clears.
                if (BlackScreen())
                {
                    m_wantName = null;
                    return;
                }
                wanted = Wanted(player, ctl, out rule);
            }
            // has is what the controller shows now, read before any Apply in this tick.
            string has = mCurrent.Invoke(ctl, null) as string;
            // A difference between has and m_applied, the outfit this module last saw or applied,
            // is taken as an outside change. While m_applied is null, no change can be detected.
            if (!m_manual && m_applied != null && has != null && !Same(has, m_applied))
            {
                // Another mod changed the outfit. It is kept until the rule changes.
                m_manual = true;
                m_manualRule = rule;
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Auto Outfit: the outfit was changed to \"" + has + "\" by another way. It is kept until the rule changes (now " + rule + ").");
                }
            }
            // While manual, the rule strings are compared exactly. For example, walking from "Base
            // 1 - day" to "Meadows - day" ends the wait, while staying in the base keeps the other
            // mod's outfit.
            if (m_manual)
            {
                if (rule == m_manualRule)
                {
                    m_wantName = null;
                    return;
                }
                // the place changed again, so this outfit is set again
                m_manual = false;
                // Taking has as the new reference stops the check above from firing again on the
                // same difference.
                m_applied = has;
            }


            // Nothing to do when no outfit is wanted or the wanted one is already shown. Updating
            // m_applied here also accepts an outfit that matches by chance, for example after
            // another mod set the same one.
            if (wanted == null || Same(has, wanted))
            {
                if (wanted != null)
                {
                    m_applied = has;
                }
                m_wantName = null;
                return;
            }

            // The hold time uses Unity's game time, so it does not advance while the time scale is
            // zero.
            float now = Time.time;
            float wait;
            if (instant)
            {
                // A bed changes the outfit at once, without the hold time.
                m_wantRule = rule;
            }
            else
            {
                // A new or different wanted name starts the count and returns. The outfit is
                // applied on a later tick only if the same name, compared trimmed and
                // case-insensitive, is still wanted.
                if (m_wantName == null || !Same(m_wantName, wanted))
                {
                    m_wantName = wanted;
                    m_wantRule = rule;
                    m_wantSince = now;
                    return;
                }
                // The rule is updated even when the name stays, so when a gear set and a base want
                // the same outfit, the wait is that of the rule that wants it now.
                m_wantRule = rule;
                // Example: with Gear hold time 1 and Hold time 3, the rule "Gear 2" gives wait = 1
                // s and "Base 1 - day" gives 3 s. Hold time is clamped to at least 0.5 s, while
                // gear hold time may be 0.
                wait = rule != null && rule.StartsWith("Gear ", StringComparison.Ordinal) ? Mathf.Clamp(m_gearHold.Value, 0f, 10f) : Mathf.Clamp(m_hold.Value, 0.5f, 10f);
                if (now - m_wantSince < wait)
                {
                    return;
                }
            }

            // Cleared before Apply, so a refused outfit is tried again only after a new full hold
            // time rather than on every tick.
            m_wantName = null;
            // The controller's bool result decides success. A false result is warned about once
            // per outfit name.
            bool equipped = (bool) mApply.Invoke(ctl, new object[] { wanted });
            if (!equipped)
            {
                WarnOnce("apply:" + wanted, "Auto Outfit: EnhancedValheimVRM did not accept the outfit \"" + wanted + "\".");
                return;
            }
            // The name the controller reports after Apply becomes the reference for detecting
            // outside changes. The requested name is used when the controller reports none.
            string shown = mCurrent.Invoke(ctl, null) as string;
            m_applied = shown ?? wanted;
            if (m_effect.Value)
            {
                Effect(player);
            }
            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Auto Outfit: \"" + (has ?? "") + "\" -> \"" + m_applied + "\" (" + m_wantRule + ").");
            }
        }

        /// <summary>
        /// Finds the outfit controller of the local player and remembers it until the player or the object changes.
        /// </summary>
        private Component Controller(Component player)
        {
            // Reused while the same player owns it and it still sits under that player's
            // transform. A destroyed controller compares equal to null in Unity, which also forces
            // a new search.
            if (m_controller != null && m_controllerPlayer == player && m_controller.transform.IsChildOf(player.transform))
            {
                return m_controller;
            }
            // Stale state is cleared before the search and the new player is remembered, so this
            // branch runs once per change rather than on every tick.
            if (m_controller != null || m_controllerPlayer != player)
            {
                Forget(null, player);
            }

            float now = Time.realtimeSinceStartup;
            // The search runs at most once per real second. Between searches null is returned,
            // which Step treats as not ready.
            if (now < m_nextSearch)
            {
                return null;
            }
            m_nextSearch = now + 1f;

            // Inactive children are not searched (includeInactive is false).
            Component ctl = player.GetComponentInChildren(tController, false);
            if (ctl == null)
            {
                return null;
            }
            // The first name is read before Forget, which would clear m_firstName. It then serves
            // as the default fallback and as the reference for outside changes.
            string first = mCurrent.Invoke(ctl, null) as string;
            Forget(ctl, player);
            m_firstName = first;
            m_applied = first;
            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Auto Outfit: found the avatar, outfit \"" + (first ?? "") + "\".");
            }
            return ctl;
        }

        /// <summary>
        /// Forgets the avatar and what was wanted for it.
        /// </summary>
        /// <param name="controller">The outfit controller to remember, or <c>null</c> when only the remembered avatar is cleared</param>
        /// <param name="player">The player the remembered avatar belongs to</param>
        private void Forget(Component controller, Component player)
        {
            m_controller = controller;
            m_controllerPlayer = player;
            m_firstName = null;
            m_applied = null;
            m_manual = false;
            m_manualRule = null;
            m_wantName = null;
            m_names = null;
            // m_inside is reset so that each base is entered again with its plain radius, not the
            // wider exit radius.
            for (int i = 0; i < Bases; i++)
            {
                m_inside[i] = false;
            }
        }

        /// <summary>
        /// Runs on each tick before the rules, so BedWanted and Wanted read fresh membership. The
        /// world name is fetched once and shared by the three checks.
        /// </summary>
        private void UpdateInside(Vector3 pos)
        {
            string world = WorldName();
            for (int i = 0; i < Bases; i++)
            {
                m_inside[i] = InBase(i, pos, world);
            }
        }

        /// <summary>
        /// Bases are tried in order 1 to 3. The first base the avatar is inside that has a usable
        /// night outfit wins, day or night, and rule names it for the log and for manual tracking.
        /// </summary>
        private string BedWanted(Component ctl, out string rule)
        {
            for (int i = 0; i < Bases; i++)
            {
                if (!m_inside[i])
                {
                    continue;
                }
                string outfit = Usable(ctl, m_baseNight[i]);
                if (outfit != null)
                {
                    rule = "Base " + (i + 1) + " - night, in a bed";
                    return outfit;
                }
            }
            rule = null;
            return null;
        }

        /// <summary>
        /// True only when the loading-screen object exists and is itself active.
        /// </summary>
        private bool BlackScreen()
        {
            if (fBlack == null)
            {
                return false;
            }
            object hud = R.Instance(tHud);
            Component loading = hud != null ? fBlack.GetValue(hud) as Component : null;
            return loading != null && loading.gameObject.activeSelf;
        }

        /// <summary>
        /// Walks the rules in priority order and returns the first usable outfit together with its
        /// rule name: gear sets, then ship and bases in the order set by "Bases have priority",
        /// then the current biome, the Default outfit setting and finally the file default. A rule
        /// whose setting is empty or names an outfit the avatar lacks is passed over.
        /// </summary>
        private string Wanted(Component player, Component ctl, out string rule)
        {
            string gear = GearWanted(player, ctl, out rule);
            if (gear != null)
            {
                return gear;
            }

            // Day or night is read once, so every rule in this call uses the same half of the day.
            bool day = (bool) mIsDay.Invoke(null, null);
            string when = day ? " - day" : " - night";
            bool shipFirst = !m_baseFirst.Value;
            // gear is reused to hold the ship result, so rule keeps the value set by the rule that
            // wins.
            if (shipFirst && (gear = ShipWanted(ctl, day, when, out rule)) != null)
            {
                return gear;
            }
            for (int i = 0; i < Bases; i++)
            {
                if (!m_inside[i])
                {
                    continue;
                }
                string outfit = Usable(ctl, day ? m_baseDay[i] : m_baseNight[i]);
                if (outfit != null)
                {
                    rule = "Base " + (i + 1) + when;
                    return outfit;
                }
            }
            if (!shipFirst && (gear = ShipWanted(ctl, day, when, out rule)) != null)
            {
                return gear;
            }
            // The biome is compared by its ToString name. For example, BlackForest matches index 1
            // and reads "Black Forest - day" or "Black Forest - night".
            object b = mBiome.Invoke(player, null);
            string biome = b != null ? b.ToString() : "";
            for (int i = 0; i < s_biomeEnum.Length; i++)
            {
                if (String.Equals(biome, s_biomeEnum[i], StringComparison.OrdinalIgnoreCase))
                {
                    string outfit = Usable(ctl, day ? m_biomeDay[i] : m_biomeNight[i]);
                    if (outfit != null)
                    {
                        rule = s_biomeKeys[i] + when;
                        return outfit;
                    }
                    // Only one biome name can match, so a matching biome with an unusable setting
                    // ends the search and goes on to the default.
                    break;
                }
            }
            string def = Usable(ctl, m_default);
            if (def != null)
            {
                rule = "Default outfit";
                return def;
            }
            // The last rule always sets rule, even when the file default is null. Step then wants
            // nothing and leaves the outfit alone.
            rule = "Default=True";
            return FileDefault(ctl);
        }

        /// <summary>
        /// A ship counts when the game reports a local ship, and Unity's null check treats a
        /// destroyed one as none. rule stays null when the ship outfit is unusable, so the next
        /// rule decides.
        /// </summary>
        private string ShipWanted(Component ctl, bool day, string when, out string rule)
        {
            rule = null;
            UnityEngine.Object ship = mLocalShip.Invoke(null, null) as UnityEngine.Object;
            if (ship == null)
            {
                return null;
            }
            string outfit = Usable(ctl, day ? m_shipDay : m_shipNight);
            if (outfit != null)
            {
                rule = "Ship" + when;
            }
            return outfit;
        }

        /// <summary>
        /// Empty hands skip gear sets without parsing them. Otherwise sets 1 to 10 are checked in
        /// order, and the first complete set with a usable outfit wins.
        /// </summary>
        private string GearWanted(Component player, Component ctl, out string rule)
        {
            rule = null;
            if (!ResolveGear())
            {
                return null;
            }
            HashSet<string> held = Carried(player);
            if (held.Count == 0)
            {
                return null;
            }
            for (int i = 0; i < GearSets; i++)
            {
                List<HashSet<string>> needs = GearNeeds(i);
                if (needs == null)
                {
                    continue;
                }
                bool all = true;
                // Every listed item must be held. Each entry is the set of codes that a written
                // name stands for, so a name shared by several items is met by any one of them.
                // Holding A alone does not meet a set of A and B.
                for (int n = 0; n < needs.Count && all; n++)
                {
                    all = needs[n].Overlaps(held);
                }
                if (!all)
                {
                    continue;
                }
                string outfit = Usable(ctl, m_gearOutfit[i]);
                if (outfit != null)
                {
                    rule = "Gear " + (i + 1);
                    return outfit;
                }
            }
            return null;
        }

        /// <summary>
        /// The item codes of what the avatar holds in the four hand slots.
        /// </summary>
        /// <remarks>The codes are put in <c>m_carried</c>, reused each time. The caller does not keep the HashSet.</remarks>
        private HashSet<string> Carried(Component player)
        {
            // Cleared first, so the set holds only this call's hands. Repeats across slots
            // collapse, compared case-insensitive.
            m_carried.Clear();
            AddCode(fRightItem.GetValue(player));
            AddCode(fLeftItem.GetValue(player));
            AddCode(fHiddenRight.GetValue(player));
            AddCode(fHiddenLeft.GetValue(player));
            return m_carried;
        }

        private void AddCode(object item)
        {
            string code = Code(item);
            if (code != null)
            {
                m_carried.Add(code);
            }
        }

        /// <summary>
        /// The item code of an item, or <c>null</c> without an item. An item with no item code or prefab is nothing here either.
        /// </summary>
        /// <param name="item">An <c>ItemDrop.ItemData</c>, boxed as <c>object</c>, or <c>null</c></param>
        /// <returns>The item code for <c>ObjectDB.GetItemPrefab</c>, or <c>null</c> for an empty hand or an item without a prefab</returns>
        private string Code(object item)
        {
            if (item == null)
            {
                return null;
            }
            GameObject drop = fDropPrefab.GetValue(item) as GameObject;
            if (drop == null)
            {
                return null;
            }
            // The prefab's object name is taken as the item code, the same key BuildNames gives
            // each ObjectDB entry, so held items and written codes match up.
            return drop.name;
        }

        /// <summary>
        /// The items of one gear set as item codes or as names in the language of the game, found once from what is written.
        /// </summary>
        private List<HashSet<string>> GearNeeds(int i)
        {
            // The trimmed text is cached with its parse, so an unchanged setting is parsed once.
            // Editing the config or using the chat command changes the text and causes a new
            // parse.
            string text = (m_gearItems[i].Value ?? "").Trim();
            if (text == m_gearText[i])
            {
                return m_gearNeeds[i];
            }
            // An empty setting is cached as unused.
            if (text.Length == 0)
            {
                m_gearText[i] = text;
                m_gearNeeds[i] = null;
                return null;
            }
            // The item names are read from ObjectDB once it is there.
            if (m_codesByName == null && !BuildNames())
            {
                // The text is not cached here, so parsing is tried again on each call until
                // ObjectDB and Localization are ready.
                return null;
            }
            // From here the text counts as parsed even if an item fails below, so a bad entry is
            // warned about once and not parsed again until the text changes.
            m_gearText[i] = text;
            m_gearNeeds[i] = null;
            List<HashSet<string>> needs = new List<HashSet<string>>();
            bool checkedAgain = false;
            foreach (string part in text.Split(','))
            {
                // Bracketed notes are removed before lookup, so "SwordIron (note)" becomes
                // "SwordIron". This matches how Noted writes items.
                string item = s_note.Replace(part, "").Trim();
                if (item.Length == 0)
                {
                    continue;
                }
                HashSet<string> codes;
                if (!m_codesByName.TryGetValue(item, out codes) && !checkedAgain)
                {
                    // The game may have been adding items while the first names were read. One more check, no more.
                    checkedAgain = true;
                    BuildNames();
                    m_codesByName.TryGetValue(item, out codes);
                }
                // One unknown item drops the whole set, not just that item.
                if (codes == null)
                {
                    WarnOnce("gear:" + i + ":" + item, "Auto Outfit: \"" + item + "\" in \"Gear " + (i + 1) + " - items\" is not an item code or an item name. Gear set " + (i + 1) + " is skipped.");
                    return null;
                }
                needs.Add(codes);
            }
            // A text made only of commas or notes gives no items and is cached as unused.
            m_gearNeeds[i] = needs.Count > 0 ? needs : null;
            return m_gearNeeds[i];
        }

        /// <summary>
        /// Reads <c>ObjectDB</c> to build the map from an item code or the localized name of an item to item codes, and the other way round.
        /// </summary>
        private bool BuildNames()
        {
            // Returns false and keeps the old maps when ObjectDB or Localization is missing or the
            // item list is empty.
            object db = R.Instance(tObjectDB);
            object loc = R.Instance(tLocalization);
            IList items = db != null ? fDbItems.GetValue(db) as IList : null;
            if (items == null || items.Count == 0 || loc == null)
            {
                return false;
            }
            // Case-insensitive keys, so a code or shown name written in any casing still matches.
            Dictionary<string, HashSet<string>> byName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> shownByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < items.Count; i++)
            {
                GameObject go = items[i] as GameObject;
                if (go == null)
                {
                    continue;
                }
                Component drop = go.GetComponent(tItemDrop);
                object data = drop != null ? fDropData.GetValue(drop) : null;
                object shared = data != null ? fGearShared.GetValue(data) : null;
                string tokenName = shared != null ? fItemName.GetValue(shared) as string : null;
                // Each code maps to itself, so a code can be written directly in a gear set.
                string code = go.name;
                Link(byName, code, code);
                if (!String.IsNullOrEmpty(tokenName))
                {
                    // Localize turns the item's name token into text in the current language.
                    // Items with the same shown name share one key, whose set then holds all their
                    // codes.
                    string shown = mLocalize.Invoke(loc, new object[] { tokenName }) as string;
                    string name = shown == null ? "" : shown.Trim();
                    if (name.Length != 0)
                    {
                        shownByCode[code] = name;
                        // Both the item code and the shown name find the item.
                        Link(byName, name, code);
                    }
                }
            }
            // Both maps are replaced only after the loop, so a failed read never leaves a
            // half-built map.
            m_codesByName = byName;
            m_shownByCode = shownByCode;
            return true;
        }

        /// <summary>
        /// Adds code to the set under key, creating the set on first use.
        /// </summary>
        private static void Link(Dictionary<string, HashSet<string>> map, string key, string code)
        {
            HashSet<string> codes;
            if (!map.TryGetValue(key, out codes))
            {
                codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                map[key] = codes;
            }
            codes.Add(code);
        }

        /// <summary>
        /// The item code with the language of the game shown in brackets, for the chat answers.
        /// </summary>
        private string Noted(string code)
        {
            // Brackets and commas are removed from the shown name because GearNeeds drops
            // bracketed notes and splits on commas. For example, code X with shown name "A, B"
            // becomes "X (A B)".
            string shown;
            if (m_shownByCode != null && m_shownByCode.TryGetValue(code, out shown) && shown.Length > 0 && !String.Equals(shown, code, StringComparison.OrdinalIgnoreCase))
            {
                return code + " (" + shown.Replace("(", "").Replace(")", "").Replace(",", "") + ")";
            }
            return code;
        }

        /// <summary>
        /// A base counts only with a center that parses, a matching world when one is set, a height
        /// within HalfHeight of the center, and a distance within the radius.
        /// </summary>
        private bool InBase(int i, Vector3 pos, string world)
        {
            Vector3 center;
            if (!ParsePosition(m_basePos[i].Value, out center))
            {
                return false;
            }
            string baseWorld = (m_baseWorld[i].Value ?? "").Trim();
            if (baseWorld.Length > 0)
            {
                // A null world fails every base that is bound to a world.
                if (world == null || !String.Equals(baseWorld, world.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            // A dungeon above or below a base is far from its center.
            if (Mathf.Abs(pos.y - center.y) > HalfHeight)
            {
                return false;
            }
            float radius = Mathf.Clamp(m_baseRadius[i].Value, MinRadius, MaxRadius);
            // Hysteresis through m_inside: with radius 30, the avatar enters at 30 m or less and
            // stays inside until it is past 35 m, so standing at the edge does not make the outfit
            // flip.
            return R.Flat(pos, center) <= (m_inside[i] ? radius + ExitMargin : radius);
        }

        /// <summary>
        /// The outfit name from a config entry when <c>EnhancedValheimVRM</c> has it, otherwise <c>null</c>.
        /// </summary>
        private string Usable(Component ctl, ConfigEntry<string> entry)
        {
            // The name is trimmed. An empty setting means the rule does not apply.
            string name = (entry.Value ?? "").Trim();
            if (name.Length == 0)
            {
                return null;
            }
            HashSet<string> names = Names(ctl);
            // When the controller's name list cannot be read, the name is returned as written.
            // Otherwise it must be in that list, compared case-insensitive.
            if (names == null || names.Contains(name))
            {
                return name;
            }
            // Warned once per setting and name, so a repeated miss stays quiet but a different
            // wrong name warns again.
            WarnOnce("name:" + entry.Definition.Key + ":" + name, "Auto Outfit: the outfit \"" + name + "\" in \"" + entry.Definition.Key + "\" is not in the outfit file of your avatar. That setting is skipped.");
            return null;
        }

        private HashSet<string> Names(Component ctl)
        {
            float now = Time.realtimeSinceStartup;
            // Cached for 5 real seconds, so a changed outfit file is seen within that time.
            if (m_names != null && now - m_namesAt < 5f)
            {
                return m_names;
            }
            m_namesAt = now;
            IEnumerable all = mNames.Invoke(ctl, null) as IEnumerable;
            // When the list cannot be read, the old cache is returned. If that cache is null, the
            // next call reads again at once.
            if (all == null)
            {
                return m_names;
            }
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in all)
            {
                string s = o as string;
                if (!String.IsNullOrEmpty(s))
                {
                    // Names are trimmed to match how Usable trims the setting.
                    names.Add(s.Trim());
                }
            }
            m_names = names;
            return names;
        }

        /// <summary>
        /// The outfit that the outfit file marks as the default one, or the outfit first found on the avatar.
        /// </summary>
        private string FileDefault(Component ctl)
        {
            // Any exception while reading the file default is swallowed, and the first outfit seen
            // is used instead.
            if (fConfig != null && mDefault != null && fDefName != null)
            {
                try
                {
                    object cfg = fConfig.GetValue(ctl);
                    object def = cfg != null ? mDefault.Invoke(cfg, null) : null;
                    string name = def != null ? fDefName.GetValue(def) as string : null;
                    if (!String.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
                catch (Exception)
                {
                }
            }
            return m_firstName;
        }

        private string WorldName()
        {
            // Without a ZNet instance, or when GetWorldName throws, null is returned, and InBase
            // then fails every base bound to a world.
            object net = R.Instance(tZNet);
            if (net == null)
            {
                return null;
            }
            try
            {
                return mWorldName.Invoke(net, null) as string;
            }
            catch (Exception)
            {
                // No world is loaded yet.
                return null;
            }
        }

        private void Effect(Component player)
        {
            // Spawns each listed prefab one metre above the character's position. A missing prefab
            // is warned about once and skipped, and the other one still spawns.
            object net = R.Instance(tZNetScene);
            if (net == null)
            {
                return;
            }
            Vector3 at = player.transform.position + Vector3.up;
            for (int i = 0; i < s_effects.Length; i++)
            {
                GameObject prefab = mGetPrefab.Invoke(net, new object[] { s_effects[i] }) as GameObject;
                if (prefab == null)
                {
                    WarnOnce("fx:" + s_effects[i], "Auto Outfit: the effect " + s_effects[i] + " was not found.");
                    continue;
                }
                UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
        }

        /// <summary>
        /// Keys carry a kind prefix ("apply:", "gear:", "name:", "fx:"), so different problems
        /// never share a key.
        /// </summary>
        private void WarnOnce(string key, string text)
        {
            // One repeated problem is one warning, not one warning every second.
            if (m_warned.Add(key))
            {
                Plugin.Log.LogWarning(text);
            }
        }

        /// <summary>
        /// Null on either side never counts as the same, so an unknown current outfit is never
        /// taken as already shown.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return a != null && b != null && String.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects exactly three comma-separated invariant-culture numbers, as FormatPosition
        /// writes them. "12.5, 30.0, -40.2" gives (12.5, 30, -40.2); anything else returns false
        /// with a zero vector.
        /// </summary>
        private static bool ParsePosition(string text, out Vector3 v)
        {
            v = Vector3.zero;
            if (String.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] parts = text.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }
            float x, y, z;
            if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// One decimal in invariant culture, so ParsePosition reads the text back the same on any
        /// system locale.
        /// </summary>
        private static string FormatPosition(Vector3 v)
        {
            return v.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                   v.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                   v.z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// At most one decimal: 30 becomes "30 m" and 12.34 becomes "12.3 m".
        /// </summary>
        private static string Metres(float v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture) + " m";
        }

        // ----------------------------------------------------------------
        // chat command handling
        // ----------------------------------------------------------------

        private void KeepCommand(ChatCommand c, IDictionary commands)
        {
            // The key is the lower-case word. The entry is left alone while the table still holds
            // this command's object under the same key.
            string name = (c.Name.Value ?? "").Trim();
            string key = name.ToLower();
            if (key == c.Key && c.Registered != null && ReferenceEquals(commands[key], c.Registered))
            {
                return;
            }
            // Any old registration is removed first, also when the word changed, so a renamed
            // command does not stay under its old word.
            Unregister(c, commands);
            // An empty word or one containing a space is not registered.
            if (key.Length == 0 || key.IndexOf(' ') >= 0)
            {
                return;
            }
            // A word already in the table is not taken over. The warning repeats only when the
            // word changes, which Refused tracks.
            if (commands.Contains(key))
            {
                if (key != c.Refused)
                {
                    c.Refused = key;
                    Plugin.Log.LogWarning("Auto Outfit: the command \"" + name + "\" is already used by the game or another mod; choose another name under " + c.Setting + ".");
                }
                return;
            }
            ParameterInfo[] p = cCommand.GetParameters();
            object[] args = new object[p.Length];
            // Parameters after the first three get false when they are bool and null otherwise, so
            // a five-parameter constructor with a bool fourth gets (name, help, handler, false,
            // null).
            for (int i = 3; i < p.Length; i++)
            {
                args[i] = p[i].ParameterType == typeof(bool) ? (object) false : null;
            }
            args[0] = name;
            args[1] = c.Help;
            args[2] = c.Handler;
            // The constructed object is kept so that ReferenceEquals against the table entry can
            // later show whether it is still this command's.
            c.Registered = cCommand.Invoke(args);
            c.Key = key;
            c.Refused = null;
        }

        private static void Unregister(ChatCommand c, IDictionary commands)
        {
            // Removes the entry only while it is still this command's object, so a command placed
            // under the same word by someone else is kept.
            if (c.Registered != null && c.Key != null && commands.Contains(c.Key) && ReferenceEquals(commands[c.Key], c.Registered))
            {
                commands.Remove(c.Key);
            }
            c.Registered = null;
            c.Key = null;
        }

        /// <summary>
        /// Runs from the game's command event. The args object is read by reflection and split on
        /// spaces with empty words dropped, and any exception is logged instead of passing to the
        /// caller.
        /// </summary>
        private void OnCommand(object args)
        {
            try
            {
                if (!Enabled)
                {
                    return;
                }
                string all = (fArgsAll.GetValue(args) as string ?? "").Trim();
                string[] words = all.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Command(words, fContext.GetValue(args));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Auto Outfit: " + e);
            }
        }

        /// <summary>
        /// Same steps as OnCommand, passed on to GearCommand.
        /// </summary>
        private void OnGearCommand(object args)
        {
            try
            {
                if (!Enabled)
                {
                    return;
                }
                string all = (fArgsAll.GetValue(args) as string ?? "").Trim();
                string[] words = all.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                GearCommand(words, fContext.GetValue(args));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Auto Outfit: " + e);
            }
        }

        private void GearCommand(string[] words, object context)
        {
            string cmd = "/" + (m_gearCommand.Value ?? "").Trim();
            // Game and gear members are needed even for the overview, because it reads the hand
            // slots.
            if (!ResolveGame() || !ResolveGear())
            {
                Tell(context, "Auto Outfit: gear sets are not available.");
                return;
            }
            if (words.Length == 0)
            {
                GearStatus(context, cmd);
                return;
            }
            int number;
            // "/outfitgear 3 Winter" gives number 3 and index 2. "0", "11" or a word give the
            // usage text.
            if (!int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1 || number > GearSets)
            {
                Tell(context, "Usage: " + cmd + " <1-" + GearSets + "> [outfit], " + cmd + " <1-" + GearSets + "> clear, or " + cmd + " alone to see what you hold and the gear sets.");
                return;
            }
            int i = number - 1;
            string name = "Gear " + number;
            // Only exactly "N clear" removes a set; "N clear more" is read as the outfit "clear
            // more".
            if (words.Length == 2 && String.Equals(words[1], "clear", StringComparison.OrdinalIgnoreCase))
            {
                SetGear(i, "", "");
                Tell(context, "Gear set " + number + " is removed.");
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Auto Outfit: gear set " + number + " removed by the chat command.");
                }
                return;
            }
            Component player = R.LocalPlayer();
            if (player == null)
            {
                return;
            }
            // Held keeps slot order and drops repeats, so the same code in two slots is written
            // once.
            List<string> held = Held(player);
            if (held.Count == 0)
            {
                Tell(context, "You hold nothing. Take the items of the set in your hands first. Items put away on your back count too.");
                return;
            }
            // All words after the number form the outfit, joined by single spaces, so "2 Winter
            // Coat" sets "Winter Coat". With no further words the old outfit is kept.
            string outfit = words.Length >= 2 ? String.Join(" ", words, 1, words.Length - 1) : (m_gearOutfit[i].Value ?? "").Trim();
            // Names are loaded so Noted can add shown names. If that fails, the codes are written
            // alone.
            if (m_codesByName == null)
            {
                BuildNames();
            }
            List<string> shown = new List<string>();
            for (int n = 0; n < held.Count; n++)
            {
                shown.Add(Noted(held[n]));
            }
            string items = String.Join(", ", shown.ToArray());
            // Items are stored as codes with shown names in brackets, which GearNeeds removes when
            // reading.
            SetGear(i, items, outfit);
            string note = outfit.Length == 0
                ? " It has no outfit yet. Type " + cmd + " " + number + " <outfit>, or set \"" + name + " - outfit\" in the config file."
                : " Outfit: \"" + outfit + "\".";
            // The outfit name is checked only once a controller has been found; before that, no
            // note is added.
            if (outfit.Length > 0 && m_controller != null)
            {
                HashSet<string> names = Names(m_controller);
                if (names != null && !names.Contains(outfit))
                {
                    note += " This outfit is not in the outfit file of your avatar, so the set is skipped until it is.";
                }
            }
            Tell(context, "Gear set " + number + ": " + items + "." + note);
            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Auto Outfit: gear set " + number + " set by the chat command: " + items + ", outfit \"" + outfit + "\".");
            }
        }

        /// <summary>
        /// The item codes of what the avatar holds, each once, in the order of the hand slots.
        /// </summary>
        private List<string> Held(Component player)
        {
            List<string> held = new List<string>();
            object[] slots = { fRightItem.GetValue(player), fLeftItem.GetValue(player), fHiddenRight.GetValue(player), fHiddenLeft.GetValue(player) };
            for (int i = 0; i < slots.Length; i++)
            {
                string code = Code(slots[i]);
                if (code != null && !held.Contains(code))
                {
                    held.Add(code);
                }
            }
            return held;
        }

        /// <summary>
        /// Both entries are set with auto-save off and then saved once. The old save flag is
        /// restored even if a setter throws. The pending choice is dropped so the hold time starts
        /// again.
        /// </summary>
        private void SetGear(int i, string items, string outfit)
        {
            ConfigFile file = m_gearItems[i].ConfigFile;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                m_gearItems[i].Value = items;
                m_gearOutfit[i].Value = outfit;
            }
            finally
            {
                file.SaveOnConfigSet = save;
            }
            file.Save();
            m_wantName = null;
        }

        /// <summary>
        /// Lists the held items and each gear set with whether it would match now, using the same
        /// Overlaps test as GearWanted. Calling GearNeeds here also fills its cache.
        /// </summary>
        private void GearStatus(object context, string cmd)
        {
            Component player = R.LocalPlayer();
            if (m_codesByName == null)
            {
                BuildNames();
            }
            if (player != null)
            {
                List<string> held = Held(player);
                List<string> shown = new List<string>();
                for (int n = 0; n < held.Count; n++)
                {
                    shown.Add(Noted(held[n]));
                }
                Tell(context, "You hold: " + (held.Count == 0 ? "nothing" : String.Join(", ", shown.ToArray())) + ".");
            }
            // Carried reuses m_carried, the same set GearWanted fills, and it is read only within
            // this call.
            HashSet<string> carried = player != null ? Carried(player) : new HashSet<string>();
            bool any = false;
            for (int i = 0; i < GearSets; i++)
            {
                string items = (m_gearItems[i].Value ?? "").Trim();
                if (items.Length == 0)
                {
                    continue;
                }
                any = true;
                List<HashSet<string>> needs = GearNeeds(i);
                string state;
                if (needs == null)
                {
                    state = "skipped: an item is not known (see the log)";
                }
                else
                {
                    bool all = true;
                    for (int n = 0; n < needs.Count && all; n++)
                    {
                        all = needs[n].Overlaps(carried);
                    }
                    state = all ? "you hold all of it" : "you do not hold all of it";
                }
                Tell(context, "Gear set " + (i + 1) + ": " + items + " -> \"" + (m_gearOutfit[i].Value ?? "").Trim() + "\" (" + state + ").");
            }
            if (!any)
            {
                Tell(context, "No gear sets yet.");
            }
            Tell(context, cmd + " <1-" + GearSets + "> <outfit> makes what you hold a gear set. " + cmd + " <1-" + GearSets + "> clear removes it.");
        }

        private void Command(string[] words, object context)
        {
            string cmd = "/" + (m_command.Value ?? "").Trim();
            if (words.Length == 0)
            {
                Status(context, cmd);
                return;
            }
            int number;
            // More than two words are rejected, as in "/outfitbase 1 30 x", and so is a number
            // outside 1 to Bases.
            if (!int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1 || number > Bases || words.Length > 2)
            {
                Tell(context, "Usage: " + cmd + " <1-3> [radius], " + cmd + " <1-3> clear, or " + cmd + " alone to see the bases.");
                return;
            }
            int i = number - 1;
            string name = "Base " + number;
            if (words.Length == 2 && String.Equals(words[1], "clear", StringComparison.OrdinalIgnoreCase))
            {
                // Clearing keeps the radius, so a base set again later reuses it.
                SetBase(i, "", "", m_baseRadius[i].Value);
                Tell(context, name + " is removed.");
                if (m_log.Value)
                {
                    Plugin.Log.LogInfo("Auto Outfit: " + name + " removed by the chat command.");
                }
                return;
            }
            // The current radius is kept unless a second word gives a new one within 5-500.
            float radius = Mathf.Clamp(m_baseRadius[i].Value, MinRadius, MaxRadius);
            if (words.Length == 2)
            {
                if (!float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) || radius < MinRadius || radius > MaxRadius)
                {
                    Tell(context, "The radius must be a number from " + MinRadius + " to " + MaxRadius + ".");
                    return;
                }
            }
            Component player = R.LocalPlayer();
            if (player == null)
            {
                return;
            }
            Vector3 pos = player.transform.position;
            // Positions above DungeonHeight are refused, because those heights count as a dungeon.
            if (pos.y > DungeonHeight)
            {
                Tell(context, "A base cannot be set inside a dungeon.");
                return;
            }
            // Without resolved game members the base is stored with an empty world, and it then
            // applies in every world.
            string world = ResolveGame() ? WorldName() ?? "" : "";
            SetBase(i, world, FormatPosition(pos), radius);
            string day = (m_baseDay[i].Value ?? "").Trim();
            string night = (m_baseNight[i].Value ?? "").Trim();
            string note = day.Length == 0 && night.Length == 0
                ? " It has no outfit yet. Set \"" + name + " - day\" and \"" + name + " - night\" in the config file."
                : " Day: \"" + day + "\". Night: \"" + night + "\".";
            Tell(context, name + " is set here with a radius of " + Metres(radius) + "." + note);
            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Auto Outfit: " + name + " set by the chat command, radius " + Metres(radius) + ", world \"" + world + "\".");
            }
        }

        /// <summary>
        /// Writes the three entries with a single save. It clears m_inside for this base so the
        /// next tick measures entry against the plain radius, and drops the pending choice.
        /// </summary>
        private void SetBase(int i, string world, string position, float radius)
        {
            ConfigFile file = m_basePos[i].ConfigFile;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                m_baseWorld[i].Value = world;
                m_basePos[i].Value = position;
                m_baseRadius[i].Value = radius;
            }
            finally
            {
                file.SaveOnConfigSet = save;
            }
            file.Save();
            m_inside[i] = false;
            m_wantName = null;
        }

        /// <summary>
        /// With the avatar ready, shows the current outfit and what Wanted would pick now, without
        /// applying it. Then it lists each base.
        /// </summary>
        private void Status(object context, string cmd)
        {
            Component player = R.LocalPlayer();
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;
            string world = ResolveGame() ? WorldName() : null;
            if (m_vrmMissing)
            {
                Tell(context, "Auto Outfit: EnhancedValheimVRM is not installed, so outfits do not change.");
            }
            else if (m_controller != null && player != null && m_gameResolved && m_vrmResolved)
            {
                // UpdateInside runs here as well, so m_inside reflects this moment for the base
                // lines below.
                UpdateInside(pos);
                string rule;
                string wanted = Wanted(player, m_controller, out rule);
                string has = mCurrent.Invoke(m_controller, null) as string;
                Tell(context, "Auto Outfit: now \"" + (has ?? "") + "\". The rule " + rule + " wants \"" + (wanted ?? "") + "\"." +
                              (m_manual ? " It waits because the outfit was changed by another way." : ""));
            }
            for (int i = 0; i < Bases; i++)
            {
                string head = "Base " + (i + 1) + ": ";
                Vector3 center;
                if (!ParsePosition(m_basePos[i].Value, out center))
                {
                    Tell(context, head + "not set.");
                    continue;
                }
                string baseWorld = (m_baseWorld[i].Value ?? "").Trim();
                bool here = baseWorld.Length == 0 || (world != null && String.Equals(baseWorld, world.Trim(), StringComparison.OrdinalIgnoreCase));
                // Base lines follow the order of InBase: another world, no player, height beyond
                // HalfHeight, otherwise the distance and whether the avatar is inside.
                string where = !here ? "in another world"
                    : player == null ? ""
                    : Mathf.Abs(pos.y - center.y) > HalfHeight ? "far above or below you"
                    : Metres(R.Flat(pos, center)) + " away" + (m_inside[i] ? ", you are inside" : "");
                Tell(context, head + "radius " + Metres(Mathf.Clamp(m_baseRadius[i].Value, MinRadius, MaxRadius)) + (where.Length > 0 ? ", " + where : "") + ".");
            }
            Tell(context, cmd + " <1-3> [radius] sets a base here. " + cmd + " <1-3> clear removes it.");
        }

        /// <summary>
        /// Without a context, the reply goes to the log instead.
        /// </summary>
        private void Tell(object context, string text)
        {
            if (context != null)
            {
                mAddString.Invoke(context, new object[] { text });
                return;
            }
            Plugin.Log.LogInfo(text);
        }

        /// <summary>
        /// Keys already warned about. Nothing in this class clears the set, so each problem warns
        /// once for as long as the module lives.
        /// </summary>
        private readonly HashSet<string> m_warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Prefab names that Effect passes to ZNetScene.GetPrefab, spawned in this order.
        /// </summary>
        private static readonly string[] s_effects = { "vfx_lootspawn", "sfx_lootspawn" };

        // "Biome" in the config file -> "Heightmap.Biome" in English
        private static readonly string[] s_biomeKeys = { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean" };

        /// <summary>
        /// The game's biome names, indexed like s_biomeKeys. Wanted compares them to the biome's
        /// ToString text.
        /// </summary>
        private static readonly string[] s_biomeEnum = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

        // a note after an item name, in half or full width brackets
        private static readonly Regex s_note =
            new Regex(@"\([^)]*\)|（[^）]*）");

        // whether the avatar was inside each base at the last check
        private readonly bool[] m_inside = new bool[Bases];

        /// <summary>
        /// Per command: the config entry holding the word, the help and setting texts, the bound
        /// handler, the registered object and its lower-case key, and the word last refused, kept
        /// so a refusal warns only once.
        /// </summary>
        private sealed class ChatCommand
        {
            public ConfigEntry<string> Name;

            public string Help;

            public string Setting;

            public Delegate Handler;

            public object Registered;

            public string Key;

            public string Refused;
        }
    }
}
