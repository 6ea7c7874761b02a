/*
 * Raises the local player's look-at target by a configured pitch. HeadPitch resolves fields of the
 * game's animation-event component by reflection and compiles getters into static delegates. Twice
 * a second it makes sure a HeadPitchLook component sits next to the player's Animator and points
 * at that event. During the IK pass, HeadPitchLook reads the event's look direction, head and
 * weights through those statics. It then rebuilds the target with the pitch raised by the offset,
 * divided by the look weight, and clamped to ±85°. OnDisable destroys the attached component.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Raise the player's head by a set angle: after the game has set its look
    // direction, the look-at position is moved up by the configured offset.
    public sealed class HeadPitchLook : MonoBehaviour
    {
        /// <summary>
        /// Assigned only by HeadPitch.Run after Resolve has succeeded, so the static getters exist
        /// whenever this is set.
        /// </summary>
        internal Component m_event;
        private Animator m_animator;
        /// <summary>
        /// Limits warnings to one per component instance, so a recurring failure does not flood the
        /// log every frame.
        /// </summary>
        private bool m_reported;

        private void Awake()
        {
            m_animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Unity calls OnAnimatorIK only on components sharing a GameObject with an Animator, which
        /// is why Run requires the Animator on the host.
        /// </summary>
        private void OnAnimatorIK(int layerIndex)
        {
            if (m_event == null || m_animator == null || HeadPitch.s_offset == null)
            {
                return;
            }
            float degrees = HeadPitch.s_offset.Value;
            if (degrees == 0f)
            {
                return;
            }
            try
            {
                object e = m_event;
                // When the game's head-rotation flag is off, the look target is left unchanged.
                if (!HeadPitch.s_headRotation(e))
                {
                    return;
                }
                Transform head = HeadPitch.s_head(e);
                if (head == null)
                {
                    return;
                }
                Vector3 dir = HeadPitch.s_headLookDir(e);
                if (dir == Vector3.zero)
                {
                    return;
                }
                // The length of the horizontal part gives the heading. A near-vertical direction
                // has none to keep, so it is skipped.
                float horiz = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
                if (horiz < 0.0001f)
                {
                    return;
                }
                // Dividing by the product of the two weights makes the offset larger when the look
                // is weaker, with a floor of 0.1 capping the boost at ten times. For example, an
                // offset of 10 at weight 0.5 adds 20°.
                float weight = HeadPitch.s_lookWeight(e) * HeadPitch.s_headLookWeight(e);
                float angle = Mathf.Atan2(dir.y, horiz) * Mathf.Rad2Deg
                    + degrees / Mathf.Max(weight, 0.1f);
                // Keep the look target away from straight up or down.
                if (angle > 85f)
                {
                    angle = 85f;
                }
                else if (angle < -85f)
                {
                    angle = -85f;
                }
                // The direction is rebuilt as a unit vector: the horizontal part is rescaled to
                // cos(t) to keep the heading, and y becomes sin(t). For example, dir (0, -0.5, 1)
                // gives -26.6°, plus 10 is -16.6°, so the target is the head plus (0, -0.286,
                // 0.958)·10.
                float t = angle * Mathf.Deg2Rad;
                float scale = Mathf.Cos(t) / horiz;
                m_animator.SetLookAtPosition(head.position
                    + new Vector3(dir.x * scale, Mathf.Sin(t), dir.z * scale) * 10f);
            }
            catch (Exception ex)
            {
                if (!m_reported)
                {
                    m_reported = true;
                    Plugin.Log.LogWarning("Head Pitch: " + ex);
                }
            }
        }
    }

    internal sealed class HeadPitch : Module
    {
        /// <summary>
        /// Static so HeadPitchLook can read it; it stays null until BindSettings runs.
        /// </summary>
        internal static ConfigEntry<float> s_offset;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private Type tAnimEvent;
        private float m_nextTick;
        /// <summary>
        /// Compared by reference to detect a new player object.
        /// </summary>
        private UnityEngine.Object m_lastPlayer;
        private HeadPitchLook m_attached;

        /// <summary>
        /// Set once in Resolve and shared with every HeadPitchLook instance.
        /// </summary>
        internal static Func<object, Vector3> s_headLookDir;
        internal static Func<object, Transform> s_head;
        internal static Func<object, bool> s_headRotation;
        internal static Func<object, float> s_lookWeight;
        internal static Func<object, float> s_headLookWeight;

        public override string Title
        {
            get { return "Head Pitch"; }
        }

        protected override string Section
        {
            get { return "10 - Head Pitch"; }
        }

        protected override bool DefaultOn
        {
            get { return false; }
        }

        protected override string Description
        {
            get
            {
                return "Raise your character's head by a set angle. The head follows where the camera looks, and the " +
                       "camera sits behind and above, so it tends to look down. Only your own screen changes. Off by default.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            s_offset = cfg.Bind(Section, "Head pitch offset", 10f, new ConfigDescription(
                "Degrees the head is raised on top of the camera-following look (about; the head's own angle). " +
                "Negative lowers it. 0 = vanilla.", new AcceptableValueRange<float>(-30f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when the offset is attached to your character.");
        }

        // Field access through an expression tree compiled once; falls back to
        // plain reflection if compiling fails.
        private static Func<object, T> Getter<T>(FieldInfo field)
        {
            try
            {
                ParameterExpression target = Expression.Parameter(typeof(object), "o");
                // The target is cast to the declaring type before the field is read.
                Expression read = Expression.Field(Expression.Convert(target, field.DeclaringType), field);
                // Resolve allows only the head field to differ from T (a Transform subtype), and
                // that case gets an extra conversion.
                if (field.FieldType != typeof(T))
                {
                    read = Expression.Convert(read, typeof(T));
                }
                return Expression.Lambda<Func<object, T>>(read, target).Compile();
            }
            catch (Exception)
            {
                // The fallback reads the field through reflection on every call.
                return delegate(object x) { return (T)field.GetValue(x); };
            }
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }
            tAnimEvent = R.Type("CharacterAnimEvent");
            if (tAnimEvent == null)
            {
                return false;
            }
            FieldInfo fLookDir = R.Field(tAnimEvent, "m_headLookDir");
            FieldInfo fHead = R.Field(tAnimEvent, "m_head");
            FieldInfo fRotation = R.Field(tAnimEvent, "m_headRotation");
            FieldInfo fWeight = R.Field(tAnimEvent, "m_lookWeight");
            FieldInfo fHeadWeight = R.Field(tAnimEvent, "m_headLookWeight");
            string missing = R.Missing(
                fLookDir, "CharacterAnimEvent.m_headLookDir",
                fHead, "CharacterAnimEvent.m_head",
                fRotation, "CharacterAnimEvent.m_headRotation",
                fWeight, "CharacterAnimEvent.m_lookWeight",
                fHeadWeight, "CharacterAnimEvent.m_headLookWeight");
            // These checks make sure every cast in the getters and in HeadPitchLook holds.
            if (missing == null && (fLookDir.FieldType != typeof(Vector3)
                    || !typeof(Transform).IsAssignableFrom(fHead.FieldType)
                    || fRotation.FieldType != typeof(bool)
                    || fWeight.FieldType != typeof(float)
                    || fHeadWeight.FieldType != typeof(float)))
            {
                missing = "CharacterAnimEvent field types";
            }
            if (missing != null)
            {
                Broken(missing);
                return false;
            }
            s_headLookDir = Getter<Vector3>(fLookDir);
            s_head = Getter<Transform>(fHead);
            s_headRotation = Getter<bool>(fRotation);
            s_lookWeight = Getter<float>(fWeight);
            s_headLookWeight = Getter<float>(fHeadWeight);
            m_resolved = true;
            return true;
        }

        protected override void OnDisable()
        {
            if (m_attached != null)
            {
                UnityEngine.Object.Destroy(m_attached);
            }
            m_attached = null;
            m_lastPlayer = null;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            m_nextTick = now + 0.5f;

            if (!Resolve())
            {
                return;
            }

            Component me = R.LocalPlayer();
            if (me == null)
            {
                // Dropping both references makes the next player found get attached afresh.
                m_lastPlayer = null;
                m_attached = null;
                return;
            }
            // Unity's null check on the component treats a destroyed one as missing, which causes
            // it to be reattached.
            if (object.ReferenceEquals(me, m_lastPlayer) && m_attached != null)
            {
                return;
            }

            // Includes inactive children.
            Component animEvent = me.GetComponentInChildren(tAnimEvent, true);
            if (animEvent == null)
            {
                return;
            }
            // m_attached is still null if the Animator check below fails, so the next tick checks
            // again.
            m_lastPlayer = me;

            GameObject host = animEvent.gameObject;
            if (host.GetComponent<Animator>() == null)
            {
                Broken("the player's CharacterAnimEvent is not next to its Animator");
                return;
            }

            // An existing component is reused, so repeated attaches do not add duplicates.
            HeadPitchLook look = host.GetComponent<HeadPitchLook>();
            if (look == null)
            {
                look = host.AddComponent<HeadPitchLook>();
            }
            look.m_event = animEvent;
            m_attached = look;

            if (m_log.Value)
            {
                Plugin.Log.LogInfo("Head Pitch: attached to your character, offset " +
                    s_offset.Value.ToString("0.#", CultureInfo.InvariantCulture) + " deg.");
            }
        }
    }
}
