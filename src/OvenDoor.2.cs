using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VanillaFix
{
    /// <summary>
    /// Feature 11. The stone oven's doors open to anyone who comes within the trigger sphere of
    /// its ProximityState, 2 m in the game. This shrinks that sphere so only someone who comes
    /// close opens them, and leaves only your screen changed: the prefab every oven is
    /// instantiated from, and every oven that already exists. The client only, nobody else's.
    /// </summary>
    internal sealed class OvenDoor : Module
    {
        private BepInEx.Configuration.ConfigEntry<float> m_radius;
        private BepInEx.Configuration.ConfigEntry<bool>  m_log;

        private bool m_resolved;
        private Type    tScene;
        private Type    tProximity;
        private FieldInfo  fAllPieces;
        private MethodInfo mGetPrefab;

        private float m_nextTick;
        /// <summary>
        /// -1 means nothing applied yet, so the first scene never matches the check in Run.
        /// </summary>
        private float m_applied = -1f;
        /// <summary>
        /// Stays -1 until read from the prefab, and is read only once, so later calls never take
        /// the shrunk value for the game's own.
        /// </summary>
        private float m_vanillaRadius = -1f;
        private UnityEngine.Object m_scene;
        /// <summary>
        /// The oven prefab last changed. It outlives its scene, so OnDisable can put it back at the
        /// main menu.
        /// </summary>
        private GameObject m_prefab;

        private const string OvenPrefab = "piece_oven";

        public override string     Title        { get { return "Oven Door"; } }
        protected override string  Section      { get { return "11 - Oven Door"; } }
        protected override bool    DefaultOn    { get { return false; } }
        protected override string  Description  { get { return "The stone oven's doors open only when you come within \"Open radius\" of them, instead of 2 m. Only your own screen changes. Off by default."; } }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_radius = cfg.Bind(Section, "Open radius", 0.5f, new ConfigDescription(
                "The doors open while your character touches a sphere of this radius (m) around the door. The game's own is 2. 0.05 keeps them shut in practice.",
                new AcceptableValueRange<float>(0.05f, 5f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log when the radius is applied, with the number of loaded ovens.");
        }

        private bool Resolve()
        {
            if (m_resolved) return true;
            tScene     = R.Type("ZNetScene");
            Type tPiece = R.Type("Piece");
            tProximity = R.Type("ProximityState");
            if (tScene == null || tPiece == null || tProximity == null) return false;

            fAllPieces = R.Field(tPiece, "s_allPieces");
            mGetPrefab = R.Method(tScene, "GetPrefab", typeof(string));

            string what = R.Missing(
                fAllPieces, "Piece.s_allPieces",
                mGetPrefab, "ZNetScene.GetPrefab(string)");
            if (what != null) { Broken(what); return false; }

            m_resolved = true;
            return true;
        }

        protected override void OnDisable()
        {
            // Put back the game's own radius, or turning the feature off would leave the small one.
            if (m_resolved && m_vanillaRadius > 0f)
            {
                object scene = R.Instance(tScene);
                if (scene as Object != null) Apply(scene, m_vanillaRadius, false);
                else if (m_prefab != null) Set(m_prefab, m_vanillaRadius);
            }
            // Cleared so that turning the feature back on applies the setting again.
            m_scene = null;
            m_applied = -1f;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            // Polls twice a second of real time, so pausing or time scaling does not stop it.
            if (now < m_nextTick) return;
            m_nextTick = now + 0.5f;
            if (!Resolve()) return;

            object sceneObj = R.Instance(tScene);
            Object scene = sceneObj as Object;
            // Forgetting the scene makes the next world apply again even when the radius is
            // unchanged.
            if (scene == null) { m_scene = null; return; }   // main menu

            float radius = m_radius.Value;
            // Skips the work when the same scene already carries this radius; a new scene after
            // loading a world, or a changed setting, applies again.
            if (ReferenceEquals(scene, m_scene) && radius == m_applied) return;

            if (Apply(sceneObj, radius, true))
            {
                m_scene   = scene;
                m_applied = radius;
            }
        }

        /// <summary>
        /// The prefab first, because every oven built later copies it, then every loaded one.
        /// The prefab is where the collider's original radius is read the first time, so that
        /// turning the feature off puts back the game's own radius and not the value it was set to.
        /// </summary>
        private bool Apply(object scene, float radius, bool on)
        {
            GameObject prefab = mGetPrefab.Invoke(scene, new object[] { OvenPrefab }) as GameObject;
            // With no oven prefab in this scene, nothing is recorded, so Run tries again on the
            // next tick.
            if (prefab == null) return false;
            m_prefab = prefab;

            // Read before the first Set, because afterwards the prefab holds the new radius.
            if (m_vanillaRadius < 0f)
            {
                SphereCollider sphere = Sphere(prefab);
                // Without a trigger sphere there is no radius to restore, so the feature stops
                // here rather than shrink ovens it could not put back.
                if (sphere == null) { Broken("the oven's ProximityState trigger sphere"); return false; }
                m_vanillaRadius = sphere.radius;
            }
            Set(prefab, radius);

            int loaded = 0;
            // A static list, hence the null target; if it is not an IList, only the prefab
            // changes.
            IList all = fAllPieces.GetValue(null) as IList;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Component piece = all[i] as Component;
                    if (piece == null) continue;
                    // "piece_oven(Clone)", and only ovens.
                    string name = piece.gameObject.name;
                    // Matches the exact name or a clone suffix, so pieces whose names merely start
                    // with the same text are skipped.
                    if (name != OvenPrefab && !name.StartsWith(OvenPrefab + "(", StringComparison.Ordinal)) continue;
                    // Counts only ovens whose trigger sphere was found, which is the number the
                    // log reports.
                    if (Set(piece.gameObject, radius)) loaded++;
                }
            }

            if (m_log.Value)
                Plugin.Log.LogInfo("Oven Door: radius " + radius.ToString("0.##",
                    System.Globalization.CultureInfo.InvariantCulture) + " m" + (on ? "" : " (the game's own)") +
                    " on the prefab and " + loaded + " loaded oven(s).");
            return true;
        }

        private SphereCollider Sphere(GameObject oven)
        {
            // The trigger that opens the doors: a ProximityState on a child, with a sphere on it.
            Component prox = oven.GetComponentInChildren(tProximity, true);
            if (prox == null) return null;
            SphereCollider sphere = prox.GetComponent<SphereCollider>();
            // A non-trigger sphere is not the door trigger, so it is treated as absent.
            return sphere != null && sphere.isTrigger ? sphere : null;
        }

        private bool Set(GameObject oven, float radius)
        {
            SphereCollider sphere = Sphere(oven);
            if (sphere == null) return false;
            // Writes only on change, leaving the collider untouched when it already matches.
            if (sphere.radius != radius) sphere.radius = radius;
            return true;
        }
    }
}
