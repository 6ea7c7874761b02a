using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;

namespace VanillaFix
{
    // Keeps the natural fires of Fuling camps burning while the camp around them is still held.
    //
    // A camp is a loaded location whose prefab name is listed in the settings. Its fires are the
    // fuel-burning fireplaces within its radius that no player built; its spawners are the
    // creature spawners there. A fire is kept while a spawner that has not spawned yet, or a
    // creature one of them spawned, is within the hold radius of it, and the fire is not inside
    // a player base. A kept fire this client owns is filled up when its fuel drops below the
    // refill threshold, unless a player-base piece near it is still loading.
    internal sealed class CampFires : Module
    {
        // How many metres beyond the camp radius player-base pieces are looked for, and how near
        // a loading one must be to a fire to make it wait, see ListLoadingBase.
        const float BaseReach = 45f;

        // A full kept fire gets its time stamp moved up only when it is older than this many
        // ticks (ten seconds).
        const long StaleTicks = 100000000L;

        // Seconds a player-base piece still counts as loading after its instance is first seen.
        const float BaseSettle = 2f;

        ConfigEntry<string> m_locations;
        ConfigEntry<float> m_campRadius;
        ConfigEntry<float> m_holdRadius;
        ConfigEntry<float> m_interval;
        ConfigEntry<float> m_refillBelow;
        ConfigEntry<bool> m_log;

        // All reflection is resolved once, on first use. If the game's members go away (an
        // update) the module logs it once and switches itself off for the session, like every
        // other module, so the other fixes keep working.
        bool m_resolved;
        Type tFireplace, tSpawner, tEffectArea;
        FieldInfo fAllLocations, fInstances, fNamedPrefabs, fBySector;
        FieldInfo fMaxFuel, fInfinite, fSecPerFuel, fSector, fBaseObject, fAreaType;
        MethodInfo mGetConnection, mIsNone, mGetZdo, mIsOwner, mUpdateState, mSectorToIndex, mGetTime, mInsideArea;
        FieldInfo fConnType, fConnTarget;
        int kFuel, kCreator, kLastTime;

        struct Entry
        {
            public object Zdo;
            public int Hash;
            public Vector3 Pos;
            public bool Owned;
        }

        sealed class Camp
        {
            public readonly List<Entry> Fires = new List<Entry>();   // natural fireplaces, fires built by players aren't here
            public readonly List<Entry> Spawners = new List<Entry>();
            public string Name;
            public Vector3 Pos;
            public float Radius;      // this location's own radius, or the global setting when it has none
            public float ListedAt = -1000f;   // Time.time when the entry lists were rebuilt
            public int LastState = -1;        // last state that was logged
            public int LastWaiting;
            public bool Seen;                 // found among the loaded locations this pass
        }

        readonly Dictionary<long, Camp> m_camps = new Dictionary<long, Camp>();

        // Prefab hashes of the fireplaces that burn fuel, of the creature spawners and of the
        // pieces with a player-base area.
        readonly HashSet<int> m_fireHashes = new HashSet<int>();
        readonly HashSet<int> m_spawnerHashes = new HashSet<int>();
        readonly HashSet<int> m_baseHashes = new HashSet<int>();

        // Player-base prefabs that are fireplaces with a player-base object. A saved instance of
        // one that no player built is not counted as a base piece.
        readonly HashSet<int> m_naturalOffHashes = new HashSet<int>();

        object m_scene;   // the ZNetScene the lists above were built for

        // The wanted location names with their own radius (0 = the global one), and the setting
        // text they were parsed from.
        string m_wantedKey;
        Dictionary<string, float> m_wanted;

        // Reusable work lists, so ticking this module doesn't allocate on every pass.
        readonly List<IList> m_sectors = new List<IList>();
        readonly List<Vector3> m_holders = new List<Vector3>();
        readonly List<Vector3> m_loadingBase = new List<Vector3>();
        readonly Dictionary<UnityEngine.Object, float> m_baseSeen = new Dictionary<UnityEngine.Object, float>();

        // Arguments for EffectArea.IsPointInsideArea, reused so the area type value (4) is not
        // boxed afresh on every call.
        object[] m_insideArgs;

