// Stand-in for the game: travel and loading (teleports, ships, status effects, location pieces, the world generator, the minimap, weather, dream videos).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    // The messages shown to this character, in order.
    public readonly List<string> m_messages = new List<string>();

    public void SetHealth(float health) { m_health = health; }
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool priority) { m_messages.Add(msg); }
}

public partial class Player
{
    public Vector3 m_teleportFromPos;
    public Vector3 m_teleportTargetPos;
    public float m_stamina;
    public float m_eitr;
    public float m_guardianPowerCooldown;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public partial class Game : MonoBehaviour
{
    public static Game instance { get; set; }
    // How often the unused resources were collected.
    public int m_collections;

    public void CollectResources(bool displayMessage) { m_collections++; }
}

public partial class Ship : MonoBehaviour
{
    // The ship the local player is on, or null.
    public static Ship s_localShip;

    public static Ship GetLocalShip() { return s_localShip; }
}

public partial class SE_Poison : StatusEffect { }

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// Created at the time of its Awake.
public partial class WearNTear : MonoBehaviour
{
    public float m_createTime;
    public bool m_addPreSnow;
    public Heightmap m_heightmap;
    public Heightmap.Biome m_biome;
    public float m_lavaValue;
    public float m_lavaTimer;

    void Awake() { m_createTime = Time.time; }
}

// Biome and ground height at a point (x, z) come from the functions a host sets.
public partial class WorldGenerator
{
    public static WorldGenerator instance { get; set; }
    public Func<float, float, Heightmap.Biome> m_biomeAt;
    public Func<float, float, float> m_heightAt;

    public Heightmap.Biome GetBiome(Vector3 point) { return m_biomeAt == null ? Heightmap.Biome.None : m_biomeAt(point.x, point.z); }
    public float GetHeight(float x, float z) { return m_heightAt == null ? 0f : m_heightAt(x, z); }
}

public partial class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public Transform m_interiorTransform;
    public bool m_useCustomInteriorTransform;
}

public partial class Teleport : MonoBehaviour { }

// The explored map: one bit a pixel, row by row, m_textureSize pixels wide.
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance { get; set; }
    public float m_exploreRadius;
    public BitArray m_explored;
    public float m_pixelSize;
    public int m_textureSize;
    public Texture2D m_fogTexture;

    // Marks a pixel explored; true when it was not explored before.
    public bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        return true;
    }
}

public partial class EnvSetup
{
    public string m_name;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; set; }
    public EnvSetup m_currentEnv;

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
}

public partial class CinematicsManager : MonoBehaviour
{
    public class VideoEntry
    {
        public string m_name;
    }

    public static CinematicsManager s_instance;
    // The dream video to play at the next sleep.
    public static string m_dreamCinematic;
    public List<VideoEntry> m_videos = new List<VideoEntry>();
}
