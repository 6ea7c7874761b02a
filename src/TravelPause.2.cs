/*
 * On each Run and FixedRun, Step checks whether the local player is teleporting. The first step of
 * a teleport calls Take, which snapshots health, stamina, eitr, the power cooldown, and each
 * status effect's m_time along with its remaining-work floats. Every later step calls Restore,
 * which writes those values back. When the teleport ends or the local player changes, Finish logs
 * the result and drops the snapshot. Game members are resolved once, and every missing name is
 * reported together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // While the local player is teleporting, the status effect timers and their
    // remaining work, health, stamina, eitr and optionally the Forsaken power
    // cooldown are written back each update to the values they had when the
    // teleport began. Poison and burning are held only when the setting says so.
    internal sealed class TravelPause : Module
    {
        ConfigEntry<bool> m_harmful, m_cooldown, m_log;

        /// <summary>
        /// Float fields holding what an effect still has to apply; each effect type is searched for
        /// these names.
        /// </summary>
        static readonly string[] s_workLeft = { "m_damageLeft", "m_fireDamageLeft", "m_spiritDamageLeft", "m_healthOverTimeTicks" };
        /// <summary>
        /// Cached per concrete effect type. Empty arrays are cached too, so types without such
        /// fields are not searched again.
        /// </summary>
        readonly Dictionary<Type, FieldInfo[]> m_workFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Set only once every member has been found; until then Step does nothing.
        /// </summary>
        bool m_resolved;
        // The check is one method on Player; compiled once it is a call rather
        // than a reflection invoke on every update.
        Func<object, bool> m_isTeleporting;
        MethodInfo mTeleporting, mGetHealth, mSetHealth;
        FieldInfo fSeman, fEffects, fTtl, fTime, fStamina, fEitr, fCooldown;

        /// <summary>
        /// Non-null exactly while a snapshot is held, which is what Step tests to choose between
        /// Take and Restore.
        /// </summary>
        Component m_player;     // whose timers are being held, once one is taken
        float m_health, m_stamina, m_eitr, m_cooldownValue, m_startedAt;
        readonly List<Held> m_held = new List<Held>();

        /// <summary>
        /// Fields and Values are parallel arrays: Values[k] is the value of Fields[k] on Effect
        /// when the snapshot was taken.
        /// </summary>
        sealed class Held { public object Effect; public float Time; public FieldInfo[] Fields; public float[] Values; }

        public override string Title  { get { return "Travel Pause"; } }
        protected override string Section { get { return "09 - Travel Pause"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get
            {
                return "While a portal or dungeon loads, the game already holds your food timers and regeneration, but meads, Rested and the Forsaken power keep counting down. Hold those still as well, so a slow load costs nothing.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_harmful = cfg.Bind(Section, "Hold harmful effects", true,
                "Also hold poison and burning, which otherwise run out harmlessly during the load. Off: they keep running as in the vanilla game.");
            m_cooldown = cfg.Bind(Section, "Hold Forsaken power cooldown", true, "Also hold the cooldown of the Forsaken power.");
            m_log = cfg.Bind(Section, "Log", true, "Log, after each teleport, how long the timers were held and how many effects.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type player = ReflectionHelper.Type("Player"), character = ReflectionHelper.Type("Character"), seman = ReflectionHelper.Type("SEMan"), se = ReflectionHelper.Type("StatusEffect");
            if (player == null || character == null || seman == null || se == null) return false;
            mTeleporting = ReflectionHelper.Method(player, "IsTeleporting");
            mGetHealth = ReflectionHelper.Method(character, "GetHealth");
            mSetHealth = ReflectionHelper.Method(character, "SetHealth", typeof(float));
            fSeman = ReflectionHelper.Field(character, "m_seman");
            fEffects = ReflectionHelper.Field(seman, "m_statusEffects");
            fTtl = ReflectionHelper.Field(se, "m_ttl");
            fTime = ReflectionHelper.Field(se, "m_time");
            fStamina = ReflectionHelper.Field(player, "m_stamina");
            fEitr = ReflectionHelper.Field(player, "m_eitr");
            fCooldown = ReflectionHelper.Field(player, "m_guardianPowerCooldown");
            // Names are paired with the values they describe, so the message lists only the
            // members that came back null.
            string miss = ReflectionHelper.Missing(mTeleporting, "Player.IsTeleporting", mGetHealth, "Character.GetHealth", mSetHealth, "Character.SetHealth",
                fSeman, "Character.m_seman", fEffects, "SEMan.m_statusEffects", fTtl, "StatusEffect.m_ttl", fTime, "StatusEffect.m_time",
                fStamina, "Player.m_stamina", fEitr, "Player.m_eitr", fCooldown, "Player.m_guardianPowerCooldown");
            if (miss != null) { Broken(miss); return false; }
            try
            {
                ParameterExpression p = Expression.Parameter(typeof(object), "o");
                // Casting the object argument to Player inside the expression lets the delegate
                // accept the Component that LocalPlayer returns.
                m_isTeleporting = Expression.Lambda<Func<object, bool>>(Expression.Call(Expression.Convert(p, player), mTeleporting), p).Compile();
            }
            catch (Exception) { MethodInfo m = mTeleporting; m_isTeleporting = delegate(object x) { return (bool)m.Invoke(x, null); }; }
            m_resolved = true;
            return true;
        }

        /// <summary>
        /// For each name, the search walks from the effect type up to ScriptableObject using
        /// DeclaredOnly, so the most derived declaration wins. Non-float fields are skipped, and at
        /// most one field per name is kept, up to four in total.
        /// </summary>
        FieldInfo[] WorkFields(Type t)
        {
            FieldInfo[] cached;
            if (m_workFields.TryGetValue(t, out cached)) return cached;
            List<FieldInfo> list = new List<FieldInfo>();
            for (int i = 0; i < s_workLeft.Length; i++)
                for (Type ty = t; ty != null && ty != typeof(ScriptableObject); ty = ty.BaseType)
                {
                    FieldInfo f = ty.GetField(s_workLeft[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (f != null && f.FieldType == typeof(float)) { list.Add(f); break; }
                }
            cached = list.ToArray();
            m_workFields[t] = cached;
            return cached;
        }

        static bool IsHarmful(Type t)
        {
            // Matched by name on the type and on every base type, so subclasses of these effects
            // count as harmful too.
            for (Type ty = t; ty != null; ty = ty.BaseType)
                if (ty.Name == "SE_Poison" || ty.Name == "SE_Burning") return true;
            return false;
        }

        protected override void Run() { Step(); }
        protected override void FixedRun() { Step(); }

        /// <summary>
        /// With no snapshot and no teleport, it does nothing. A teleport with no snapshot takes
        /// one. A held snapshot with the same player still teleporting is restored. A player change
        /// or an ended teleport finishes the hold. The step that takes the snapshot does not also
        /// restore it.
        /// </summary>
        void Step()
        {
            if (!Resolve()) return;
            Component p = ReflectionHelper.LocalPlayer();
            // A missing player counts as not teleporting, so losing the player ends a hold.
            bool teleporting = p != null && m_isTeleporting(p);
            if (m_player != null)
            {
                if (p != m_player || !teleporting) { Finish(p == m_player); return; }
            }
            else if (!teleporting) return;
            if (m_player == null) Take(p);
            else Restore();
        }

        IList Effects(Component player)
        {
            object seman = fSeman.GetValue(player);
            if (seman == null) return null;
            return fEffects.GetValue(seman) as IList;
        }

        void Take(Component player)
        {
            m_player = player;
            m_held.Clear();
            m_startedAt = Time.realtimeSinceStartup;
            m_health = (float)mGetHealth.Invoke(player, null);
            m_stamina = (float)fStamina.GetValue(player);
            m_eitr = (float)fEitr.GetValue(player);
            m_cooldownValue = (float)fCooldown.GetValue(player);
            IList list = Effects(player);
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                object e = list[i];
                if (e == null) continue;
                Type ty = e.GetType();
                // With the setting off, these effects are never put in the snapshot, so Restore
                // leaves them running.
                if (!m_harmful.Value && IsHarmful(ty)) continue;
                FieldInfo[] wf = WorkFields(ty);
                // An effect with m_ttl 0 but a work field such as m_damageLeft is still held; only
                // m_time and the work fields are written back.
                if ((float)fTtl.GetValue(e) <= 0f && wf.Length == 0) continue;   // no timer and no work to hold
                Held h = new Held();
                h.Effect = e;
                h.Time = (float)fTime.GetValue(e);
                h.Fields = wf;
                h.Values = new float[wf.Length];
                for (int k = 0; k < wf.Length; k++) h.Values[k] = (float)wf[k].GetValue(e);
                m_held.Add(h);
            }
        }

        void Restore()
        {
            IList list = Effects(m_player);
            for (int i = 0; i < m_held.Count; i++)
            {
                Held h = m_held[i];
                // Effects removed since the snapshot are skipped. Effects added during the
                // teleport are not in the list, so they run freely.
                if (list == null || !list.Contains(h.Effect)) continue;
                fTime.SetValue(h.Effect, h.Time);
                for (int k = 0; k < h.Fields.Length; k++) h.Fields[k].SetValue(h.Effect, h.Values[k]);
            }
            // Only write what has moved.
            if (Mathf.Abs((float)mGetHealth.Invoke(m_player, null) - m_health) > 0.001f) mSetHealth.Invoke(m_player, new object[] { m_health });
            if (Mathf.Abs((float)fStamina.GetValue(m_player) - m_stamina) > 0.001f) fStamina.SetValue(m_player, m_stamina);
            if (Mathf.Abs((float)fEitr.GetValue(m_player) - m_eitr) > 0.001f) fEitr.SetValue(m_player, m_eitr);
            // The cooldown is snapshotted even when the setting is off, so turning it on during a
            // teleport restores the value from the start of the teleport.
            if (m_cooldown.Value && Mathf.Abs((float)fCooldown.GetValue(m_player) - m_cooldownValue) > 0.001f) fCooldown.SetValue(m_player, m_cooldownValue);
        }

        void Finish(bool samePlayer)
        {
            // A hold ended by a change of player is dropped without a log line. The time is real
            // time with one decimal, so 12.34 s shows as "12.3".
            if (samePlayer && m_log.Value)
                Plugin.Log.LogInfo("Travel Pause: held " + m_held.Count + " status effect(s)"
                    + (m_cooldown.Value ? " and the Forsaken power cooldown" : "")
                    + " for " + (Time.realtimeSinceStartup - m_startedAt).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s of loading.");
            m_player = null;
            m_held.Clear();
        }

        /// <summary>
        /// Drops the snapshot without writing anything back or logging.
        /// </summary>
        protected override void OnDisable() { m_player = null; m_held.Clear(); }
    }
}
