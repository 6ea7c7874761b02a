/*
 * Run works in ticks every half second. It resolves ItemDrop's reflected members once, reads the
 * static list of loaded items, and decides from the configured threshold and an optional count
 * without fish whether merging is allowed. The state (-1 undecided, 0 held back, 1 allowed) sets
 * the tick's work. While merging is held back, each new item's auto-stacked flag is set and the
 * item is kept so ReleaseHeld can clear the flag again; while it is allowed, owned items are
 * stacked by calling AutoStackItems. Caches keyed by instance id are pruned once they grow well
 * past the loaded count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // The game lets ground items (ItemDrop) merge into stacks once more than 200 of them are loaded, and
    // fish count among them. With a changed threshold or "Ignore fish", this module decides instead: below
    // its own threshold it marks new items as already stacked so the game leaves them alone (and unmarks
    // them when merging is allowed again); above it, while the game's own count is not past 200, it calls
    // ItemDrop.AutoStackItems itself on owned items, at most 50 per tick.
    sealed class GroundItemMerging : Module
    {
        const int VanillaThreshold = 200;
        const int MergeBudget = 50;

        ConfigEntry<int> m_threshold;
        ConfigEntry<bool> m_ignoreFish, m_log;

        bool m_resolved;
        FieldInfo fInstances, fHaveStacked, fNview;
        MethodInfo mAutoStack, mIsValid, mIsOwner;
        Type tFish;

        /// <summary>
        /// Records, by instance id, whether each item has a Fish component; each item is checked
        /// once.
        /// </summary>
        readonly Dictionary<int, bool> m_isFish = new Dictionary<int, bool>();
        /// <summary>
        /// Ids of items already looked at while merging is held back, so each item is marked at
        /// most once.
        /// </summary>
        readonly HashSet<int> m_handled = new HashSet<int>();
        /// <summary>
        /// Items this module marked; these are the only items whose flag ReleaseHeld clears.
        /// </summary>
        readonly List<Component> m_held = new List<Component>();
        /// <summary>
        /// Ids of items AutoStackItems was already called on, so each item is stacked at most once.
        /// </summary>
        readonly HashSet<int> m_called = new HashSet<int>();
        /// <summary>
        /// m_state -1 means undecided, so the first tick always acts on its decision; m_lastLogged
        /// -1 lets that first decision be logged.
        /// </summary>
        int m_state = -1, m_lastLogged = -1;
        float m_nextTick, m_nextLog;

        public override string Title { get { return "Ground Item Merging"; } }
        protected override string Section { get { return "03 - Ground Item Merging"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "Ground items start merging into stacks when more than 200 are loaded, and every fish swimming nearby counts as one. " +
                    "Leave fish out of the count, and optionally change the threshold."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_threshold = cfg.Bind(Section, "Threshold", VanillaThreshold, new ConfigDescription(
                    "Ground items merge only while more than this many are loaded. Vanilla is 200. Higher = later " +
                    "(100000 = practically never), lower = sooner.", new AcceptableValueRange<int>(0, 1000000)));
            m_ignoreFish = cfg.Bind(Section, "Ignore fish", true, "Leave fish (the ones swimming in the loaded sea) out of the count. While the count " +
                    "without fish is at or below the threshold, nothing merges, fish included.");
            m_log = cfg.Bind(Section, "Log", false, "Log when merging starts or stops being allowed.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type tItemDrop = R.Type("ItemDrop");
            if (tItemDrop == null) return false;
            Type tZNetView = R.Type("ZNetView");
            tFish = R.Type("Fish");
            fInstances = R.Field(tItemDrop, "s_instances");
            fHaveStacked = R.Field(tItemDrop, "m_haveAutoStacked");
            fNview = R.Field(tItemDrop, "m_nview");
            mAutoStack = R.Method(tItemDrop, "AutoStackItems");
            mIsValid = R.Method(tZNetView, "IsValid");
            mIsOwner = R.Method(tZNetView, "IsOwner");
            string miss = R.Missing(fInstances, "ItemDrop.s_instances", fHaveStacked, "ItemDrop.m_haveAutoStacked",
                    fNview, "ItemDrop.m_nview", mAutoStack, "ItemDrop.AutoStackItems", mIsValid, "ZNetView.IsValid", mIsOwner, "ZNetView.IsOwner");
            // The flag is read and written as a bool, so any other field type counts as missing.
            if (miss == null && fHaveStacked.FieldType != typeof(bool)) miss = "ItemDrop.m_haveAutoStacked (type)";
            if (miss != null) { Broken(miss); return false; }
            m_resolved = true;
            return true;
        }

        void ReleaseHeld()
        {
            // Items that have been destroyed compare equal to null and are skipped.
            for (int h = 0; h < m_held.Count; h++) if (m_held[h] != null) fHaveStacked.SetValue(m_held[h], false);
            m_held.Clear();
            m_handled.Clear(); // re-scanned when merging is held back again
        }

        protected override void OnDisable()
        {
            if (m_resolved) ReleaseHeld();
            // Back to undecided, so the first tick after the module is turned on again decides
            // anew.
            m_state = -1;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick) return;
            m_nextTick = now + 0.5f;
            if (!Resolve()) return;
            IList all = fInstances.GetValue(null) as IList;
            if (all == null) return;
            int threshold = m_threshold.Value;
            bool withoutFish = m_ignoreFish.Value && tFish != null;
            // With the vanilla threshold and fish counted, the game's own rule already applies, so
            // the module only hands back what it held.
            if (threshold == VanillaThreshold && !withoutFish)
            {
                if (m_held.Count > 0) ReleaseHeld();
                m_state = -1;
                return;
            }

            int loaded = all.Count, counted = loaded;
            if (withoutFish)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Component ic = all[i] as Component;
                    if (ic == null) continue;
                    int id = ic.GetInstanceID();
                    bool fish;
                    // Each item is checked for a Fish component only the first time its id is
                    // seen.
                    if (!m_isFish.TryGetValue(id, out fish)) m_isFish[id] = fish = ic.GetComponent(tFish) != null;
                    if (fish) counted--;
                }
                // Pruning waits until the cache far outgrows the list: with 100 items loaded,
                // until it holds more than 656 entries.
                if (m_isFish.Count > loaded * 4 + 256) PruneFish(all);
            }

            // Merging is allowed only when the count is strictly above the threshold. Example: 230
            // items loaded with 40 fish and a threshold of 200 gives 190 counted, so merging is
            // held back; with fish counted, 230 would allow it.
            int want = counted > threshold ? 1 : 0;
            if (want != m_state)
            {
                // Only the switch to allowed releases items; marking for the held-back state
                // happens below.
                if (want == 1) ReleaseHeld();
                m_state = want;
            }
            // At most one log line every 10 s, and only when the decision differs from the last
            // one logged.
            if (m_log.Value && want != m_lastLogged && now >= m_nextLog)
            {
                Plugin.Log.LogInfo("Ground Item Merging: " + loaded + " ground items loaded" + (withoutFish ? " (" + counted + " without fish)" : "") +
                    ", threshold " + threshold + (want == 1 ? ": merging allowed" : ": merging held back"));
                m_lastLogged = want;
                m_nextLog = now + 10f;
            }

            if (want == 0) // merging held back: mark every new item as already stacked
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Component ic = all[i] as Component;
                    // Items the game has already flagged are not added to m_held, so releasing
                    // never unflags them.
                    if (ic == null || !m_handled.Add(ic.GetInstanceID()) || (bool)fHaveStacked.GetValue(ic)) continue;
                    fHaveStacked.SetValue(ic, true);
                    m_held.Add(ic);
                }
                // Example: with 150 items loaded, the ids are pruned once more than 856 are
                // stored.
                if (m_handled.Count > all.Count * 4 + 256) Prune(all, m_handled); // drop ids of items that are gone
                if (m_held.Count > all.Count * 2 + 64) m_held.RemoveAll(c => c == null); // drop destroyed items
                return;
            }

            if (loaded > VanillaThreshold) return; // past the game's own count it merges by itself

            // The loop walks a copy, so changes to the list during the AutoStackItems calls do not
            // shift it.
            object[] scan = new object[all.Count];
            all.CopyTo(scan, 0);
            int stacked = 0;
            // The budget counts only calls actually made, so 120 eligible items take three ticks
            // (50, 50, 20) to be reached.
            for (int i = 0; i < scan.Length && stacked < MergeBudget; i++)
            {
                Component ic = scan[i] as Component;
                if (ic == null || !m_called.Add(ic.GetInstanceID())) continue;
                object nv = fNview.GetValue(ic);
                // The cast uses Unity's null check, so a destroyed view is skipped as well; such
                // an item stays in m_called.
                if (nv as UnityEngine.Object == null) continue;
                // Items that are invalid or not owned here are removed from m_called and retried
                // on a later tick.
                if (!(bool)mIsValid.Invoke(nv, null) || !(bool)mIsOwner.Invoke(nv, null))
                {
                    m_called.Remove(ic.GetInstanceID()); // tried again on a later tick
                    continue;
                }
                mAutoStack.Invoke(ic, null);
                stacked++;
            }
            // Prunes the ids of items no longer loaded, as in the held-back branch.
            if (m_called.Count > all.Count * 4 + 256) Prune(all, m_called);
        }

        void PruneFish(IList list)
        {
            HashSet<int> alive = Alive(list);
            List<int> gone = new List<int>();
            foreach (int id in m_isFish.Keys) if (!alive.Contains(id)) gone.Add(id);
            for (int i = 0; i < gone.Count; i++) m_isFish.Remove(gone[i]);
        }

        static void Prune(IList list, HashSet<int> set)
        {
            set.IntersectWith(Alive(list));
        }

        static HashSet<int> Alive(IList list)
        {
            HashSet<int> live = new HashSet<int>();
            for (int i = 0; i < list.Count; i++)
            {
                Component ic = list[i] as Component;
                if (ic != null) live.Add(ic.GetInstanceID());
            }
            return live;
        }
    }
}
