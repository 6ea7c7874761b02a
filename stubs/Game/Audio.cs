// Stand-in for the game: sound effects, the audio and music managers, raids' music and location music.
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

    /// <summary>
    /// Unlike the game's MusicLocation, which fades its volume by how far the player is, this stub
    /// has no radius or fade.
    /// </summary>
    void Update()
    {
        if (m_audioSource != null) m_audioSource.volume = m_baseVolume;
    }
}

