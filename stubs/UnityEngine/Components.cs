// Stand-in for the Unity engine: animators, colliders and physics queries against collider
// bounds, renderers and materials, lights, and audio sources that keep their state (no sound is
// output, nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash { get { return Animator.StringToHash(name); } }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime;
    }

    public class Animator : Behaviour
    {
        // Bools by name hash; the controller's parameters are what a host declares.
        public readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public int layerCount = 1;
        public bool inTransition;
        public AnimatorStateInfo stateInfo;
        public Vector3 lookAtPosition;

        /// <summary>
        /// A plain multiply-and-add over the characters, not Unity's hash, so ids differ from
        /// Unity's for the same name.
        /// </summary>
        public static int StringToHash(string name)
        {
            int h = 17;
            foreach (char c in name ?? "") h = h * 31 + c;
            return h;
        }
        public bool GetBool(int id) { bool b; return m_bools.TryGetValue(id, out b) && b; }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public void SetBool(int id, bool v) { m_bools[id] = v; }
        public void SetBool(string name, bool v) { SetBool(StringToHash(name), v); }
        /// <summary>
        /// Both layer queries ignore the layer and return the host-set inTransition or stateInfo,
        /// where Unity answers per layer.
        /// </summary>
        public bool IsInTransition(int layer) { return inTransition; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return stateInfo; }
        public void SetLookAtPosition(Vector3 p) { lookAtPosition = p; }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    // A collider's bounds are its local box placed by the transform's position and scale.
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal virtual Vector3 LocalCenter { get { return Vector3.zero; } }
        internal virtual Vector3 LocalSize { get { return Vector3.one; } }
        /// <summary>
        /// Nearest point of the bounding box, not of the sphere or capsule shape that Unity uses.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) { return bounds.ClosestPoint(p); }
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // Size is not turned with the rotation, so a rotated collider keeps its unrotated
                // extents; Unity's bounds enclose the rotated shape.
                return new Bounds(transform.TransformPoint(LocalCenter),
                    Vector3.Scale(LocalSize, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Vector3 LocalCenter { get { return center; } }
        internal override Vector3 LocalSize { get { return size; } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Vector3 LocalCenter { get { return center; } }
        /// <summary>
        /// Scaled on each axis like a box; Unity keeps a sphere round and scales its radius by the
        /// largest axis.
        /// </summary>
        internal override Vector3 LocalSize { get { return Vector3.one * (radius * 2f); } }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Vector3 LocalCenter { get { return center; } }
        internal override Vector3 LocalSize { get { return new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f); } }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (Collider c in Live(layerMask, q))
            {
                if (n >= results.Length) break;
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        // The sphere is swept along the ray; a collider is hit where the ray meets its bounds grown
        // by the radius.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            direction = direction.normalized;
            int n = 0;
            foreach (Collider c in Live(layerMask, q))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                // Grows the box by radius on each side, so its corners are square where Unity's
                // swept sphere is rounded.
                b.Expand(radius * 2f);
                float t;
                if (RayBox(origin, direction, b, out t) && t <= maxDistance)
                    results[n++] = new RaycastHit { collider = c, distance = t, point = c.bounds.ClosestPoint(origin + direction * t) };
            }
            return n;
        }

        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t)
        {
            float lo = 0f, hi = float.MaxValue;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) { t = 0f; return false; }
                    continue;
                }
                float a = (min[i] - o[i]) / d[i], z = (max[i] - o[i]) / d[i];
                if (a > z) { float s = a; a = z; z = s; }
                lo = Math.Max(lo, a);
                hi = Math.Min(hi, z);
                if (lo > hi) { t = 0f; return false; }
            }
            t = lo;
            return true;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, float> s_globalFloats = new Dictionary<int, float>();
        public Shader(string name) { this.name = name; }
        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public static void SetGlobalFloat(int id, float v) { s_globalFloats[id] = v; }
        public static float GetGlobalFloat(int id) { float v; s_globalFloats.TryGetValue(id, out v); return v; }
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// True only once SetFloat has stored the id; Unity reports whether the shader declares the
        /// property.
        /// </summary>
        public bool HasProperty(int id) { return m_floats.ContainsKey(id); }
        public float GetFloat(int id) { float v; m_floats.TryGetValue(id, out v); return v; }
        public void SetFloat(int id, float v) { m_floats[id] = v; }
        public void SetFloat(string name, float v) { SetFloat(Shader.PropertyToID(name), v); }
    }

    // Bounds follow the transform: the local box is moved and scaled with it.
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            // Ignores rotation, and a negative scale gives a negative size; Unity's bounds enclose
            // the rotated mesh.
            get { return new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, transform.lossyScale)); }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystem : Component
    {
        public struct MainModule { public bool playOnAwake; }
        public MainModule main;
        public bool isPlaying;
        /// <summary>
        /// withChildren is ignored; Unity also plays child systems when it is true.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; }
    }
    public class ScriptableObject : Object { }

    public class Sprite : Object { }

    public class Texture2D : Object
    {
        public int applied;
        public void Apply() { applied++; }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class AudioClip : Object
    {
        public int samples;
        public int frequency = 44100;
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
    }

    public class AudioListener : Behaviour { }

    // Keeps clip, position, volume and playing state; a playing source's position moves on with each
    // frame's time, round the clip if it loops, and one that reaches the end stops.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public float spatialBlend;
        public float maxDistance = 500f;
        public bool isVirtual;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup;
        bool m_playing;
        int m_samples;

        public bool isPlaying { get { return m_playing; } }
        public int timeSamples { get { return m_samples; } set { m_samples = value; } }
        public float time
        {
            get { return clip != null && clip.frequency > 0 ? (float)m_samples / clip.frequency : 0f; }
            set { m_samples = clip != null ? (int)Math.Round(value * clip.frequency) : 0; }
        }
        public void Play() { m_playing = true; }
        public void Stop() { m_playing = false; m_samples = 0; }
        public void Pause() { m_playing = false; }
        internal void Advance(float dt)
        {
            if (!m_playing || clip == null || clip.samples <= 0) return;
            m_samples += (int)Math.Round(dt * clip.frequency);
            if (m_samples >= clip.samples) { if (loop) m_samples %= clip.samples; else Stop(); }
        }
    }

    public struct AudioConfiguration
    {
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public static class AudioSettings
    {
        internal static readonly AudioConfiguration s_default = new AudioConfiguration { numRealVoices = 32, numVirtualVoices = 512 };
        internal static AudioConfiguration s_config = s_default;
        public static AudioConfiguration GetConfiguration() { return s_config; }
        // As in Unity, a reset stops every playing sound.
        public static bool Reset(AudioConfiguration config)
        {
            s_config = config;
            // Sources are paused here and keep timeSamples, where Unity stops them; the result is
            // always true, where Unity gives false on a failed reset.
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>()) s.Pause();
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public readonly Dictionary<string, float> m_params = new Dictionary<string, float>();
        public bool GetFloat(string name, out float value) { return m_params.TryGetValue(name, out value); }
        public bool SetFloat(string name, float value)
        {
            if (!m_params.ContainsKey(name)) return false;
            m_params[name] = value;
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}