        float m_nextTick;

        public override string Title { get { return "Camp Fires"; } }
        protected override string Section { get { return "02 - Camp Fires"; } }
        protected override bool DefaultOn { get { return true; } }

        protected override string Description
        {
            get
            {
                return "Keep the fires of Fuling camps burning while the camp around them is still held. "
                     + "A fire is kept while a camp spawner that has not spawned yet, or a Fuling the camp spawned, "
                     + "is within the hold radius of it and the fire is not inside a player base.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_locations = cfg.Bind(Section, "Locations", "GoblinCamp2, GoblinCamp2_1, Hildir_plainsfortress:20",
                "Location prefab names whose natural fires are kept (comma separated). 'Name:20' gives that location its own radius.");
            m_campRadius = cfg.Bind(Section, "Camp radius", 35f,
                new ConfigDescription(
                    "Fires and spawners within this horizontal distance (m) of the location centre belong to the camp.",
                    new AcceptableValueRange<float>(5f, 100f)));
            m_holdRadius = cfg.Bind(Section, "Hold radius", 20f,
                new ConfigDescription(
                    "A fire is kept only while a camp spawner that has not spawned yet, or a creature spawned by one "
                    + "of the camp's spawners, is within this horizontal distance (m) of it.",
                    new AcceptableValueRange<float>(5f, 60f)));
            m_refillBelow = cfg.Bind(Section, "Refill below", 0.9f,
                new ConfigDescription(
                    "A kept fire is filled up when its fuel drops below this fraction of the maximum.",
                    new AcceptableValueRange<float>(0f, 1f)));
            m_interval = cfg.Bind(Section, "Check interval", 2f,
                new ConfigDescription(
                    "Seconds between checks.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            m_log = cfg.Bind(Section, "Log", false,
                "Log when the number of fires kept in a camp changes, and when fires are refilled or have to wait.");
        }

        // --- the game's members, resolved once ---

        bool Resolve()
        {
            if (m_resolved) return true;

            Type sceneType = R.Type("ZNetScene");
            if (sceneType == null) return false;

            Type zdomanType = R.Type("ZDOMan");
            Type zsType = R.Type("ZoneSystem");
            Type zdoType = R.Type("ZDO");
            Type zdoidType = R.Type("ZDOID");
            Type locationType = R.Type("Location");
            Type znetViewType = R.Type("ZNetView");
            Type znetType = R.Type("ZNet");
            tFireplace = R.Type("Fireplace");
            tSpawner = R.Type("CreatureSpawner");
            tEffectArea = R.Type("EffectArea");
            Type areaTypeEnum = R.Type("EffectArea+Type");

            fAllLocations = R.Field(locationType, "s_allLocations");
            fInstances = R.Field(sceneType, "m_instances");
            fNamedPrefabs = R.Field(sceneType, "m_namedPrefabs");
            fBySector = R.Field(zdomanType, "m_objectsBySector");
            fMaxFuel = R.Field(tFireplace, "m_maxFuel");
            fInfinite = R.Field(tFireplace, "m_infiniteFuel");
            fSecPerFuel = R.Field(tFireplace, "m_secPerFuel");
            fSector = R.Field(R.Type("ZoneSystem+SectorIndex"), "Sector");
            mIsNone = R.Method(zdoidType, "IsNone");
            mGetZdo = zdoidType != null ? R.Method(zdomanType, "GetZDO", zdoidType) : null;
            mIsOwner = R.Method(znetViewType, "IsOwner");
            mUpdateState = R.Method(tFireplace, "UpdateState");
            mSectorToIndex = R.Method(zsType, "SectorToIndex", typeof(int), typeof(int));
            fBaseObject = R.Field(tFireplace, "m_playerBaseObject");
            fAreaType = R.Field(tEffectArea, "m_type");
            mGetTime = R.Method(znetType, "GetTime");
            mGetConnection = R.Method(zdoType, "GetConnection");
            mInsideArea = areaTypeEnum != null ? R.Method(tEffectArea, "IsPointInsideArea", typeof(Vector3), areaTypeEnum, typeof(float)) : null;
            Type connType = R.Type("ZDOConnection");
            fConnType = R.Field(connType, "m_type");
            fConnTarget = R.Field(connType, "m_target");
            kFuel = Zdo.Var("s_fuel");
            kCreator = Zdo.Var("s_creator");
            kLastTime = Zdo.Var("s_lastTime");

            string missing = R.Missing(
                fAllLocations, "Location.s_allLocations",
                fInstances, "ZNetScene.m_instances",
                fNamedPrefabs, "ZNetScene.m_namedPrefabs",
                fBySector, "ZDOMan.m_objectsBySector",
                fMaxFuel, "Fireplace.m_maxFuel",
                fInfinite, "Fireplace.m_infiniteFuel",
                fSecPerFuel, "Fireplace.m_secPerFuel",
                fSector, "SectorIndex.Sector",
                mIsNone, "ZDOID.IsNone",
                mGetZdo, "ZDOMan.GetZDO",
                mIsOwner, "ZNetView.IsOwner",
                mUpdateState, "Fireplace.UpdateState",
                mSectorToIndex, "ZoneSystem.SectorToIndex",
                mGetTime, "ZNet.GetTime",
                mGetConnection, "ZDO.GetConnection",
                fConnType, "ZDOConnection.m_type",
                fConnTarget, "ZDOConnection.m_target",
                fBaseObject, "Fireplace.m_playerBaseObject",
                fAreaType, "EffectArea.m_type",
                mInsideArea, "EffectArea.IsPointInsideArea",
                tSpawner, "CreatureSpawner");
            // A variable key of 0 is taken to mean the name wasn't found.
            if (missing == null && (kFuel == 0 || kCreator == 0 || kLastTime == 0)) missing = "ZDOVars";
            if (missing == null && !Zdo.Ready()) missing = "ZDO accessors";
            if (missing != null)
            {
                Broken(missing);
                return false;
            }

            // the value boxes once; only its first slot changes per call
            m_insideArgs = new object[] { Vector3.zero, Enum.ToObject(areaTypeEnum, 4), 0f };

            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            float now = Time.realtimeSinceStartup;
            // a fire that gave itself to us since last pass gets filled at once, not after
            // the next interval
            bool owned = OwnershipGained();
            // The interval is skipped only when ownership was gained; a gained fire forces a full
            // pass right away.
            if (now < m_nextTick && !owned) return;
            m_nextTick = now + m_interval.Value;

            if (!Resolve()) return;

            object scene = R.Instance(R.Type("ZNetScene"));
            // The Unity null check also catches a destroyed scene, which ends the world: all camps
            // and cached lists for it are dropped.
            if (scene as UnityEngine.Object == null)
            {
                m_scene = null;
                m_camps.Clear();
                return;
            }
            object zdoman = R.Instance(R.Type("ZDOMan"));
            if (zdoman == null || R.LocalPlayer() == null) return;   // no world, or no player, yet

            // A new scene instance means another world, so every prefab hash set is rebuilt before
            // any camp is looked at.
            if (!object.ReferenceEquals(scene, m_scene)) NewWorld(scene);

            ParseLocations();
            UpdateCamps();
            if (m_camps.Count == 0) return;

            IDictionary instances = fInstances.GetValue(scene) as IDictionary;
            if (instances == null) return;
            foreach (Camp camp in m_camps.Values)
            {
                if (camp.Seen) CheckCamp(camp, zdoman, instances);
            }
        }

        // Notes which listed camp fires this client owns. True if it gained any since last pass.
        bool OwnershipGained()
        {
            if (Zdo.IsOwner == null || m_camps.Count == 0) return false;
            bool gained = false;
            foreach (Camp camp in m_camps.Values)
            {
                if (!camp.Seen) continue;
                for (int f = 0; f < camp.Fires.Count; f++)
                {
                    Entry e = camp.Fires[f];
                    bool owned = Zdo.IsOwner(e.Zdo);
                    if (owned != e.Owned)
                    {
                        if (owned) gained = true;
                        e.Owned = owned;
                        // Entry is a struct, so the changed copy must be written back to the list
                        // or the change is lost.
                        camp.Fires[f] = e;
                    }
                }
            }
            return gained;
        }

        // The world's clock in DateTime ticks, 0 when it can't be read.
        long WorldTicks()
        {
            object t = mGetTime.Invoke(R.Instance(R.Type("ZNet")), null);
            return t is DateTime ? ((DateTime)t).Ticks : 0;
        }

        void NewWorld(object scene)
        {
            m_scene = scene;
            m_fireHashes.Clear();
            m_spawnerHashes.Clear();
            m_baseHashes.Clear();
            m_naturalOffHashes.Clear();
            m_camps.Clear();
            m_baseSeen.Clear();

            IDictionary named = fNamedPrefabs.GetValue(scene) as IDictionary;
            if (named == null) return;
            foreach (DictionaryEntry entry in named)
            {
                GameObject go = entry.Value as GameObject;
                if (go == null) continue;
                int hash = Convert.ToInt32(entry.Key);
                Component fire = go.GetComponent(tFireplace);
                // only fires that burn fuel; one with infinite fuel never needs keeping
                if (fire != null && !(bool)fInfinite.GetValue(fire) && Convert.ToSingle(fSecPerFuel.GetValue(fire)) > 0f) m_fireHashes.Add(hash);
                if (go.GetComponent(tSpawner) != null) m_spawnerHashes.Add(hash);
                if (HasBaseArea(go))
                {
                    m_baseHashes.Add(hash);
                    // a fireplace whose player-base object is set
                    if (fire != null && fBaseObject.GetValue(fire) as UnityEngine.Object != null) m_naturalOffHashes.Add(hash);
                }
            }
        }

        bool HasBaseArea(GameObject go)
        {
            Component[] areas = go.GetComponentsInChildren(tEffectArea, true);
            // Bit 4 of the area type flags is the player-base area; any child carrying it counts,
            // inactive children included.
            for (int i = 0; i < areas.Length; i++) if ((Convert.ToInt32(fAreaType.GetValue(areas[i])) & 4) != 0) return true;
            return false;
        }

        // The settings as prefab name -> radius: "Hildir_plainsfortress:20" for its own radius,
        // the bare name (0) to use the global one.
        void ParseLocations()
        {
            string value = m_locations.Value ?? "";
            // The parse runs again only when the setting text has changed since the last parse.
            if (value == m_wantedKey && m_wanted != null) return;
            m_wantedKey = value;
            m_wanted = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string part in value.Split(','))
            {
                string name = part.Trim();
                float radius = 0f;
                int colon = name.IndexOf(':');
                if (colon >= 0)
                {
                    float r;
                    // A radius that won't parse, or is zero or less, falls back to 0, which means
                    // the global camp radius.
                    if (float.TryParse(name.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r) && r > 0f) radius = r;
                    name = name.Substring(0, colon).Trim();
                }
                if (name.Length > 0) m_wanted[name] = radius;
            }
            // Camps are cleared so any with a changed radius or removed name are built again.
            m_camps.Clear();
        }

