/*
 * Once the game's grapple, character, animation and status-effect members are found by reflection,
 * each Run checks whether the local player is still the character on the local grapple point. If
 * not, it clears any leftover 'grappling' or 'repell' animator bool and repairs a grapple status
 * effect whose ttl has run out. ClearBools runs only when its retry time has passed, and hands
 * EndEffect whether 'repell' was set. EndEffect also runs on its own every SlowRetry seconds. Both
 * log through Report, and EndEffect reads the grapple point prefabs only once the scene instance
 * exists.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Releasing the grapple while it is pulling up can leave the player marked as hanging.
    // The animator's 'grappling' and 'repell' bools stay true with no grapple point left, so
    // every attack started in the air is cut off right after it begins.
    //
    // Once the local player holds no grapple point, those bools are cleared through
    // ZSyncAnimation.SetBool. A grapple status effect with no time left gets back the ttl
    // that the grapple point prefabs give it.
    //
    // Game version 1.0.30 fixed the usual cause, so a leftover seen there is logged as a
    // warning.
    internal sealed class GrappleRelease : Module
    {
        /// <summary>
        /// Seconds between the standalone EndEffect checks, and the wait before retrying a clear
        /// that followed the previous one within 0.5 s.
        /// </summary>
        private const float SlowRetry = 0.25f;

        private ConfigEntry<bool> m_log;
        private bool m_resolved;
        private FieldInfo fLocalGrappler, fPointCharacter, fGrappledSE, fTtlSE;
        private FieldInfo fZanim, fAnimator, fSeman, fTtl, fMaxFallSpeed;
        private MethodInfo mSetBool, mGetSE, mResetTime, mGetPrefab;
        private Type tPoint, tZNetScene;
        /// <summary>
        /// Argument arrays are built once and reused on every Invoke, so the per-frame path
        /// allocates none; m_argSE's single slot is filled just before each GetStatusEffect call.
        /// </summary>
        private readonly object[] m_argFalseG = { "grappling", false };
        private readonly object[] m_argFalseR = { "repell", false };
        private readonly object[] m_argSE = new object[1];
        /// <summary>
        /// Starting at -10 means the first clear is never back to back: realtimeSinceStartup is at
        /// least 0, so now - m_lastClear is at least 10, well above the 0.5 s window.
        /// </summary>
        private float m_lastClear = -10f;
        /// <summary>
        /// Both start at 0, so ClearBools and EndEffect can run on the first call; m_retryAt drops
        /// back to 0 after a clear that was not back to back.
        /// </summary>
        private float m_nextEffect, m_retryAt;
        /// <summary>
        /// Result of AnimHasBools, kept for the last Animator instance checked.
        /// </summary>
        private Animator m_animChecked;
        private bool m_animHasBools;
        // Read once from the grapple point prefabs; the ttl values are the fallbacks.
        private object m_prefabSE;
        /// <summary>
        /// These stay at 2 and 3 if the prefab or its point component cannot be found.
        /// </summary>
        private float m_ttlPrimary = 2f, m_ttlSecondary = 3f;
        /// <summary>
        /// Set only once the ZNetScene instance exists, so the read is retried until then and never
        /// repeated afterwards, even if a prefab was missing.
        /// </summary>
        private bool m_prefabTried;

        public override string Title { get { return "Grapple Release"; } }
        protected override string Section { get { return "17 - Grapple Release"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "If you jump to be pulled up while hanging on the grappling hook and the pull is then cut short (you block, attack or switch weapons), the game clears only the pull and keeps you marked as hanging: every attack you start in the air is cut off right after it begins, until you restart. Clear that leftover once no hook point is left. Game version 1.0.30 fixed the usual cause. This stays on as a safety net for rare cases and older versions. It does nothing unless the state is left over."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", true, "Log each leftover that is cleared (it only happens when the game missed the hook letting go).");
        }

        // The animator's two Bool parameters, cached by hash: no per-frame string lookup.
        private static readonly int HashGrappling = Animator.StringToHash("grappling");
        private static readonly int HashRepell = Animator.StringToHash("repell");

        /// <summary>
        /// m_resolved is set only when every type and member was found, so any failure leaves it
        /// false and the lookups run again on the next call.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) return true;
            tPoint = R.Type("GrapplingPoint");
            Type tCharacter = R.Type("Character");
            Type tSync = R.Type("ZSyncAnimation");
            Type tSeman = R.Type("SEMan");
            Type tSE = R.Type("StatusEffect");
            Type tStats = R.Type("SE_Stats");
            tZNetScene = R.Type("ZNetScene");
            // A missing type returns quietly; only missing members further down reach Broken.
            if (tPoint == null || tCharacter == null || tSync == null || tSeman == null || tSE == null || tStats == null || tZNetScene == null) return false;

            fLocalGrappler = R.Field(tPoint, "m_localGrappler");
            fPointCharacter = R.Field(tPoint, "m_character");
            fGrappledSE = R.Field(tPoint, "m_grappledSE");
            fTtlSE = R.Field(tPoint, "m_ttlSE");
            fZanim = R.Field(tCharacter, "m_zanim");
            fAnimator = R.Field(tCharacter, "m_animator");
            fSeman = R.Field(tCharacter, "m_seman");
            fTtl = R.Field(tSE, "m_ttl");
            fMaxFallSpeed = R.Field(tStats, "m_maxMaxFallSpeed");
            mSetBool = R.Method(tSync, "SetBool", typeof(string), typeof(bool));
            mGetSE = R.Method(tSeman, "GetStatusEffect", tSE);
            mResetTime = R.Method(tSE, "ResetTime");
            mGetPrefab = R.Method(tZNetScene, "GetPrefab", typeof(string));
            string missing = R.Missing(fLocalGrappler, "GrapplingPoint.m_localGrappler", fPointCharacter, "GrapplingPoint.m_character",
                fGrappledSE, "GrapplingPoint.m_grappledSE", fTtlSE, "GrapplingPoint.m_ttlSE", fZanim, "Character.m_zanim",
                fAnimator, "Character.m_animator", fSeman, "Character.m_seman", fTtl, "StatusEffect.m_ttl",
                fMaxFallSpeed, "SE_Stats.m_maxMaxFallSpeed", mSetBool, "ZSyncAnimation.SetBool(string, bool)",
                mGetSE, "SEMan.GetStatusEffect(StatusEffect)", mResetTime, "StatusEffect.ResetTime",
                mGetPrefab, "ZNetScene.GetPrefab(string)");
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        // One read of the grapple point prefabs, once the scene is up: the status effect they
        // apply and the ttl each of them gives it.
        private void ReadPrefabs()
        {
            if (m_prefabTried) return;
            object scene = R.Instance(tZNetScene);
            // No scene yet: returning before m_prefabTried is set lets a later call try again.
            if (scene == null) return;
            m_prefabTried = true;
            string[] list = { "GrapplingPoint", "GrapplingPointSecondary" };
            for (int i = 0; i < list.Length; i++)
            {
                var go = mGetPrefab.Invoke(scene, new object[] { list[i] }) as GameObject;
                var point = go != null ? go.GetComponent(tPoint) : null;
                if (point == null) continue;
                // The status effect comes from the first prefab that has a point component; index
                // 0 fills the primary ttl and index 1 the secondary one.
                if (m_prefabSE == null) m_prefabSE = fGrappledSE.GetValue(point);
                float ttl = (float)fTtlSE.GetValue(point);
                if (i == 0) m_ttlPrimary = ttl; else m_ttlSecondary = ttl;
            }
        }

        /// <summary>
        /// ClearBools skips an animator that lacks either Bool. The parameter array is scanned only
        /// when the player's Animator instance differs from the last one checked. For example,
        /// 'grappling' as a Bool with 'repell' as a Trigger counts 1, so the result is false.
        /// </summary>
        private bool AnimHasBools(Animator a)
        {
            if (a == m_animChecked) return m_animHasBools;
            m_animChecked = a;
            m_animHasBools = false;
            if (a == null) return false;
            int n = 0;
            AnimatorControllerParameter[] ps = a.parameters;
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].type == AnimatorControllerParameterType.Bool && (ps[i].nameHash == HashGrappling || ps[i].nameHash == HashRepell)) n++;
            m_animHasBools = n == 2;
            return m_animHasBools;
        }

        protected override void Run()
        {
            if (!Resolve()) return;
            Component player = R.LocalPlayer();
            if (player == null) return;
            // Still hanging on a grapple point of our own: nothing is left over.
            var point = fLocalGrappler.GetValue(null) as UnityEngine.Object;
            // The point is read from a static field; when another character holds it, or nothing
            // does, the checks below run.
            if (point != null && ReferenceEquals(fPointCharacter.GetValue(point), player)) return;
            float now = Time.realtimeSinceStartup;
            if (now >= m_retryAt) ClearBools(player, now);
            // Called with secondary false, so a repaired effect here gets the primary prefab's
            // ttl.
            if (now >= m_nextEffect)
            {
                m_nextEffect = now + SlowRetry;
                EndEffect(player, false);
            }
        }

        /// <summary>
        /// Writes false through ZSyncAnimation.SetBool rather than on the Animator, and only for
        /// the bools that are currently true.
        /// </summary>
        private void ClearBools(Component player, float now)
        {
            Animator anim = fAnimator.GetValue(player) as Animator;
            if (anim == null || !AnimHasBools(anim)) return;
            bool hadGrappling = anim.GetBool(HashGrappling);
            bool hadRepell = anim.GetBool(HashRepell);
            if (!hadGrappling && !hadRepell) return;
            object sync = fZanim.GetValue(player);
            if (sync == null) return;

            if (hadGrappling) mSetBool.Invoke(sync, m_argFalseG);
            if (hadRepell) mSetBool.Invoke(sync, m_argFalseR);
            // Clears coming back to back are retried more slowly and logged only once.
            bool backToBack = now - m_lastClear < 0.5f;
            m_retryAt = backToBack ? now + SlowRetry : 0f;
            m_lastClear = now;
            if (m_log.Value && !backToBack)
                Report(player, (hadGrappling ? "animator bool 'grappling'" : "") + (hadGrappling && hadRepell ? " and " : "") + (hadRepell ? "animator bool 'repell'" : ""));
            // A leftover 'repell' makes a repaired effect take the secondary prefab's ttl.
            EndEffect(player, hadRepell);
        }

        // A grapple status effect that is still on with no time left gets the prefab's ttl back,
        // and its max fall speed is set to zero.
        private void EndEffect(Component player, bool secondary)
        {
            ReadPrefabs();
            object seman = fSeman.GetValue(player);
            if (m_prefabSE == null || seman == null) return;
            m_argSE[0] = m_prefabSE;
            object se = mGetSE.Invoke(seman, m_argSE);
            if (se == null || (float)fTtl.GetValue(se) > 0f) return;
            mResetTime.Invoke(se, null);
            fTtl.SetValue(se, secondary ? m_ttlSecondary : m_ttlPrimary);
            // m_maxMaxFallSpeed is declared on SE_Stats, so the write is done only when the effect
            // is of that type; FieldInfo.SetValue on an unrelated type would throw.
            if (fMaxFallSpeed.DeclaringType.IsInstanceOfType(se)) fMaxFallSpeed.SetValue(se, 0f);
            // Unlike the bool clears, this is logged on every repair, not only on the first of a
            // run.
            if (m_log.Value) Report(player, "the hook's effect with no end (no fall damage)");
        }

        private void Report(Component player, string what)
        {
            // Only x and z are reported, rounded to whole units with invariant culture so the
            // digits and sign read the same on every locale.
            Vector3 p = player.transform.position;
            string message = "no grappling hook point is left, but the game still had you hanging on one; cleared " + what
                + " at (" + p.x.ToString("0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0", CultureInfo.InvariantCulture) + ").";
            // The game's own notes say exactly this was fixed: seeing it afterwards on the
            // fixed version is worth more than the rest of the line.
            if (R.GameAtLeast(1, 0, 30))
                Plugin.Log.LogWarning("Grapple Release: unexpected on game version 1.0.30 or later, where the game clears this itself - " + message
                    + " What you did just before shows a way in that is not known yet.");
            else Plugin.Log.LogInfo("Grapple Release: " + message);
        }
    }
}
