// Stand-in for the game: sound effects, the audio and music managers, raids' music, location music
// and the networked objects and zones it is found through.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public partial class ZSFX : MonoBehaviour
{
    public static List<ZSFX> Instances { get; } = new List<ZSFX>();
    public AudioSource m_audioSource;
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; set; }
    public AudioListener m_activeListener;
    public AudioSource m_ambientLoopSource;
    public AudioSource m_windLoopSource;
    public AudioSource m_oceanAmbientSource;
    public AudioSource m_shieldHumSource;
    public AudioListener GetActiveAudioListener() { return m_activeListener; }
}

public partial class ShipEffects : MonoBehaviour { }
public partial class GrapplingPoint : MonoBehaviour { }

public partial class MusicMan : MonoBehaviour
{
    public static MusicMan instance { get; set; }
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public NamedMusic m_currentMusic;
    public AudioMixerGroup m_musicMixer;
    public AudioSource m_musicSource;

    public partial class NamedMusic
    {
        public string m_name;
        public float m_fadeInTime = 3f;
    }
}

public partial class RandomEvent
{
    public string m_musicOverride;
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance { get; set; }
    public RandomEvent m_activeEvent;
    public string GetMusicOverride() { return m_activeEvent != null ? m_activeEvent.m_musicOverride : null; }
}

// Keeps its source at its own volume each frame.
public partial class MusicLocation : MonoBehaviour
{
    public AudioSource m_audioSource;
    public float m_baseVolume = 1f;

    void Update()
    {
        if (m_audioSource != null) m_audioSource.volume = m_baseVolume;
    }
}

public partial class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
}

public partial class ZNetView : MonoBehaviour { }

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
}

public partial class ZDO
{
    public int m_prefab;
    public Vector3 m_position;
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public float GetFloat(int hash, float defaultValue) { float v; return m_floats.TryGetValue(hash, out v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue) { long v; return m_longs.TryGetValue(hash, out v) ? v : defaultValue; }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
}

public partial class ZDOMan
{
    public static ZDOMan instance { get; set; }
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.Width * ZoneSystem.Width];
}

public partial class ZoneSystem : MonoBehaviour
{
    // Zones -Half to Half on each axis, row by row; a zone outside them has no index.
    public const int Half = 16, Width = 2 * Half + 1;

    public struct SectorIndex
    {
        public uint Sector;
    }

    public static SectorIndex SectorToIndex(int x, int z)
    {
        bool inside = x >= -Half && x <= Half && z >= -Half && z <= Half;
        return new SectorIndex { Sector = inside ? (uint)((z + Half) * Width + x + Half) : uint.MaxValue };
    }
}
