/*
 * On each call, Run checks whether the static local-grappler hook point still holds the local
 * player, and it looks for leftovers only when it does not. Animator bools are read directly and,
 * when set, cleared through ZSyncAnimation.SetBool; the effect is then checked at once. The effect
 * is also checked on its own every 0.25 s. It is found through SEMan using the grappled-effect
 * preset taken from the hook point prefabs, which are read from ZNetScene once it exists. Clears
 * that repeat within half a second are slowed and not logged.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // When no grappling hook point holds the local character any more, the animator bools "grappling" and
    // "repell" can still be set, and the hook's status effect can be left without an end (ttl 0). Both
    // leftovers are cleared: the bools through the character's ZSyncAnimation, the effect by giving it
    // back the ttl of the hook point prefab.
    sealed class GrappleRelease : Module
    {
        /// <summary>
        /// Seconds between effect checks from Run, and the wait before the next bool check after a
        /// burst of clears.
        /// </summary>
        const float SlowRetry = 0.25f;

        static readonly int HashGrappling = Animator.StringToHash("grappling");
        static readonly int HashRepell = Animator.StringToHash("repell");

        ConfigEntry<bool> m_log;

        bool m_resolved;
        FieldInfo fLocalGrappler, fPointCharacter, fGrappledSE, fTtlSE, fZanim, fAnimator, fSeman;
        FieldInfo fTtl, fMaxFallSpeed;
        MethodInfo mSetBool, mGetSE, mResetTime, mGetPrefab;
        Type tPoint;
        Type tZNetScene;

        /// <summary>
        /// m_lastClear starts far in the past, so the first clear is never treated as a burst. An
        /// m_retryAt of 0 means bools are checked on every call.
        /// </summary>
        float m_nextEffect, m_retryAt, m_lastClear = -10f;
        Animator m_animChecked;
        bool m_animHasBools;
        /// <summary>
        /// Argument arrays are reused for each reflected call instead of being built anew.
        /// </summary>
        readonly object[] m_argFalseG = { "grappling", false }, m_argFalseR = { "repell", false };
        readonly object[] m_argSE = new object[1];
        object m_prefabSE;
        bool m_prefabTried;
        /// <summary>
        /// Fallback ttls of 2 and 3, used when a prefab or its hook point is not found; ReadPrefabs
        /// replaces them with the prefabs' own values.
        /// </summary>
        float m_ttlPrimary = 2f, m_ttlSecondary = 3f;

        public override string Title { get { return "Grapple Release"; } }
        protected override string Section { get { return "17 - Grapple Release"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "If you jump to be pulled up while hanging on the grappling hook and the pull is then cut short (you block, attack or switch " +
                    "weapons), the game clears only the pull and keeps you marked as hanging: every attack you start in the air is cut off right " +
                    "after it begins, until you restart. Clear that leftover once no hook point is left."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", true, "Log each leftover that is cleared (it only happens when the game missed the hook letting go).");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            tPoint = R.Type("GrapplingPoint");
            Type ch = R.Type("Character"), anim = R.Type("ZSyncAnimation"), seman = R.Type("SEMan"),
                 status = R.Type("StatusEffect"), stats = R.Type("SE_Stats");
            tZNetScene = R.Type("ZNetScene");
            if (tPoint == null || ch == null || anim == null || seman == null || status == null || stats == null
                || tZNetScene == null) return false;
            fLocalGrappler = R.Field(tPoint, "m_localGrappler");
            fPointCharacter = R.Field(tPoint, "m_character");
            fGrappledSE = R.Field(tPoint, "m_grappledSE");
            fTtlSE = R.Field(tPoint, "m_ttlSE");
            fZanim = R.Field(ch, "m_zanim");
            fAnimator = R.Field(ch, "m_animator");
            fSeman = R.Field(ch, "m_seman");
            fTtl = R.Field(status, "m_ttl");
            fMaxFallSpeed = R.Field(stats, "m_maxMaxFallSpeed");
            mSetBool = R.Method(anim, "SetBool", typeof(string), typeof(bool));
            mGetSE = R.Method(seman, "GetStatusEffect", status);
            mResetTime = R.Method(status, "ResetTime");
            mGetPrefab = R.Method(tZNetScene, "GetPrefab", typeof(string));
            string miss = R.Missing(fLocalGrappler, "GrapplingPoint.m_localGrappler", fPointCharacter, "GrapplingPoint.m_character",
                fGrappledSE, "GrapplingPoint.m_grappledSE", fTtlSE, "GrapplingPoint.m_ttlSE",
                fZanim, "Character.m_zanim", fAnimator, "Character.m_animator", fSeman, "Character.m_seman",
                fTtl, "StatusEffect.m_ttl", fMaxFallSpeed, "SE_Stats.m_maxMaxFallSpeed",
                mSetBool, "ZSyncAnimation.SetBool(string, bool)", mGetSE, "SEMan.GetStatusEffect(StatusEffect)",
                mResetTime, "StatusEffect.ResetTime", mGetPrefab, "ZNetScene.GetPrefab(string)");
            if (miss != null) { Broken(miss); return false; }
            m_resolved = true;
            return true;
        }

        // The grappled effect's preset and the ttl of the primary and secondary hook point prefabs, read once.
        void ReadPrefabs()
        {
            // m_prefabTried is set only after ZNetScene is found, so earlier calls return and try
            // again later. Once it is set, the prefabs are never read again, even if one was
            // missing.
            if (m_prefabTried) return;
            object zns = R.Instance(tZNetScene);
            if (zns == null) return; // the scene's prefab list may not be there yet
            m_prefabTried = true;

            string[] names = { "GrapplingPoint", "GrapplingPointSecondary" };
            for (int i = 0; i < names.Length; i++)
            {
                GameObject g = mGetPrefab.Invoke(zns, new object[] { names[i] }) as GameObject;
                Component p = g != null ? g.GetComponent(tPoint) : null;
                if (p == null) continue;
                // The preset comes from the first prefab that has a hook point; the other prefab
                // only supplies its ttl.
                if (m_prefabSE == null) m_prefabSE = fGrappledSE.GetValue(p);
                float ttl = (float)fTtlSE.GetValue(p);
                // Index 0 is the primary point and index 1 the secondary one, matching the order
                // of the names above.
                if (i == 0) m_ttlPrimary = ttl; else m_ttlSecondary = ttl;
            }
        }

        // Whether the animator has both bool parameters, cached for the last animator checked.
        bool AnimHasBools(Animator a)
        {
            // Only one animator is remembered, so a different animator is scanned again. A null
            // one is cached as lacking the bools.
            if (a == m_animChecked) return m_animHasBools;
            m_animChecked = a;
            m_animHasBools = false;
            if (a == null) return false;
            AnimatorControllerParameter[] ps = a.parameters;
            int found = 0;
            // found reaches 2 only when both bools exist as bool parameters.
            for (int i = 0; i < ps.Length; i++) if (ps[i].type == AnimatorControllerParameterType.Bool && (ps[i].nameHash == HashGrappling || ps[i].nameHash == HashRepell)) found++;
            m_animHasBools = found == 2;
            return m_animHasBools;
        }

        protected override void Run()
        {
            if (!Resolve()) return;
            Component player = R.LocalPlayer();
            if (player == null) return;
            UnityEngine.Object point = fLocalGrappler.GetValue(null) as UnityEngine.Object;
            // A hook point still holding this character: the hang is real, leave it alone
            if (point != null && object.ReferenceEquals(fPointCharacter.GetValue(point), player)) return;
            float now = Time.realtimeSinceStartup;
            // After a clear that is not a burst, m_retryAt is 0, so the bools are checked again on
            // the next call.
            if (now >= m_retryAt) ClearBools(player, now);

            // Here the effect is checked at most every 0.25 s and always gets the primary ttl.
            // ClearBools checks it at once, with the ttl matching the bool that was set.
            if (now >= m_nextEffect)
            {
                m_nextEffect = now + SlowRetry;
                EndEffect(player, false);
            }
        }

        void ClearBools(Component player, float now)
        {
            Animator a = fAnimator.GetValue(player) as Animator;
            if (a == null || !AnimHasBools(a)) return;
            bool hadGrappling = a.GetBool(HashGrappling), hadRepell = a.GetBool(HashRepell);
            // With nothing to clear, the retry time and the last-clear time are left as they were.
            if (!hadGrappling && !hadRepell) return;
            object zsa = fZanim.GetValue(player);
            if (zsa == null) return;
            if (hadGrappling) mSetBool.Invoke(zsa, m_argFalseG);
            if (hadRepell) mSetBool.Invoke(zsa, m_argFalseR);
            // A burst is a clear less than 0.5 s after the previous one. Example: after a clear at
            // 5.0 s, a clear at 5.3 s is a burst, so the next bool check waits until 5.55 s and
            // nothing is logged. If the next clear then comes at 6.0 s, it is not a burst and is
            // logged.
            bool burst = now - m_lastClear < 0.5f;
            m_retryAt = burst ? now + SlowRetry : 0f;
            m_lastClear = now;
            if (m_log.Value && !burst) Report(player, (hadGrappling ? "animator bool 'grappling'" : "")
                + (hadGrappling && hadRepell ? " and " : "") + (hadRepell ? "animator bool 'repell'" : ""));
            // A set repell bool means the secondary hook point's ttl is given.
            EndEffect(player, hadRepell);
        }

        void EndEffect(Component player, bool secondary)
        {
            ReadPrefabs();
            object seman = fSeman.GetValue(player);
            // Without the preset the effect cannot be looked up, so nothing happens until
            // ReadPrefabs has found it.
            if (m_prefabSE == null || seman == null) return;
            m_argSE[0] = m_prefabSE;
            // A null result means the character has no matching effect, and nothing is changed.
            object se = mGetSE.Invoke(seman, m_argSE);
            if (se == null) return;
            if ((float)fTtl.GetValue(se) > 0f) return; // the effect still has an end of its own
            mResetTime.Invoke(se, null);
            // Gives the primary or secondary prefab's ttl, or the fallback 2 or 3 when that prefab
            // was not read.
            fTtl.SetValue(se, secondary ? m_ttlSecondary : m_ttlPrimary);
            // The max fall speed field is declared on SE_Stats, so it is written, as 0, only when
            // the effect is one.
            if (fMaxFallSpeed.DeclaringType.IsInstanceOfType(se)) fMaxFallSpeed.SetValue(se, 0f);
            if (m_log.Value) Report(player, "the hook's effect with no end (no fall damage)");
        }

        void Report(Component player, string what)
        {
            // Only x and z are logged, rounded to whole units.
            Vector3 p = player.transform.position;
            Plugin.Log.LogInfo("Grapple Release: no grappling hook point is left, but the game still had you hanging on one; cleared " +
                what + " at (" + p.x.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ", " + p.z.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ").");
        }
    }
}
