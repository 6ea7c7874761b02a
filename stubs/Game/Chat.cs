// Stand-in for the game: the chat and its command table, bases, placed pieces, chests and items.
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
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

        // A new command is put into the table under its lower-case name.
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLower()] = this;
        }
    }

    public void AddString(string text) { m_lines.Add(text); }

    // Typed text such as "/seek Wood": the command found by its lower-case word runs with the
    // text after the word.
    public bool TryRunCommand(string text)
    {
        string line = text.Trim().TrimStart('/');
        int space = line.IndexOf(' ');
        ConsoleCommand command;
        if (!commands.TryGetValue((space < 0 ? line : line.Substring(0, space)).ToLower(), out command))
        {
            return false;
        }
        command.action(new ConsoleEventArgs { ArgsAll = space < 0 ? "" : line.Substring(space + 1), Context = this });
        return true;
    }
}

public partial class Chat : Terminal
{
    public static Chat instance { get; set; }
    public readonly List<string> m_sent = new List<string>();

    public void SendText(Talker.Type type, string text)
    {
        // Only records the text and ignores the type, unlike the game's chat, which sends the
        // message out to other players.
        m_sent.Add(text);
    }
}

public partial class Talker : MonoBehaviour
{
    public enum Type { Normal }
}

public partial class Piece : MonoBehaviour
{
    public long m_creator;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in FindObjectsOfType<Piece>())
        {
            if (Vector3.Distance(piece.transform.position, p) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0;
    }
}

public partial class Container : MonoBehaviour
{
    // 0: anyone may open it.
    public long m_owner;
    public Inventory m_inventory = new Inventory();

    public bool CheckAccess(long playerID)
    {
        return m_owner == 0 || m_owner == playerID;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public partial class Vagon : MonoBehaviour { }
public partial class Incinerator : MonoBehaviour { }

public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }
}

public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public enum ItemType { Material, Customization }

        public partial class SharedData
        {
            public ItemType m_itemType;
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }
    public List<GameObject> m_items = new List<GameObject>();
}

public partial class Character
{
    public Vector3 m_lookDir = Vector3.forward;

    public void SetLookDir(Vector3 dir, float transitionTime)
    {
        m_lookDir = dir.normalized;
    }
}

public partial class Player
{
    public long m_playerID;
    public bool m_attached;

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void FaceLookDirection()
    {
        // Turns the player fully toward m_lookDir, pitch included, unlike the game's player, which
        // turns only by the yaw of its look direction.
        transform.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public bool IsAttached()
    {
        return m_attached;
    }
}
