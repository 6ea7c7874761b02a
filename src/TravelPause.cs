/*
 * Freezes status effect timers, their damage counters, and the player's health, stamina, eitr and
 * guardian power cooldown while the local player is teleporting. Run and FixedRun both call Step,
 * which watches the teleport check. On the first teleporting call Take copies the values into
 * fields and Held records, and on each later call Restore writes them back. When teleporting ends
 * or the local player changes, Finish logs the hold and drops the copies. m_player is non-null
 * exactly while a hold is active, and Resolve must succeed first because it finds every member and
 * builds the teleport check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    /// <summary>
    /// Meads, Rested and the Forsaken power keep counting down while a portal loads.
    /// 
    /// While Player.IsTeleporting() holds, every status effect's m_time and its damage counters, together with
    /// health, stamina, eitr and (optionally) the guardian power cooldown, are held at the values they had when the
    /// teleport began.
    /// </summary>
    internal sealed class TravelPause : Module
    {
        public override string Title { get { return "Travel Pause"; } }
        protected override string Section { get { return "09 - Travel Pause"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return
            "While a portal or dungeon loads, the game already holds your food timers and regeneration, but meads, "
            + "Rested and the Forsaken power keep counting down. Hold those still as well, so a slow load costs "
            + "nothing."; } }

        /// <summary>The per-effect counters that are held alongside m_time.</summary>
        static readonly string[] s_workLeft = { "m_damageLeft", "m_fireDamageLeft", "m_spiritDamageLeft", "m_healthOverTimeTicks" };

        ConfigEntry<bool> m_harmful;
        ConfigEntry<bool> m_cooldown;
        ConfigEntry<bool> m_log;
        bool m_resolved;
        Func<object, bool> m_isTeleporting;
        MethodInfo mTeleporting, mGetHealth, mSetHealth;
        FieldInfo fSeman, fEffects, fTtl, fTime, fStamina, fEitr, fCooldown;
        /// <summary>
        /// Counter fields per effect type, filled lazily by WorkFields so each type is reflected
        /// over only once.
        /// </summary>
        readonly Dictionary<Type, FieldInfo[]> m_workFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// The player whose values are held; null means no hold is in progress.
        /// </summary>
        Component m_player;
        float m_health, m_stamina, m_eitr, m_cooldownValue;
        readonly List<Held> m_held = new List<Held>();
        /// <summary>
        /// Real time the hold began, used only for the duration in the log.
        /// </summary>
        float m_startedAt;

        /// <summary>
        /// One held effect: the effect object, its m_time, and the counter fields, each paired by
        /// index with its saved value.
        /// </summary>
        sealed class Held
        {
            public object Effect; public float Time; public FieldInfo[] Fields; public float[] Values;
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_harmful = cfg.Bind(Section, "Hold harmful effects", true, "Also hold poison and burning, which otherwise run out harmlessly during the load. Off: they keep running as in the vanilla game.");
            m_cooldown = cfg.Bind(Section, "Hold Forsaken power cooldown", true, "Also hold the cooldown of the Forsaken power.");
            m_log = cfg.Bind(Section, "Log", true, "Log, after each teleport, how long the timers were held and how many effects.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type player = R.Type("Player"), character = R.Type("Character"), seman = R.Type("SEMan"), se = R.Type("StatusEffect");
            if (player == null || character == null || seman == null || se == null) return false; // assemblies not loaded yet
            mTeleporting = R.Method(player, "IsTeleporting");
            mGetHealth = R.Method(character, "GetHealth");
            mSetHealth = R.Method(character, "SetHealth", typeof(float));
            fSeman = R.Field(character, "m_seman");
            fEffects = R.Field(seman, "m_statusEffects");
            fTtl = R.Field(se, "m_ttl");
            fTime = R.Field(se, "m_time");
            fStamina = R.Field(player, "m_stamina");
            fEitr = R.Field(player, "m_eitr");
            fCooldown = R.Field(player, "m_guardianPowerCooldown");
            string missing = R.Missing(
                mTeleporting, "Player.IsTeleporting", mGetHealth, "Character.GetHealth", mSetHealth, "Character.SetHealth",
                fSeman, "Character.m_seman", fEffects, "SEMan.m_statusEffects", fTtl, "StatusEffect.m_ttl",
                fTime, "StatusEffect.m_time", fStamina, "Player.m_stamina", fEitr, "Player.m_eitr",
                fCooldown, "Player.m_guardianPowerCooldown");
            if (missing != null) { Broken(missing); return false; }
            // The check runs every frame, so it is compiled once instead of going through reflection each time.
            try
            {
                // If building the compiled check throws, the catch falls back to a plain
                // reflection invoke that gives the same answer.
                ParameterExpression o = Expression.Parameter(typeof(object), "o");
                // Builds o => ((Player)o).IsTeleporting(), so each check is a typed delegate call
                // rather than MethodInfo.Invoke with a boxed result.
                m_isTeleporting = Expression.Lambda<Func<object, bool>>(Expression.Call(Expression.Convert(o, player), mTeleporting), o).Compile();
            }
            catch (Exception) { MethodInfo test = mTeleporting; m_isTeleporting = x => (bool)test.Invoke(x, null); }
            m_resolved = true;
            return true;
        }

        /// <summary>The float counters of s_workLeft that an effect's type declares.</summary>
        FieldInfo[] WorkFields(Type t)
        {
            FieldInfo[] found;
            if (m_workFields.TryGetValue(t, out found)) return found;
            List<FieldInfo> list = new List<FieldInfo>();
            // For each counter name the walk climbs the base types, stops at the first
            // declaration, and ends before ScriptableObject; only float fields are taken.
            for (int i = 0; i < s_workLeft.Length; i++)
                for (Type walk = t; walk != null && walk != typeof(ScriptableObject); walk = walk.BaseType)
                {
                    FieldInfo f = walk.GetField(s_workLeft[i], BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null && f.FieldType == typeof(float)) { list.Add(f); break; }
                }
            // An empty array is cached too, so an effect type without counters is not searched
            // again.
            found = list.ToArray();
            m_workFields[t] = found;
            return found;
        }

        static bool IsHarmful(Type t)
        {
            // Matching by name along the base chain also catches types derived from the poison and
            // burning effects.
            for (Type walk = t; walk != null; walk = walk.BaseType)
                if (walk.Name == "SE_Poison" || walk.Name == "SE_Burning") return true;
            return false;
        }

        protected override void Run() { Step(); }
        protected override void FixedRun() { Step(); }

        void Step()
        {
            if (!Resolve()) return;
            Component player = R.LocalPlayer();
            // A missing local player counts as not teleporting, which ends any hold in progress.
            bool teleporting = player != null && m_isTeleporting(player);

            if (m_player != null)
            {
                // Ends the hold when teleporting stops or the local player is different or gone;
                // only the same player's trip is logged. Because of the return, a new player's
                // hold starts on the following call.
                if (player != m_player || !teleporting) { Finish(player == m_player); return; }
            }
            if (!teleporting) return;

            // The first teleporting frame takes the values, every later one puts them back.
            if (m_player == null) Take(player);
            else Restore();
        }

        IList Effects(Component player)
        {
            object seman = fSeman.GetValue(player);
            return seman == null ? null : fEffects.GetValue(seman) as IList;
        }

        void Take(Component player)
        {
            m_player = player;
            m_held.Clear();
            m_startedAt = Time.realtimeSinceStartup;
            m_health = (float)mGetHealth.Invoke(player, null);
            m_stamina = (float)fStamina.GetValue(player);
            m_eitr = (float)fEitr.GetValue(player);
            // The cooldown is recorded even when holding it is off, because Restore reads that
            // setting on every call.
            m_cooldownValue = (float)fCooldown.GetValue(player);
            IList effects = Effects(player);
            if (effects == null) return;
            for (int i = 0; i < effects.Count; i++)
            {
                object effect = effects[i];
                if (effect == null) continue;
                Type t = effect.GetType();
                // The harmful setting is read only here, so a change during a load applies from
                // the next teleport.
                if (!m_harmful.Value && IsHarmful(t)) continue;
                FieldInfo[] work = WorkFields(t);
                // An effect without a time left and without counters is not held.
                if ((float)fTtl.GetValue(effect) <= 0f && work.Length == 0) continue;
                Held h = new Held { Effect = effect, Time = (float)fTime.GetValue(effect), Fields = work, Values = new float[work.Length] };
                for (int f = 0; f < work.Length; f++) h.Values[f] = (float)work[f].GetValue(effect);
                m_held.Add(h);
            }
        }

        void Restore()
        {
            IList effects = Effects(m_player);
            for (int i = 0; i < m_held.Count; i++)
            {
                Held h = m_held[i];
                // When the effect list itself is null, every effect is skipped but the player
                // values below are still restored.
                if (effects == null || !effects.Contains(h.Effect)) continue; // expired during the load
                fTime.SetValue(h.Effect, h.Time);
                for (int f = 0; f < h.Fields.Length; f++) h.Fields[f].SetValue(h.Effect, h.Values[f]);
            }
            // A value is written only when it drifted by more than 0.001, so unchanged stats are
            // not set on every call; health goes through SetHealth rather than a field.
            if (Mathf.Abs((float)mGetHealth.Invoke(m_player, null) - m_health) > 0.001f) mSetHealth.Invoke(m_player, new object[] { m_health });
            if (Mathf.Abs((float)fStamina.GetValue(m_player) - m_stamina) > 0.001f) fStamina.SetValue(m_player, m_stamina);
            if (Mathf.Abs((float)fEitr.GetValue(m_player) - m_eitr) > 0.001f) fEitr.SetValue(m_player, m_eitr);
            // The cooldown is restored only while its setting is on.
            if (m_cooldown.Value && Mathf.Abs((float)fCooldown.GetValue(m_player) - m_cooldownValue) > 0.001f) fCooldown.SetValue(m_player, m_cooldownValue);
        }

        void Finish(bool samePlayer)
        {
            if (samePlayer && m_log.Value)
            {
                // Measured in real time from Take, so it covers the whole load whatever the game's
                // time scale.
                float held = Time.realtimeSinceStartup - m_startedAt;
                // The count includes effects that left the list during the load, since Restore
                // skips them without removing them.
                Plugin.Log.LogInfo("Travel Pause: held " + m_held.Count + " status effect(s)" + (m_cooldown.Value ? " and the Forsaken power cooldown" : "") + " for " + held.ToString("0.0", CultureInfo.InvariantCulture) + " s of loading.");
            }
            m_player = null;
            m_held.Clear();
        }

        /// <summary>
        /// Drops the hold without writing anything back or logging.
        /// </summary>
        protected override void OnDisable() { m_player = null; m_held.Clear(); }
    }
}
