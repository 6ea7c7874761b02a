/*
 * Moves the HUD message panel down while the inventory is visible, so the top of its text sits
 * below the lowest of the player and container panels. Each LateRun resolves the game members
 * once, finds the message panel's parent root, and computes a downward shift in the coordinate
 * space of that root's parent. Place then applies the shift relative to the position recorded when
 * the root was first seen. When the inventory is closed or the module is disabled, the shift
 * returns to zero.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace VanillaFix
{
    internal sealed class MessageBelowInventory : Module
    {
        private const float Gap = 12f;
        private readonly Vector3[] m_corners = new Vector3[4];

        public override string Title { get { return "Message Below Inventory"; } }
        protected override string Section { get { return "13 - Message Below Inventory"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return "While the inventory is open (also at a crafting station), the message at the top left, such as a skill going up, is shown just below the inventory instead of behind it. Display only."; } }

        private bool m_resolved;
        private FieldInfo fHud, fText;
        private FieldInfo fGui, fPlayer, fContainer;
        private Func<bool> m_visible;
        private RectTransform m_root, m_text;
        private Vector2 m_home;
        private float m_shift;

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg)
        {
        }

        private bool Resolve()
        {
            if (m_resolved) return true;
            Type tHud = R.Type("MessageHud");
            Type tGui = R.Type("InventoryGui");
            if (tHud == null || tGui == null) return false;
            fHud = R.Field(tHud, "m_instance");
            fText = R.Field(tHud, "m_messageText");
            fGui = R.Field(tGui, "m_instance");
            fPlayer = R.Field(tGui, "m_player");
            fContainer = R.Field(tGui, "m_container");
            MethodInfo mVisible = R.Method(tGui, "IsVisible");
            string missing = R.Missing(fHud, "MessageHud.m_instance", fText, "MessageHud.m_messageText", fGui, "InventoryGui.m_instance",
                fPlayer, "InventoryGui.m_player", fContainer, "InventoryGui.m_container", mVisible, "InventoryGui.IsVisible()");
            if (missing != null) { Broken(missing); return false; }
            try
            {
                // A direct delegate avoids a reflective call every frame; if binding fails,
                // MethodInfo.Invoke is used instead.
                m_visible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), mVisible);
            }
            catch (Exception)
            {
                m_visible = delegate { return (bool)mVisible.Invoke(null, null); };
            }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
        }

        protected override void LateRun()
        {
            if (!Resolve()) return;
            if (!FindRoot()) return;
            float shift = 0f;
            if (m_visible())
            {
                object gui = fGui.GetValue(null);
                if (gui != null) shift = Shift(gui);
            }
            Place(shift);
        }

        protected override void OnDisable()
        {
            if (m_root != null) Place(0f);
            m_root = null;
        }

        private bool FindRoot()
        {
            Component hud = fHud.GetValue(null) as Component;
            Component text = hud != null ? fText.GetValue(hud) as Component : null;
            RectTransform root = text != null ? text.transform.parent as RectTransform : null;
            if (root == null) { m_root = null; return false; }
            // A new root instance has its position recorded as home, and its applied shift resets
            // to zero.
            if (root != m_root)
            {
                m_root = root;
                m_text = text.transform as RectTransform;
                m_home = root.anchoredPosition;
                m_shift = 0f;
            }
            // The root's parent supplies the coordinate space used by Shift.
            return m_text != null && root.parent != null;
        }

        private float Shift(object gui)
        {
            Transform space = m_root.parent;
            float bottom = float.MaxValue;
            Bottom(fPlayer.GetValue(gui) as RectTransform, space, ref bottom);
            Bottom(fContainer.GetValue(gui) as RectTransform, space, ref bottom);
            // With no active panel there is nothing to clear, so no shift is applied.
            if (bottom == float.MaxValue) return 0f;
            m_text.GetWorldCorners(m_corners);
            // Corner 1 is the top-left. Subtracting the applied shift gives the unshifted top, so
            // the result is absolute rather than cumulative. For example, with the top at -100 and
            // the bottom at -300, drop = -300 - 12 + 100 = -212.
            float top = space.InverseTransformPoint(m_corners[1]).y - m_shift;
            float drop = bottom - Gap - top;
            // Only downward moves are applied; text already below the panels stays in place.
            return drop < 0f ? drop : 0f;
        }

        private void Bottom(RectTransform panel, Transform space, ref float bottom)
        {
            if (panel == null || !panel.gameObject.activeInHierarchy) return;
            panel.GetWorldCorners(m_corners);
            // Corner 0 is the panel's bottom-left, converted into the shared space.
            float y = space.InverseTransformPoint(m_corners[0]).y;
            if (y < bottom) bottom = y;
        }

        private void Place(float shift)
        {
            // Changes under half a unit are ignored, so the position is written only on a real
            // change.
            if (Mathf.Abs(shift - m_shift) < 0.5f) return;
            m_shift = shift;
            m_root.anchoredPosition = m_home + new Vector2(0f, shift);
        }
    }
}
