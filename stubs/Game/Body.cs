// Stand-in for the game: the character's body, animation and status effects, the camera, the prefab
// scene, building pieces with their material values, and dungeon rooms.
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public SEMan m_seman = new SEMan();
    public Collider m_collider;
}

public partial class Player
{
    public GameObject m_placementGhost;
}

public partial class CharacterAnimEvent : MonoBehaviour
{
    public Vector3 m_headLookDir;
    public Transform m_head;
    public bool m_headRotation;
    public float m_lookWeight;
    public float m_headLookWeight;
}

// Sets the bool on the character's animator.
public partial class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value)
    {
        GetComponentInChildren<Animator>().SetBool(name, value);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public float m_time;

    public void ResetTime()
    {
        m_time = 0f;
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_maxMaxFallSpeed;
}

// The status effects on a character; one is found by the name of the given effect.
public partial class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(StatusEffect se)
    {
        return m_statusEffects.Find(s => s.name == se.name);
    }
}

public partial class GrapplingPoint : MonoBehaviour
{
    public static GrapplingPoint m_localGrappler;
    public Character m_character;
    public StatusEffect m_grappledSE;
    public float m_ttlSE;
}

public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;
}

public static partial class Version
{
    public static GameVersion CurrentVersion { get; set; }
}

public partial class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
}

public partial class ProximityState : MonoBehaviour { }

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;
    public float m_nearClipPlaneMin;
    public float m_nearClipPlaneMax;
}

public partial class DungeonGenerator : MonoBehaviour { }

public partial class Room : MonoBehaviour
{
    public Vector3Int m_size;
}

public partial class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public static int s_rayMask;
    public float m_roofCheckOffset;
}

// Material values set over an object's own, by object and property id, until they are reset.
public partial class MaterialMan
{
    public static MaterialMan instance { get; set; }
    public readonly Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();

    public void SetValue<T>(GameObject go, int nameId, T value, bool update)
    {
        Dictionary<int, object> values;
        if (!m_values.TryGetValue(go, out values)) m_values[go] = values = new Dictionary<int, object>();
        values[nameId] = value;
    }

    public void ResetValue(GameObject go, int nameId)
    {
        Dictionary<int, object> values;
        if (m_values.TryGetValue(go, out values)) values.Remove(nameId);
    }
}
