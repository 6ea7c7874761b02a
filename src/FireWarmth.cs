/*
 * Run acts only once the configured interval of real time has passed. It looks up the private
 * fields of EffectArea and Character by reflection the first time it can, then reads the static
 * list of all areas and the local player's collider bounds. An area is tested only if it lists the
 * player, heats or carries a status effect, and has an enabled collider. The player is taken out
 * of the list of each area whose grown box no longer touches the body, and each removal can be
 * logged.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // A fire or torch area (EffectArea) can keep the local character in its list of collided characters
    // after the character has left it. Every check interval, each heat or status-effect area still listing
    // you is dropped from that list once your body bounds lie fully outside the area's collider bounds,
    // grown by the configured margin.
    sealed class FireWarmth : Module
    {
        /// <summary>
        /// Seconds between checks, from 0.2 to 10; it is read again after each check, so a change
        /// applies from the next one.
        /// </summary>
        ConfigEntry<float> m_interval;
        /// <summary>
        /// Metres added beyond each face of an area's bounding box before the player counts as
        /// having left it.
        /// </summary>
        ConfigEntry<float> m_margin;
        ConfigEntry<bool> m_log;

        bool m_resolved;
        /// <summary>
        /// Reflected fields, filled by Resolve and used only after it returns true.
        /// </summary>
        FieldInfo fAll, fList, fHeat, fSeHash, fCollider, fCharCollider;
        float m_next;

        public override string Title { get { return "Fire Warmth"; } }
        protected override string Section { get { return "08 - Fire Warmth"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "If rain puts out a fire's warmth while you stand by it and you then walk away, the game keeps treating you as " +
                    "standing by that fire once it dries, wherever you are. Clear that leftover as soon as you are clearly away."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_interval = cfg.Bind(Section, "Check interval", 1f, new ConfigDescription("Seconds between checks.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            m_margin = cfg.Bind(Section, "Margin", 1f, new ConfigDescription(
                    "How far (m) outside an area's bounding box you must be before its leftover is cleared. " +
                    "Only areas you are certainly out of are touched.", new AcceptableValueRange<float>(0f, 10f)));
            m_log = cfg.Bind(Section, "Log", true, "Log each leftover that is cleared (it only happens when the game missed your exit).");
        }

        bool Resolve()
        {
            // The lookups are done once. While a type is not found or a field is missing,
            // m_resolved stays false and the next check tries again.
            if (m_resolved) return true;
            Type eff = R.Type("EffectArea"), ch = R.Type("Character");
            if (eff == null || ch == null) return false;
            fAll = R.Field(eff, "s_allAreas");
            fList = R.Field(eff, "m_collidedWithCharacter");
            fHeat = R.Field(eff, "m_isHeatType");
            fSeHash = R.Field(eff, "m_statusEffectHash");
            fCollider = R.Field(eff, "m_collider");
            fCharCollider = R.Field(ch, "m_collider");
            string miss = R.Missing(fAll, "EffectArea.s_allAreas", fList, "EffectArea.m_collidedWithCharacter",
                    fHeat, "EffectArea.m_isHeatType", fSeHash, "EffectArea.m_statusEffectHash",
                    fCollider, "EffectArea.m_collider", fCharCollider, "Character.m_collider");
            if (miss != null) { Broken(miss); return false; }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_next) return;
            // The next check is scheduled before resolving, so a failed lookup is also retried
            // only once per interval.
            m_next = now + m_interval.Value;
            if (!Resolve()) return;
            Component player = R.LocalPlayer();
            if (player == null) return;
            IList all = fAll.GetValue(null) as IList;
            if (all == null || all.Count == 0) return;
            Collider cc = fCharCollider.GetValue(player) as Collider;
            // The fallback box is centred 1 m above the position, so it spans from there to 2 m
            // up.
            Bounds body = cc != null && cc.enabled // without an enabled collider, a 1 x 2 x 1 box around the character
                ? cc.bounds : new Bounds(player.transform.position + Vector3.up, new Vector3(1f, 2f, 1f));
            // Bounds.Expand grows the size, half on each side, so doubling the margin applies it
            // to every face. With margin 1, a box 4 m wide becomes 6 m wide and reaches 1 m past
            // each side.
            float slack = 2f * m_margin.Value;
            for (int i = 0; i < all.Count; i++)
            {
                Behaviour a = all[i] as Behaviour;
                if (a == null || !a.isActiveAndEnabled) continue;
                IList list = fList.GetValue(a) as IList;
                if (list == null || list.Count == 0 || !list.Contains(player)) continue;
                // Areas that neither heat nor carry a status effect (hash 0) are skipped.
                if (!((bool)fHeat.GetValue(a) || (int)fSeHash.GetValue(a) != 0)) continue;
                Collider c = fCollider.GetValue(a) as Collider;
                if (c == null || !c.enabled) continue;
                Bounds area = c.bounds;
                area.Expand(slack);
                // Any overlap, however slight, keeps the entry, so an area is touched only when
                // the body lies wholly outside it.
                if (area.Intersects(body)) continue;
                list.Remove(player);
                if (m_log.Value)
                {
                    // The log gives the area's centre on the ground plane (x, z) and its distance
                    // from the player's position.
                    Vector3 centre = c.bounds.center;
                    Plugin.Log.LogInfo("Fire Warmth: " + R.PrefabName(a.transform.root.gameObject) + " (" + centre.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ", " + centre.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ") still counted you as standing in it " + Vector3.Distance(centre, player.transform.position).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m away; cleared.");
                }
            }
        }
    }
}
