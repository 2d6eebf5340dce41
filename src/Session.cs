using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimNavigator;

/// <summary>
/// A session is one world the player loaded.
/// The done marks file and the index belong to it and are dropped
/// when the world changes or is left.
/// </summary>
internal static class Session
{
    /// <summary>
    /// The world check runs at most once a second instead of every frame.
    /// </summary>
    private const float PollSeconds = 1f;

    /// <summary>
    /// Null until a build finishes; Ready rests only on this field.
    /// </summary>
    internal static List<Entry> Entries;
    internal static Dictionary<string, KindData> Kinds = new Dictionary<string, KindData>();
    internal static double BuildMilliseconds;
    internal static double WorstSliceMilliseconds;
    internal static DoneStore Store;
    internal static List<string> Unclassified = new List<string>();
    internal static Found Last;
    internal static Entry LastDone;
    internal static string Problem;

    /// The kinds that were searched this world.
    internal static readonly HashSet<string> Tracked = new HashSet<string>();

    /// Changes when the world changes and whenever the list of locations is
    /// replaced or taken over. Whoever keeps a copy of the entries compares with this.
    internal static int Version;

    private static IndexBuilder _builder;
    private static string _world;
    private static ZoneSystem _zone;
    private static long _uid;
    /// <summary>
    /// Taken when a local build starts, so EnsureFresh can notice that the game's location set
    /// changed under the same world.
    /// </summary>
    private static string _signature = "";
    /// <summary>
    /// Reset puts this back to -1, so a new world looks at the sync version afresh.
    /// </summary>
    private static int _remoteVersion = -1;
    /// <summary>
    /// Path of the done marks file named without the seed; it is used once, in Finish, and then
    /// cleared.
    /// </summary>
    private static string _legacy;
    private static float _poll;
    private static float _arrival;
    private static int _slices;
    private static System.Func<Minimap, Vector3, bool> _explored;

    internal static bool Ready => Entries != null;

    /// A world is loaded and game locations are generated.
    internal static bool Active => _zone != null;

    /// Shown where the list of kinds normally is.
    internal static string Status
    {
        get
        {
            if (Ready) return "World search is ready.";
            if (Building) return "Building the location list.";
            return Problem ?? "Load a world first.";
        }
    }

    internal static bool Building => _builder != null;

    internal static void Tick(float dt)
    {
        // When the plugin is off, polling, building and auto marking all stop, and a build in
        // progress waits.
        if (!Plugin.Enabled.Value) return;

        // The index is built across frames, one slice per tick, each slice within
        // SliceMilliseconds.
        if (_builder != null) Slice();

        _poll += dt;
        if (_poll >= PollSeconds)
        {
            _poll = 0f;
            Poll();
        }

        _arrival += dt;

        if (_arrival >= Settings.ArrivalSeconds.Value)
        {
            _arrival = 0f;
            if (Settings.AutoMark.Value)
            {
                var marked = AutoMark(Plugin.AutoMarkMeters.Value);

                if (marked > 0 && Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo($"auto mark, {marked} locations done");
            }
        }
    }

    /// <summary>
    /// A dedicated server loads nothing of the world, so the client side of the
    /// index comes from the locations the server sent, which only works if the
    /// world is the same one on both sides. Single player and the host read the
    /// world themselves.
    /// </summary>
    private static void Poll()
    {
        var zone = ZoneSystem.instance;

        // No zone system means the world was left. Teardown only runs when something is still
        // held, and Reset leaves nothing held, so this happens once.
        if (zone == null)
        {
            if (Ready || Building || _world != null)
            {
                Panel.Find?.WorldChanged();
                Reset();
                Navigator.Clear();
                Portals.Forget();
                KnownWorld.Forget();
            }

            return;
        }

        // Nothing is checked or built until a local player exists.
        if (Player.m_localPlayer == null) return;

        var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
        var uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

        // A new uid under the same name counts as a new world, so a name loaded again with another
        // seed gets its own store.
        if (zone != _zone || uid != _uid || world != _world)
        {
            // On the first world there is nothing to clear in the other parts yet.
            if (_zone != null)
            {
                Panel.Find?.WorldChanged();
                Navigator.Clear();
                Portals.Forget();
                KnownWorld.Forget();
            }

            // Reset clears the world fields, so they are set only after it.
            Reset();
            _zone = zone;
            _world = world;
            _uid = uid;

            var folder = Path.Combine(Paths.ConfigPath, "ValheimNavigator");
            var done = DoneStore.FileFor(folder, world, uid);
            Store = new DoneStore(done);
            // The old file is taken over only when this world has a uid, its seed named file does
            // not exist yet, and the name only file does.
            _legacy = uid != 0 && !File.Exists(done) && File.Exists(DoneStore.FileFor(folder, world))
                ? DoneStore.FileFor(folder, world)
                : null;
            Version++;
        }

        // A client that is not the server never builds from its own world; it only takes the list
        // the server sent.
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            if (WorldSync.Version != _remoteVersion)
            {
                _remoteVersion = WorldSync.Version;

                // The server list is used only when it is for this world's uid; otherwise a list
                // kept from earlier is dropped.
                if (WorldSync.World == uid && WorldSync.Locations != null) Begin(WorldSync.Locations);
                else if (Ready || Building)
                {
                    Entries = null;
                    Kinds = new Dictionary<string, KindData>();
                    _builder = null;
                    Version++;
                }
            }

            Problem = WorldSync.Status;

            return;
        }

        // The host and single player build once per world; later changes are caught by
        // EnsureFresh.
        if (Ready || Building) return;

        if (!zone.LocationsGenerated)
        {
            Problem = "World locations are still being generated. Pins and manual routes are available.";

            return;
        }

        Start(world, zone);
    }

