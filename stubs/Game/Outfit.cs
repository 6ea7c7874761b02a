// Stand-in for the game: what Auto Outfit and Hidden Armor Lights read of the player, the world,
// the items and the worn equipment.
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

public partial class EnvMan : MonoBehaviour
{
    public bool m_day;

    /// <summary>
    /// Day is a flag set directly here and a missing EnvMan gives false, unlike the game's EnvMan,
    /// which works day out from the time of day.
    /// </summary>
    public static bool IsDay() { return instance != null && instance.m_day; }
}

public partial class ZNet : MonoBehaviour
{
    public string m_worldName = "";

    public string GetWorldName() { return m_worldName; }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance { get; set; }
    public Component m_loadingScreen;
}

public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public GameObject m_dropPrefab;
    }
}

public partial class ObjectDB : MonoBehaviour
{
    // The item whose name hashes to the given value.
    public GameObject GetItemPrefab(int hash) { return m_items.Find(i => i != null && i.name.GetHashCode() == hash); }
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
