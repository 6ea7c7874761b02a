// Stand-in for the game: what Auto Outfit and Hidden Armor Lights read of the player, the world,
// the items, the worn equipment and the console with its typed commands.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public bool m_dead;
    public bool m_teleporting;

    public bool IsDead() { return m_dead; }
    public bool IsTeleporting() { return m_teleporting; }
}

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
}

public partial class Player
{
    public bool m_inBed;
    public bool m_sleeping;
    public Heightmap.Biome m_currentBiome;

    public bool InBed() { return m_inBed; }
    public bool IsSleeping() { return m_sleeping; }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }
}

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan s_instance;
    public bool m_day;

    public static bool IsDay() { return s_instance != null && s_instance.m_day; }
}

public partial class Ship : MonoBehaviour
{
    // The ship the local player is on, if any.
    public static Ship s_localShip;

    public static Ship GetLocalShip() { return s_localShip; }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet s_instance;
    public string m_worldName = "";

    public string GetWorldName() { return m_worldName; }
}

public partial class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p != null && p.name == name); }
}

public partial class Hud : MonoBehaviour
{
    public Component m_loadingScreen;
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public partial class SharedData
        {
            public string m_name = "";
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB s_instance;
    public List<GameObject> m_items = new List<GameObject>();

    // The item whose name hashes to the given value.
    public GameObject GetItemPrefab(int hash) { return m_items.Find(i => i != null && i.name.GetHashCode() == hash); }
}

public partial class Localization
{
    public static Localization s_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        string shown;
        return text != null && m_translations.TryGetValue(text, out shown) ? shown : text;
    }
}

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances = new List<GameObject>();
    public List<GameObject> m_legItemInstances = new List<GameObject>();
    public List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    public List<GameObject> m_utilityItemInstances = new List<GameObject>();
    public List<GameObject> m_trinketItemInstances = new List<GameObject>();
    public int m_currentHelmetItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
}

public partial class Terminal : MonoBehaviour
{
    // Every console command by its lower-case word.
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // The lines this terminal shows.
    public readonly List<string> m_lines = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string ArgsAll;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLower()] = this;
        }
    }

    public void AddString(string text) { m_lines.Add(text); }

    // Runs typed text such as "/word more words": the command of that word gets the text after it.
    public bool TryRunCommand(string text)
    {
        string typed = text.Trim().TrimStart('/');
        int space = typed.IndexOf(' ');
        string word = space < 0 ? typed : typed.Substring(0, space);
        ConsoleCommand c;
        if (!commands.TryGetValue(word.ToLower(), out c)) return false;
        c.action(new ConsoleEventArgs { ArgsAll = space < 0 ? "" : typed.Substring(space + 1), Context = this });
        return true;
    }
}
