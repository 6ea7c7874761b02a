/*
 * Three optional display and status modules, each driven by its overridden Run or LateRun hook,
 * that find the game's types, fields and methods by name through R on first use and stop with
 * Broken when something is missing. CloseUpView measures the camera's distance to the local
 * player's collider each Run and, while it is close, writes the camera's minimum near distance
 * over its maximum, writing the saved value back later. FireWarmth checks on a timer every heat or
 * status-effect area that still lists the local player and removes the player from any area whose
 * enlarged box no longer touches the player's box. FullContainerView captures the open container
 * panel's home size once, then each LateRun grows it by the rows the grid hides, scales it to the
 * room below its resting top edge, and returns it to the home size when closed, replaced or
 * disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace VanillaFix
{
    /// <summary>
    /// Holds the game's near distance in m_saved while m_written is on the camera, and keys that
    /// state to the camera object in m_camera, so a new or destroyed camera never receives a value
    /// saved from another one.
    /// </summary>
    internal sealed class CloseUpView : Module
    {
        public override string Title { get { return "Close-Up View"; } }
        protected override string Section { get { return "29 - Close-Up View"; } }
        protected override bool DefaultOn { get { return false; } }

        protected override string Description { get { return "When the camera comes close to your " +
            "character, for example when you stand with your back to a wall, the game does not draw " +
            "the part of your character that is closer than 0.5 m to the camera. The camera then " +
            "shows the inside of your character's head. With this module, the camera draws " +
            "everything from 0.1 m while your character is close. Only your own screen changes. " +
            "Off by default."; } }

        /// <summary>While your character's body is closer than Range, the camera draws
        /// from the game's minimum instead of from its own 0.5. Once switched, the body must
        /// be Release further away than Range before the camera switches back.</summary>
        private const float Release = 0.1f;

        private ConfigEntry<float> m_range;
        private ConfigEntry<bool> m_log;

        protected override void BindSettings(ConfigFile cfg)
        {
            // Range is bounded to 0.5 to 3. Run compares it with the collider's closest-point
            // distance, adding Release once switched: at the default 1.0 the camera switches below
            // 1.0 m and switches back only at 1.1 m or more.
            m_range = cfg.Bind(Section, "Range", 1.0f, new ConfigDescription(
                "Distance in meters. While your character's body is closer to the camera than " +
                "this, the camera draws from 0.1 m instead of 0.5 m. The body is measured by its " +
                "collider, and hair or ears can reach out of it, so keep this above 0.5.",
                new AcceptableValueRange<float>(0.5f, 3.0f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log each time the camera switches between the two distances.");
        }

        /// <summary>
        /// Set only after every accessor is built, so Resolve does its lookups once; after a failed
        /// lookup it stays false and the next Run looks again.
        /// </summary>
        private bool m_resolved;
        private Func<object> m_getCamera;
        private Func<object> m_getPlayer;
        private Func<object, Collider> m_getCollider;
        private Func<object, float> m_getMin;
        private Func<object, float> m_getMax;
        private Action<object, float> m_setMax;

        /// <summary>
        /// Compiles a lambda that reads the static field, boxing value types through Convert; if
        /// compiling throws, the returned delegate reads the field by reflection on every call
        /// instead.
        /// </summary>
        private static Func<object> StaticGetter(FieldInfo f)
        {
            try
            {
                Expression body = Expression.Field(null, f);
                if (f.FieldType != typeof(object)) { body = Expression.Convert(body, typeof(object)); }
                return Expression.Lambda<Func<object>>(body).Compile();
            }
            catch (Exception) { return () => f.GetValue(null); }
        }

        /// <summary>
        /// Casts the object argument to the declaring type, reads the field and converts to T only
        /// when the field's type differs; the fallback reads by reflection and casts.
        /// </summary>
        private static Func<object, T> Getter<T>(FieldInfo f)
        {
            try
            {
                var p = Expression.Parameter(typeof(object), "o");
                var body = (Expression)Expression.Field(Expression.Convert(p, f.DeclaringType), f);
                if (f.FieldType != typeof(T)) { body = Expression.Convert(body, typeof(T)); }
                return Expression.Lambda<Func<object, T>>(body, p).Compile();
            }
            catch (Exception) { return x => (T)f.GetValue(x); }
        }

        /// <summary>
        /// The assignment carries no conversion, so it compiles only for a float field; Resolve
        /// checks the type before this is called.
        /// </summary>
        private static Action<object, float> FloatSetter(FieldInfo f)
        {
            try
            {
                var o = Expression.Parameter(typeof(object), "o");
                var v = Expression.Parameter(typeof(float), "v");
                var field = Expression.Field(Expression.Convert(o, f.DeclaringType), f);
                return Expression.Lambda<Action<object, float>>(Expression.Assign(field, v), o, v).Compile();
            }
            catch (Exception) { return (x, val) => f.SetValue(x, val); }
        }

        /// <summary>
        /// All five members are looked up before any is used; R.Missing collects the names of those
        /// not found so one Broken call reports them together.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) { return true; }
            Type gc = R.Type("GameCamera");
            Type pl = R.Type("Player");
            Type ch = R.Type("Character");
            FieldInfo camInst = gc != null ? gc.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
            FieldInfo inst = pl != null ? pl.GetField("m_localPlayer", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
            FieldInfo fCol = R.Field(ch, "m_collider");
            FieldInfo fMin = R.Field(gc, "m_nearClipPlaneMin");
            FieldInfo fMax = R.Field(gc, "m_nearClipPlaneMax");
            string missing = R.Missing(camInst, "GameCamera.m_instance", inst, "Player.m_localPlayer",
                fCol, "Character.m_collider", fMin, "GameCamera.m_nearClipPlaneMin",
                fMax, "GameCamera.m_nearClipPlaneMax");
            // Types are checked only when everything was found, since the fields would be null
            // otherwise; the float and Collider types are what Getter, FloatSetter and the casts
            // in Run rely on.
            if (missing == null && (fMin.FieldType != typeof(float) || fMax.FieldType != typeof(float) ||
                !typeof(Collider).IsAssignableFrom(fCol.FieldType)))
            {
                missing = "GameCamera / Character field types";
            }
            if (missing != null) { Broken(missing); return false; }
            m_getCamera = StaticGetter(camInst);
            m_getPlayer = StaticGetter(inst);
            m_getCollider = Getter<Collider>(fCol);
            m_getMin = Getter<float>(fMin);
            m_getMax = Getter<float>(fMax);
            m_setMax = FloatSetter(fMax);
            m_resolved = true;
            return true;
        }

        /// <summary>
        /// PutBack runs first, while m_camera still refers to the camera it changed; -1 makes its
        /// log say "off or no character".
        /// </summary>
        protected override void OnDisable()
        {
            PutBack(-1f);
            m_camera = null;
        }

        private UnityEngine.Object m_camera;

        /// <summary>
        /// Each call chooses between Draw and PutBack from one distance measurement; dist stays -1
        /// when there is no player or the collider is off, which always leads to PutBack.
        /// </summary>
        protected override void Run()
        {
            if (!Resolve()) { return; }
            // The Component comparison with null uses Unity's equality, so a destroyed camera
            // counts as null here.
            Component cam = m_getCamera() as Component;
            if (cam == null)
            {
                // The old camera is usually destroyed already, so no default gets written back.
                m_camera = null;
                m_changed = false;
                return;
            }
            // ReferenceEquals compares object identity, so a new camera instance resets m_changed
            // even if Unity equality would not.
            if (!ReferenceEquals(cam, m_camera))
            {
                // A different camera is current now, so the stored default is no longer written back.
                m_camera = cam;
                m_changed = false;
            }

            float dist = -1f;
            Component pl = m_getPlayer() as Component;
            if (pl != null)
            {
                Collider col = m_getCollider(pl);
                // A disabled collider or inactive player object is treated like a missing
                // character.
                if (col != null && col.enabled && col.gameObject.activeInHierarchy)
                {
                    Vector3 c = cam.transform.position;
                    dist = (col.ClosestPoint(c) - c).magnitude;
                }
            }

            // While showing from the release range, stay there until the character is 0.1 m
            // further away than the entry distance, so the boundary does not flicker.
            float thresh = m_range.Value;
            // With Range 1.0: unchanged at 0.95 m gives Draw; once changed, 1.05 m is still below
            // 1.1 so Draw again; 1.12 m gives PutBack.
            if (dist >= 0f && dist < (m_changed ? thresh + Release : thresh)) { Draw(cam, dist); }
            else { PutBack(dist); }
        }

        /// <summary>The game's own value, the value written in its place, and whether it is currently replaced.</summary>
        private float m_saved;
        /// <summary>
        /// The minimum written to the camera; compared with the camera's current value to tell
        /// whether the game has since written its own.
        /// </summary>
        private float m_written;
        /// <summary>
        /// True while the camera holds m_written in place of m_saved; it widens the threshold in
        /// Run and gates PutBack.
        /// </summary>
        private bool m_changed;

        /// <summary>
        /// Min and max are read fresh on every call. Already changed with the game holding
        /// m_written: nothing is done. A different value means the game set a new maximum, which
        /// becomes m_saved before min is written again.
        /// </summary>
        private void Draw(Component cam, float dist)
        {
            float min = m_getMin(cam);
            float max = m_getMax(cam);
            if (m_changed)
            {
                // The game keeping the same value means nothing has changed and nothing is
                // stored again.
                if (max == m_written) { return; }
                m_saved = max; // the game has changed it on its own
            }
            else if (max <= min) { return; } // already drawing from the minimum distance
            else { m_saved = max; }
            // When max is already at or below min, nothing was written and m_changed stays false,
            // so PutBack never writes to a camera this module did not change.
            m_setMax(cam, min);
            m_written = min;
            bool first = !m_changed;
            m_changed = true;
            // Logs only on the switch from the game's value, not when a changed maximum is written
            // over again.
            if (first && m_log.Value) { Plugin.Log.LogInfo("Close-Up View: your character is " +
                dist.ToString("0.00", CultureInfo.InvariantCulture) + " m from the camera; the camera draws from " +
                min.ToString("0.##", CultureInfo.InvariantCulture) + " m instead of " +
                m_saved.ToString("0.##", CultureInfo.InvariantCulture) + " m."); }
        }

        /// <summary>
        /// m_changed is cleared before the early returns, so a destroyed camera or unresolved
        /// fields still end the replaced state.
        /// </summary>
        private void PutBack(float dist)
        {
            if (!m_changed) { return; }
            m_changed = false;
            Component cam = m_camera as Component;
            if (cam == null || !m_resolved) { return; }
            // The saved value goes back only if the camera still holds what was written, so a
            // value the game set in the meantime is kept.
            if (m_getMax(cam) == m_written) { m_setMax(cam, m_saved); }
            if (m_log.Value) { Plugin.Log.LogInfo("Close-Up View: " + (dist >= 0f ?
                "your character is " + dist.ToString("0.00", CultureInfo.InvariantCulture) + " m from the camera" : "off or no character") +
                "; the camera draws from " + m_saved.ToString("0.##", CultureInfo.InvariantCulture) + " m again."); }
        }
    }

    /// <summary>
    /// The warmth a fire radiates stops being measured when the fire is put out, so
    /// the game keeps treating you as standing next to a fire that is out.
    /// </summary>
    internal sealed class FireWarmth : Module
    {
        public override string Title { get { return "Fire Warmth"; } }
        protected override string Section { get { return "08 - Fire Warmth"; } }
        protected override bool DefaultOn { get { return true; } }

        protected override string Description { get { return "If rain puts out a fire's warmth " +
            "while you stand by it and you then walk away, the game keeps treating you as standing " +
            "by that fire once it dries, wherever you are. Clear that leftover as soon as you are " +
            "clearly away."; } }

        /// <summary>
        /// Seconds between checks, bounded 0.2 to 10; read each time the next check is scheduled.
        /// </summary>
        private ConfigEntry<float> m_interval;
        private ConfigEntry<float> m_margin;
        private ConfigEntry<bool> m_log;

        protected override void BindSettings(ConfigFile cfg)
        {
            m_interval = cfg.Bind(Section, "Check interval", 1.0f, new ConfigDescription(
                "Seconds between checks.",
                new AcceptableValueRange<float>(0.2f, 10f)));
            // Bounded 0 to 10 m; Run doubles it because Bounds.Expand adds its amount to the full
            // size, so a margin of 1 widens the box by 1 m on each side.
            m_margin = cfg.Bind(Section, "Margin", 1.0f, new ConfigDescription(
                "How far (m) outside an area's bounding box you must be before its leftover is " +
                "cleared. Only areas you are certainly out of are touched.",
                new AcceptableValueRange<float>(0f, 10f)));
            m_log = cfg.Bind(Section, "Log", true,
                "Log each leftover that is cleared (it only happens when the game missed your exit).");
        }

        private bool m_resolved;
        // EffectArea
        private FieldInfo fAll, fList, fHeat, fSeHash, fCollider;
        // Character
        private FieldInfo fCharCollider;

        /// <summary>
        /// Unlike the field check, a missing type returns false without Broken, so each check looks
        /// the types up again.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) { return true; }
            Type ea = R.Type("EffectArea");
            Type ch = R.Type("Character");
            if (ea == null || ch == null) { return false; }
            fAll = R.Field(ea, "s_allAreas");
            fList = R.Field(ea, "m_collidedWithCharacter");
            fHeat = R.Field(ea, "m_isHeatType");
            fSeHash = R.Field(ea, "m_statusEffectHash");
            fCollider = R.Field(ea, "m_collider");
            fCharCollider = R.Field(ch, "m_collider");
            string missing = R.Missing(fAll, "EffectArea.s_allAreas", fList, "EffectArea.m_collidedWithCharacter",
                fHeat, "EffectArea.m_isHeatType", fSeHash, "EffectArea.m_statusEffectHash",
                fCollider, "EffectArea.m_collider", fCharCollider, "Character.m_collider");
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        /// <summary>
        /// Time of the next check on the real-time clock, so pausing or slowing game time does not
        /// stretch the interval.
        /// </summary>
        private float m_next;

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_next) { return; }
            // The next check is scheduled before Resolve, so failed lookups are retried at most
            // once per interval.
            m_next = now + m_interval.Value;
            if (!Resolve()) { return; }

            Component me = R.LocalPlayer();
            if (me == null) { return; }
            // The game's list of all areas is read as a plain IList; a null or empty list ends the
            // check.
            IList areas = fAll.GetValue(null) as IList;
            if (areas == null || areas.Count == 0) { return; }

            Collider charCol = fCharCollider.GetValue(me) as Collider;
            // Without an enabled collider the body is a 1 by 2 by 1 m box centred 1 m above the
            // player's position, reaching from the feet to 2 m up.
            Bounds body = charCol != null && charCol.enabled ? charCol.bounds :
                new Bounds(me.transform.position + Vector3.up, new Vector3(1f, 2f, 1f));
            float grow = 2f * m_margin.Value;

            // Only an area's own list is changed inside the loop, never areas, so the index stays
            // valid.
            for (int i = 0; i < areas.Count; i++)
            {
                Behaviour a = areas[i] as Behaviour;
                if (a == null || !a.isActiveAndEnabled) { continue; }
                IList list = fList.GetValue(a) as IList;
                // Areas that do not list the local player have nothing to clear.
                if (list == null || list.Count == 0 || !list.Contains(me)) { continue; }
                // Only heat areas and areas that give a status effect are checked.
                if (!((bool)fHeat.GetValue(a)) && (int)fSeHash.GetValue(a) == 0) { continue; }
                Collider c = fCollider.GetValue(a) as Collider;
                if (c == null || !c.enabled) { continue; }

                // Bounds is a struct, so Expand changes only this copy, not the collider's bounds.
                Bounds b = c.bounds;
                b.Expand(grow);
                // Any overlap with the enlarged box means the player may still be inside, so the
                // entry is kept.
                if (b.Intersects(body)) { continue; }

                // Only the local player's entry is removed; other characters in the list stay.
                list.Remove(me);
                if (m_log.Value)
                {
                    // The log uses the box centre without the margin, shows its x and z, and gives
                    // the distance from there to the player's position.
                    Vector3 cc = c.bounds.center;
                    Plugin.Log.LogInfo("Fire Warmth: " + R.PrefabName(a.transform.root.gameObject) +
                        " (" + cc.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                        cc.z.ToString("0.0", CultureInfo.InvariantCulture) + ") still counted you as standing in it " +
                        Vector3.Distance(cc, me.transform.position).ToString("0", CultureInfo.InvariantCulture) +
                        " m away; cleared.");
                }
            }
        }
    }

    /// <summary>
    /// The chest, wardrobe and cart windows show a few rows and scroll, which becomes
    /// tedious once they hold more than that. Show every row instead.
    /// </summary>
    internal sealed class FullContainerView : Module
    {
        public override string Title { get { return "Full Container View"; } }
        protected override string Section { get { return "28 - Full Container View"; } }
        protected override bool DefaultOn { get { return false; } }

        protected override string Description { get { return "An open chest, wardrobe, cart or ship " +
            "shows all of its rows without scrolling. The panel grows, and shrinks to fit when it " +
            "would pass the bottom of the screen. Display only. Off by default."; } }

        /// <summary>Distance kept between the panel and the edge of the screen.</summary>
        private const float Margin = 40f;

        /// <summary>
        /// Lowest scale Layout may use, bounded 0.3 to 1; below it the panel keeps scale 1 and
        /// grows only by rows that fit.
        /// </summary>
        private ConfigEntry<float> m_minScale;
        private ConfigEntry<bool> m_log;

        protected override void BindSettings(ConfigFile cfg)
        {
            m_minScale = cfg.Bind(Section, "Smallest scale", 0.5f, new ConfigDescription(
                "When all rows do not fit on the screen at full size, the panel is shrunk to fit, " +
                "but not below this (0.5 = half size). If that is still too big, the panel keeps " +
                "its full size, grows by as many rows as fit, and the rest scrolls as usual. " +
                "1 = never shrink.",
                new AcceptableValueRange<float>(0.3f, 1f)));
            m_log = cfg.Bind(Section, "Log", false, "Log the panel's size each time it changes.");
        }

        private bool m_resolved;
        private FieldInfo fGui, fContainer, fGrid, fRows, fSpace, fBar;
        private MethodInfo mResetView;
        private Func<bool> m_visible;

        /// <summary>
        /// The container panel seen last time; a different reference restores the old panel and
        /// starts over.
        /// </summary>
        private RectTransform m_seen;
        private bool m_haveRest;
        /// <summary>
        /// The mover's resting y, from which Room measures the top edge; m_haveRest tells whether
        /// it is known yet.
        /// </summary>
        private float m_restY;
        private RectTransform m_panel;
        private RectTransform m_screen;
        private RectTransform m_mover;
        private Animator m_anim;
        /// <summary>
        /// sizeDelta, localScale and heights captured from the panel before any change; Apply
        /// always builds from these, so growth never adds up.
        /// </summary>
        private Vector2 m_homeSize;
        private Vector3 m_homeScale;
        private float m_homeHeight;
        private float m_homeGrid;
        private RectTransform m_bar;
        private Vector2 m_barHome;
        /// <summary>
        /// Growth and scale last written by Apply, compared against new values to skip repeated
        /// writes.
        /// </summary>
        private float m_grow;

        /// <summary>
        /// The IsVisible delegate is built unbound; if CreateDelegate throws, the fallback invokes
        /// the method by reflection with a null target on each call.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved) { return true; }
            Type gui = R.Type("InventoryGui");
            Type grid = R.Type("InventoryGrid");
            if (gui == null || grid == null) { return false; }
            fGui = R.Field(gui, "m_instance");
            fContainer = R.Field(gui, "m_container");
            fGrid = R.Field(gui, "m_containerGrid");
            fRows = R.Field(grid, "m_height");
            fSpace = R.Field(grid, "m_elementSpace");
            fBar = R.Field(grid, "m_scrollbar");
            mResetView = R.Method(grid, "ResetView");
            MethodInfo mVisible = R.Method(gui, "IsVisible");
            string missing = R.Missing(fGui, "InventoryGui.m_instance", fContainer, "InventoryGui.m_container",
                fGrid, "InventoryGui.m_containerGrid", fRows, "InventoryGrid.m_height",
                fSpace, "InventoryGrid.m_elementSpace", fBar, "InventoryGrid.m_scrollbar",
                mResetView, "InventoryGrid.ResetView()", mVisible, "InventoryGui.IsVisible()");
            // LateRun unboxes these fields as int and float, so other types are reported as Broken
            // rather than failing there.
            if (missing == null && (fRows.FieldType != typeof(int) || fSpace.FieldType != typeof(float)))
            {
                missing = "InventoryGrid.m_height (int) / m_elementSpace (float)";
            }
            if (missing != null) { Broken(missing); return false; }
            try { m_visible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), mVisible); }
            catch (Exception) { m_visible = () => (bool)mVisible.Invoke(null, null); }
            m_resolved = true;
            return true;
        }

        /// <summary>
        /// Nothing runs here; the panel is sized in LateRun.
        /// </summary>
        protected override void Run() { }

        /// <summary>
        /// Order per call: detect a changed panel, remember the rest position while closed, restore
        /// when closed, capture once while open, update the rest position once settled, then lay
        /// out and apply.
        /// </summary>
        protected override void LateRun()
        {
            if (!Resolve()) { return; }
            object gui = fGui.GetValue(null);
            RectTransform panel = gui != null ? fContainer.GetValue(gui) as RectTransform : null;
            // Restore must precede Forget, since Apply needs the captured panel to write the home
            // values back.
            if (!ReferenceEquals(panel, m_seen)) { Restore(); Forget(); m_seen = panel; m_haveRest = false; }
            if (panel == null) { return; }
            bool open = m_visible();
            // While the panel is closed, the rest position of its parent is remembered.
            if (!open && !m_haveRest)
            {
                RectTransform p = panel.parent as RectTransform;
                if (p != null) { m_restY = p.anchoredPosition.y; m_haveRest = true; }
            }
            // Closing returns the panel to its home size but keeps the capture, so reopening the
            // same panel starts from the original values.
            if (!open || !panel.gameObject.activeInHierarchy) { if (m_panel != null) { Apply(0f, 1f, null, 0, 0f); } return; }
            Component grid = fGrid.GetValue(gui) as Component;
            if (grid == null) { return; }
            // Captured only while open and not yet changed, so the home values are the game's own
            // layout.
            if (m_panel == null) { Capture(panel, grid); }
            // While the panel is still moving, the rest position is kept from the last
            // settled one.
            if (Settled()) { if (m_mover != null) { m_restY = m_mover.anchoredPosition.y; m_haveRest = true; } }
            else if (!m_haveRest) { return; }
            int rows = (int)fRows.GetValue(grid);
            float space = (float)fSpace.GetValue(grid);
            float grow, scale, room;
            Layout(rows, space, out grow, out scale, out room);
            Apply(grow, scale, grid, rows, room);
        }

        protected override void OnDisable() { Restore(); Forget(); }

        /// <summary>
        /// Parallel lists: the child at each index and its anchored position when captured.
        /// </summary>
        private readonly List<RectTransform> m_moved = new List<RectTransform>();
        private readonly List<Vector2> m_movedHome = new List<Vector2>();

        /// <summary>
        /// Captured values are reused until Forget; a panel resized by the game afterwards keeps
        /// the first capture.
        /// </summary>
        private void Capture(RectTransform panel, Component grid)
        {
            m_panel = panel;
            m_homeSize = panel.sizeDelta;
            m_homeScale = panel.localScale;
            m_homeHeight = panel.rect.height;
            RectTransform gridTf = grid.transform as RectTransform;
            // Without a RectTransform on the grid, the panel's own height stands in for the grid
            // height.
            m_homeGrid = gridTf != null ? gridTf.rect.height : m_homeHeight;
            Component bar = fBar.GetValue(grid) as Component;
            m_bar = bar != null ? bar.transform as RectTransform : null;
            if (m_bar != null) { m_barHome = m_bar.sizeDelta; }
            // Everything else on the panel that is anchored to its vertical middle is moved
            // by half the growth, so that it stays centred.
            m_moved.Clear(); m_movedHome.Clear();
            for (int i = 0; i < panel.childCount; i++)
            {
                RectTransform c = panel.GetChild(i) as RectTransform;
                // The scrollbar is resized by Apply instead, and only children anchored at
                // vertical middle on both anchors are shifted.
                if (c == null || c == m_bar || c.anchorMin.y != 0.5f || c.anchorMax.y != 0.5f) { continue; }
                m_moved.Add(c); m_movedHome.Add(c.anchoredPosition);
            }
            // Room takes the bottom edge from this rect; null means unlimited room.
            m_screen = R.ScreenRect(panel);
            m_mover = panel.parent as RectTransform;
            // The nearest Animator above the panel is what Settled watches.
            m_anim = panel.GetComponentInParent<Animator>();
            m_grow = 0f; m_scale = 1f;
        }

        /// <summary>
        /// Clearing the panel makes the next open LateRun capture afresh; m_seen and the rest
        /// position are handled by the caller.
        /// </summary>
        private void Forget() { m_panel = null; m_screen = null; m_mover = null; m_anim = null; m_bar = null; m_moved.Clear(); m_movedHome.Clear(); m_grow = 0f; m_scale = 1f; }

        /// <summary>
        /// Growth 0 and scale 1 write the home size and scale back; Apply skips this when they are
        /// already in place.
        /// </summary>
        private void Restore() { if (m_panel != null) { Apply(0f, 1f, null, 0, 0f); } }

        /// <summary>How far the panel grows for the rows in it, and how it is scaled to fit.</summary>
        private void Layout(int rows, float space, out float grow, out float scale, out float room)
        {
            // Example: grid 300 high, space 70 gives fit 4; 8 rows need 280 more, so a 500 high
            // panel wants 780. With room 600 the scale is about 0.77; with Smallest scale 0.9,
            // most is floor(100 / 70) = 1, so the panel grows by one row.
            grow = 0f; scale = 1f; room = 0f;
            // A space of zero or less would divide by zero, so the panel keeps the game's layout.
            if (space <= 0f) { return; }
            // The added 0.5 keeps a grid a fraction below an exact multiple of space from losing a
            // row.
            int fit = Mathf.FloorToInt((m_homeGrid + 0.5f) / space); // what the game shows at its own size
            if (rows <= fit) { return; }
            float need = (rows - fit) * space;
            float height = m_homeHeight + need;
            room = Room();
            if (height <= room) { grow = need; return; }
            float shrunk = room / height;
            if (shrunk >= m_minScale.Value) { grow = need; scale = shrunk; return; }
            // Too big to fit even scaled down, so show the most rows that do fit and leave
            // the rest to the scrollbar like the game does.
            int most = Mathf.FloorToInt((room - m_homeHeight) / space);
            // When room is below the home height, most is zero or negative and the panel does not
            // grow.
            if (most > 0) { grow = Mathf.Min(most, rows - fit) * space; }
        }

        /// <summary>True once the game's own move has finished.</summary>
        private bool Settled()
        {
            // No animator, a disabled one or one without layers counts as settled; only layer 0 is
            // checked, and a normalized time of 1 or more means its current state has played
            // through.
            if (m_anim == null || !m_anim.isActiveAndEnabled || m_anim.layerCount == 0) { return true; }
            if (m_anim.IsInTransition(0)) { return false; }
            return m_anim.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f;
        }

        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right, so index 1 is a top and index 0 a bottom corner.
        /// </summary>
        private readonly Vector3[] m_corners = new Vector3[4];

        /// <summary>How far the panel can still grow below its top edge, in the panel's own units.</summary>
        private float Room()
        {
            // Without a screen rect nothing limits growth, so Layout always grows fully at scale
            // 1.
            if (m_screen == null) { return float.MaxValue; }
            m_panel.GetWorldCorners(m_corners);
            float top = m_corners[1].y;
            if (m_haveRest && m_mover != null)
            {
                // The panel top edge is wherever the moving parent is right now. The rest
                // position it returns to is what the room is measured from.
                Transform p = m_mover.parent;
                // The mover's offset from rest is turned into world units by its parent's scale; a
                // mover 200 units above rest at scale 1 lowers the measured top by 200.
                top -= (m_mover.anchoredPosition.y - m_restY) * (p != null ? p.lossyScale.y : 1f);
            }
            m_screen.GetWorldCorners(m_corners);
            float bottom = m_corners[0].y;
            Transform parent = m_panel.parent;
            // Dividing by the parent's scale times the home scale gives unscaled panel units, the
            // same units as the heights Layout compares; a non-positive scale is taken as 1.
            float scale = parent != null ? parent.lossyScale.y * m_homeScale.y : 1f;
            if (scale <= 0f) { scale = 1f; }
            return (top - bottom) / scale - Margin;
        }

        private float m_scale = 1f;

        /// <summary>
        /// Every value is set from the captured home values, so calling it again with the same
        /// arguments writes the same layout.
        /// </summary>
        private void Apply(float grow, float scale, Component grid, int rows, float room)
        {
            if (m_panel == null) { return; }
            // Changes under half a unit of growth and a thousandth of scale are skipped; right
            // after Capture, Apply with 0 and 1 therefore does nothing.
            if (Mathf.Abs(grow - m_grow) < 0.5f && Mathf.Abs(scale - m_scale) < 0.001f) { return; }
            m_grow = grow; m_scale = scale;
            // The extra height is bought at the bottom, so what is centred on the panel is
            // moved down by half of it to stay centred.
            m_panel.sizeDelta = m_homeSize + new Vector2(0f, grow);
            m_panel.localScale = new Vector3(m_homeScale.x * scale, m_homeScale.y * scale, m_homeScale.z);
            for (int i = 0; i < m_moved.Count; i++)
            {
                // Null entries are children destroyed since capture; each shift is from its
                // captured position, so it never accumulates.
                if (m_moved[i] != null) { m_moved[i].anchoredPosition = m_movedHome[i] + new Vector2(0f, grow * 0.5f); }
            }
            if (m_bar != null) { m_bar.sizeDelta = m_barHome + new Vector2(0f, grow); }
            // ResetView is invoked on the grid only when laying out; restoring passes no grid, so
            // no call is made.
            if (grid != null) { mResetView.Invoke(grid, null); }
            if (m_log.Value)
            {
                // A null grid marks the restore path, which logs no row count.
                if (grid == null) { Plugin.Log.LogInfo("Full Container View: panel back to the game's size."); }
                else { Plugin.Log.LogInfo("Full Container View: " + rows + " rows -> panel " +
                    (m_homeHeight + grow).ToString("0", CultureInfo.InvariantCulture) + " high (+" +
                    grow.ToString("0", CultureInfo.InvariantCulture) + ") at " +
                    (scale * 100f).ToString("0", CultureInfo.InvariantCulture) + " %, room " +
                    room.ToString("0", CultureInfo.InvariantCulture) + "."); }
            }
        }
    }
}
