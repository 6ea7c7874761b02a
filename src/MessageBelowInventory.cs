/*
 * Moves the top-left message panel out from under the inventory while the inventory is open, and
 * back when it closes. LateRun resolves the members once, finds the panel as the message text's
 * parent, asks Shift for an offset measured against the player panel and any open container, and
 * Place applies it from the panel's recorded home position. All measuring happens in the local
 * space of the panel's parent. OnDisable puts the panel back at home.
 */
using UnityEngine;

namespace VanillaFix
{
    // The message shown at the top left of the screen, such as a skill going
    // up, is drawn behind the inventory, so the change it reports cannot be
    // seen until the inventory is closed.
    //
    // It is moved below the inventory while the inventory is open instead.
    internal sealed class MessageBelowInventory : Module
    {
        /// <summary>
        /// Space kept between the inventory's bottom or right edge and the message.
        /// </summary>
        private const float Gap = 12f;
        /// <summary>
        /// Margin kept above the screen's bottom edge.
        /// </summary>
        private const float Edge = 4f;

        private bool m_resolved;
        private System.Reflection.FieldInfo fHud, fText, fIcon, fGui, fPlayer, fContainer;
        /// <summary>
        /// Calls InventoryGui.IsVisible(), bound once in Resolve.
        /// </summary>
        private System.Func<bool> m_visible;

        public override string Title { get { return "Message Below Inventory"; } }
        protected override string Section { get { return "13 - Message Below Inventory"; } }
        protected override bool DefaultOn { get { return true; } }

        protected override string Description
        {
            get
            {
                return
                    "While the inventory is open (also at a crafting station), the message at the top left, such as a skill going up, is shown just below the inventory instead of behind it. Display only.";
            }
        }

        protected override void BindSettings(BepInEx.Configuration.ConfigFile cfg) { }

        private bool Resolve()
        {
            if (m_resolved) return true;

            var tHud = R.Type("MessageHud");
            var tGui = R.Type("InventoryGui");
            // Returns false without calling Broken, so each later call tries again.
            if (tHud == null || tGui == null) return false;

            fHud = R.Field(tHud, "m_instance");
            fText = R.Field(tHud, "m_messageText");
            fIcon = R.Field(tHud, "m_messageIcon");

            fGui = R.Field(tGui, "m_instance");
            fPlayer = R.Field(tGui, "m_player");
            fContainer = R.Field(tGui, "m_container");
            var mVisible = R.Method(tGui, "IsVisible", System.Type.EmptyTypes);

            // m_messageIcon is not required; without it FindRoot leaves the icon out.
            var missing = R.Missing(fHud, "MessageHud.m_instance", fText, "MessageHud.m_messageText",
                fGui, "InventoryGui.m_instance", fPlayer, "InventoryGui.m_player",
                fContainer, "InventoryGui.m_container", mVisible, "InventoryGui.IsVisible()");
            if (missing != null)
            {
                Broken(missing);
                return false;
            }

            // Binds the static IsVisible as a delegate; if that throws, the same call is made
            // through reflection each time instead.
            try
            {
                m_visible = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), mVisible);
            }
            catch (System.Exception)
            {
                m_visible = () => (bool)mVisible.Invoke(null, null);
            }

