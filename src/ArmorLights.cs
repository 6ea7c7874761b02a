/*
 * Finds hidden armor through the avatar plugin's animators and keeps that armor's lights and,
 * optionally, its particle effects alive. Each late frame, LateRun reads every animator's
 * equipment component by reflection and hands each armor object to Look. Take moves the lights out
 * of switched-off armor into a holder that copies the armor's local pose, and records in Moved
 * everything needed to put them back. Release restores them when the armor is active again,
 * destroyed, or no longer reported. For helmets, a step inserted in the player loop after script
 * LateUpdate turns the holder with the player's vanilla head, which ReadHead locates from the
 * Player prefab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace VanillaFix
{
    // A bonus, not a fix. EnhancedValheimVRM hides armor the avatar wears by switching
    // off the whole armor object, its lights with it. With this module the lights of
    // hidden armor are taken out of that object into a holder where the armor was, and
    // put back when the armor is shown again.
    internal sealed class ArmorLights : Module
    {
        /// <summary>
        /// Resolve looks this up once in the chainloader's plugin table, and finding it absent
        /// latches m_missing.
        /// </summary>
        private const string VrmGuid = "com.rawrtastic.plugins.enhancedvalheimvrm";

        public override string Title { get { return "Hidden Armor Lights"; } }
        protected override string Section { get { return "26 - Hidden Armor Lights"; } }
        protected override bool DefaultOn { get { return false; } }
        protected override string Description
        {
            get
            {
                return "A bonus, not a fix. It needs EnhancedValheimVRM. Armor that EnhancedValheimVRM hides (helmet, chest, legs, cape, belt, trinket) still gives its light: the light of the Dverger circlet shines from the avatar's head as from the vanilla helmet. The glowing patterns of armor (Flametal, Embla, trinkets) are part of the armor itself and stay hidden with it. Only your own screen changes. Off by default.";
            }
        }

        private ConfigEntry<bool> m_effects;
        /// <summary>
        /// Latches for Resolve: m_missing stops it for good, and m_resolved skips it for good.
        /// While neither is set, each call retries the lookups.
        /// </summary>
        private bool m_checked;
        private bool m_missing;
        private bool m_resolved;

        private Type tAnim, tVis, tZNetScene, tObjectDB;
        private MethodInfo mInstances, mGetPrefab, mGetItemPrefab;
        private FieldInfo fVis, fPlayer, fHelmet, fHelmetPoint, fHelmetHash;
        /// <summary>
        /// Parallel to s_hashFields: fLists[l] is paired with fHashes[l] in LateRun, so both arrays
        /// must keep the same order.
        /// </summary>
        private static readonly string[] s_listFields =
            { "m_chestItemInstances", "m_legItemInstances", "m_shoulderItemInstances", "m_utilityItemInstances", "m_trinketItemInstances" };
        private static readonly string[] s_hashFields =
            { "m_currentChestItemHash", "m_currentLegItemHash", "m_currentShoulderItemHash", "m_currentUtilityItemHash", "m_currentTrinketItemHash" };
        private FieldInfo[] fLists;
        private FieldInfo[] fHashes;

        // Where the helmet sits on the vanilla head, read from the Player prefab's own
        // wiring.
        private bool m_headRead;
        private bool m_headMissing;
        private string m_headPath;
        private Quaternion m_headLocalRot;
        /// <summary>
        /// Player instance ids whose helmet angle has been logged. It is never cleared, so each
        /// player is logged once per session.
        /// </summary>
        private readonly HashSet<int> m_angleLogged = new HashSet<int>();

        /// <summary>
        /// One per armor object that was seen hidden, keyed in m_held by the armor's instance id.
        /// Seen holds the frame count from the last time LateRun reported this armor.
        /// </summary>
        private sealed class Held
        {
            public GameObject Armor;
            public GameObject Holder;
            public int Seen;
            public readonly List<Moved> Moved = new List<Moved>();
            // For the helmet only: the player's vanilla head, which the holder follows.
            public Transform VanillaHead;
            /// <summary>
            /// Instance id of the player component, used as the key in m_angleLogged.
            /// </summary>
            public int Player;
        }

        /// <summary>
        /// Holds a moved object's original parent, sibling index and local pose, so Release can put
        /// it back exactly.
        /// </summary>
        private sealed class Moved
        {
            public GameObject Go;
            public Transform Parent;
            public int Sibling;
            public Vector3 Pos;
            public Vector3 Scale;
            public Quaternion Rot;
        }

        private readonly Dictionary<int, Held> m_held = new Dictionary<int, Held>();
        /// <summary>
        /// Scratch copy of an equipment list, so the loop works on a snapshot of that list.
        /// </summary>
        private readonly List<GameObject> m_armor = new List<GameObject>();
        private readonly List<int> m_gone = new List<int>();
        /// <summary>
        /// Item names already logged with a given effects setting. A trailing "+" or "-" marks the
        /// setting.
        /// </summary>
        private readonly HashSet<string> m_logged = new HashSet<string>();
        /// <summary>
        /// Cache from an item hash to its prefab name, filled by ItemName.
        /// </summary>
        private readonly Dictionary<int, string> m_names = new Dictionary<int, string>();

        private bool Resolve()
        {
            if (m_resolved) { return true; }
            if (m_missing) { return false; }
            if (!m_checked)
            {
                m_checked = true;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(VrmGuid))
                {
                    m_missing = true;
                    Plugin.Log.LogWarning("Hidden Armor Lights is on, but EnhancedValheimVRM is not installed. It does nothing without it.");
                    return false;
                }
            }
            tAnim = R.Type("EnhancedValheimVRM.VrmAnimator");
            tVis = R.Type("VisEquipment");
            // Returns without latching anything, so the lookup is tried again on the next call.
            if (tAnim == null || tVis == null) { return false; }
            mInstances = R.Method(tAnim, "get_Instances");
            fVis = R.Field(tAnim, "_visEquipment");
            fHelmet = R.Field(tVis, "m_helmetItemInstance");
            fPlayer = R.Field(tAnim, "_player");
            fHelmetPoint = R.Field(tVis, "m_helmet");
            tZNetScene = R.Type("ZNetScene");
            mGetPrefab = R.Method(tZNetScene, "GetPrefab", typeof(string));
            // Without these members only the helmet's head-following is lost. Everything else
            // still resolves.
            if (fPlayer == null || fHelmetPoint == null || mGetPrefab == null)
            {
                m_headMissing = true;
                Plugin.Log.LogWarning("Hidden Armor Lights: the vanilla head was not found. Lights of a hidden helmet point the way EnhancedValheimVRM turns the helmet.");
            }
            fLists = new FieldInfo[s_listFields.Length];
            // The list alternates members and their log names. A non-null result below means a
            // required member is absent, and the module is switched off through Broken.
            List<object> all = new List<object> { mInstances, "EnhancedValheimVRM VrmAnimator.Instances", fVis,
                "VrmAnimator._visEquipment", fHelmet, "VisEquipment.m_helmetItemInstance" };
            for (int i = 0; i < s_listFields.Length; i++)
            {
                fLists[i] = R.Field(tVis, s_listFields[i]);
                all.Add(fLists[i]);
                all.Add("VisEquipment." + s_listFields[i]);
            }
            string missing = R.Missing(all.ToArray());
            if (missing != null) { Broken(missing); return false; }

            // From here on the members are optional. If any is null, ItemName just falls back to
            // naming the armor object.
            tObjectDB = R.Type("ObjectDB");
            mGetItemPrefab = R.Method(tObjectDB, "GetItemPrefab", typeof(int));
            fHelmetHash = R.Field(tVis, "m_currentHelmetItemHash");
            fHashes = new FieldInfo[s_hashFields.Length];
            for (int i = 0; i < s_hashFields.Length; i++) { fHashes[i] = R.Field(tVis, s_hashFields[i]); }
            m_resolved = true;
            return true;
        }

        // The path from the Player prefab's root to the parent of the helmet's attach
        // point, and the attach point's own rotation.
        private bool ReadHead()
        {
            if (m_headRead) { return true; }
            if (m_headMissing) { return false; }
            object zns = R.Instance(tZNetScene);
            if (zns == null) { return false; }
            GameObject prefab = mGetPrefab.Invoke(zns, new object[] { "Player" }) as GameObject;
            Component vis = prefab != null ? prefab.GetComponent(tVis) : null;
            Transform point = vis != null ? fHelmetPoint.GetValue(vis) as Transform : null;
            if (point == null || point.parent == null)
            {
                m_headMissing = true;
                Plugin.Log.LogWarning("Hidden Armor Lights: the helmet's attach point was not found in the Player prefab. Lights of a hidden helmet point the way EnhancedValheimVRM turns the helmet.");
                return false;
            }
            List<string> path = new List<string>();
            // Walks up from the attach point's parent and inserts each name at the front. The
            // prefab root itself is left out, so the path is relative. Example: root/A/B/point
            // gives "A/B".
            for (Transform t = point.parent; t != null && t != prefab.transform; t = t.parent) { path.Insert(0, t.name); }
            m_headPath = string.Join("/", path.ToArray());
            // Align applies this rotation on top of the live head's world rotation.
            m_headLocalRot = point.localRotation;
            m_headRead = true;
            return true;
        }

        // A step of its own in the player loop, right after the LateUpdate of scripts,
        // that turns the holders of hidden helmets with the vanilla head.
        private static ArmorLights s_self;

        /// <summary>
        /// Marker type for the inserted player-loop entry. Install uses it to avoid inserting
        /// twice, and Uninstall uses it to find the entry.
        /// </summary>
        private sealed class Step { }

        /// <summary>
        /// A static delegate, because the player loop calls it with no instance. It reaches the
        /// module through s_self and keeps its own once-a-minute quiet window for logging.
        /// </summary>
        private static void OnFrame()
        {
            ArmorLights m = s_self;
            if (m == null || !m.m_installed || !m.Enabled) { return; }
            try { m.Align(); }
            catch (Exception e)
            {
                float t = Time.realtimeSinceStartup;
                if (t >= m.m_quietUntil)
                {
                    m.m_quietUntil = t + 60f;
                    Plugin.Log.LogWarning("Hidden Armor Lights: " + e);
                }
            }
        }

        private bool m_installed;
        private float m_quietUntil;

        private bool Install()
        {
            // Looks only inside PreLateUpdate. It returns true if a Step is already there, and
            // false if ScriptRunBehaviourLateUpdate can't be found, which makes Run call Broken.
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] steps = root.subSystemList;
            if (steps == null) { return false; }
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i].type != typeof(UnityEngine.PlayerLoop.PreLateUpdate)) { continue; }
                PlayerLoopSystem[] subs = steps[i].subSystemList;
                if (subs == null) { return false; }
                int at = -1;
                for (int j = 0; j < subs.Length; j++)
                {
                    if (subs[j].type == typeof(Step)) { return true; }
                    if (subs[j].type == typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)) { at = j; }
                }
                if (at < 0) { return false; }
                PlayerLoopSystem[] grown = new PlayerLoopSystem[subs.Length + 1];
                // Copies the list and puts Step directly after the script LateUpdate entry.
                // Example: with 5 entries and at = 2, grown[0..2] = subs[0..2], grown[3] = Step,
                // and grown[4..5] = subs[3..4].
                for (int j = 0, k = 0; j < grown.Length; j++)
                {
                    if (j == at + 1)
                    {
                        grown[j] = new PlayerLoopSystem();
                        grown[j].type = typeof(Step);
                        grown[j].updateDelegate = OnFrame;
                    }
                    else { grown[j] = subs[k++]; }
                }
                // The changed list only takes effect once it is written back into the root and
                // handed to SetPlayerLoop.
                steps[i].subSystemList = grown;
                root.subSystemList = steps;
                PlayerLoop.SetPlayerLoop(root);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every Step entry at the second level of the loop. It calls SetPlayerLoop only if
        /// something was removed.
        /// </summary>
        private static void Uninstall()
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] steps = root.subSystemList;
            if (steps == null) { return; }
            bool changed = false;
            for (int i = 0; i < steps.Length; i++)
            {
                PlayerLoopSystem[] subs = steps[i].subSystemList;
                if (subs == null) { continue; }
                List<PlayerLoopSystem> kept = new List<PlayerLoopSystem>(subs.Length);
                for (int j = 0; j < subs.Length; j++)
                {
                    if (subs[j].type != typeof(Step)) { kept.Add(subs[j]); }
                }
                if (kept.Count != subs.Length)
                {
                    steps[i].subSystemList = kept.ToArray();
                    changed = true;
                }
            }
            if (!changed) { return; }
            root.subSystemList = steps;
            PlayerLoop.SetPlayerLoop(root);
        }

        /// <summary>
        /// Gives each helmet holder the pose the armor would have if its attach point sat on the
        /// vanilla head. head is that attach point's world rotation, and aimed is the armor's local
        /// rotation applied inside it. The holder is a child of the armor's parent, so the armor's
        /// local offset is turned by head into world space, then brought back into that parent's
        /// frame.
        /// </summary>
        private void Align()
        {
            foreach (KeyValuePair<int, Held> kv in m_held)
            {
                Held e = kv.Value;
                if (e.Holder == null || e.VanillaHead == null || e.Armor == null) { continue; }
                Transform armor = e.Armor.transform;
                Quaternion head = e.VanillaHead.rotation * m_headLocalRot;
                Quaternion aimed = head * armor.localRotation;
                // The holder sits where the armor would sit on the vanilla head.
                if (armor.parent != null)
                {
                    e.Holder.transform.localPosition = Quaternion.Inverse(armor.parent.rotation) * head * armor.localPosition;
                }
                // Logs, once per player, how far the avatar's helmet is turned from the vanilla
                // head's helmet pose.
                if (m_angleLogged.Add(e.Player))
                {
                    Plugin.Log.LogInfo("Hidden Armor Lights: the helmet on the avatar's head is turned " + Quaternion.Angle(armor.rotation, aimed).ToString("0") + " degrees from the vanilla head; its lights follow the vanilla head.");
                }
                // This runs after every script LateUpdate, so it replaces the rotation that Follow
                // copied from the armor earlier in the frame.
                e.Holder.transform.rotation = aimed;
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_effects = cfg.Bind(Section, "Effects that give no light", true, "Also keep the particle effects of hidden armor. They light nothing up: the black feathers and the faint glow of the Feather cape. Off = only real lights (the Dverger circlet).");
        }

        protected override void Run()
        {
            // Resolve comes first, so no loop step is ever added when the avatar plugin is absent.
            // s_self is set before Install so that OnFrame finds the module.
            if (!m_installed)
            {
                if (!Resolve()) { return; }
                s_self = this;
                if (Install()) { m_installed = true; }
                else { Broken("the player loop step PreLateUpdate.ScriptRunBehaviourLateUpdate"); }
            }
        }

        protected override void LateRun()
        {
            if (!Resolve()) { return; }
            bool effects = m_effects.Value;
            // Changing the effects setting returns everything. m_held is then empty, so the loop
            // below takes each hidden armor again, in this same frame, under the new setting.
            if (m_started && effects != m_lastEffects) { RestoreAll(); }
            m_started = true;
            m_lastEffects = effects;
            int frame = Time.frameCount;
            // A static getter, so it is invoked with no target.
            IList instances = mInstances.Invoke(null, null) as IList;
            if (instances != null)
            {
                for (int i = 0; i < instances.Count; i++)
                {
                    Component anim = instances[i] as Component;
                    // Only the exact animator type is accepted. Subclasses are skipped.
                    if (anim == null || anim.GetType() != tAnim) { continue; }
                    Component vis = fVis.GetValue(anim) as Component;
                    if (vis == null) { continue; }

                    GameObject helmet = fHelmet.GetValue(vis) as GameObject;
                    if (helmet != null)
                    {
                        Look(helmet, frame, effects, vis, fHelmetHash);
                        // The holder of a helmet's lights follows the player's vanilla head.
                        Held held;
                        // The head is looked up only after a holder exists. If Find returns null,
                        // VanillaHead stays null and the lookup is tried again next frame.
                        // ReadHead's result is cached after its first success.
                        if (m_held.TryGetValue(helmet.GetInstanceID(), out held) && held.Holder != null && held.VanillaHead == null && !m_headMissing && ReadHead())
                        {
                            Component pl = fPlayer.GetValue(anim) as Component;
                            if (pl != null)
                            {
                                held.VanillaHead = pl.transform.Find(m_headPath);
                                held.Player = pl.GetInstanceID();
                            }
                        }
                    }
                    for (int l = 0; l < fLists.Length; l++)
                    {
                        List<GameObject> list = fLists[l].GetValue(vis) as List<GameObject>;
                        if (list == null) { continue; }
                        m_armor.Clear();
                        m_armor.AddRange(list);
                        for (int k = 0; k < m_armor.Count; k++)
                        {
                            // fHashes[l] may be null when that optional field was not found, and
                            // ItemName allows for that.
                            if (m_armor[k] != null) { Look(m_armor[k], frame, effects, vis, fHashes[l]); }
                        }
                    }
                }
            }

            // Armor that was destroyed or not seen this frame gives its lights back.
            m_gone.Clear();
            // Collects entries whose armor is destroyed or was not reported this frame. They are
            // released after the loop, because the dictionary can't change while it is being
            // enumerated.
            foreach (KeyValuePair<int, Held> kv in m_held)
            {
                if (kv.Value.Armor == null || kv.Value.Seen != frame) { m_gone.Add(kv.Key); }
            }
            for (int i = 0; i < m_gone.Count; i++)
            {
                Release(m_held[m_gone[i]]);
                m_held.Remove(m_gone[i]);
            }
        }

        // Armor that is shown again gets its lights back; hidden armor that was already
        // taken keeps its holder in place; armor hidden for the first time is taken once.
        private void Look(GameObject armor, int frame, bool effects, Component vis, FieldInfo hashField)
        {
            // An entry stays while its armor is hidden, even when Take moved nothing. So an armor
            // with nothing to keep is searched only once.
            int id = armor.GetInstanceID();
            Held e;
            if (m_held.TryGetValue(id, out e))
            {
                e.Seen = frame;
                if (armor.activeSelf)
                {
                    Release(e);
                    m_held.Remove(id);
                    return;
                }
                // Keeps the holder on the armor's current local pose, in case the armor moved
                // while hidden.
                if (e.Holder != null) { Follow(e); }
                return;
            }
            // Visible armor that was never taken is left alone and gets no entry.
            if (armor.activeSelf) { return; }
            e = new Held();
            e.Armor = armor;
            e.Seen = frame;
            m_held[id] = e;
            Take(e, effects, ItemName(vis, hashField, armor));
        }

        /// <summary>
        /// Names an item by the prefab that its equipment hash resolves to. A nonzero hash seen
        /// before returns the cached name. A zero hash or a failed lookup falls back to naming the
        /// armor object, and that fallback is not cached.
        /// </summary>
        private string ItemName(Component vis, FieldInfo hashField, GameObject armor)
        {
            object value = hashField != null ? hashField.GetValue(vis) : null;
            int hash = value is int ? (int)value : 0;
            string name;
            if (hash != 0 && m_names.TryGetValue(hash, out name)) { return name; }
            name = null;
            object odb = hash != 0 && mGetItemPrefab != null ? R.Instance(tObjectDB) : null;
            if (odb != null)
            {
                GameObject prefab = mGetItemPrefab.Invoke(odb, new object[] { hash }) as GameObject;
                if (prefab != null) { name = prefab.name; }
            }
            if (name == null) { return R.PrefabName(armor); }
            m_names[hash] = name;
            return name;
        }

        /// <summary>
        /// Collects the candidate transforms, keeps only the topmost ones, and moves each movable
        /// top into the holder with its pose kept.
        /// </summary>
        private void Take(Held e, bool effects, string name)
        {
            Transform armor = e.Armor.transform;
            List<Transform> found = new List<Transform>();
            if (effects)
            {
                // Inactive children are included here, but Add drops any with an inactive object
                // between them and the armor.
                ParticleSystem[] particles = e.Armor.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    Add(found, particles[i].transform, armor);
                }
            }
            Light[] lights = e.Armor.GetComponentsInChildren<Light>(true);
            // Only lights whose component is enabled count.
            for (int i = 0; i < lights.Length; i++) { if (lights[i].enabled) { Add(found, lights[i].transform, armor); } }

            // The points found may lie underneath each other. Only the tops are taken.
            List<Transform> tops = new List<Transform>();
            for (int i = 0; i < found.Count; i++)
            {
                bool inside = false;
                // A candidate with another candidate above it is dropped, because it moves along
                // with its ancestor. Example: a light at armor/A/B and particles at armor/A give
                // one top, A.
                for (Transform p = found[i].parent; p != null && p != armor; p = p.parent)
                {
                    if (found.Contains(p)) { inside = true; break; }
                }
                if (!inside) { tops.Add(found[i]); }
            }
            int lit = 0, fxs = 0;
            List<string> left = new List<string>();
            for (int i = 0; i < tops.Count; i++)
            {
                Transform t = tops[i];
                // What carries a mesh, or particles while effects are off, stays in the
                // armor and is named in the log.
                if (HasMesh(t)) { left.Add(t.name + " (carries a mesh)"); continue; }
                // With effects off, a top that also holds particles stays in the armor, so it
                // keeps no light either.
                if (!effects && t.GetComponentsInChildren<ParticleSystem>(true).Length > 0) { left.Add(t.name + " (carries particle effects)"); continue; }
                // The holder is made only when the first top can be moved, so armor with nothing
                // to keep gets no holder.
                if (e.Holder == null)
                {
                    e.Holder = new GameObject("VanillaFix Hidden Armor Lights (" + name + ")");
                    e.Holder.layer = e.Armor.layer;
                    // The holder goes under the armor's parent with local values, and Follow
                    // copies the armor's local pose onto it. It therefore stands where the armor
                    // stands.
                    e.Holder.transform.SetParent(armor.parent, false);
                    Follow(e);
                }
                Moved m = new Moved();
                m.Go = t.gameObject;
                m.Parent = t.parent;
                m.Sibling = t.GetSiblingIndex();
                m.Pos = t.localPosition;
                m.Rot = t.localRotation;
                m.Scale = t.localScale;
                Vector3 pos;
                Quaternion rot;
                Vector3 scale;
                // The object's pose is composed up to the armor. Since the holder copies the
                // armor's pose, setting that pose as local under the holder puts the object back
                // in the same place.
                PoseIn(t, armor, out pos, out rot, out scale);
                t.SetParent(e.Holder.transform, false);
                t.localPosition = pos;
                t.localRotation = rot;
                t.localScale = scale;
                e.Moved.Add(m);
                lit += t.GetComponentsInChildren<Light>(true).Length;
                ParticleSystem[] fx = t.GetComponentsInChildren<ParticleSystem>(true);
                fxs += fx.Length;
                // Particle systems meant to play on awake were stopped with the armor, so they are
                // started again. Each child system is in fx itself, so Play(false) is enough.
                for (int k = 0; k < fx.Length; k++) { if (fx[k].main.playOnAwake && !fx[k].isPlaying) { fx[k].Play(false); } }
            }
            if (e.Moved.Count > 0 || left.Count > 0)
            {
                // Logs once per item name and effects setting, not every time the armor is taken
                // again.
                if (m_logged.Add(name + (effects ? "+" : "-")))
                {
                    Plugin.Log.LogInfo("Hidden Armor Lights: " + name + ": kept " + lit + " light(s)" + (effects ? " and " + fxs + " particle effect(s)" : "") + (left.Count > 0 ? "; left in the armor: " + string.Join(", ", left.ToArray()) : "") + ".");
                }
            }
        }

        /// <summary>
        /// Skips the armor root itself and duplicates. It walks from t up to the root and rejects t
        /// if any object on the way, t included, is inactive. It also rejects t if the walk reaches
        /// null without meeting the root.
        /// </summary>
        private static void Add(List<Transform> found, Transform t, Transform root)
        {
            if (t == root || found.Contains(t)) { return; }
            for (Transform p = t; p != root; p = p.parent)
            {
                if (p == null) { return; }
                if (!p.gameObject.activeSelf) { return; }
            }
            found.Add(t);
        }

        /// <summary>
        /// Counts only mesh and skinned mesh renderers. Particle renderers don't count as a mesh.
        /// </summary>
        private static bool HasMesh(Transform t)
        {
            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++) { if (rs[i] is MeshRenderer || rs[i] is SkinnedMeshRenderer) { return true; } }
            return false;
        }

        /// <summary>
        /// Folds each parent's local transform in, from t up to the root but not including it.
        /// Example: a child at (0,1,0) under a parent at (0,0,3) with scale 2 and no rotation ends
        /// up at (0,2,3).
        /// </summary>
        private static void PoseIn(Transform t, Transform root, out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            pos = t.localPosition;
            rot = t.localRotation;
            scale = t.localScale;
            for (Transform p = t.parent; p != null && p != root; p = p.parent)
            {
                pos = p.localPosition + p.localRotation * Vector3.Scale(p.localScale, pos);
                rot = p.localRotation * rot;
                scale = Vector3.Scale(p.localScale, scale);
            }
        }

        private static void Follow(Held e)
        {
            Transform armor = e.Armor.transform;
            Transform holder = e.Holder.transform;
            // Moves the holder along if the armor was put under another parent.
            if (holder.parent != armor.parent) { holder.SetParent(armor.parent, false); }
            holder.localPosition = armor.localPosition;
            holder.localRotation = armor.localRotation;
            holder.localScale = armor.localScale;
        }

        /// <summary>
        /// Undoes the moves in reverse order, so each sibling index is restored against the same
        /// sibling list it was read from.
        /// </summary>
        private static void Release(Held e)
        {
            // Once the armor is destroyed, what was moved has nothing to go back to.
            if (e.Armor != null)
            {
                for (int i = e.Moved.Count - 1; i >= 0; i--)
                {
                    Moved m = e.Moved[i];
                    if (m.Go == null) { continue; }
                    // If an original parent is gone, there is nowhere to put the object back, so
                    // it is destroyed.
                    if (m.Parent == null) { UnityEngine.Object.Destroy(m.Go); continue; }
                    Transform t = m.Go.transform;
                    t.SetParent(m.Parent, false);
                    t.localPosition = m.Pos;
                    t.localRotation = m.Rot;
                    t.localScale = m.Scale;
                    t.SetSiblingIndex(m.Sibling);
                }
            }
            e.Moved.Clear();
            // Destroying the holder also removes anything still inside it, such as the objects of
            // destroyed armor.
            if (e.Holder != null) { UnityEngine.Object.Destroy(e.Holder); }
            e.Holder = null;
        }

        /// <summary>
        /// Returns every held object and forgets all entries.
        /// </summary>
        private void RestoreAll()
        {
            foreach (KeyValuePair<int, Held> kv in m_held) { Release(kv.Value); }
            m_held.Clear();
        }

        protected override void OnDisable()
        {
            // The step is removed first, so OnFrame no longer turns holders that are about to be
            // destroyed.
            if (m_installed) { Uninstall(); }
            m_installed = false;
            RestoreAll();
            // Resetting this stops the next LateRun from comparing against an effects value from
            // before the switch-off.
            m_started = false;
        }

        /// <summary>
        /// Together with m_lastEffects, lets LateRun notice the effects setting changing between
        /// frames.
        /// </summary>
        private bool m_started;
        private bool m_lastEffects;
    }
}
