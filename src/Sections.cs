using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimNavigator;

/// <summary>
/// The settings file is sorted by where a setting is used, which is the same
/// order all over the mod, and each section has a number in its name so the
/// order follows the numbers instead of being alphabetical.
/// </summary>
internal static class Sections
{
    /// <summary>
    /// Two digits keep the sort order right beyond nine sections.
    /// </summary>
    internal const string General = "01 - General";
    internal const string MapMode = "02 - Map mode";
    internal const string MapView = "03 - Map view";
    internal const string Markers = "04 - Markers";
    internal const string KnownWorld = "05 - Known world";
    internal const string Portals = "06 - Portals";
    internal const string Routes = "07 - Routes";
    internal const string Multiplayer = "08 - Multiplayer";
    internal const string Performance = "09 - Performance";
    internal const string Debug = "10 - Debug";
    internal const string OreTypes = "11 - Ore types";
    internal const string AutoMark = "12 - Auto mark";
    internal const string LayerKinds = "13 - Layer kinds";

    /// <summary>
    /// The plain section names an older version wrote, with the numbered
    /// section each of them moves to.
    /// </summary>
    internal static readonly Dictionary<string, string> Old = new Dictionary<string, string>
    {
        { "General", General },
        { "Panel", General },
        { "Overview", MapMode },
        { "Search", MapMode },
        { "Terrain", MapView },
        { "Sailing", MapView },
        { "Layers", Markers },
        { "Pins", Markers },
        { "Done", Markers },
        { "Known world", KnownWorld },
        { "Portals", Portals },
        { "Navigator", Routes },
        { "Multiplayer", Multiplayer },
        { "Performance", Performance },
        { "Debug", Debug },
        { "Ore types", OreTypes },
        { "Auto mark", AutoMark },
        { "Layer kinds", LayerKinds },
    };

    /// <summary>
    /// Single settings that moved out of the section they all shared.
    /// </summary>
    internal static readonly Dictionary<string, string> OldKeys = new Dictionary<string, string>
    {
        { "Overview.MinimapTerrain", MapView },
        { "Sailing.SeaHazards", KnownWorld },
    };

    /// <summary>
    /// Moves the values of settings that an older version wrote under a plain
    /// section name, which BepInEx kept under OrphanedEntries instead of
    /// deleting, to the section their setting has now.
    /// It reads and removes the entry itself because ConfigFile.Bind would
    /// delete it as soon as the renamed setting is bound.
    /// Returns how many entries were moved, or -1 when the dictionary could
    /// not be read, which happens when a future BepInEx renames it, and then
    /// the settings are back at their defaults.
    /// </summary>
    internal static int MoveOld(ConfigFile config)
    {
        // OrphanedEntries is not public, so it is read through reflection.
        var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
            .GetValue(config, null)
            as Dictionary<ConfigDefinition, string>;

        if (orphans == null)
        {
            Plugin.Log?.LogWarning("the settings of an older version could not be read, they are back at their defaults");

            return -1;
        }

        var moved = 0;

        // The keys are copied because entries are removed and added inside the loop.
        foreach (var definition in new List<ConfigDefinition>(orphans.Keys))
        {
            // Only plain old names are moved; numbered sections are not in Old, so a second run
            // moves nothing.
            if (!Old.TryGetValue(definition.Section, out var section)) continue;

            // Looked up by old section and key; "Sailing.SeaHazards" goes to Known world instead
            // of Map view.
            if (OldKeys.TryGetValue(definition.Section + "." + definition.Key, out var renamed)) section = renamed;

            var value = orphans[definition];
            orphans.Remove(definition);

            // The key keeps its name; only the section changes.
            var target = new ConfigDefinition(section, definition.Key);

            // The new section wins when it already has a copy of its own.
            if (!orphans.ContainsKey(target)) orphans[target] = value;

            // Counted even when the new section already held a value and the old one was dropped.
            moved++;
        }

        if (moved > 0) Plugin.Log?.LogInfo($"settings moved to the numbered sections: {moved} with their values");

        return moved;
    }
}
