// Stand-in for the game: world objects (network objects and their sectors, locations, fires, ground
// items, crafting stations, effect areas, water volumes and smelters).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public long m_id;
    public bool IsNone() { return m_id == 0; }
}

public class ZDOConnection
{
    public int m_type;
    public ZDOID m_target;
}

// A network object: prefab, position, owner and values by name hash.
public partial class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public bool m_owned;
    public ZDOConnection m_connection;
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public bool IsOwner() { return m_owned; }
    public ZDOConnection GetConnection() { return m_connection; }
    public float GetFloat(int hash, float defaultValue) { float v; return m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue) { long v; return m_longs.TryGetValue(hash, out v) ? v : defaultValue; }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
}

public static partial class ZDOVars
{
    public static readonly int s_fuel = Hash("fuel");
    public static readonly int s_creator = Hash("creator");
    public static readonly int s_lastTime = Hash("lastTime");

    static int Hash(string s)
    {
        int h = 5381;
        foreach (char c in s) h = h * 33 + c;
        return h;
    }
}

// The network objects of the world, listed by the sector (zone) they lie in.
public partial class ZDOMan
{
    public static ZDOMan instance { get; set; }
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.c_width * ZoneSystem.c_width];

    public ZDO GetZDO(ZDOID id)
    {
        foreach (List<ZDO> sector in m_objectsBySector)
            if (sector != null) foreach (ZDO z in sector) if (z.m_uid.m_id == id.m_id) return z;
        return null;
    }
}

// Zones of 64 m centred on multiples of 64; the world spans c_width zones on each axis around 0.
public partial class ZoneSystem : MonoBehaviour
{
    public const int c_width = 100;

    public struct SectorIndex
    {
        public uint Sector;
    }

    // A zone outside the world gives uint.MaxValue.
    public static SectorIndex SectorToIndex(int x, int z)
    {
        int h = c_width / 2;
        if (x < -h || x >= h || z < -h || z >= h) return new SectorIndex { Sector = uint.MaxValue };
        return new SectorIndex { Sector = (uint)((z + h) * c_width + x + h) };
    }
}

// The world clock counts up with game time.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; set; }
    public double m_netTime;
    public Vector3 m_referencePosition;

    void Update() { m_netTime += Time.deltaTime; }
    public DateTime GetTime() { return new DateTime(2000, 1, 1).AddSeconds(m_netTime); }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
}

public partial class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
}

// The loaded copies of network objects, and the prefabs by name hash and by name.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(p => p != null && p.name == name);
    }
}

public partial class CreatureSpawner : MonoBehaviour { }

// Burns the fuel kept in its network object; UpdateState shows it burning while fuel is left.
public partial class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public GameObject m_playerBaseObject;
    public bool m_burning;

    public void UpdateState() { m_burning = m_nview.m_zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f; }
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, PlayerBase = 4 }

    public static List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public bool m_isHeatType;
    public int m_statusEffectHash;
    public Collider m_collider;
    public List<Character> m_collidedWithCharacter = new List<Character>();

    // The first active area of the type whose collider comes within the radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius)
    {
        foreach (EffectArea a in s_allAreas)
            if (a != null && a.isActiveAndEnabled && (a.m_type & type) != 0 && a.m_collider != null &&
                (a.m_collider.ClosestPoint(p) - p).magnitude <= radius)
                return a;
        return null;
    }
}

public partial class Player
{
    public GameObject m_hovering;
}

// A drop on the ground; AutoStackItems merges the drops of the same item lying near it into it.
public partial class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ZNetView m_nview;
    public bool m_haveAutoStacked;
    public int m_stack = 1;

    public void AutoStackItems()
    {
        m_haveAutoStacked = true;
        foreach (ItemDrop d in s_instances.ToArray())
        {
            if (d == this || d == null || d.name != name || Vector3.Distance(d.transform.position, transform.position) > 4f) continue;
            m_stack += d.m_stack;
            s_instances.Remove(d);
            Destroy(d.gameObject);
        }
    }
}

public partial class Fish : MonoBehaviour { }

public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

// The effect area reaches m_areaRadius, and m_extensionRadius further for each extension.
public partial class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public Collider m_effectAreaCollider;
    public float m_areaRadius = 20f;
    public float m_extensionRadius = 5f;

    public List<StationExtension> GetExtensions()
    {
        var list = new List<StationExtension>();
        foreach (StationExtension e in FindObjectsOfType<StationExtension>()) if (e.m_craftingStation == this) list.Add(e);
        var sphere = m_effectAreaCollider as SphereCollider;
        if (sphere != null) sphere.radius = m_areaRadius + list.Count * m_extensionRadius;
        return list;
    }
}

// Corner heights of terrain as generated (m_buildData) and as it is now (m_heights), row by row.
public partial class Heightmap : MonoBehaviour
{
    public class BuildData
    {
        public List<float> m_baseHeights = new List<float>();
    }

    public int m_width;
    public List<float> m_heights = new List<float>();
    public BuildData m_buildData;
}

// The water's four corner depths (NW, NE, SE, SW) go to its material.
public partial class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public Heightmap m_heightmap;
    public float[] m_normalizedDepth = new float[4];
    public float m_oneDepth = -1f;
    public float m_forceDepth = -1f;
    public Material m_material = new Material(new Shader("Water"));

    public void SetupMaterial()
    {
        for (int i = 0; i < 4; i++) m_material.SetFloat("_depth" + i, m_oneDepth >= 0f ? m_oneDepth : m_normalizedDepth[i]);
    }
}

// Fuel and ore in, one product every m_secPerProduct seconds of the bake timer.
public partial class Smelter : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public float m_secPerProduct = 30f;
    public int m_fuelPerProduct = 2;
    public float m_fuel;
    public float m_bakeTimer;
    public List<string> m_queue = new List<string>();

    public float GetFuel() { return m_fuel; }
    public void SetFuel(float fuel) { m_fuel = fuel; }
    public float GetBakeTimer() { return m_bakeTimer; }
    public void SetBakeTimer(float t) { m_bakeTimer = t; }
    public int GetQueueSize() { return m_queue.Count; }
}
