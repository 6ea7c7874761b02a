/*
 * Once every quarter second of real time, while the local player stands above the dungeon height,
 * it gathers the colliders within 32 m and groups them by their scene root. Any root that carries
 * a DungeonGenerator and whose child count has changed is scanned for the named room prefab. Each
 * matching room without a floor is first checked by Mismatch. A room that fits gets a child object
 * with a solid BoxCollider at a fixed local spot, and a room that does not fit is reported once.
 * Resolve must succeed before any root is tested, and OnDisable destroys the floors and clears the
 * caches.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace VanillaFix
{
    // 15 - Mine Landing
    //
    // Puts an invisible floor at the +z doorway of every dvergr_stone_open01 room under a
    // DungeonGenerator. Before anything is added, the room is checked against its expected
    // size, its scale and the position of its gate.
    internal sealed class MineLanding : Module
    {
        /// <summary>
        /// Compared with R.PrefabName of each direct child of a generator.
        /// </summary>
        const string RoomName = "dvergr_stone_open01";
        /// <summary>
        /// The name also marks a room as done, because Look skips any room that already has a child
        /// by this name.
        /// </summary>
        const string FloorName = "VanillaFix_LandingFloor";                // Transform.Find takes a name, not a path
        const string GatePath = "room/dvergrtown_gate";
        /// <summary>
        /// Must equal Room.m_size exactly, with no tolerance.
        /// </summary>
        static readonly Vector3Int RoomSize = new Vector3Int(24, 16, 16);
        /// <summary>
        /// The gate's expected position in the room's local space, accepted within 0.05 m (0.05
        /// squared is 0.0025).
        /// </summary>
        static readonly Vector3 GateLocal = new Vector3(0f, 0f, 7.5f);
        static readonly Vector3 FloorCentre = new Vector3(0f, 1.5f, 7f);
        /// <summary>
        /// Around the centre this spans x from -3 to 3, y from 1.1 to 1.9 and z from 5.85 to 8.15,
        /// which covers the gate at z 7.5.
        /// </summary>
        static readonly Vector3 FloorSize = new Vector3(6f, 0.8f, 2.3f);
        const float InteriorHeight = 3000f;                                // dungeon interiors sit above this height
        const float Interval = 0.25f;
        const float Radius = 32f;

        ConfigEntry<bool> m_log;

        /// <summary>
        /// Fixed buffer for the non-allocating query, so no more than 512 colliders come back from
        /// one scan.
        /// </summary>
        readonly Collider[] m_hits = new Collider[512];
        readonly Dictionary<int, int> m_generators = new Dictionary<int, int>();   // generator root -> childCount when last looked at
        /// <summary>
        /// Roots already handled in the current scan, cleared at its start so that a root with many
        /// colliders is looked at only once.
        /// </summary>
        readonly HashSet<int> m_roots = new HashSet<int>();
        readonly HashSet<int> m_warned = new HashSet<int>();                       // rooms already reported as mismatched
        /// <summary>
        /// Floors this module created, kept so OnDisable can destroy them; an entry compares equal
        /// to null once its room has been unloaded.
        /// </summary>
        readonly List<GameObject> m_floors = new List<GameObject>();

        bool m_resolved;
        Type tGenerator;
        Type tRoom;
        FieldInfo fSize;

        float m_nextTick;

        public override string Title { get { return "Mine Landing"; } }
        protected override string Section { get { return "15 - Mine Landing"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "In the Infested Mines, the planks at one doorway of the cave room with the wooden bridge are meant to stay, but can be broken once the dungeon has been loaded again, and the gap under them drops you out of the dungeon. Keep an invisible floor exactly where those planks belong."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_log = cfg.Bind(Section, "Log", false, "Log every room that is given the floor.");
        }

        /// <summary>
        /// Looks up the two types and the size field once; m_resolved stays false after a failure.
        /// </summary>
        bool Resolve()
        {
            if (m_resolved) return true;
            tGenerator = R.Type("DungeonGenerator");
            tRoom = R.Type("Room");
            fSize = R.Field(tRoom, "m_size");

            string missing = R.Missing(tGenerator, "DungeonGenerator", tRoom, "Room", fSize, "Room.m_size");
            if (missing != null) { Broken(missing); return false; }
            // Mismatch unboxes the field as Vector3Int, which relies on this check.
            if (fSize.FieldType != typeof(Vector3Int)) { Broken("Room.m_size as Vector3Int"); return false; }

            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            // Throttles the work to one scan per Interval of real time.
            if (now < m_nextTick) return;
            m_nextTick = now + Interval;

            Component player = R.LocalPlayer();
            if (player == null) return;
            Vector3 pos = player.transform.position;
            if (pos.y <= InteriorHeight) return;                            // not inside a dungeon
            // Comes after the cheap checks, so the reflection lookups happen only once the player
            // is inside a dungeon.
            if (!Resolve()) return;

            // ~0 means all layers, and trigger colliders are left out.
            int n = Physics.OverlapSphereNonAlloc(pos, Radius, m_hits, ~0, QueryTriggerInteraction.Ignore);
            m_roots.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider c = m_hits[i];
                // Clears the slot so the buffer holds no colliders after the scan.
                m_hits[i] = null;
                if (c == null) continue;
                Transform root = c.transform.root;
                int id = root.GetInstanceID();
                if (!m_roots.Add(id)) continue;
                int seen;
                // The child count works as a change signal: a root recorded with 40 children that
                // still has 40 is skipped, and a root that gains rooms is scanned again.
                if (m_generators.TryGetValue(id, out seen) && seen == root.childCount) continue;   // already looked at, nothing added since
                if (root.GetComponent(tGenerator) == null) continue;        // only dungeon pieces are under a generator
                // Only generator roots are recorded, so any other root is tested with GetComponent
                // on every scan.
                m_generators[id] = root.childCount;
                Look(root);
            }
            // Clearing bounds the cache, which means every generator is scanned again once; the
            // floors are not doubled because Look skips rooms that already have one.
            if (m_generators.Count > 256) m_generators.Clear();
            if (m_floors.Count > 64) m_floors.RemoveAll(delegate(GameObject g) { return g == null; });
        }

        void Look(Transform generator)
        {
            for (int i = 0; i < generator.childCount; i++)
            {
                Transform piece = generator.GetChild(i);
                if (R.PrefabName(piece.gameObject) != RoomName) continue;
                if (piece.Find(FloorName) != null) continue;                // already has its floor

                string shape = Mismatch(piece);
                if (shape != null)
                {
                    // HashSet.Add returns false for an id it already holds, so each room instance
                    // is reported only once.
                    if (m_warned.Add(piece.GetInstanceID()))
                        Plugin.Log.LogWarning("Mine Landing: dvergr_stone_open01 at " + Where(piece) + " is not built as expected (" + shape + "); left alone. The game has probably changed this room.");
                    continue;
                }

                GameObject floor = new GameObject(FloorName);
                floor.layer = 0;                                            // a BoxCollider takes its layer from its GameObject
                // Passing false for worldPositionStays makes the values below relative to the
                // room.
                floor.transform.SetParent(piece, false);
                floor.transform.localPosition = FloorCentre;
                floor.transform.localRotation = Quaternion.identity;
                // Mismatch has checked that the room's lossyScale is 1, so the box has the same
                // size in the world, 6 by 0.8 by 2.3.
                floor.transform.localScale = Vector3.one;
                BoxCollider box = floor.AddComponent<BoxCollider>();        // solid, not a trigger
                box.size = FloorSize;
                m_floors.Add(floor);
                if (m_log.Value)
                    Plugin.Log.LogInfo("Mine Landing: floor kept at the +z doorway of dvergr_stone_open01 at " + Where(piece));
            }
        }

        // The room component, the size, the scale and the doorway it is about, checked before anything is added.
        string Mismatch(Transform room)
        {
            Component component = room.GetComponent(tRoom);
            if (component == null) return "no Room";
            // The type check in Resolve makes this cast valid.
            Vector3Int size = (Vector3Int)fSize.GetValue(component);
            if (size != RoomSize) return "size " + size;
            Vector3 scale = room.lossyScale;
            if (Mathf.Abs(scale.x - 1f) > 0.001f || Mathf.Abs(scale.y - 1f) > 0.001f || Mathf.Abs(scale.z - 1f) > 0.001f) return "scale " + scale;
            Transform gate = room.Find(GatePath);
            if (gate == null) return "no room/dvergrtown_gate";
            // Turns the gate's world position into the room's space, so the comparison does not
            // depend on how the room is placed or turned.
            Vector3 local = room.InverseTransformPoint(gate.position);
            if ((local - GateLocal).sqrMagnitude > 0.0025f) return "doorway at " + local;
            return null;
        }

        /// <summary>
        /// Formats x and z as whole numbers and leaves out the height; for example, (123.6, 3050,
        /// -40.2) gives "(124, -40)".
        /// </summary>
        static string Where(Transform t)
        {
            Vector3 p = t.position;
            return "(" + p.x.ToString("0", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Destroys the created floors and clears every cache, so turning the module back on scans
        /// each room again and repeats its warnings; resetting m_nextTick lets that first scan run
        /// at once.
        /// </summary>
        protected override void OnDisable()
        {
            for (int i = 0; i < m_floors.Count; i++)
                if (m_floors[i] != null) UnityEngine.Object.Destroy(m_floors[i]);
            m_floors.Clear();
            m_generators.Clear();
            m_warned.Clear();
            m_nextTick = 0f;
        }
    }
}
