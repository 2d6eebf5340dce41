/*
 * Reads the object manager's per-sector object lists a slice at a time and turns them into map
 * marks (ore, spawn-safe areas, beds, vehicles, tombstones, tamed animals, containers, sea
 * hazards), ship positions and solid boxes for remembered terrain. Request resets the cursor and
 * pending lists and starts a scan. Tick continues it each frame within a millisecond budget and,
 * once every sector is read, swaps the pending lists into the public ones, buckets hazards into
 * 256-unit cells and bumps version counters so consumers rebuild. Prefab classification is cached
 * per prefab id until the manager changes or Forget runs. Blocked and BlockedIn test points
 * against the bucketed hazard circles.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    // Reads every object the client already holds in memory, spread across many frames, into
    // map layers and the obstacles a route has to steer around.
    internal static class KnownWorld
    {
        /// <summary>
        /// Accessor for the manager's private array of per-sector object lists; it is fetched when
        /// a scan starts, and Tick skips null slots in it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        /// <summary>
        /// Anchored only at the start and case-insensitive, so any name beginning with one of these
        /// words counts. Ore names such as rock4_copper also match, which is why Read drops hazards
        /// that are also ore.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Hazard = new System.Text.RegularExpressions.Regex(
            "^(?:rock|cliff|ice|seastack|lava|Mistlands_Rock|Ashlands.*rock)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Anchored at both ends and case-sensitive. Read also drops prefabs carrying an ItemDrop,
        /// so loose items with a matching name are not treated as veins.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OreName = new System.Text.RegularExpressions.Regex(
            "^(?:rock4_copper.*|MineRock_Copper.*|MineRock_Tin.*|Pickable_Tin|silvervein.*|rock3_silver.*|"
            + "MineRock_Obsidian.*|mudpile.*|MineRock_Iron.*|MineRock_Meteorite.*|FlametalRockstand.*|LeviathanLava)$");

        /// <summary>
        /// Cached classification of one prefab. Name may become a localized display name, while
        /// Prefab keeps the raw prefab name.
        /// </summary>
        private sealed class Kind
        {
            internal string Name, Prefab;
            internal bool Safe, Hazard, Ore, Bed, Vehicle, Ship, Tombstone, Tamed, Chest;
            /// <summary>
            /// Radius is the hazard's horizontal reach in prefab space, at least 8. SafeRadius is
            /// the largest player-base effect area found on the prefab.
            /// </summary>
            internal float Radius, SafeRadius;
            /// <summary>
            /// Container grid size, 8 by 4 when there is no Container. It sizes the scratch
            /// inventory used to read older item formats.
            /// </summary>
            internal int Width, Height;
            /// <summary>
            /// Ore details, filled only when Ore is set: MineRock5 veins, pickable ore, and
            /// fractured variants that count as at least partly mined.
            /// </summary>
            internal bool Rock5, Pickable, Fractured;
            /// <summary>
            /// Number of area colliders under the MineRock area root, and the prefab health each
            /// area starts from when the object stores no value for it.
            /// </summary>
            internal int Areas;
            internal float AreaHealth;
            internal bool Solid;
            /// <summary>
            /// Local collider box of the prefab; it holds real values only when Solid is true.
            /// </summary>
            internal Vector3 Min, Max;
        }

        /// <summary>
        /// Keyed by the prefab hash that ZDO.GetPrefab returns.
        /// </summary>
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();
        /// <summary>
        /// Marks gathered during a scan. They reach Marks only when the scan completes, so readers
        /// never see a half-filled list.
        /// </summary>
        private static readonly List<KnownMark> Pending = new List<KnownMark>();
        /// <summary>
        /// Hazard marks keyed by 256-unit cell, built from Marks at the end of each scan.
        /// </summary>
        private static readonly Dictionary<long, List<KnownMark>> Obstacles = new Dictionary<long, List<KnownMark>>();
        internal static readonly List<KnownMark> Marks = new List<KnownMark>();
        internal static readonly List<KnownMark> Ships = new List<KnownMark>();
        private static readonly List<KnownMark> PendingShips = new List<KnownMark>();
        private static readonly List<Remembered.Box> PendingBoxes = new List<Remembered.Box>();
        /// <summary>
        /// Zones that held at least one object this scan; Remembered replaces boxes only in these
        /// zones.
        /// </summary>
        private static readonly HashSet<long> ZonesRead = new HashSet<long>();
        /// <summary>
        /// Hash of the last box set, used to detect a change between scans.
        /// </summary>
        private static int _boxSignature;
        internal static bool BoxesChanged;
        private static ZDOMan _manager;
        private static List<ZDO>[] _sectors;
        /// <summary>
        /// _sector and _item form the resume cursor into _sectors. _scanFrames and
        /// _scanMilliseconds only feed the completion log.
        /// </summary>
        private static int _sector, _item, _scanFrames;
        private static double _scanMilliseconds;
        /// <summary>
        /// Starting far in the past lets the first refresh check pass at once, provided the refresh
        /// interval is shorter than that gap.
        /// </summary>
        private static float _routeData = -1000f, _last = -1000f;
        /// <summary>
        /// _route marks a scan serving a route, which must collect hazards even with the sea hazard
        /// layer off. _warned limits the failure warning to once per manager.
        /// </summary>
        private static bool _busy, _route, _warned;
        /// <summary>
        /// Bumped on every completed scan and on Forget.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Bumped when the hazard set or the remembered box set changes, and on Forget.
        /// </summary>
        internal static int HazardVersion;
        // Moves only when the sea rocks do.
        internal static int RockVersion;

        /// <summary>
        /// Exception text of the last failed scan, cleared when a new scan starts.
        /// </summary>
        internal static string Problem;
        private static int _hazardSignature;

        /// <summary>
        /// True while no scan is running, the manager is unchanged, and the last scan that
        /// collected hazards finished less than KnownRefresh seconds ago.
        /// </summary>
        internal static bool RouteFresh
        {
            get
            {
                return _manager != null && _manager == ZDOMan.instance && !_busy
                    && Time.unscaledTime - _routeData < Settings.KnownRefresh.Value;
            }
        }

        internal static bool Busy { get { return _busy; } }

        /// <summary>
        /// True when any layer is switched on. Tick uses it to start automatic rescans while the
        /// large map is open.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                return Settings.SeaHazards.Value || Settings.Ore.Value || Settings.SpawnSafe.Value
                    || Settings.Beds.Value || Settings.Vehicles.Value || Settings.Tombstones.Value
                    || Settings.Tamed.Value || Settings.Chests.Value;
            }
        }

        /// <summary>
        /// Ore is also filtered per metal. A null subtype, or a metal with no config entry, stays
        /// visible; for example, Subtype "Tin" with its entry set to false is hidden.
        /// </summary>
        internal static bool Visible(KnownMark mark)
        {
            switch (mark.Kind)
            {
                case KnownMark.OreVein: return Settings.Ore.Value && (mark.Subtype == null
                    || !Settings.OreTypes.TryGetValue(mark.Subtype, out ConfigEntry<bool> one) || one.Value);
                case KnownMark.Area: return Settings.SpawnSafe.Value;
                case KnownMark.Hazard: return Settings.SeaHazards.Value;
                case KnownMark.Bed: return Settings.Beds.Value;
                case KnownMark.Vehicle: return Settings.Vehicles.Value;
                case KnownMark.Tombstone: return Settings.Tombstones.Value;
                case KnownMark.Tamed: return Settings.Tamed.Value;
                case KnownMark.Container: return Settings.Chests.Value;
                default: return false;
            }
        }

        // Ore is coloured by metal, and dimmer once the vein has been worked.
        internal static Color32 OreColor(string ore)
        {
            switch (ore)
            {
                case "Copper": return new Color32(214, 128, 70, 245);
                case "Tin": return new Color32(206, 206, 196, 245);
                case "Silver": return new Color32(150, 196, 236, 245);
                case "Obsidian": return new Color32(150, 112, 200, 245);
                case "Iron": return new Color32(170, 82, 60, 245);
                case "Flametal": return new Color32(246, 196, 64, 245);
                default: return new Color32(189, 151, 104, 245);
            }
        }

        /// <summary>
        /// A partly mined vein keeps its metal colour but drops to alpha 110 from 245.
        /// </summary>
        internal static Color32 Color(KnownMark mark)
        {
            if (mark.Kind == KnownMark.OreVein)
            {
                Color32 colour = OreColor(mark.Subtype);
                if (mark.Mined) colour.a = 110;
                return colour;
            }
            return FamilyColor(mark);
        }

        // One colour per kind.
        internal static Color32 FamilyColor(KnownMark mark)
        {
            switch (mark.Kind)
            {
                case KnownMark.OreVein: return new Color32(189, 151, 104, 245);
                case KnownMark.Area: return new Color32(144, 177, 133, 110);
                case KnownMark.Hazard: return new Color32(192, 105, 75, 210);
                case KnownMark.Bed: return new Color32(213, 203, 174, 235);
                case KnownMark.Vehicle: return new Color32(131, 172, 180, 235);
                case KnownMark.Tombstone: return new Color32(192, 175, 158, 235);
                case KnownMark.Tamed: return new Color32(160, 181, 130, 235);
                default: return new Color32(186, 154, 111, 235);
            }
        }

        // The search legend names the whole group the label belongs to, never one vein, no matter
        // how precisely that vein is being described.
        internal static string GroupName(KnownMark mark, bool mixed)
        {
            switch (mark.Kind)
            {
                // With mixed set, the legend covers several metals and uses the generic phrase.
                // Otherwise the metal is lowercased, so "Copper" gives "copper deposits". Area
                // marks fall through to "objects".
                case KnownMark.OreVein: return mixed ? "ore deposits" : (mark.Subtype ?? "ore").ToLowerInvariant() + " deposits";
                case KnownMark.Hazard: return "known sea rocks";
                case KnownMark.Bed: return "beds";
                case KnownMark.Vehicle: return "ships and carts";
                case KnownMark.Tombstone: return "tombstones";
                case KnownMark.Tamed: return "tamed animals";
                case KnownMark.Container: return "containers";
                default: return "objects";
            }
        }

        /// <summary>
        /// Clears every cache and list, and stops any scan in progress by clearing _busy.
        /// </summary>
        internal static void Forget()
        {
            _manager = null;
            _sectors = null;
            _busy = _route = false;
            _last = _routeData = -1000f;
            Kinds.Clear();
            Marks.Clear();
            Ships.Clear();
            Pending.Clear();
            PendingShips.Clear();
            Obstacles.Clear();
            PendingBoxes.Clear();
            ZonesRead.Clear();
            // Bumping the versions makes consumers drop anything built from the old lists.
            Version++;
            HazardVersion++;
            RockVersion++;
        }

        internal static void ApplySharedShips()
        {
            // Drops the shared entries added last time, then adds each shared ship whose Id is not
            // already in the list, so a scanned ship with the same Id is kept instead.
            Ships.RemoveAll(delegate (KnownMark mark) { return mark.Shared; });
            foreach (WorldObject shared in WorldSync.SharedShips)
            {
                bool already = false;
                foreach (KnownMark ship in Ships) if (ship.Id == shared.Id) { already = true; break; }
                if (!already) Ships.Add(new KnownMark { Id = shared.Id, Name = shared.Name, X = shared.X, Z = shared.Z, Kind = KnownMark.Vehicle, Shared = true });
            }
        }

        /// <summary>
        /// Withdraws the route's claim on the scan. If no layer is enabled, the scan served only
        /// the route, so it is stopped and its pending marks discarded.
        /// </summary>
        internal static void CancelRoute()
        {
            _route = false;
            if (!Enabled) { _busy = false; Pending.Clear(); }
        }

        /// <summary>
        /// Packs x into the high 32 bits and z into the low 32, cast through uint so a negative z
        /// does not sign-extend over x. For example, Key(1, -1) is 0x00000001FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }

        internal static void Request(bool route = false)
        {
            // A route request made while a scan is running marks that scan as serving a route.
            // If that scan was not collecting hazards, it starts over so every sector is read
            // with hazards.
            bool restart = route && !_route && !Settings.SeaHazards.Value;
            _route |= route;
            // A scan in progress continues unless it must restart to pick up hazards for a route.
            if (_busy && !restart) return;
            ZDOMan man = ZDOMan.instance;
            if (man == null || ZNetScene.instance == null) return;
            // A new manager means a different world session, so cached prefab kinds and marks from
            // the old one are discarded.
            if (_manager != man)
            {
                _manager = man;
                Kinds.Clear();
                Marks.Clear();
                Obstacles.Clear();
                _last = -1000f;
                _warned = false;
            }
            // Only non-route requests are throttled by KnownRefresh; a route request always starts
            // a fresh pass.
            if (!route && Time.unscaledTime - _last < Settings.KnownRefresh.Value) return;
            _sectors = Sectors(man);
            _sector = 0;
            _item = 0;
            Pending.Clear();
            PendingShips.Clear();
            PendingBoxes.Clear();
            ZonesRead.Clear();
            Problem = null;
            // A scan runs only if the sector array could be read.
            _busy = _sectors != null;
            _last = Time.unscaledTime;
            _scanFrames = 0;
            _scanMilliseconds = 0;
        }

        internal static void Tick()
        {
            if (!_busy)
            {
                // While idle, automatic refreshes happen only with the large map open; Request
                // applies the refresh throttle.
                if (Enabled && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                    Request();
                return;
            }
            // The world changed mid-scan, so the partial results are abandoned.
            if (ZDOMan.instance != _manager)
            {
                _busy = false;
                Marks.Clear();
                Obstacles.Clear();
                return;
            }
            try
            {
                System.Diagnostics.Stopwatch frame = System.Diagnostics.Stopwatch.StartNew();
                // Reads one object, or skips one finished or null sector, per step, checking the
                // budget after each step. On return the cursor is kept so the next frame resumes
                // where this one stopped.
                while (_sector < _sectors.Length)
                {
                    List<ZDO> sector = _sectors[_sector];
                    if (sector == null || _item >= sector.Count) { _sector++; _item = 0; }
                    else
                    {
                        ZDO zdo = sector[_item++];
                        if (zdo != null) Read(zdo);
                    }
                    if (frame.Elapsed.TotalMilliseconds >= Settings.MapBudget)
                    {
                        _scanFrames++;
                        _scanMilliseconds += frame.Elapsed.TotalMilliseconds;
                        return;
                    }
                }
                // The scan is complete, so the pending marks replace the published ones in one
                // step.
                Marks.Clear();
                Marks.AddRange(Pending);
                Pending.Clear();
                Obstacles.Clear();
                int signature = 0;
                foreach (KnownMark mark in Marks)
                    if (mark.Kind == KnownMark.Hazard)
                    {
                        // Multiplication binds before XOR, and the terms are summed, so the
                        // signature does not depend on mark order.
                        signature += mark.X.GetHashCode() * 397 ^ mark.Z.GetHashCode() ^ mark.Radius.GetHashCode();
                        // Cells are 256 units wide; Floor keeps negative coordinates in the right
                        // cell, so X = -10 lands in cell -1, not 0.
                        long cell = Key((int)Math.Floor(mark.X / 256.0), (int)Math.Floor(mark.Z / 256.0));
                        List<KnownMark> bucket; if (!Obstacles.TryGetValue(cell, out bucket)) { bucket = new List<KnownMark>(); Obstacles.Add(cell, bucket); }
                        bucket.Add(mark);
                    }
                // A changed hazard set invalidates everything built from the old rocks.
                if (signature != _hazardSignature) { _hazardSignature = signature; HazardVersion++; RockVersion++; }
                Ships.Clear();
                Ships.AddRange(PendingShips);
                PendingShips.Clear();
                ApplySharedShips();
                // Boxes are replaced only when the remembered-world feature is on and the scan
                // touched at least one zone.
                if (Settings.LoadedTerrain.Value && Settings.RememberedWorld.Value && ZonesRead.Count > 0)
                {
                    int boxSignature = PendingBoxes.Count;
                    // Unlike the hazard signature, this one is order-dependent, because each step
                    // multiplies the running value by 31.
                    foreach (Remembered.Box box in PendingBoxes) boxSignature = boxSignature * 31 + box.X.GetHashCode() ^ box.Z.GetHashCode() * 7 ^ box.Top.GetHashCode();
                    Remembered.ReplaceBoxes(ZonesRead, PendingBoxes);
                    // BoxesChanged tells consumers the remembered boxes differ from the previous
                    // scan.
                    if (boxSignature != _boxSignature) { _boxSignature = boxSignature; HazardVersion++; BoxesChanged = true; }
                    PendingBoxes.Clear(); ZonesRead.Clear();
                }
                // Route data counts as fresh only if this scan collected hazards.
                if (_route || Settings.SeaHazards.Value) _routeData = Time.unscaledTime;
                _busy = false;
                _route = false;
                Version++;
                Layers.Dirty();
                // The frame count includes the current frame, which finished the scan.
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("known world layers ready, " + Marks.Count
                    + " objects, " + (_scanMilliseconds + frame.Elapsed.TotalMilliseconds).ToString("F0")
                    + " ms over " + (_scanFrames + 1) + " frames");
            }
            catch (Exception e)
            {
                // The scan is abandoned. Pending lists are left as they are until the next Request
                // clears them.
                Problem = e.ToString();
                _busy = false;
                _route = false;
                if (!_warned) Plugin.Log.LogWarning("known world layers unavailable: " + e);
                _warned = true;
            }
        }

        private static void Read(ZDO zdo)
        {
            int id = zdo.GetPrefab();
            Kind kind;
            // The first object of each prefab id pays for the component lookups; later objects
            // reuse the cached Kind.
            if (!Kinds.TryGetValue(id, out kind))
            {
                // When the prefab is missing, the name is empty and every component-based flag
                // stays false.
                GameObject prefab = ZNetScene.instance.GetPrefab(id);
                string name = prefab != null ? prefab.name : "";
                Container containerInfo = prefab != null ? prefab.GetComponent<Container>() : null;
                Character characterInfo = prefab != null ? prefab.GetComponent<Character>() : null;
                // Tamed only marks a prefab as a character; whether a given object is tamed is
                // checked later from its own data.
                kind = new Kind
                {
                    Name = name,
                    Prefab = name,
                    Ore = OreName.IsMatch(name) && (prefab == null || prefab.GetComponent<ItemDrop>() == null),
                    Hazard = Hazard.IsMatch(name),
                    Radius = 8,
                    Bed = prefab != null && prefab.GetComponent<Bed>() != null,
                    Vehicle = prefab != null && (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null),
                    Ship = prefab != null && prefab.GetComponent<Ship>() != null,
                    Tombstone = name == "Player_tombstone",
                    Tamed = characterInfo != null, Chest = containerInfo != null,
                    Width = containerInfo != null ? containerInfo.m_width : 8,
                    Height = containerInfo != null ? containerInfo.m_height : 4
                };
                if (characterInfo != null) kind.Name = Localize(characterInfo.m_name);
                else if (containerInfo != null) kind.Name = Localize(containerInfo.m_name);
                // Only player-base effect areas that have a collider count. The spawn-safe radius
                // is the largest of them.
                if (prefab != null)
                    foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
                        if ((area.m_type & EffectArea.Type.PlayerBase) != 0 && area.GetComponent<Collider>() != null)
                        { kind.Safe = true; kind.SafeRadius = Math.Max(kind.SafeRadius, SpawnAreas.RadiusOf(area.GetComponent<Collider>())); }
                if (kind.Ore && prefab != null)
                {
                    kind.Rock5 = prefab.GetComponent<MineRock5>() != null;
                    kind.Pickable = prefab.GetComponent<Pickable>() != null;
                    // Fractured variants are reported as at least partly mined even without stored
                    // damage.
                    kind.Fractured = name.IndexOf("_frac", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Fractured", StringComparison.Ordinal) >= 0;
                    MineRock level = prefab.GetComponent<MineRock>();
                    if (level != null && level.m_areaRoot != null)
                    {
                        // Each area collider is one breakable piece; MinedState checks them by
                        // index.
                        kind.Areas = level.m_areaRoot.GetComponentsInChildren<Collider>(true).Length;
                        kind.AreaHealth = level.m_health;
                    }
                }
                // The && chain stops early, so LocalBox runs only for prefabs that pass SolidKind.
                // For the rest, Min and Max keep their defaults and Solid is false.
                kind.Solid = prefab != null && SolidKind(prefab) && LocalBox(prefab, out kind.Min, out kind.Max);
                if (kind.Hazard && prefab != null)
                {
                    // Renderer bounds are taken relative to the prefab root, so Radius is the
                    // farthest horizontal reach of any renderer, never less than the initial 8.
                    foreach (Renderer node in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        Bounds bounds = node.bounds;
                        Vector3 offset = bounds.center - prefab.transform.position;
                        kind.Radius = Math.Max(kind.Radius, Math.Max(Math.Abs(offset.x) + bounds.extents.x, Math.Abs(offset.z) + bounds.extents.z));
                    }
                }
                Kinds.Add(id, kind);
            }
            Vector3 position = zdo.GetPosition();
            // Every zone with an object is recorded, even without a solid box, so boxes can be
            // cleared from zones that now hold none.
            if (Settings.LoadedTerrain.Value && Settings.RememberedWorld.Value)
            {
                long zone = Remembered.ZoneOf(position.x, position.z);
                ZonesRead.Add(zone);
                if (kind.Solid) PendingBoxes.Add(BoxOf(zdo, position, kind, zone));
            }
            // Ships are collected whatever the Vehicles setting is, since the ships list is
            // separate from the map marks.
            if (kind.Ship) PendingShips.Add(new KnownMark { Id = zdo.m_uid.ToString(), X = position.x, Z = position.z, Name = kind.Prefab, Kind = KnownMark.Vehicle });
            if (Settings.SpawnSafe.Value && kind.Safe)
                Pending.Add(new KnownMark { X = position.x, Z = position.z, Radius = kind.SafeRadius, Name = kind.Prefab, Kind = KnownMark.Area });
            if (Settings.Ore.Value && kind.Ore)
            {
                string name = kind.Name;
                // The metal is picked by name prefix in this order; any ore name not matched by an
                // earlier prefix is labelled Flametal.
                string ore = name.StartsWith("rock4_copper", StringComparison.Ordinal) || name.StartsWith("MineRock_Copper", StringComparison.Ordinal) ? "Copper"
                    : name.StartsWith("MineRock_Tin", StringComparison.Ordinal) || name == "Pickable_Tin" ? "Tin"
                    : name.StartsWith("silvervein", StringComparison.Ordinal) || name.StartsWith("rock3_silver", StringComparison.Ordinal) ? "Silver"
                    : name.StartsWith("MineRock_Obsidian", StringComparison.Ordinal) ? "Obsidian"
                    : name.StartsWith("mudpile", StringComparison.Ordinal) || name.StartsWith("MineRock_Iron", StringComparison.Ordinal) ? "Iron"
                    : "Flametal";
                int state = MinedState(zdo, kind);
                // Veins that are completely gone (state 2) get no mark. Partly mined ones are
                // labelled as such and flagged so Color dims them.
                if (state < 2) Pending.Add(new KnownMark { X = position.x, Z = position.z, Radius = 5, Name = ore + " deposit" + (state == 1 ? " (partly mined)" : ""), Subtype = ore, Kind = KnownMark.OreVein, Mined = state == 1 });
            }
            // The first matching category wins. Containers count only when their creator field is
            // non-zero and they are neither vehicles nor tombstones.
            int label = Settings.Beds.Value && kind.Bed ? KnownMark.Bed
                : Settings.Vehicles.Value && kind.Vehicle ? KnownMark.Vehicle
                : Settings.Tombstones.Value && kind.Tombstone ? KnownMark.Tombstone
                : Settings.Tamed.Value && kind.Tamed && zdo.GetBool("tamed", false) ? KnownMark.Tamed
                : Settings.Chests.Value && kind.Chest && !kind.Vehicle && !kind.Tombstone && zdo.GetLong("creator", 0L) != 0 ? KnownMark.Container : -1;
            if (label >= 0)
            {
                string description = Categories.Split(kind.Name);
                // Tamed animals show their given name; other marks show the owner name, when set.
                string owner = zdo.GetString(label == KnownMark.Tamed ? "TamedName" : "ownerName", "");
                if (!string.IsNullOrEmpty(owner)) description += " (" + owner + ")";
                Pending.Add(new KnownMark { X = position.x, Z = position.z, Radius = 5, Name = description, Kind = label,
                    Contents = Settings.Contents.Value && kind.Chest ? ReadContents(zdo, kind) : null });
            }
            // Hazards are gathered when the sea hazard layer is on or when the scan serves a
            // route.
            if (Settings.SeaHazards.Value || _route)
            {
                // A hazard counts only where the generated terrain lies below water level (30 if
                // no zone system exists), and where the Ashlands ocean gradient is non-negative or
                // z is beyond 7000.
                if (kind.Hazard && !kind.Ore && WorldGenerator.instance != null && (WorldGenerator.GetAshlandsOceanGradient(position.x, position.z) >= 0 || position.z > 7000)
                    && WorldGenerator.instance.GetHeight(position.x, position.z) < (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30))
                {
                    Vector3 scale = zdo.GetVec3("scale", Vector3.one);
                    // The footprint grows with the larger horizontal scale and adds clearance,
                    // then is clamped between the clearance and 120. For example, radius 10, scale
                    // 1.5 and clearance 4 give 19.
                    float radius = Mathf.Clamp(kind.Radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z)) + Settings.HazardClearance.Value, Settings.HazardClearance.Value, 120);
                    Pending.Add(new KnownMark { X = position.x, Z = position.z, Radius = radius, Name = kind.Name, Kind = KnownMark.Hazard });
                }
            }
        }

        // Something a route must go around rather than cross, remembered together with its shape
        // instead of just a footprint circle.
        private static bool SolidKind(GameObject prefab)
        {
            // Excludes items, characters, ships, carts, anything with a door, and pickables.
            return prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<Character>() == null
                && prefab.GetComponent<Ship>() == null && prefab.GetComponent<Vagon>() == null
                && prefab.GetComponentInChildren<Door>(true) == null && prefab.GetComponent<Pickable>() == null;
        }

        /// <summary>
        /// Builds one axis-aligned box, in the prefab root's local space, around every non-trigger
        /// box, sphere, capsule or mesh collider. Other collider types are ignored.
        /// </summary>
        private static bool LocalBox(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            // Starts the range inverted so the first corner sets both bounds.
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;
            bool any = false;
            Matrix4x4 worldToRoot = prefab.transform.worldToLocalMatrix;
            foreach (Collider entry in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (entry.isTrigger) continue;
                Vector3 centre, size;
                // Each shape is reduced to a centre and full size in its own local space. A
                // capsule's direction 0, 1 or 2 puts its height along x, y or z.
                if (entry is BoxCollider box) { centre = box.center; size = box.size; }
                else if (entry is SphereCollider sphere) { centre = sphere.center; size = Vector3.one * 2f * sphere.radius; }
                else if (entry is CapsuleCollider capsule)
                {
                    centre = capsule.center;
                    float width = 2f * capsule.radius;
                    size = capsule.direction == 0 ? new Vector3(capsule.height, width, width)
                        : capsule.direction == 1 ? new Vector3(width, capsule.height, width)
                        : new Vector3(width, width, capsule.height);
                }
                else if (entry is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    centre = mesh.sharedMesh.bounds.center;
                    size = mesh.sharedMesh.bounds.size;
                }
                else continue;
                // Maps the collider's local space into the root's local space through world space.
                Matrix4x4 toRoot = worldToRoot * entry.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 1, 2 and 4 of the corner index choose the sign on x, y and z; corner 5
                    // is (+x, -y, +z).
                    Vector3 local = centre + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = toRoot.MultiplyPoint3x4(local);
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                    any = true;
                }
            }
            // Tiny colliders are usually markers or labels, and a shape this small would only enter
            // the map as a wall nothing can meaningfully route past or under.
            return any && max.y - min.y >= 0.4f && (max.x - min.x >= 0.3f || max.z - min.z >= 0.3f)
                && max.x - min.x <= 24 && max.z - min.z <= 24;
        }

        /// <summary>
        /// Scales the cached local box by the object's absolute scale, offsets its centre by the
        /// object's rotation, and keeps only yaw: heading comes from the rotated x axis projected
        /// onto the ground. Bottom and Top are the centre height plus or minus the scaled half
        /// height.
        /// </summary>
        private static Remembered.Box BoxOf(ZDO zdo, Vector3 position, Kind kind, long zone)
        {
            Quaternion rotation = zdo.GetRotation();
            Vector3 scale = zdo.GetVec3("scale", Vector3.one);
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            Vector3 centre = position + rotation * Vector3.Scale((kind.Min + kind.Max) * 0.5f, scale);
            Vector3 half = Vector3.Scale((kind.Max - kind.Min) * 0.5f, scale);
            Vector3 axis = rotation * Vector3.right;
            float length = Mathf.Sqrt(axis.x * axis.x + axis.z * axis.z);
            // If the rotated x axis points almost straight up or down, the projection is unusable,
            // so the box is left unrotated.
            if (length < 0.01f) { axis = Vector3.right; length = 1; }
            return new Remembered.Box { X = centre.x, Z = centre.z, Cos = axis.x / length, Sin = axis.z / length,
                HalfX = half.x, HalfZ = half.z, Bottom = centre.y - half.y, Top = centre.y + half.y, Zone = zone };
        }

        // Whether the vein has been broken into: 0 untouched, 1 partly mined, 2 gone.
        private static int MinedState(ZDO zdo, Kind kind)
        {
            // Pickable ore has only two states: picked means gone.
            if (kind.Pickable) return zdo.GetBool(ZDOVars.s_picked, false) ? 2 : 0;
            if (kind.Rock5)
            {
                // The stored health is a base64 package holding an area count followed by one
                // float per area. An empty value means no damage has been recorded yet.
                string raw = zdo.GetString(ZDOVars.s_health, "");
                if (string.IsNullOrEmpty(raw)) return kind.Fractured ? 1 : 0;
                try
                {
                    ZPackage package = new ZPackage(Convert.FromBase64String(raw));
                    int areas = package.ReadInt(), gone = 0;
                    for (int i = 0; i < areas; i++) if (package.ReadSingle() <= 0) gone++;
                    // With 3 areas, one at zero gives 1 and all three at zero give 2. A package
                    // reporting zero areas can give at most 1.
                    return areas > 0 && gone >= areas ? 2 : gone > 0 || kind.Fractured ? 1 : 0;
                }
                catch { return kind.Fractured ? 1 : 0; }
            }
            if (kind.Areas > 0)
            {
                int gone = 0;
                // Each area's health is read from "Health0", "Health1" and so on, defaulting to
                // the prefab health when the area has not been hit.
                for (int i = 0; i < kind.Areas; i++) if (zdo.GetFloat("Health" + i, kind.AreaHealth) <= 0) gone++;
                return gone >= kind.Areas ? 2 : gone > 0 ? 1 : 0;
            }
            return kind.Fractured ? 1 : 0;
        }

        private static string Localize(string text)
        {
            // Only strings containing a $ token are sent to localization. Null becomes an empty
            // string.
            if (string.IsNullOrEmpty(text) || !text.Contains("$")) return text ?? "";
            try { return Localization.instance.Localize(text); }
            catch { return text.TrimStart('$').Replace('_', ' '); }
        }

        private static string ReadContents(ZDO zdo, Kind kind)
        {
            // Returns a comma-separated list such as "Wood x20, Stone x5", "Empty" for a readable
            // inventory with no items, or "Contents unavailable" when there is no data, no item
            // database, or a read fails.
            string raw = zdo.GetString("items", "");
            if (string.IsNullOrEmpty(raw) || ObjectDB.instance == null) return "Contents unavailable";
            try
            {
                List<string> found = new List<string>();
                ZPackage package = new ZPackage(raw);
                int version = package.ReadInt();
                // Version 108 and later hold a ushort item count followed by items read with
                // ItemData.Load. The pair it returns gives the key for the prefab lookup and the
                // item data with its stack.
                if (version >= 108)
                {
                    int count = package.ReadUShort();
                    for (int i = 0; i < count; i++)
                    {
                        var item = ItemDrop.ItemData.Load(package, (global::Version.Item)version);
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(item.Item1);
                        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        found.Add((drop != null ? Localize(drop.m_itemData.m_shared.m_name) : "Unknown item " + item.Item1) + " x" + item.Item2.m_stack);
                    }
                }
                else
                {
                    // Older formats are loaded into a scratch inventory with the container's own
                    // grid size, which is why Kind keeps Width and Height.
                    Inventory inventory = new Inventory("ValheimNavigator read only", null, kind.Width, kind.Height);
                    inventory.Load(new ZPackage(raw));
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                        found.Add(Localize(item.m_shared.m_name) + " x" + item.m_stack);
                }
                return found.Count == 0 ? "Empty" : string.Join(", ", found);
            }
            catch { return "Contents unavailable"; }
        }

        /// <summary>
        /// Tests against the live obstacle buckets from the last completed scan.
        /// </summary>
        internal static bool Blocked(float x, float z) => BlockedIn(Obstacles, x, z);

        // Taken on the game thread, for route workers to test against while the scan goes on.
        internal static Dictionary<long, List<KnownMark>> ObstacleCopy() => new Dictionary<long, List<KnownMark>>(Obstacles);

        /// <summary>
        /// Checks the point's cell and its eight neighbours. Read clamps hazard radii to 120 unless
        /// the clearance setting is larger, which keeps a circle within one cell of its centre's
        /// cell. A point exactly on a circle's edge is not blocked.
        /// </summary>
        internal static bool BlockedIn(Dictionary<long, List<KnownMark>> obstacles, float x, float z)
        {
            int cellX = (int)Math.Floor(x / 256.0), cellZ = (int)Math.Floor(z / 256.0);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    List<KnownMark> bucket;
                    if (!obstacles.TryGetValue(Key(cellX + dx, cellZ + dz), out bucket)) continue;
                    foreach (KnownMark mark in bucket)
                    {
                        float sx = mark.X - x, sz = mark.Z - z;
                        if (sx * sx + sz * sz < mark.Radius * mark.Radius) return true;
                    }
                }
            return false;
        }
    }
}