    private static void Reset()
    {
        // Version is not raised here; the world change branch raises it after the new store is
        // set.
        Entries = null;
        Kinds = new Dictionary<string, KindData>();
        _builder = null;
        _signature = "";
        _world = null;
        _zone = null;
        _uid = 0;
        _remoteVersion = -1;
        Store = null;
        Last = null;
        LastDone = null;
        Tracked.Clear();
        Problem = null;
    }

    private static void Start(string world, ZoneSystem zone)
    {
        // Null when the game has no location list to read.
        var raw = LocationIndex.FromGame();

        if (raw == null)
        {
            Problem = "World locations are not available. Pins and manual routes are available.";

            return;
        }

        _world = world;
        _zone = zone;
        _signature = LocationIndex.Signature();

        Begin(raw);
    }

    /// <summary>
    /// Replaces any build in progress and starts the timing counters from zero.
    /// </summary>
    private static void Begin(List<Raw> raw)
    {
        _builder = new IndexBuilder(raw);
        BuildMilliseconds = 0;
        WorstSliceMilliseconds = 0;
        _slices = 0;
    }

    private static void Slice()
    {
        var watch = Stopwatch.StartNew();

        _builder.Step(Settings.SliceMilliseconds.Value);

        var ms = watch.Elapsed.TotalMilliseconds;
        BuildMilliseconds += ms;
        _slices++;

        if (ms > WorstSliceMilliseconds) WorstSliceMilliseconds = ms;
        if (_builder.Finished) Finish();
    }

    private static void Finish()
    {
        var entries = _builder.Entries;

        // The old marks are imported before the done flags are read from the store, so they count
        // at once.
        if (_legacy != null)
        {
            // The done marks file that was used before the file had the seed in the name.
            // It belongs to this world, so the marks in it are taken instead of lost.
            var imported = Store.ImportLegacy(_legacy, entries);

            if (imported > 0) Plugin.Log.LogInfo($"done marks taken over from the old world name file, {imported} locations");

            _legacy = null;
        }

        // Group done counts are raised here, once for each entry the store holds.
        foreach (var entry in entries)
        {
            entry.Done = Store.Contains(entry);
            if (entry.Done) entry.Group.Done++;
        }

        Unclassified = new List<string>(_builder.Other);
        // Ordinal order keeps the list the same whatever the culture.
        Unclassified.Sort(System.StringComparer.Ordinal);

        Kinds = _builder.Kinds;
        // The kinds are bound before Entries is set, so Ready is never true with unbound kinds.
        Settings.BindKinds(Kinds.Values);
        Entries = entries;
        _builder = null;
        Problem = null;
        // A rebuild of the same world keeps the last search and mark on the rebuilt entries; a new
        // world's Reset already cleared both.
        Entry Rebuilt(Entry old) => old == null ? null : entries.Find(e => e.Key == old.Key);
        LastDone = Rebuilt(LastDone);
        if (Last != null && (Last.Entry = Rebuilt(Last.Entry)) == null) Last = null;
        Version++;

        if (Plugin.LogCounters.Value)
            Plugin.Log.LogInfo($"index ready, {entries.Count} locations in {Kinds.Count} kinds, " +
                               $"{_slices} slices, {BuildMilliseconds:F1} ms in all, worst slice {WorstSliceMilliseconds:F2} ms, " +
                               $"{Unclassified.Count} prefabs without a category");
    }

