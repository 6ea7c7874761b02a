/*
 * Scans the game's effect areas on a real-time schedule and removes the local player from any area
 * that still lists them as inside, once the player is clearly outside that area's collider.
 * Resolve looks up the needed members by reflection and caches them. Run then checks each active
 * area that lists the player and is either a heat area or has a non-zero status-effect hash. It
 * compares the area's collider bounds, grown by the margin, against a box around the player. It
 * edits the area's own list in place and can log each removal.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // A heat or status-effect area can keep the local player listed as inside it
    // after the player has left. Clear that leftover as soon as the player is
    // clearly outside the area's bounds.
    internal sealed class FireWarmth : Module
    {
        /// <summary>
        /// Read at every scan, so a changed value applies from the next scheduled check.
        /// </summary>
        private ConfigEntry<float> m_interval;
        private ConfigEntry<float> m_margin;
        private ConfigEntry<bool> m_log;

        /// <summary>
        /// Only success is cached; a failed lookup leaves this false, so Resolve is tried again at
        /// the next scan.
        /// </summary>
        private bool m_resolved;
        private FieldInfo fAll, fList, fHeat, fSeHash, fCollider, fCharCollider;
        private float m_next;

        public override string Title
        {
            get { return "Fire Warmth"; }
        }

        protected override string Section
        {
            get { return "08 - Fire Warmth"; }
        }

        protected override bool DefaultOn
        {
            get { return true; }
        }

        protected override string Description
        {
            get
            {
                return "If rain puts out a fire's warmth while you stand by it and you then walk away, the game keeps " +
                       "treating you as standing by that fire once it dries, wherever you are. Clear that leftover as " +
                       "soon as you are clearly away.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_interval = cfg.Bind(Section, "Check interval", 1.0f, new ConfigDescription(
                "Seconds between checks.", new AcceptableValueRange<float>(0.2f, 10f)));
            m_margin = cfg.Bind(Section, "Margin", 1.0f, new ConfigDescription(
                "How far (m) outside an area's bounding box you must be before its leftover is cleared. Only areas you " +
                "are certainly out of are touched.", new AcceptableValueRange<float>(0f, 10f)));
            m_log = cfg.Bind(Section, "Log", true,
                "Log each leftover that is cleared (it only happens when the game missed your exit).");
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }

            Type tArea = R.Type("EffectArea");
            Type tCharacter = R.Type("Character");
            if (tArea == null || tCharacter == null)
            {
                return false;
            }

            fAll = R.Field(tArea, "s_allAreas");
            fList = R.Field(tArea, "m_collidedWithCharacter");
            fHeat = R.Field(tArea, "m_isHeatType");
            fSeHash = R.Field(tArea, "m_statusEffectHash");
            fCollider = R.Field(tArea, "m_collider");
            fCharCollider = R.Field(tCharacter, "m_collider");

            // R.Missing takes each member paired with a label; a non-null result names what is
            // absent, and it is passed to Broken while the module stays unresolved.
            string missing = R.Missing(
                fAll, "EffectArea.s_allAreas",
                fList, "EffectArea.m_collidedWithCharacter",
                fHeat, "EffectArea.m_isHeatType",
                fSeHash, "EffectArea.m_statusEffectHash",
                fCollider, "EffectArea.m_collider",
                fCharCollider, "Character.m_collider");
            if (missing != null)
            {
                Broken(missing);
                return false;
            }

            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            // Real time since startup is not scaled by Time.timeScale, so checks keep their pace
            // whatever the game speed.
            float now = Time.realtimeSinceStartup;
            if (now < m_next)
            {
                return;
            }
            // The next check is scheduled before Resolve, so a failing lookup is also retried at
            // most once per interval.
            m_next = now + m_interval.Value;

            if (!Resolve())
            {
                return;
            }

            Component me = R.LocalPlayer();
            if (me == null)
            {
                return;
            }

            // s_allAreas is static, hence the null target.
            IList all = fAll.GetValue(null) as IList;
            if (all == null || all.Count == 0)
            {
                return;
            }

            // Where you are now, as a box around your collider.
            Collider body = fCharCollider.GetValue(me) as Collider;
            // If the collider is missing or disabled, a 1×2×1 box centred one unit above the
            // transform covers from the feet up to two units high.
            Bounds here = body != null && body.enabled
                ? body.bounds
                : new Bounds(me.transform.position + Vector3.up, new Vector3(1f, 2f, 1f));
            // Bounds.Expand grows the total size, so each face moves out by half the amount;
            // doubling makes each face move by the full margin. For example, a margin of 1 gives
            // Expand(2), which puts every face 1 m further out.
            float reach = m_margin.Value * 2f;

            for (int i = 0; i < all.Count; i++)
            {
                Behaviour area = all[i] as Behaviour;
                if (area == null || !area.isActiveAndEnabled)
                {
                    continue;
                }

                // This is the area's own list object, so the later Remove changes the area's state
                // directly.
                IList held = fList.GetValue(area) as IList;
                if (held == null || held.Count == 0)
                {
                    continue;
                }
                if (!held.Contains(me))
                {
                    continue;
                }

                // Only heat areas and areas that give a status effect.
                if (!(bool)fHeat.GetValue(area) && (int)fSeHash.GetValue(area) == 0)
                {
                    continue;
                }

                Collider fire = fCollider.GetValue(area) as Collider;
                // Without an enabled collider there are no usable bounds to prove the player is
                // outside, so the area is skipped.
                if (fire == null || !fire.enabled)
                {
                    continue;
                }

                Bounds there = fire.bounds;
                there.Expand(reach);
                // Any overlap with the grown box, even a partial one inside the margin, keeps the
                // entry.
                if (there.Intersects(here))
                {
                    continue;
                }

                held.Remove(me);
                if (m_log.Value)
                {
                    // The position is logged as x and z only. The distance runs from the area's
                    // bounds centre to the player's transform, so it can be well above the margin
                    // for a large area.
                    Vector3 at = fire.bounds.center;
                    Plugin.Log.LogInfo("Fire Warmth: " + R.PrefabName(area.transform.root.gameObject) +
                        " (" + at.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                        at.z.ToString("0.0", CultureInfo.InvariantCulture) + ") still counted you as standing in it " +
                        Vector3.Distance(at, me.transform.position).ToString("0", CultureInfo.InvariantCulture) +
                        " m away; cleared.");
                }
            }
        }
    }
}