        void UpdateCamps()
        {
            IList all = fAllLocations.GetValue(null) as IList;
            foreach (Camp c in m_camps.Values) c.Seen = false;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Component comp = all[i] as Component;
                    if (comp == null) continue;
                    string name = R.PrefabName(comp.gameObject);
                    float radius;
                    if (!m_wanted.TryGetValue(name, out radius)) continue;
                    Vector3 p = comp.transform.position;
                    // The key rounds x and z to half metres, so the same location reloaded at a
                    // slightly different float position keeps its Camp. A location at x = 100.2, z
                    // = -50.1 gives 200 << 32 xor the unsigned form of -100.
                    long key = ((long)Mathf.RoundToInt(p.x * 2f) << 32) ^ (uint)Mathf.RoundToInt(p.z * 2f);
                    Camp c;
                    // A different listed name at the same spot replaces the entry instead of
                    // reusing lists built for another location.
                    if (!m_camps.TryGetValue(key, out c) || c.Name != name)
                    {
                        c = new Camp();
                        c.Name = name;
                        c.Pos = p;
                        m_camps[key] = c;
                    }
                    c.Radius = radius > 0f ? radius : m_campRadius.Value;
                    c.Seen = true;
                }
            }
            // once many camps are remembered, those not loaded now are dropped
            if (m_camps.Count > 256)
            {
                List<long> gone = new List<long>();
                foreach (KeyValuePair<long, Camp> e in m_camps) if (!e.Value.Seen) gone.Add(e.Key);
                for (int i = 0; i < gone.Count; i++) m_camps.Remove(gone[i]);
            }
        }

        static int ZoneCoord(float v)
        {
            // Zones are 64 m wide and centred on multiples of 64, so -32 to just under 32 is zone
            // 0 and 32 is zone 1.
            return Mathf.FloorToInt((v + 32f) / 64f);
        }

        // Collects the ZDO lists of the sectors under a square around the centre.
        void Sectors(object zdoman, Vector3 centre, float radius)
        {
            m_sectors.Clear();
            Array all = fBySector.GetValue(zdoman) as Array;
            if (all == null) return;
            int xMin = ZoneCoord(centre.x - radius);
            int xMax = ZoneCoord(centre.x + radius);
            int zMin = ZoneCoord(centre.z - radius);
            int zMax = ZoneCoord(centre.z + radius);
            for (int x = xMin; x <= xMax; x++)
            {
                for (int z = zMin; z <= zMax; z++)
                {
                    object index = mSectorToIndex.Invoke(null, new object[] { x, z });
                    int sector = (int)Convert.ToUInt32(fSector.GetValue(index));
                    // Indices outside the array are skipped, so an out-of-range zone can never
                    // index past the array.
                    if (sector < 0 || sector >= all.Length) continue;
                    IList objects = all.GetValue(sector) as IList;
                    if (objects != null) m_sectors.Add(objects);
                }
            }
        }

        void ListCamp(Camp c, object zdoman)
        {
            c.Fires.Clear();
            c.Spawners.Clear();
            c.ListedAt = Time.time;
            Sectors(zdoman, c.Pos, c.Radius);
            for (int s = 0; s < m_sectors.Count; s++)
            {
                IList objects = m_sectors[s];
                for (int i = 0; i < objects.Count; i++)
                {
                    object z = objects[i];
                    if (z == null) continue;
                    int hash = Zdo.Prefab(z);
                    bool fire = m_fireHashes.Contains(hash);
                    if (!fire && !m_spawnerHashes.Contains(hash)) continue;
                    Vector3 p = Zdo.Position(z);
                    if (R.Flat(p, c.Pos) > c.Radius) continue;
                    // A creator id marks a fire some player built, which never belongs to the
                    // camp.
                    if (fire && Zdo.GetLong(z, kCreator, 0L) != 0) continue;   // built by a player, not the camp's
                    Entry e;
                    e.Zdo = z;
                    e.Hash = hash;
                    e.Pos = p;
                    e.Owned = fire && Zdo.IsOwner != null && Zdo.IsOwner(z);
                    if (fire) c.Fires.Add(e); else c.Spawners.Add(e);
                }
            }
        }

        // The positions of the player-base pieces within reach of the camp's centre that are
        // still loading: those with no instance yet, or whose instance was first seen less than
        // BaseSettle seconds ago.
        void ListLoadingBase(Camp c, object zdoman, IDictionary instances)
        {
            m_loadingBase.Clear();
            float radius = c.Radius + BaseReach;
            float now = Time.realtimeSinceStartup;
            Sectors(zdoman, c.Pos, radius);
            for (int s = 0; s < m_sectors.Count; s++)
            {
                IList objects = m_sectors[s];
                for (int i = 0; i < objects.Count; i++)
                {
                    object z = objects[i];
                    if (z == null) continue;
                    // Before taking the ZDO's position, so most objects are passed over cheaply.
                    int hash = Zdo.Prefab(z);
                    if (!m_baseHashes.Contains(hash)) continue;
                    // such a fireplace that no player built is not a base piece
                    if (m_naturalOffHashes.Contains(hash) && Zdo.GetLong(z, kCreator, 0L) == 0) continue;
                    Vector3 p = Zdo.Position(z);
                    if (R.Flat(p, c.Pos) > radius) continue;
                    UnityEngine.Object go = instances.Contains(z) ? instances[z] as UnityEngine.Object : null;
                    if (go == null) { m_loadingBase.Add(p); continue; }
                    // what matters is when the instance was first seen, not when it was last
                    float first;
                    // Instances are keyed by object, so a piece that unloads and loads again gets
                    // a new instance and settles again.
                    if (!m_baseSeen.TryGetValue(go, out first))
                    {
                        m_baseSeen[go] = now;
                        m_loadingBase.Add(p);
                    }
                    else if (now - first < BaseSettle) m_loadingBase.Add(p);
                }
            }
            // The cap keeps the table from growing, dropping only instances Unity has destroyed.
            if (m_baseSeen.Count > 256) PruneBaseSeen();
        }

        // Drops the instances Unity has destroyed.
        void PruneBaseSeen()
        {
            List<UnityEngine.Object> gone = new List<UnityEngine.Object>();
            foreach (KeyValuePair<UnityEngine.Object, float> e in m_baseSeen) if (e.Key == null) gone.Add(e.Key);
            for (int i = 0; i < gone.Count; i++) m_baseSeen.Remove(gone[i]);
        }

        // True while the listed ZDO still holds the same prefab at the same place.
        static bool StillValid(Entry e)
        {
            // The 0.01 squared-distance bound allows about 0.1 m of drift before the entry is
            // treated as a different object.
            return Zdo.Prefab(e.Zdo) == e.Hash && (Zdo.Position(e.Zdo) - e.Pos).sqrMagnitude < 0.01f;
        }

        bool InPlayerBase(Vector3 p)
        {
            m_insideArgs[0] = p;
            return mInsideArea.Invoke(null, m_insideArgs) as UnityEngine.Object != null;
        }

        void CheckCamp(Camp c, object zdoman, IDictionary instances)
        {
            // the lists are rebuilt every 30 seconds, or at once when a listed ZDO no longer matches
            bool valid = (Time.time - c.ListedAt <= 30f);
            // Checking stops at the first mismatch, since one stale entry is enough to rebuild
            // both lists.
            for (int i = 0; valid && i < c.Fires.Count; i++) valid = StillValid(c.Fires[i]);
            for (int i = 0; valid && i < c.Spawners.Count; i++) valid = StillValid(c.Spawners[i]);
            if (!valid) ListCamp(c, zdoman);
            if (c.Fires.Count == 0) return;
            bool loaded = false;
            // The camp is only tended while at least one of its fires has an instance here;
            // otherwise nothing is written.
            for (int i = 0; i < c.Fires.Count && !loaded; i++) loaded = instances.Contains(c.Fires[i].Zdo);
            if (!loaded) return;   // nothing of this camp is simulated by this client right now

            // A spawner holds the camp at its own place until it has spawned (connection type 3),
            // then at the place of its creature while that still exists.
            m_holders.Clear();
            int notSpawned = 0;
            int alive = 0;
            for (int i = 0; i < c.Spawners.Count; i++)
            {
                object conn = mGetConnection.Invoke(c.Spawners[i].Zdo, null);
                // Any connection that is missing or of another type counts as not spawned yet, so
                // the spawner holds the camp at its own position.
                if (conn == null || Convert.ToInt32(fConnType.GetValue(conn)) != 3)
                {
                    notSpawned++;
                    m_holders.Add(c.Spawners[i].Pos);
                    continue;
                }
                object targetId = fConnTarget.GetValue(conn);
                // A spawner that has spawned but whose creature is gone holds nothing and adds no
                // position.
                if ((bool)mIsNone.Invoke(targetId, null)) continue;   // no creature right now
                object target = mGetZdo.Invoke(zdoman, new object[] { targetId });
                if (target == null) continue;
                alive++;
                m_holders.Add(Zdo.Position(target));
            }

            float holdRadius = m_holdRadius.Value;
            float below = Mathf.Clamp01(m_refillBelow.Value);

            int kept = 0, spared = 0, waiting = 0, refilled = 0, runOut = 0, nocharge = 0;
            bool listed = false;
            long worldTicks = -1;
            for (int i = 0; i < c.Fires.Count; i++)
            {
                Vector3 p = c.Fires[i].Pos;
                bool held = false;
                for (int j = 0; j < m_holders.Count && !held; j++) held = (R.Flat(p, m_holders[j]) <= holdRadius);
                if (!held) continue;
                object z = c.Fires[i].Zdo;
                Component comp = instances.Contains(z) ? instances[z] as Component : null;
                // A held fire with no instance counts as kept but is never written to, because
                // ownership can't be checked without its view.
                if (comp == null) { kept++; continue; }   // the client hasn't built its copy of the piece
                // The player-base test comes before the owner check, so fires inside a base are
                // counted as spared on every client.
                if (InPlayerBase(p))
                {
                    spared++;
                    continue;
                }
                kept++;
                if (!(bool)mIsOwner.Invoke(comp, null)) continue;   // someone else owns it
                Component fire = comp.GetComponent(tFireplace);
                if (fire == null) continue;
                float max = Convert.ToSingle(fMaxFuel.GetValue(fire));
                float fuel = Zdo.GetFloat(z, kFuel, 0f);
                bool filling = fuel < max * below;
                // The world clock is read at most once per camp pass, and only when some owned
                // fire needs it.
                if (worldTicks < 0) worldTicks = WorldTicks();
                if (!filling)
                {
                    // Full: only its time stamp is moved up, and only once it is stale.
                    long stamp = Zdo.GetLong(z, kLastTime, 0L);
                    // A missing stamp or one within ten seconds of the clock leaves a full fire
                    // alone. A stamp 10.5 s old (105000000 ticks) is moved up.
                    if (stamp <= 0 || worldTicks - stamp <= StaleTicks) continue;
                }
                // a fire near a player-base piece that is still loading is left alone for now
                if (!listed)
                {
                    // Loading base pieces are listed at most once per camp pass, and only when a
                    // fire is actually about to be written.
                    ListLoadingBase(c, zdoman, instances);
                    listed = true;
                }
                bool settling = false;
                // Any loading piece within BaseReach of this fire makes it wait. Neither its stamp
                // nor its fuel changes until that piece has settled.
                for (int j = 0; j < m_loadingBase.Count && !settling; j++) settling = (R.Flat(p, m_loadingBase[j]) <= BaseReach);
                if (settling)
                {
                    waiting++;
                    continue;
                }
                // The stamp is written before the refill, so a refilled fire also gets a fresh
                // time stamp. A clock that reads 0 leaves it as it was.
                if (worldTicks > 0) Zdo.SetLong(z, kLastTime, worldTicks);   // tended just now
                if (!filling)
                {
                    nocharge++;
                    continue;
                }
                Zdo.SetFloat(z, kFuel, max);
                // UpdateState runs after the fuel is written so the fire's visible state follows
                // the new value at once.
                mUpdateState.Invoke(fire, null);
                refilled++;
                if (fuel <= 0f) runOut++;
            }

            // Status changes also drive the next log line; it is stored even while logging is off
            // so turning logging on doesn't repeat an old state.
            int status = kept | spared << 10 | c.Fires.Count << 20;
            if (m_log.Value)
            {
                string line = "Camp Fires: " + c.Name + " (" + c.Pos.x.ToString("0", CultureInfo.InvariantCulture) + ", " + c.Pos.z.ToString("0", CultureInfo.InvariantCulture) + ")";
                if (status != c.LastState) Plugin.Log.LogInfo(line + ": keeping " + kept + " of " + c.Fires.Count + " fires (" + spared + " inside a player base, " + (c.Fires.Count - kept - spared) + " with nothing within " + holdRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m; " + c.Spawners.Count + " spawners: " + notSpawned + " not spawned yet, " + alive + " with their creature alive)");
                // A wait is logged only when the number of waiting fires changes from the last
                // pass, so a steady wait is logged once.
                if (waiting > 0 && waiting != c.LastWaiting) Plugin.Log.LogInfo(line + ": " + waiting + " fire(s) left alone for now, a player-base piece near them is still loading");
                if (nocharge > 0) Plugin.Log.LogInfo(line + ": " + nocharge + " full fire(s) not charged for the time they spent out of range");
                if (refilled > 0) Plugin.Log.LogInfo(line + ": refilled " + refilled + " fire(s)" + (runOut > 0 ? ", " + runOut + " of them were out" : ""));
            }
            c.LastState = status;
            c.LastWaiting = waiting;
        }
    }
}