    /// <summary>
    /// On a dedicated server the locations come as messages, which can land in any
    /// order, so the joined list has to notice changes instead of waiting for the
    /// sender to redo them.
    /// On the local world a new seed with the same name has to be noticed too,
    /// which happens when the same name is loaded again after going back to the menu.
    /// Called when the panel opens and when a route is planned, so the right list is
    /// used even if a change already arrived earlier.
    /// </summary>
    internal static void EnsureFresh()
    {
        // On a client the list can only change through the server, so a poll is all that is
        // needed.
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            Poll();

            return;
        }

        if (Building) return;

        if (!Ready)
        {
            Poll();

            return;
        }

        var zone = ZoneSystem.instance;

        // A changed signature rebuilds the index for the same world; the store is kept, so done
        // marks survive the rebuild.
        if (zone != null && LocationIndex.Signature() != _signature) Start(_world, zone);
    }

    /// <summary>
    /// Forces the whole of it built right now instead of across frames, for
    /// code that needs every location at the moment it is called.
    /// </summary>
    internal static bool BuildNow()
    {
        EnsureFresh();

        if (Building)
            while (_builder != null)
            {
                // Slice times each step, as the counters need, and its last step calls Finish,
                // which clears the builder.
                Slice();
            }

        return Ready;
    }

    /// <summary>
    /// Takes over the locations of a world that was discovered before this
    /// version named its data files with the seed.
    /// </summary>
    internal static int ImportLegacy()
    {
        // Without a uid the current file has no seed in its name, so there is nothing to import.
        if (!Ready || Store == null || _uid == 0) return 0;

        var folder = Path.Combine(Paths.ConfigPath, "ValheimNavigator");
        var imported = Store.ImportLegacy(DoneStore.FileFor(folder, _world), Entries);

        // Import can change the flag on any entry, so every kind is counted again from the store.
        foreach (var kind in Kinds.Values)
        {
            kind.Done = 0;

            foreach (var entry in kind.Items)
            {
                entry.Done = Store.Contains(entry);
                if (entry.Done) kind.Done++;
            }
        }

        Version++;
        Layers.Dirty();

        return imported;
    }

    internal static Vector3? PlayerPosition()
    {
        var player = Player.m_localPlayer;

        return player != null ? player.transform.position : null;
    }

    internal static bool ExploredAt(float x, float z)
    {
        var mm = Minimap.instance;

        // Without a minimap nothing counts as unexplored.
        if (mm == null) return true;

        var fog = DetailOverlay.FogData;
        var side = DetailOverlay.DataSide;

        // Fog of war lives in pixels around the centre of the map.
        if (DetailOverlay.FogReady && fog != null && side > 0 && fog.Length == side * side)
        {
            // Example: with a pixel size of 12 and a side of 256, x = -600 gives -50 + 128, pixel
            // 78.
            var px = (int)(x / mm.m_pixelSize + side / 2f);
            var pz = (int)(z / mm.m_pixelSize + side / 2f);

            // Outside the fog map counts as unexplored.
            if (px < 0 || pz < 0 || px >= side || pz >= side) return false;

            return fog[pz * side + px] == 0;
        }

        // The delegate to the game's IsExplored is made once and shared with Explored.
        _explored ??= AccessTools.MethodDelegate<System.Func<Minimap, Vector3, bool>>(
            AccessTools.Method(typeof(Minimap), "IsExplored"));

        return _explored(mm, new Vector3(x, 0, z));
    }

    private static bool Explored(Entry entry)
    {
        var mm = Minimap.instance;

        if (mm == null) return true;

        _explored ??= AccessTools.MethodDelegate<System.Func<Minimap, Vector3, bool>>(
            AccessTools.Method(typeof(Minimap), "IsExplored"));

        return _explored(mm, new Vector3(entry.X, entry.Y, entry.Z));
    }

    /// <summary>
    /// One operation from the player to the nearest not done location.
    /// It does not touch the map what so ever.
    /// </summary>
    internal static Found Find(KindData kind)
    {
        var player = PlayerPosition();

        if (player == null)
        {
            Last = null;

            return null;
        }

        // The kind is tracked even when no location is found, so auto marking watches it from now
        // on.
        Tracked.Add(kind.Key);
        System.Func<Entry, bool> skip;

        // Explorer mode skips what is outside its area; otherwise skip stays null when unexplored
        // locations may be found.
        if (Settings.Explorer) skip = e => !ExplorerArea.Visible(e.X, e.Z);
        else skip = Settings.FindsUnexplored ? null : e => !Explored(e);

        Last = Nearest.Find(kind.Items, player.Value.x, player.Value.z, skip);

        return Last;
    }

    internal static bool Mark(Entry entry)
    {
        // The flag and count change only when the store changed, so the group count stays equal to
        // the marked entries.
        if (Store == null || !Store.Mark(entry)) return false;

        entry.Done = true;
        Layers.Dirty();
        entry.Group.Done++;

        return true;
    }

    internal static bool Unmark(Entry entry)
    {
        if (Store == null || !Store.Unmark(entry)) return false;

        entry.Done = false;
        Layers.Dirty();
        entry.Group.Done--;

        return true;
    }

    /// <summary>
    /// Marks the current target and walks to the next one.
    /// </summary>
    internal static Found MarkDoneAndNext()
    {
        if (Last == null) return null;

        var entry = Last.Entry;

        // LastDone is set only when this call added the mark, so Undo never removes a mark that
        // was already there.
        if (Mark(entry)) LastDone = entry;

        return Find(entry.Group);
    }

    internal static bool Undo()
    {
        if (LastDone == null) return false;

        Unmark(LastDone);
        // Cleared so the same mark cannot be undone twice.
        LastDone = null;

        return true;
    }

    internal static int Reset(KindData kind)
    {
        Last = null;
        var removed = Store.Reset(kind.Items);

        foreach (var entry in kind.Items) entry.Done = false;

        kind.Done = 0;
        Layers.Dirty();

        return removed;
    }

    /// <summary>
    /// Marks every not done location within the given distance as done,
    /// for the kinds whose category allows auto marking.
    /// </summary>
    internal static int MarkNear(float x, float z, float meters)
    {
        if (!Ready || Store == null || meters <= 0) return 0;

        // Distances are compared squared, so 20 meters is compared against 400.
        var range = meters * meters;
        var marked = 0;

        foreach (var kind in Kinds.Values)
            if (Settings.AutoMarkFor(kind.Category))
                foreach (var entry in kind.Items)
                    if (!entry.Done)
                    {
                        // Only horizontal distance counts; height is ignored.
                        var dx = entry.X - x;
                        var dz = entry.Z - z;

                        if (dx * dx + dz * dz <= range && Mark(entry)) marked++;
                    }

        return marked;
    }

    /// <summary>
    /// Walking near a location marks it done on its own, for the kinds searched
    /// this world, without opening the map.
    /// </summary>
    internal static int AutoMark(float meters)
    {
        var player = PlayerPosition();

        // With nothing searched in this world there is nothing to watch.
        if (player == null || !Ready || Store == null || meters <= 0 || Tracked.Count == 0) return 0;

        var range = meters * meters;
        var marked = 0;

        foreach (var name in Tracked)
        {
            // A tracked kind can be missing from a rebuilt index, and is skipped then.
            if (!Kinds.TryGetValue(name, out var kind)) continue;
            if (!Settings.AutoMarkFor(kind.Category)) continue;

            var items = kind.Items;

            for (var n = 0; n < items.Count; n++)
            {
                var entry = items[n];
                if (entry.Done) continue;

                var dx = entry.X - player.Value.x;
                var dz = entry.Z - player.Value.z;

                if (dx * dx + dz * dz <= range && Mark(entry)) marked++;
            }
        }

        return marked;
    }
}
