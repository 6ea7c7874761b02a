/*
 * Takes the snow off building pieces whose material adds snow, while something blocks an upward
 * sphere cast above them, and resets that value when the cover goes. Resolve finds the game
 * members once by reflection. Each Run then updates the placement ghost at most every 0.15 s. Scan
 * walks the loaded piece list a slice per frame, and Note keeps only pieces with a snow-enabled
 * material. Visit rechecks a few due entries per frame: SnowAt decides whether the spot gets snow
 * at all, Covered casts upward, and Apply sets or resets the material value through the material
 * manager. OnDisable resets every value still applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    internal sealed class IndoorSnow : Module
    {
        /// <summary>
        /// Only materials using this shader name are checked for the _AddSnow switch in
        /// HasSnowSwitch.
        /// </summary>
        private const string SnowShader = "Custom/StaticRock";
        /// <summary>
        /// SnowAt thresholds: at or above DungeonHeight there is never snow, above SnowHeight
        /// always, and below that only outside a circle of radius NorthRing around x = 0, z =
        /// -4000.
        /// </summary>
        private const float SnowHeight = 85.0f;
        private const float DungeonHeight = 2000.0f;
        private const float NorthRing = 11850.0f;

        /// <summary>
        /// Per-frame budgets. Scan reads ScanPerFrame list items. Visit steps through up to
        /// VisitPerFrame entries but stops after ChecksPerFrame due ones. Each check costs Covered
        /// up to 5 casts, so Visit runs at most 20 casts a frame.
        /// </summary>
        private const int ScanPerFrame = 400;
        private const int VisitPerFrame = 200;
        private const int ChecksPerFrame = 4;
        /// <summary>
        /// Recheck is the normal interval in seconds. An uncovered entry younger than FreshFor, or
        /// one whose Apply failed, is rechecked every FreshRecheck instead.
        /// </summary>
        private const float Recheck = 4.0f;
        private const float FreshFor = 12.0f;
        private const float FreshRecheck = 1.0f;
        /// <summary>
        /// Side samples sit SideFactor times the bounds half-size from the center, capped at
        /// SideMax. For example, half-width 5 gives min(3.0, 2.5) = 2.5.
        /// </summary>
        private const float CastRadius = 0.1f;
        private const float CastLength = 100.0f;
        private const float SideFactor = 0.6f;
        private const float SideMax = 2.5f;

        private const int TailPerFrame = 4;

        private const float GhostEvery = 0.15f;

        /// <summary>
        /// Per-piece state. wear is the piece component (never set for the ghost entry), offset is
        /// its roof check height, mid and the sides come from Measure, next is the time the entry
        /// is due, and applied tells whether the snow is currently taken off.
        /// </summary>
        private sealed class Entry
        {
            public Component wear;
            public GameObject go;
            public Transform tr;
            public int id;
            public float offset;
            public float born;
            public float next;
            public Vector3 mid;
            public float sideX;
            public float sideZ;
            public bool applied;
        }

        // One hit buffer for the whole module; SomethingAbove clears every entry it reads.
        private readonly RaycastHit[] m_hits = new RaycastHit[64];

        private ConfigEntry<bool> m_log;

        /// <summary>
        /// m_seen holds every id already passed to Note, snowy or not, so each piece is tested
        /// once. m_byName caches the snow test per object name and is never cleared. m_notedIds
        /// mirrors the ids in m_noted and must change together with it.
        /// </summary>
        private readonly HashSet<int> m_seen = new HashSet<int>();
        private readonly Dictionary<string, bool> m_byName = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly List<Entry> m_noted = new List<Entry>();
        private readonly HashSet<int> m_notedIds = new HashSet<int>();

        private bool m_resolved;
        private Type tMatMan;
        private Type tWear;
        private System.Reflection.FieldInfo fAll;
        private System.Reflection.FieldInfo fOffset;
        private System.Reflection.FieldInfo fMask;
        private System.Reflection.FieldInfo fLocal;
        private System.Reflection.FieldInfo fGhost;
        private System.Reflection.MethodInfo mSet;
        private System.Reflection.MethodInfo mReset;
        private int m_prop;
        private int m_mask;

        /// <summary>
        /// m_ghost is the entry for a snowy placement ghost. m_ghostPlain is the id of a ghost
        /// already found without snow material, and 0 when there is none.
        /// </summary>
        private Entry m_ghost;
        private int m_ghostPlain;
        private float m_nextGhost;

        /// <summary>
        /// m_scan and m_visit are round-robin cursors. m_removed and m_restored count counted Apply
        /// calls until the next log line.
        /// </summary>
        private int m_scan;
        private int m_visit;
        private int m_removed;
        private int m_restored;
        private float m_nextLog;

        public override string Title { get { return "Indoor Snow"; } }
        protected override string Section { get { return "23 - Indoor Snow"; } }
        protected override bool DefaultOn { get { return true; } }

        protected override string Description
        {
            get { return "Some pieces (stone portal, stone fence, Dvergr metal wall and spiral stairs, worn wood stacks) show snow on top at mountain height even inside a closed room: their shader looks only at the height. Remove the snow from such a piece while it has a roof above it. Looks only; nothing is saved."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false, "Log how many covered pieces lost their snow and how many got it back (every 10 s while it happens).");
        }

        /// <summary>
        /// Caches the types and members on the first success. Any missing member or unexpected
        /// shape calls Broken and returns false, and Run stops there. SetValue is found by scanning
        /// for the generic overload taking (GameObject, int, T, bool) and is then closed over
        /// float.
        /// </summary>
        private bool Resolve()
        {
            if (m_resolved)
                return true;

            var wear = R.Type("WearNTear");
            var mat = R.Type("MaterialMan");
            var player = R.Type("Player");
            if (wear == null || mat == null || player == null)
            {
                Broken("WearNTear / MaterialMan / Player");
                return false;
            }
            tMatMan = mat;
            tWear = wear;
            fLocal = R.Field(player, "m_localPlayer");
            fGhost = R.Field(player, "m_placementGhost");
            fAll = R.Field(wear, "s_allInstances");
            fOffset = R.Field(wear, "m_roofCheckOffset");
            fMask = R.Field(wear, "s_rayMask");
            mReset = R.Method(mat, "ResetValue", typeof(GameObject), typeof(int));

            System.Reflection.MethodInfo setV = null;
            foreach (var m in mat.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (m.Name != "SetValue" || !m.IsGenericMethodDefinition)
                    continue;
                var ps = m.GetParameters();
                if (ps.Length == 4 && ps[0].ParameterType == typeof(GameObject) && ps[1].ParameterType == typeof(int)
                    && ps[2].ParameterType.IsGenericParameter && ps[3].ParameterType == typeof(bool))
                {
                    setV = m;
                    break;
                }
            }

            var miss = R.Missing(
                fAll, "WearNTear.s_allInstances",
                fOffset, "WearNTear.m_roofCheckOffset",
                fMask, "WearNTear.s_rayMask",
                mReset, "MaterialMan.ResetValue(GameObject, int)",
                setV, "MaterialMan.SetValue<T>(GameObject, int, T, bool)",
                fLocal, "Player.m_localPlayer",
                fGhost, "Player.m_placementGhost");

            // These checks make the later calls match their targets: the mask is read as a static
            // int, the offset as a float, and the ghost as a GameObject field of the local player
            // instance.
            if (miss == null && (fOffset.FieldType != typeof(float) || fMask.FieldType != typeof(int) || !fMask.IsStatic
                || setV.IsStatic || mReset.IsStatic || !fLocal.IsStatic || fGhost.IsStatic || fGhost.FieldType != typeof(GameObject)))
                miss = "member shapes";
            if (miss != null)
            {
                Broken(miss);
                return false;
            }

            try
            {
                mSet = setV.MakeGenericMethod(typeof(float));
            }
            catch (Exception)
            {
                Broken("MaterialMan.SetValue<float>");
                return false;
            }

            // The same property id is read in HasSnowSwitch and written through SetValue and
            // ResetValue.
            m_prop = Shader.PropertyToID("_AddSnow");
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            if (!Resolve())
                return;

            float now = Time.time;

            // A list that is absent counts as empty.
            var list = fAll.GetValue(null) as IList;
            int count = list != null ? list.Count : 0;
            if (count == 0)
            {
                // The loaded list was cleared: the instances are gone, so are
                // the bookkeeping and the ids that were pointing at them.
                if (m_noted.Count > 0 || m_seen.Count > 0)
                    Forget();

                Ghost(now);
                return;
            }

            // Order matters: Note gives new entries next = now, so a piece noted by Scan can
            // already be checked by Visit in the same frame.
            Ghost(now);

            Scan(list, count, now);
            Visit(now);

            // The counters keep adding up while logging is off or waiting, and they reset only
            // after a line is written.
            if (m_log.Value && (m_removed > 0 || m_restored > 0) && Time.realtimeSinceStartup >= m_nextLog)
            {
                m_nextLog = Time.realtimeSinceStartup + 10.0f;
                Plugin.Log.LogInfo("Indoor Snow: took the snow off " + m_removed + " covered piece(s), gave it back to "
                    + m_restored + " (" + m_noted.Count + " piece(s) with snow materials loaded).");
                m_removed = 0;
                m_restored = 0;
            }
        }

        private void Scan(IList list, int count, float now)
        {
            // Ids of destroyed pieces never leave this set, so a building that built and
            // unbuilt a lot grows it without limit. When the set is large against the loaded
            // list, restart it; Note() skips what is already noted.
            if (m_seen.Count > count * 3 + 4000)
                m_seen.Clear();

            // With 1000 pieces the cursor goes 0 → 400 → 800 → 200, wrapping in the middle of a
            // frame, so every piece is reached within three frames.
            int n = count < ScanPerFrame ? count : ScanPerFrame;
            for (int i = 0; i < n; i++)
            {
                if (m_scan >= count)
                    m_scan = 0;
                Note(list[m_scan++] as Component, now);
            }

            // Pieces added since the last frame show up at the tail.
            for (int i = count - 1; i >= 0 && i >= count - TailPerFrame; i--)
                Note(list[i] as Component, now);
        }

        /// <summary>
        /// The id enters m_seen before the snow test, so a piece without snow is not tested again
        /// until m_seen is cleared. Bounds and the roof offset are read once here, not on later
        /// checks.
        /// </summary>
        private void Note(Component c, float now)
        {
            if (c == null)
                return;
            int id = c.GetInstanceID();
            if (!m_seen.Add(id) || m_notedIds.Contains(id))
                return;

            var go = c.gameObject;
            if (!Snowy(go))
                return;

            var e = new Entry();
            e.wear = c;
            e.go = go;
            e.tr = c.transform;
            e.id = id;
            e.offset = (float)fOffset.GetValue(c);
            e.born = now;
            e.next = now;
            Measure(e);
            m_noted.Add(e);
            m_notedIds.Add(id);
        }

        /// <summary>
        /// All objects with the same name share one cached answer, so HasSnowSwitch runs once per
        /// name.
        /// </summary>
        private bool Snowy(GameObject go)
        {
            string name = go.name;
            bool snowy;
            if (!m_byName.TryGetValue(name, out snowy))
            {
                snowy = HasSnowSwitch(go);
                m_byName[name] = snowy;
            }
            return snowy;
        }

        /// <summary>
        /// Reads the local player's placement ghost. A ghost whose id is already known to be plain
        /// returns at once. A new snowy ghost gets a fresh entry without wear. The ghost is
        /// measured again on every update, and Apply is called with count false, so it never shows
        /// in the log counts.
        /// </summary>
        private void Ghost(float now)
        {
            if (now < m_nextGhost)
                return;
            m_nextGhost = now + GhostEvery;

            Component local = fLocal.GetValue(null) as Component;
            GameObject go = local != null ? fGhost.GetValue(local) as GameObject : null;
            if (go == null)
            {
                m_ghost = null;
                m_ghostPlain = 0;
                return;
            }

            int id = go.GetInstanceID();
            if (id == m_ghostPlain)
                return;

            // A ghost with no snow material is the common case: it is looked at once per
            // ghost change only.
            if (m_ghost == null || m_ghost.id != id)
            {
                m_ghost = null;
                if (!Snowy(go))
                {
                    m_ghostPlain = id;
                    return;
                }
                var e = new Entry();
                e.go = go;
                e.tr = go.transform;
                e.id = id;
                Component wear = go.GetComponent(tWear);
                e.offset = wear != null ? (float)fOffset.GetValue(wear) : 0.0f;
                m_ghost = e;
                m_ghostPlain = 0;
            }
            // An inactive ghost keeps its entry and its last applied state.
            if (!go.activeInHierarchy)
                return;

            Measure(m_ghost);
            Vector3 p = m_ghost.tr.position;
            bool want = SnowAt(p) && Covered(m_ghost, p);
            if (want != m_ghost.applied)
                Apply(m_ghost, want, false);
        }

        /// <summary>
        /// True when any mesh or skinned mesh renderer, inactive children included, has a material
        /// with the snow shader whose _AddSnow value is above 0.5.
        /// </summary>
        private bool HasSnowSwitch(GameObject go)
        {
            var ren = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < ren.Length; i++)
            {
                if (!(ren[i] is MeshRenderer) && !(ren[i] is SkinnedMeshRenderer))
                    continue;
                foreach (var m in ren[i].sharedMaterials)
                {
                    if (m == null || m.shader == null || m.shader.name != SnowShader)
                        continue;
                    if (m.HasProperty(m_prop) && m.GetFloat(m_prop) > 0.5f)
                        return true;
                }
            }
            return false;
        }

        // Bounds of the enabled mesh renderers only.
        private static void Measure(Entry e)
        {
            var ren = e.go.GetComponentsInChildren<Renderer>(false);
            bool have = false;
            Bounds b = new Bounds();
            for (int i = 0; i < ren.Length; i++)
            {
                if (!(ren[i] is MeshRenderer) || !ren[i].enabled)
                    continue;
                if (!have)
                {
                    b = ren[i].bounds;
                    have = true;
                }
                else
                    b.Encapsulate(ren[i].bounds);
            }
            // With no enabled mesh renderer the entry keeps its earlier mid and sides, which are
            // zero for a new entry, so Covered trusts the center cast alone.
            if (!have)
                return;

            Vector3 at = e.tr.position;
            // mid is the horizontal offset of the bounds center from the pivot. For example,
            // bounds extents of 1.5 and 6 give sides of 0.9 and 2.5.
            e.mid = new Vector3(b.center.x - at.x, 0.0f, b.center.z - at.z);
            e.sideX = Mathf.Min(b.extents.x * SideFactor, SideMax);
            e.sideZ = Mathf.Min(b.extents.z * SideFactor, SideMax);
        }

        private void Visit(float now)
        {
            int n = m_noted.Count < VisitPerFrame ? m_noted.Count : VisitPerFrame;
            int checks = ChecksPerFrame;
            // Stops after n steps or after ChecksPerFrame due checks, whichever comes first.
            for (int i = 0; i < n && checks > 0 && m_noted.Count > 0; i++)
            {
                if (m_visit >= m_noted.Count)
                    m_visit = 0;
                Entry e = m_noted[m_visit];

                // A destroyed piece is removed by moving the last entry into its slot. m_visit
                // stays put, so the moved entry is looked at next, and the removal still uses one
                // of the n steps.
                if (e.wear == null)
                {
                    m_notedIds.Remove(e.id);
                    int last = m_noted.Count - 1;
                    m_noted[m_visit] = m_noted[last];
                    m_noted.RemoveAt(last);
                    continue;
                }
                m_visit++;

                if (now < e.next)
                    continue;
                checks--;

                Vector3 p = e.tr.position;
                bool want = SnowAt(p) && Covered(e, p);

                bool retry = false;
                if (want != e.applied)
                {
                    if (!Apply(e, want, true))
                        retry = true;
                }

                // Example: id 13 gives 13 & 7 = 5, so 0.25 s is added. The low three id bits
                // spread the checks by 0 to 0.35 s.
                if (retry)
                    e.next = now + FreshRecheck;
                else
                    e.next = now + (!want && now - e.born < FreshFor ? FreshRecheck : Recheck) + (e.id & 7) * 0.05f;
            }
        }

        /// <summary>
        /// Example: at (0, 50, 8000), dz = 12000 and dz² = 144,000,000, which is more than 11850² =
        /// 140,422,500, so the spot gets snow.
        /// </summary>
        private static bool SnowAt(Vector3 p)
        {
            if (p.y >= DungeonHeight)
                return false;
            if (p.y > SnowHeight)
                return true;
            float dz = p.z + 4000.0f;
            return p.x * p.x + dz * dz > NorthRing * NorthRing;
        }

        /// <summary>
        /// The ray mask is read fresh on each call into m_mask, which SomethingAbove uses. The cast
        /// starts at the bounds center, raised by the roof check offset, and the center must be
        /// covered before any side sample is taken.
        /// </summary>
        private bool Covered(Entry e, Vector3 p)
        {
            m_mask = (int)fMask.GetValue(null);
            if (m_mask == 0)
                return false;   // no ray mask: nothing may remove any snow

            var o = new Vector3(p.x + e.mid.x, p.y + e.offset, p.z + e.mid.z);
            if (!SomethingAbove(e, o))
                return false;

            // A piece whose side offsets are both under 0.2 is judged by the center cast alone.
            if (e.sideX < 0.2f && e.sideZ < 0.2f)
                return true;

            // Four samples shifted to the sides: one gap is allowed, a second brings the
            // snow back.
            int gaps = 0;
            if (!SomethingAbove(e, new Vector3(o.x + e.sideX, o.y, o.z))) gaps++;
            if (!SomethingAbove(e, new Vector3(o.x - e.sideX, o.y, o.z)) && ++gaps > 1) return false;
            if (!SomethingAbove(e, new Vector3(o.x, o.y, o.z + e.sideZ)) && ++gaps > 1) return false;
            if (!SomethingAbove(e, new Vector3(o.x, o.y, o.z - e.sideZ)) && ++gaps > 1) return false;
            return true;
        }

        // Hits on the piece itself and on leaky colliders do not count as a roof.
        private bool SomethingAbove(Entry e, Vector3 from)
        {
            // Hits within 0.01 of the start are not counted either. At most 64 hits come back per
            // cast, and the result does not depend on their order.
            int n = Physics.SphereCastNonAlloc(from, CastRadius, Vector3.up, m_hits, CastLength, m_mask, QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < n; i++)
            {
                var col = m_hits[i].collider;
                if (!blocked && col != null && m_hits[i].distance > 0.01f && !col.transform.IsChildOf(e.tr) && !col.gameObject.CompareTag("leaky"))
                    blocked = true;
                m_hits[i] = default(RaycastHit);
            }
            return blocked;
        }

        /// <summary>
        /// Returns false without changing the entry when the material manager instance is absent,
        /// and Visit then retries after FreshRecheck. Covered writes 0.0 to _AddSnow, while
        /// uncovered calls ResetValue, which drops that override.
        /// </summary>
        private bool Apply(Entry e, bool covered, bool count)
        {
            object inst = R.Instance(tMatMan);
            if (inst == null)
                return false;
            if (covered)
            {
                mSet.Invoke(inst, new object[] { e.go, m_prop, 0.0f, false });
                if (count)
                    m_removed++;
            }
            else
            {
                mReset.Invoke(inst, new object[] { e.go, m_prop });
                if (count)
                    m_restored++;
            }
            e.applied = covered;
            return true;
        }

        /// <summary>
        /// Drops the loaded pieces' entries and cursors without resetting any material, so the next
        /// Scan starts from the beginning. The placement ghost keeps its entry and applied state.
        /// </summary>
        private void Forget()
        {
            m_noted.Clear();
            m_notedIds.Clear();
            m_seen.Clear();
            m_scan = 0;
            m_visit = 0;
        }

        // Give back the snow this module took off, then drop the bookkeeping.
        protected override void OnDisable()
        {
            object inst = m_resolved ? R.Instance(tMatMan) : null;
            if (inst != null)
            {
                // The ghost is reset here by itself because it never enters m_noted.
                if (m_ghost != null && m_ghost.applied && m_ghost.go != null)
                {
                    try
                    {
                        mReset.Invoke(inst, new object[] { m_ghost.go, m_prop });
                    }
                    catch (Exception)
                    {
                    }
                }
                for (int i = 0; i < m_noted.Count; i++)
                {
                    Entry e = m_noted[i];
                    // Only live pieces are reset, and each call is wrapped so that one failure
                    // does not stop the rest.
                    if (e.applied && e.wear != null)
                    {
                        try
                        {
                            mReset.Invoke(inst, new object[] { e.go, m_prop });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            m_ghost = null;
            m_ghostPlain = 0;
            Forget();
        }
    }
}
