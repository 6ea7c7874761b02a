/*
 * Run checks every half second whether the local player has changed or lost its component. Before
 * the first attachment, Resolve checks the types of five CharacterAnimEvent fields and turns them
 * into getter delegates. The delegates and the offset setting are internal statics, so they are
 * shared beyond this instance, and Resolve fills them before any component is attached. OnDisable
 * destroys the attached component and forgets the player, so turning the module on again attaches
 * it anew.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Attaches a HeadPitchLook component next to the local player's CharacterAnimEvent (which must sit on
    // the same GameObject as its Animator) and hands it the fields it reads from that event, bound once as
    // typed getters.
    sealed class HeadPitch : Module
    {
        /// <summary>
        /// Static, so the setting can be read without this instance; it is bound in BindSettings.
        /// </summary>
        internal static ConfigEntry<float> s_offset;
        ConfigEntry<bool> m_log;

        bool m_resolved;
        Type tAnimEvent;
        float m_nextTick;
        /// <summary>
        /// The player the component was last attached for; together with m_attached, it lets Run
        /// skip when nothing has changed.
        /// </summary>
        UnityEngine.Object m_lastPlayer;
        HeadPitchLook m_attached;

        internal static Func<object, Vector3> s_headLookDir;
        internal static Func<object, Transform> s_head;
        internal static Func<object, bool> s_headRotation;
        internal static Func<object, float> s_lookWeight;
        internal static Func<object, float> s_headLookWeight;

        public override string Title { get { return "Head Pitch"; } }
        protected override string Section { get { return "10 - Head Pitch"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get { return "Raise your character's head by a set angle. The head follows where the camera looks, and the camera sits behind and " +
                    "above, so it tends to look down. Only your own screen changes. Off by default."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            s_offset = cfg.Bind(Section, "Head pitch offset", 10f, new ConfigDescription(
                    "Degrees the head is raised on top of the camera-following look (about; the head's own angle). Negative lowers it. 0 = vanilla.",
                    new AcceptableValueRange<float>(-30f, 30f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when the offset is attached to your character.");
        }

        // A compiled expression reading the private field; plain reflection if compiling fails.
        static Func<object, T> Getter<T>(FieldInfo f)
        {
            try
            {
                ParameterExpression o = Expression.Parameter(typeof(object), "o");
                Expression read = Expression.Field(Expression.Convert(o, f.DeclaringType), f);
                // Where the types differ, the value is converted to T, for example a field
                // declared as a Transform subclass read as Transform.
                if (f.FieldType != typeof(T)) read = Expression.Convert(read, typeof(T));
                return Expression.Lambda<Func<object, T>>(read, o).Compile();
            }
            catch (Exception) { } // expressions unavailable: reflection then
            // The fallback reads through FieldInfo on every call, which boxes value types.
            return x => (T)f.GetValue(x);
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            tAnimEvent = R.Type("CharacterAnimEvent");
            if (tAnimEvent == null) return false;
            FieldInfo fDir = R.Field(tAnimEvent, "m_headLookDir"), fHead = R.Field(tAnimEvent, "m_head"),
                      fRot = R.Field(tAnimEvent, "m_headRotation"), fWeight = R.Field(tAnimEvent, "m_lookWeight"),
                      fHeadWeight = R.Field(tAnimEvent, "m_headLookWeight");
            string miss = R.Missing(fDir, "CharacterAnimEvent.m_headLookDir", fHead, "CharacterAnimEvent.m_head",
                    fRot, "CharacterAnimEvent.m_headRotation", fWeight, "CharacterAnimEvent.m_lookWeight", fHeadWeight, "CharacterAnimEvent.m_headLookWeight");
            // The type check makes each getter's conversion either exact or an upcast to
            // Transform, matching the types the delegates are built for.
            if (miss == null && (fDir.FieldType != typeof(Vector3) || !typeof(Transform).IsAssignableFrom(fHead.FieldType)
                    || fRot.FieldType != typeof(bool) || fWeight.FieldType != typeof(float) || fHeadWeight.FieldType != typeof(float)))
                miss = "CharacterAnimEvent field types";
            if (miss != null) { Broken(miss); return false; }
            s_headLookDir = Getter<Vector3>(fDir);  // everything the look component reads from the event
            s_head = Getter<Transform>(fHead);
            s_headRotation = Getter<bool>(fRot);
            s_lookWeight = Getter<float>(fWeight);
            s_headLookWeight = Getter<float>(fHeadWeight);
            m_resolved = true;
            return true;
        }

        protected override void OnDisable()
        {
            // Destroy removes only the component, not the GameObject it sits on.
            if (m_attached != null) UnityEngine.Object.Destroy(m_attached);
            m_attached = null;
            m_lastPlayer = null;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick) return; // the local character rarely changes, so checking twice a second is enough
            m_nextTick = now + 0.5f;
            if (!Resolve()) return;
            Component player = R.LocalPlayer();
            // With no player, both references are dropped, so the next player found is attached
            // afresh.
            if (player == null) { m_lastPlayer = null; m_attached = null; return; }
            // The same player with a live component needs nothing.
            if (ReferenceEquals(player, m_lastPlayer) && m_attached != null) return;
            // Inactive children are searched too, so the event is found even while its object is
            // disabled.
            Component ae = player.GetComponentInChildren(tAnimEvent, true);
            if (ae == null) return; // Character not loaded yet.
            // The player is remembered only once its event is found, so a character still loading
            // is tried again on the next tick.
            m_lastPlayer = player;
            GameObject go = ae.gameObject;
            // If the Animator is not on the event's own object, Broken is called and nothing is
            // attached.
            if (go.GetComponent<Animator>() == null)
            {
                Broken("the player's CharacterAnimEvent is not next to its Animator");
                return;
            }
            // An existing HeadPitchLook on that object is reused instead of a second one being
            // added.
            HeadPitchLook attached = go.GetComponent<HeadPitchLook>();
            if (attached == null) attached = go.AddComponent<HeadPitchLook>();
            // The event is handed over on every attachment, including to a reused component.
            attached.m_event = ae;
            m_attached = attached;
            if (m_log.Value) Plugin.Log.LogInfo("Head Pitch: attached to your character, offset " + s_offset.Value.ToString("0.#", CultureInfo.InvariantCulture) + " deg.");
        }
    }
}
