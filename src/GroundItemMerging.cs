/*
 * Every half second Run works out, from the network reference position, whether merging is allowed
 * (state 1) or held back (state 0). It then either flags the unmerged drops or asks owned drops to
 * stack. Fields shared across runs keep this idempotent: m_handled and m_called hold instance ids
 * already dealt with, m_held lists the drops whose flag this module set, and m_isFish caches each
 * drop's fish check. ReleaseHeld undoes the hold-back and must run when merging becomes allowed,
 * when the vanilla rule applies again, and on disable. The id collections are cut back to live
 * drops once they outgrow the loaded list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // The game lets ground items merge (AutoStackItems) once more than 200 ItemDrops are
    // loaded. Fish count as ItemDrops, and a higher simulation distance loads items far
    // away. This module counts only the items in the 5 x 5 zones (64 units each) around
    // the reference position, optionally without fish, against a configurable threshold.
    // While merging is held back, each item gets m_haveAutoStacked = true once, so the game
    // skips it. While merging is allowed but the game would not merge on its own (200 or
    // fewer loaded), AutoStackItems() is called on owned drops, 50 per run.
    internal sealed class GroundItemMerging : Module
    {
        private const int VanillaThreshold = 200;
        /// <summary>
        /// Zones count as near when they lie within 2 of the centre zone on both axes; a centre
        /// zone of 3 takes zones 1 to 5.
        /// </summary>
        private const int ClassicReach = 2;       // 5 x 5 zones

        private ConfigEntry<int> m_threshold;
        private ConfigEntry<bool> m_ignoreFish;
        private ConfigEntry<bool> m_log;
        private bool m_resolved;
        private FieldInfo fInstances, fHaveStacked, fNview;
        private MethodInfo mAutoStack, mIsValid, mIsOwner, mRefPos;
        private Type tFish, tZNet;

        // instance id -> is a Fish: resolved once per live ItemDrop, pruned every so often
        private readonly Dictionary<int, bool> m_isFish = new Dictionary<int, bool>();
        /// <summary>
        /// Ids the hold-back pass has already looked at, so each drop is flagged at most once per
        /// hold period; ReleaseHeld empties it so a new period looks at every drop again.
        /// </summary>
        private readonly HashSet<int> m_handled = new HashSet<int>();
        /// <summary>
        /// Only these drops get their flag set back to false; drops the game had already merged
        /// before the hold are never touched.
        /// </summary>
        private readonly List<Component> m_held = new List<Component>();
        /// <summary>
        /// Ids that already got AutoStackItems; ReleaseHeld leaves it alone, so each drop is asked
        /// once, except when ownership failed.
        /// </summary>
        private readonly HashSet<int> m_called = new HashSet<int>();
        private float m_nextTick;
        private float m_nextLog;
        /// <summary>
        /// -1 means nothing decided, or the vanilla rule in force, so the next decision of 0 or 1
        /// always counts as a change.
        /// </summary>
        private int m_state = -1;
        private int m_lastLogged = -1;

        public override string Title { get { return "Ground Item Merging"; } }
        protected override string Section { get { return "03 - Ground Item Merging"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "Ground items start merging into stacks when more than 200 are loaded. The game also counts every fish swimming nearby as one of these items. A higher simulation distance also loads many more items far away. This module counts only the items in the 5 x 5 zones around you. With the default simulation distance, the game loads this area. You can also leave fish out of the count and change the threshold."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_threshold = cfg.Bind(Section, "Threshold", VanillaThreshold,
                new ConfigDescription("Ground items merge only while more than this many are counted. Only the items in the 5 x 5 zones around you are counted. Vanilla is 200. Higher = later (100000 = practically never), lower = sooner.",
                    new AcceptableValueRange<int>(0, 1000000)));
            m_ignoreFish = cfg.Bind(Section, "Ignore fish", true, "Leave fish (the ones swimming in the loaded sea) out of the count. While the count without fish is at or below the threshold, nothing merges, fish included.");
            m_log = cfg.Bind(Section, "Log", false, "Log when merging starts or stops being allowed.");
        }

        private bool Resolve()
        {
            if (m_resolved) return true;
            Type tItemDrop = R.Type("ItemDrop");
            if (tItemDrop == null) return false;
            Type tZNetView = R.Type("ZNetView");
            tFish = R.Type("Fish");
            tZNet = R.Type("ZNet");
            fInstances = R.Field(tItemDrop, "s_instances");
            fHaveStacked = R.Field(tItemDrop, "m_haveAutoStacked");
            fNview = R.Field(tItemDrop, "m_nview");
            mAutoStack = R.Method(tItemDrop, "AutoStackItems");
            mIsValid = R.Method(tZNetView, "IsValid");
            mIsOwner = R.Method(tZNetView, "IsOwner");
            mRefPos = R.Method(tZNet, "GetReferencePosition");
            string missing = R.Missing(fInstances, "ItemDrop.s_instances", fHaveStacked, "ItemDrop.m_haveAutoStacked",
                fNview, "ItemDrop.m_nview", mAutoStack, "ItemDrop.AutoStackItems", mIsValid, "ZNetView.IsValid",
                mIsOwner, "ZNetView.IsOwner", mRefPos, "ZNet.GetReferencePosition");
            if (missing == null && fHaveStacked.FieldType != typeof(bool)) missing = "ItemDrop.m_haveAutoStacked (type)";
            if (missing == null && mRefPos.ReturnType != typeof(Vector3)) missing = "ZNet.GetReferencePosition (type)";
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        /// <summary>
        /// Zones are 64 units wide and centred on multiples of 64: 31.9 gives 0, 32 gives 1 and -33
        /// gives floor(-1/64) = -1.
        /// </summary>
        private static int Zone(float v)
        {
            return Mathf.FloorToInt((float)((v + 32.0) / 64.0));
        }

        private void ReleaseHeld()
        {
            // Give every item held back here its flag back, so the game may merge it again.
            for (int i = 0; i < m_held.Count; i++)
                if (m_held[i] != null) fHaveStacked.SetValue(m_held[i], false);
            m_held.Clear();
            m_handled.Clear();
        }

        /// <summary>
        /// fHaveStacked exists only after Resolve succeeded; resetting m_state makes re-enabling
        /// decide afresh.
        /// </summary>
        protected override void OnDisable()
        {
            if (m_resolved) ReleaseHeld();
            m_state = -1;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            // The half-second gate comes before Resolve, so a failed lookup is retried at most
            // twice a second.
            m_nextTick = now + 0.5f;
            if (!Resolve()) return;
            var list = fInstances.GetValue(null) as IList;
            if (list == null) return;
            object zn = R.Instance(tZNet);
            if (zn == null) return;
            Vector3 refPos = (Vector3)mRefPos.Invoke(zn, null);
            int zoneX = Zone(refPos.x), zoneZ = Zone(refPos.z);

            int threshold = m_threshold.Value;
            // Without a Fish type every item is counted even when the setting is on.
            bool noFish = m_ignoreFish.Value && tFish != null;
            int total = list.Count;
            int counted = 0, inRange = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i] as Component;
                if (c == null) continue;
                Vector3 p = c.transform.position;
                if (Math.Abs(Zone(p.x) - zoneX) > ClassicReach || Math.Abs(Zone(p.z) - zoneZ) > ClassicReach) continue;
                inRange++;
                if (noFish)
                {
                    int id = c.GetInstanceID();
                    bool fish;
                    // Each instance id costs one GetComponent; later runs read the cached answer.
                    if (!m_isFish.TryGetValue(id, out fish)) { fish = c.GetComponent(tFish) != null; m_isFish[id] = fish; }
                    if (fish) continue;
                }
                counted++;
            }
            // With 300 drops loaded the cache is pruned once it holds more than 1456 ids.
            if (noFish && m_isFish.Count > total * 4 + 256) PruneFish(list);

            // Vanilla threshold, fish counted and every loaded item in range: the game's own
            // rule gives the same result, so it is left alone.
            if (threshold == VanillaThreshold && !noFish && inRange == total)
            {
                if (m_held.Count > 0) ReleaseHeld();
                m_state = -1;
                return;
            }

            // Strictly greater: with threshold 200, 200 counted items keep merging held back, and
            // a threshold of 0 allows merging once a single item counts.
            int want = counted > threshold ? 1 : 0;
            if (want != m_state)
            {
                // Moving to 0 needs no step here, because the flagging loop below handles it.
                if (want == 1) ReleaseHeld();
                m_state = want;
            }

            // Logs only a changed state, at most once every 10 s; a change inside that window is
            // logged on a later tick if it still holds.
            if (m_log.Value && want != m_lastLogged && now >= m_nextLog)
            {
                Plugin.Log.LogInfo("Ground Item Merging: " + total + " ground items loaded, " + inRange + " in the 5 x 5 zones around you"
                    + (noFish ? " (" + counted + " without fish)" : "") + ", threshold " + threshold + (want == 1 ? ": merging allowed" : ": merging held back"));
                m_lastLogged = want;
                m_nextLog = now + 10f;
            }

            if (want == 0)
            {
                // Hold back every loaded item the game has not merged yet, once each.
                for (int i = 0; i < list.Count; i++)
                {
                    var c = list[i] as Component;
                    // Drops seen before are skipped; drops the game already merged are recorded in
                    // m_handled but never added to m_held.
                    if (c == null || !m_handled.Add(c.GetInstanceID())) continue;
                    if ((bool)fHaveStacked.GetValue(c)) continue;
                    fHaveStacked.SetValue(c, true);
                    m_held.Add(c);
                }
                if (m_handled.Count > list.Count * 4 + 256) Prune(list, m_handled);
                // Destroyed drops compare equal to null in Unity, so this drops them from the list
                // once it outgrows the loaded count.
                if (m_held.Count > list.Count * 2 + 64) m_held.RemoveAll(delegate (Component c) { return c == null; });
                return;
            }
            if (total > VanillaThreshold) return;   // the game merges on its own above this

            // The loop walks a fixed array, so it covers a set list even if the calls change
            // s_instances.
            object[] snap = new object[list.Count];
            list.CopyTo(snap, 0);
            // done counts only real AutoStackItems calls, so skipped entries do not use up the 50.
            for (int i = 0, done = 0; i < snap.Length && done < 50; i++)
            {
                var c = snap[i] as Component;
                if (c == null || !m_called.Add(c.GetInstanceID())) continue;
                object nv = fNview.GetValue(c);
                if (nv as UnityEngine.Object == null) continue;
                // The id is removed, so a drop that is invalid or owned elsewhere is tried again
                // on a later tick.
                if (!(bool)mIsValid.Invoke(nv, null) || !(bool)mIsOwner.Invoke(nv, null)) { m_called.Remove(c.GetInstanceID()); continue; }
                mAutoStack.Invoke(c, null);
                done++;
            }
            if (m_called.Count > list.Count * 4 + 256) Prune(list, m_called);
        }

        /// <summary>
        /// Removes cached fish answers for instance ids no longer in the loaded list.
        /// </summary>
        private void PruneFish(IList list)
        {
            var alive = Alive(list);
            var gone = new List<int>();
            foreach (var k in m_isFish.Keys) if (!alive.Contains(k)) gone.Add(k);
            for (int i = 0; i < gone.Count; i++) m_isFish.Remove(gone[i]);
        }

        /// <summary>
        /// Keeps only the ids of drops that are still loaded.
        /// </summary>
        private static void Prune(IList list, HashSet<int> set)
        {
            set.IntersectWith(Alive(list));
        }

        /// <summary>
        /// Destroyed entries are left out, because they compare equal to null.
        /// </summary>
        private static HashSet<int> Alive(IList list)
        {
            var alive = new HashSet<int>();
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i] as Component;
                if (c != null) alive.Add(c.GetInstanceID());
            }
            return alive;
        }
    }
}