            m_resolved = true;
            return true;
        }

        // Not used — the change has to be made after the game has laid the
        // message out for this frame, which is what LateRun is for.
        protected override void Run() { }

        protected override void LateRun()
        {
            if (!Resolve()) return;
            if (!FindRoot()) return;

            // While the inventory is hidden the shift is zero, which Place turns back into the
            // home position.
            var shift = Vector2.zero;
            if (m_visible())
            {
                var gui = fGui.GetValue(null);
                if (gui != null) shift = Shift(gui);
            }
            Place(shift);
        }

        protected override void OnDisable()
        {
            // Puts the panel back at home before the reference is dropped.
            if (m_root != null) Place(Vector2.zero);
            m_root = null;
        }

        // ------------------------------------------------------------------
        // The message panel — the message text's parent, found again
        // whenever it changes.
        // ------------------------------------------------------------------

        private RectTransform m_root, m_text, m_icon;
        private RectTransform m_screen;
        /// <summary>
        /// m_home is the panel's anchored position without any shift; m_shift is the offset now
        /// applied on top of it.
        /// </summary>
        private Vector2 m_home, m_shift;

        /// <summary>
        /// Returns false when the HUD, text or panel is missing, or the panel has no parent, since
        /// Shift measures in the parent's space.
        /// </summary>
        private bool FindRoot()
        {
            var hud = fHud.GetValue(null) as Component;
            var txt = hud != null ? fText.GetValue(hud) as Component : null;
            var root = txt != null ? txt.transform.parent as RectTransform : null;
            if (root == null) { m_root = null; return false; }

            // A new panel's current position is taken as its home, with no shift yet; the icon is
            // used only when it sits directly under the same panel.
            if (root != m_root)
            {
                m_root = root;
                m_text = txt.transform as RectTransform;
                var ic = fIcon != null ? fIcon.GetValue(hud) as Component : null;
                m_icon = ic != null && ic.transform.parent == root ? ic.transform as RectTransform : null;
                m_screen = R.ScreenRect(root);

                m_home = root.anchoredPosition;
                m_shift = Vector2.zero;
            }
            return m_text != null && root.parent != null;
        }

        // ------------------------------------------------------------------
        // Measured in the space of the message panel's parent, from world
        // corners, so the panels need not share a canvas.
        // ------------------------------------------------------------------

        private readonly Vector3[] m_corners = new Vector3[4];

        /// <summary>
        /// Returns an offset from home, not from the current position. The shared corner buffer is
        /// overwritten by each GetWorldCorners call, so every value is read before the next one.
        /// </summary>
        private Vector2 Shift(object gui)
        {
            var space = m_root.parent;
            var container = fContainer.GetValue(gui) as RectTransform;

            var panel = fPlayer.GetValue(gui) as RectTransform;
            float bottom = float.MaxValue;
            Bottom(panel, space, ref bottom);
            Bottom(container, space, ref bottom);
            // Neither the player panel nor the container is shown, so there is nothing to avoid.
            if (bottom == float.MaxValue) return Vector2.zero;

            // Where the message would be without the shift already applied.
            m_text.GetWorldCorners(m_corners);
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so [1] is the
            // top and [0] the bottom; subtracting m_shift.y undoes the shift already applied.
            float textTop = space.InverseTransformPoint(m_corners[1]).y - m_shift.y;
            float textBottom = space.InverseTransformPoint(m_corners[0]).y - m_shift.y;

            // With the inventory bottom at 300 and the text top at 500, drop is 300 - 12 - 500 =
            // -212, so 212 units down; zero or more means the message already sits below.
            float drop = bottom - Gap - textTop;
            if (drop >= 0f) return Vector2.zero;

            // Straight down if that stays on the screen, or if no container is
            // open.
            float screen = ScreenBottom(space) + Edge;
            if (textBottom + drop >= screen || !Open(container))
                return new Vector2(0f, drop);

            float lowest = float.MaxValue;
            Bottom(container, space, ref lowest);

            // Otherwise to the right of the container, with its bottom at the
            // container's bottom or the screen's, whichever is higher.
            float right = Right(container, space);
            float left = Left(space) - m_shift.x;
            // x moves the left edge of the text, icon included, to Gap past the container's right
            // edge; y puts the text's bottom at the higher of the container's bottom and the
            // screen bottom plus Edge.
            return new Vector2(right + Gap - left, Mathf.Max(lowest, screen) - textBottom);
        }

        // Whether a panel is there and shown.
        private static bool Open(RectTransform panel)
        {
            return panel != null && panel.gameObject.activeInHierarchy;
        }

        private void Bottom(RectTransform panel, Transform space, ref float bottom)
        {
            if (!Open(panel)) return;
            panel.GetWorldCorners(m_corners);
            float b = space.InverseTransformPoint(m_corners[0]).y;
            if (b < bottom) bottom = b;
        }

        // The bottom of the screen, or far below anything when no screen rect
        // was found.
        private float ScreenBottom(Transform space)
        {
            if (m_screen == null) return float.MinValue / 4f;
            m_screen.GetWorldCorners(m_corners);
            return space.InverseTransformPoint(m_corners[0]).y;
        }

        // How far right the panel reaches, taking its visible children too,
        // which may reach past the panel's own edge.
        private float Right(RectTransform panel, Transform space)
        {
            float right = RightOf(panel, space);
            for (int i = 0; i < panel.childCount; i++)
            {
                var child = panel.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy) continue;

                var r = child.rect;
                // Children 2 units or less across in either direction are ignored.
                if (r.width <= 2f || r.height <= 2f) continue;

                float c = RightOf(child, space);
                if (c > right) right = c;
            }
            return right;
        }

        /// <summary>
        /// Takes the largest x of all four corners, so a rotated or flipped rectangle still gives
        /// its true right edge.
        /// </summary>
        private float RightOf(RectTransform rt, Transform space)
        {
            rt.GetWorldCorners(m_corners);
            float right = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                float x = space.InverseTransformPoint(m_corners[i]).x;
                if (x > right) right = x;
            }
            return right;
        }

        /// <summary>
        /// The left edge of the text, or of the icon when it is shown and lies further left.
        /// </summary>
        private float Left(Transform space)
        {
            m_text.GetWorldCorners(m_corners);
            float left = space.InverseTransformPoint(m_corners[0]).x;
            if (m_icon != null && m_icon.gameObject.activeInHierarchy)
            {
                m_icon.GetWorldCorners(m_corners);
                float l = space.InverseTransformPoint(m_corners[0]).x;
                if (l < left) left = l;
            }
            return left;
        }

        private void Place(Vector2 shift)
        {
            // Changes shorter than half a unit (squared length below 0.25) are not written: moving
            // from (0, 0) to (0, -0.4) is skipped.
            if ((shift - m_shift).sqrMagnitude < 0.25f) return;

            m_shift = shift;
            // Always set from m_home, so successive shifts never add up.
            m_root.anchoredPosition = m_home + shift;
        }
    }
}
