using BepInEx.Configuration;
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace VanillaFix
{
    // 11 - Oven Door
    //
    // Moves the stone oven's ProximityState trigger sphere to the middle of its doors and sets
    // its radius from the config, on the prefab and on every loaded oven. Turning the module off
    // gives the game's own sphere back.
    //
    // Off by default.
    internal sealed class OvenDoor : Module
    {
        const string OvenPrefab = "piece_oven";

        ConfigEntry<float> m_radius;
        ConfigEntry<bool> m_log;

        bool m_resolved;
        Type tScene;
        Type tProximity;
        FieldInfo fAllPieces;
        MethodInfo mGetPrefab;

        /// <summary>
        /// The radius setting cannot go below 0.05, so -1 never matches a real value.
        /// </summary>
        float m_applied = -1f;             // radius last applied to the prefab and the loaded ovens, -1 = not yet
        /// <summary>
        /// This is measured once, from the prefab, before Set overwrites it. A later measurement
        /// would read this module's own radius.
        /// </summary>
        float m_vanillaRadius = -1f;       // the game's own, measured from the prefab's trigger before it is overwritten
        Vector3 m_vanillaCentre;
        Vector3 m_doorCentre;              // the doors' mean, in the trigger's space
        float m_nextTick;

        UnityEngine.Object m_scene;        // the scene the radius was last applied under
        GameObject m_prefab;               // the oven prefab last changed, which outlives its scene

        public override string Title { get { return "Oven Door"; } }
        protected override string Section { get { return "11 - Oven Door"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get { return "The stone oven's doors open only when you come within \"Open radius\" of them, instead of anywhere up to 3.4 m in front of the oven. Only your own screen changes. Off by default."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_radius = cfg.Bind(Section, "Open radius", 1f, new ConfigDescription("The doors open while your character touches a sphere of this radius (m) around the middle of the doors. The game's own sphere has a radius of 2 and sits 1.4 m in front of the doors. 0.05 keeps them shut in practice.", new AcceptableValueRange<float>(0.05f, 5f)));
            m_log = cfg.Bind(Section, "Log", false, "Log when the radius is applied, with the number of loaded ovens.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            tScene = R.Type("ZNetScene");
            Type tPiece = R.Type("Piece");
            tProximity = R.Type("ProximityState");
            if (tScene == null || tPiece == null || tProximity == null) return false;

            fAllPieces = R.Field(tPiece, "s_allPieces");
            mGetPrefab = R.Method(tScene, "GetPrefab", typeof(string));

            string missing = R.Missing(fAllPieces, "Piece.s_allPieces", mGetPrefab, "ZNetScene.GetPrefab(string)");
            if (missing != null) { Broken(missing); return false; }

            m_resolved = true;
            return true;
        }

        protected override void OnDisable()
        {
            // Give the prefab and the loaded ovens the game's own sphere back.
            if (m_resolved && m_vanillaRadius > 0f)
            {
                object scene = R.Instance(tScene);
                if (scene as UnityEngine.Object != null)
                    Apply(scene, m_vanillaRadius, false);
                // At the main menu there is no scene, but later worlds copy the prefab.
                else if (m_prefab != null)
                    Set(m_prefab, m_vanillaRadius, false);
            }
            m_scene = null;
            // Resetting these makes the radius apply again as soon as the module is turned back
            // on.
            m_applied = -1f;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            m_nextTick = now + 0.5f;

            if (!Resolve()) return;

            // The scene can change, so the prefab is found again from whichever one the game has now.
            object scene = R.Instance(tScene);
            UnityEngine.Object o = scene as UnityEngine.Object;
            if (o == null) { m_scene = null; return; }

            float radius = m_radius.Value;
            // Work is redone only for a new scene object or a changed radius.
            if (ReferenceEquals(o, m_scene) && radius == m_applied) return;

            if (Apply(scene, radius, true))
            {
                // The scene and radius are recorded only on success, so a failed Apply is tried
                // again half a second later.
                m_scene = o;
                m_applied = radius;
            }
        }

        bool Apply(object scene, float radius, bool on)
        {
            GameObject prefab = mGetPrefab.Invoke(scene, new object[] { OvenPrefab }) as GameObject;
            if (prefab == null) return false;
            m_prefab = prefab;

            // The measurement must come before the first Set on the prefab.
            if (m_vanillaRadius < 0f)
            {
                SphereCollider s = Sphere(prefab);
                if (s == null) { Broken("the oven's ProximityState trigger sphere"); return false; }

                Vector3 doors;
                if (!DoorCentre(s, out doors)) { Broken("the oven's doors under its trigger sphere"); return false; }
                // SphereCollider.center is in the trigger's local space, so the doors are stored
                // there. One value then serves every oven built from the prefab.
                m_doorCentre = s.transform.InverseTransformPoint(doors);
                m_vanillaRadius = s.radius;
                m_vanillaCentre = s.center;
            }
            Set(prefab, radius, on);

            int loaded = 0;
            IList list = fAllPieces.GetValue(null) as IList;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Component piece = list[i] as Component;
                    if (piece == null) continue;
                    string n = piece.gameObject.name;
                    // This matches "piece_oven" and clone names such as "piece_oven(Clone)". Names
                    // like "piece_oven_2" are excluded.
                    if (n != OvenPrefab && !n.StartsWith(OvenPrefab + "(", StringComparison.Ordinal)) continue;
                    // Only ovens that have the trigger sphere are counted.
                    if (Set(piece.gameObject, radius, on)) loaded++;
                }
            }

            if (m_log.Value)
                Plugin.Log.LogInfo("Oven Door: radius " + radius.ToString("0.##", CultureInfo.InvariantCulture) + " m" + (on ? " around the doors (" + (m_doorCentre - m_vanillaCentre).magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m from the game's centre)" : " (the game's own)") + " on the prefab and " + loaded + " loaded oven(s).");
            return true;
        }

        SphereCollider Sphere(GameObject oven)
        {
            Component p = oven.GetComponentInChildren(tProximity, true);
            if (p == null) return null;
            SphereCollider s = p.GetComponent<SphereCollider>();
            // A sphere that is not a trigger is treated as missing.
            if (s == null || !s.isTrigger) return null;
            return s;
        }

        bool Set(GameObject oven, float radius, bool on)
        {
            SphereCollider s = Sphere(oven);
            if (s == null) return false;
            Vector3 c = on ? m_doorCentre : m_vanillaCentre;
            // Each value is assigned only when it differs.
            if (s.center != c) s.center = c;
            if (s.radius != radius) s.radius = radius;
            return true;
        }

        // The mean world position of the children of the animator under the trigger sphere.
        static bool DoorCentre(SphereCollider sphere, out Vector3 centre)
        {
            centre = Vector3.zero;
            // The search includes inactive objects and starts with the sphere's own GameObject.
            Animator a = sphere.GetComponentInChildren<Animator>(true);
            if (a == null || a.transform.childCount == 0) return false;
            Transform parent = a.transform;
            for (int i = 0; i < parent.childCount; i++)
                centre += parent.GetChild(i).position;
            // Example: door children at x −0.5 and x 0.5 give a centre at x 0.
            centre /= parent.childCount;
            return true;
        }
    }
}
