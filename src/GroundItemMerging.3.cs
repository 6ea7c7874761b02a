/*
 * Controls when ground items auto-stack by setting each item's reflected "have auto stacked" flag.
 * Every half second Run counts the loaded items, optionally leaving out those with a Fish
 * component, and compares the count with the threshold. While the count is at or below the
 * threshold, it sets the flag on items not yet examined and remembers them; when the count rises
 * above, ReleaseHeld clears those flags. While merging is allowed and the raw total is not above
 * 200, Run itself calls AutoStackItems on up to 50 owned items per tick, once each. Instance-id
 * caches are pruned against the live list whenever they grow too large.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Ground items merge into stacks only while more than a threshold of them are
    // loaded, and fish are in the same list. Optionally leave fish out of the count
    // and change the threshold. While merging is held back, items not yet tried are
    // marked as already stacked; once merging is allowed again they are released and
    // merged in waves.
    internal sealed class GroundItemMerging : Module
    {
        /// <summary>
        /// The game's own threshold. It is also the raw item total above which Run stops calling
        /// the merge itself.
        /// </summary>
        private const int VanillaThreshold = 200;

        private ConfigEntry<int> m_threshold;
        private ConfigEntry<bool> m_ignoreFish;
        private ConfigEntry<bool> m_log;

        private bool m_resolved;
        private FieldInfo fInstances;
        private FieldInfo fHaveStacked;
        private FieldInfo fNview;
        private MethodInfo mAutoStack, mIsValid, mIsOwner;
        private Type tFish;

        /// <summary>
        /// Caches the fish test per instance id, so GetComponent runs only once per item.
        /// </summary>
        private readonly Dictionary<int, bool> m_isFish = new Dictionary<int, bool>();
        /// <summary>
        /// Ids already examined during the current hold. Each item is marked at most once until
        /// ReleaseHeld clears this set.
        /// </summary>
        private readonly HashSet<int> m_handled = new HashSet<int>();
        /// <summary>
        /// Items whose flag this module set, and therefore must clear again. Items the game had
        /// already flagged are never added.
        /// </summary>
        private readonly List<Component> m_held = new List<Component>();
        /// <summary>
        /// Ids on which AutoStackItems has been called. ReleaseHeld does not clear this set, so
        /// each item gets at most one call while its id stays in the live list.
        /// </summary>
        private readonly HashSet<int> m_called = new HashSet<int>();
        private float m_nextTick;
        private int m_state = -1; // -1 startup, 0 held back, 1 free to merge
        /// <summary>
        /// Together with m_nextLog, a line is logged only when the state changes and at most once
        /// every 10 seconds.
        /// </summary>
        private int m_lastLogged = -1;
        private float m_nextLog;

        public override string Title
        {
            get { return "Ground Item Merging"; }
        }

        protected override string Section
        {
            get { return "03 - Ground Item Merging"; }
        }

        protected override bool DefaultOn
        {
            get { return true; }
        }

        protected override string Description
        {
            get
            {
                return "Ground items start merging into stacks when more than 200 are loaded, and every fish " +
                       "swimming nearby counts as one. Leave fish out of the count, and optionally change the threshold.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_threshold = cfg.Bind(Section, "Threshold", VanillaThreshold,
                new ConfigDescription("Ground items merge only while more than this many are loaded. Vanilla is 200. " +
                    "Higher = later (100000 = practically never), lower = sooner.",
                    new AcceptableValueRange<int>(0, 1000000)));
            m_ignoreFish = cfg.Bind(Section, "Ignore fish", true,
                "Leave fish (the ones swimming in the loaded sea) out of the count. While the count without fish is at or " +
                "below the threshold, nothing merges, fish included.");
            m_log = cfg.Bind(Section, "Log", false, "Log when merging starts or stops being allowed.");
        }

        private bool Resolve()
        {
            if (m_resolved)
            {
                return true;
            }

            Type tItem = R.Type("ItemDrop");
            if (tItem == null)
            {
                return false;
            }
            Type tNview = R.Type("ZNetView");
            // Fish may be absent. It is not part of the missing check, and a null value only turns
            // off fish exclusion.
            tFish = R.Type("Fish");

            fInstances = R.Field(tItem, "s_instances");
            fHaveStacked = R.Field(tItem, "m_haveAutoStacked");
            fNview = R.Field(tItem, "m_nview");
            mAutoStack = R.Method(tItem, "AutoStackItems");
            mIsValid = R.Method(tNview, "IsValid");
            mIsOwner = R.Method(tNview, "IsOwner");

            string missing = R.Missing(
                fInstances, "ItemDrop.s_instances",
                fHaveStacked, "ItemDrop.m_haveAutoStacked",
                fNview, "ItemDrop.m_nview",
                mAutoStack, "ItemDrop.AutoStackItems",
                mIsValid, "ZNetView.IsValid",
                mIsOwner, "ZNetView.IsOwner");
            // The flag is read with a bool cast and written with a bool, so any other field type
            // is reported as broken.
            if (missing == null && fHaveStacked.FieldType != typeof(bool))
            {
                missing = "ItemDrop.m_haveAutoStacked (type)";
            }
            if (missing != null)
            {
                Broken(missing);
                return false;
            }

            m_resolved = true;
            return true;
        }

        // Clear the marker on every item held back.
        private void ReleaseHeld()
        {
            for (int i = 0; i < m_held.Count; i++)
            {
                // Unity's null check also skips items destroyed since they were held.
                if (m_held[i] != null)
                {
                    fHaveStacked.SetValue(m_held[i], false);
                }
            }
            m_held.Clear();
            m_handled.Clear();
        }

        protected override void OnDisable()
        {
            // fHaveStacked is only set once resolved.
            if (m_resolved)
            {
                ReleaseHeld();
            }
            // -1 makes the next Run treat whatever state it computes as a change.
            m_state = -1;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            if (now < m_nextTick)
            {
                return;
            }
            m_nextTick = now + 0.5f;

            if (!Resolve())
            {
                return;
            }

            IList items = fInstances.GetValue(null) as IList;
            if (items == null)
            {
                return;
            }

            int threshold = m_threshold.Value;
            bool ignoreFish = m_ignoreFish.Value && tFish != null;
            // With the default threshold and no fish exclusion, any held flags are cleared and the
            // module does nothing else.
            if (threshold == VanillaThreshold && !ignoreFish)
            {
                // Back to vanilla: hand anything held back, step aside.
                if (m_held.Count > 0)
                {
                    ReleaseHeld();
                }
                m_state = -1;
                return;
            }
            int total = items.Count;
            // Each fish subtracts one. For example, 230 items with 40 fish gives 190, which is at
            // or below a threshold of 200, so merging is held back.
            int count = total;

            if (ignoreFish)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    Component c = items[i] as Component;
                    if (c == null)
                    {
                        continue;
                    }
                    int id = c.GetInstanceID();
                    bool fish;
                    if (!m_isFish.TryGetValue(id, out fish))
                    {
                        fish = c.GetComponent(tFish) != null;
                        m_isFish[id] = fish;
                    }
                    if (fish)
                    {
                        count--;
                    }
                }
                // The cache is pruned once it exceeds four times the list plus 256. With 100
                // items, that is past 656 entries.
                if (m_isFish.Count > total * 4 + 256)
                {
                    PruneFish(items);
                }
            }

            bool allowed = count > threshold;
            int state = allowed ? 1 : 0;
            if (state != m_state)
            {
                // Entering the allowed state clears every held flag. Entering the held state needs
                // nothing here, because marking happens below.
                if (state == 1)
                {
                    ReleaseHeld();
                }
                m_state = state;
            }
            if (m_log.Value && state != m_lastLogged && now >= m_nextLog)
            {
                Plugin.Log.LogInfo("Ground Item Merging: " + total + " ground items loaded" +
                    (ignoreFish ? " (" + count + " without fish)" : "") + ", threshold " + threshold +
                    (allowed ? ": merging allowed" : ": merging held back"));
                m_lastLogged = state;
                m_nextLog = now + 10f;
            }

            if (!allowed)
            {
                // Held back: mark each item not yet tried as already stacked.
                for (int i = 0; i < items.Count; i++)
                {
                    Component c = items[i] as Component;
                    if (c == null)
                    {
                        continue;
                    }
                    // Add returns false for ids already seen. Items the game had already flagged
                    // are not recorded, so this module never clears their flag.
                    if (m_handled.Add(c.GetInstanceID()) && !(bool)fHaveStacked.GetValue(c))
                    {
                        fHaveStacked.SetValue(c, true);
                        m_held.Add(c);
                    }
                }
                if (m_handled.Count > items.Count * 4 + 256)
                {
                    Prune(items, m_handled);
                }
                // Drops entries for destroyed items once the list has grown past twice the item
                // count plus 64.
                if (m_held.Count > items.Count * 2 + 64)
                {
                    m_held.RemoveAll(delegate(Component c) { return c == null; });
                }
                return;
            }

            // Merging allowed: call the merge once on each item this instance owns,
            // at most a wave per tick; items not owned yet are retried later.
            if (total > VanillaThreshold)
            {
                return;
            }
            const int MaxAutoStackQueueUpdates = 50;
            // The loop walks a fixed copy, so it still visits a stable set if the calls change the
            // live list.
            object[] snapshot = new object[items.Count];
            items.CopyTo(snapshot, 0);
            int updates = 0;
            // Only actual calls count toward the 50. For example, 180 owned items take four ticks
            // (50, 50, 50, 30), which is about two seconds.
            for (int i = 0; i < snapshot.Length && updates < MaxAutoStackQueueUpdates; i++)
            {
                Component c = snapshot[i] as Component;
                if (c == null)
                {
                    continue;
                }
                int id = c.GetInstanceID();
                if (!m_called.Add(id))
                {
                    continue;
                }
                object nview = fNview.GetValue(c);
                // Casting to UnityEngine.Object applies Unity's null check, so a destroyed view
                // counts as missing.
                if (nview as UnityEngine.Object == null)
                {
                    continue;
                }
                if (!(bool)mIsValid.Invoke(nview, null) || !(bool)mIsOwner.Invoke(nview, null))
                {
                    // Deferred, not done: it can be ours in a later wave.
                    m_called.Remove(id);
                    continue;
                }
                mAutoStack.Invoke(c, null);
                updates++;
            }
            if (m_called.Count > items.Count * 4 + 256)
            {
                Prune(items, m_called);
            }
        }

        /// <summary>
        /// Removes cached fish results for ids no longer in the live item list.
        /// </summary>
        private void PruneFish(IList list)
        {
            HashSet<int> alive = Alive(list);
            List<int> destroyed = new List<int>();
            foreach (int id in m_isFish.Keys)
            {
                if (!alive.Contains(id))
                {
                    destroyed.Add(id);
                }
            }
            for (int i = 0; i < destroyed.Count; i++)
            {
                m_isFish.Remove(destroyed[i]);
            }
        }

        /// <summary>
        /// Keeps only the ids that are still present in the live item list.
        /// </summary>
        private static void Prune(IList list, HashSet<int> set)
        {
            set.IntersectWith(Alive(list));
        }

        private static HashSet<int> Alive(IList list)
        {
            HashSet<int> alive = new HashSet<int>();
            for (int i = 0; i < list.Count; i++)
            {
                Component c = list[i] as Component;
                if (c != null)
                {
                    alive.Add(c.GetInstanceID());
                }
            }
            return alive;
        }
    }
}
