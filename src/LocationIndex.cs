using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimNavigator;

// One location as the game lists it, before it is classified.
internal sealed class Raw
{
  internal string Prefab;
  internal bool Unique;
  internal float X;
  internal float Y;
  internal float Z;
  internal bool Placed;
  internal string Biome;
}

internal sealed class Entry
{
  internal string Prefab;
  internal string Kind;
  internal string Category;
  internal string Biome;
  internal float X;
  internal float Y;
  internal float Z;
  internal bool Placed;
  // A unique location not placed this world, but there is still somewhere
  // in the world it could be: shown with a candidate count only.
  internal bool Possible;
  internal int Candidates;
  internal bool Done;
  internal KindData Group;

  // Prefab and rounded position: two rows for the same place share a key.
  internal string Key => Prefab + "\t" + (int)Math.Round(X) + "\t" + (int)Math.Round(Z);
}

// One kind of location with everything that searches against it. All the
// places of a kind share this, so the rows of a category can be tested one
// kind at a time.
internal sealed class KindData
{
  internal string Key;
  internal string Category;
  internal string Kind;
  internal string Words;
  internal int Done;
  internal readonly List<Entry> Items = [];
  // Every prefab this kind covers.
  internal readonly HashSet<string> Prefabs = new(StringComparer.OrdinalIgnoreCase);
  private readonly HashSet<string> _seen = [];

  internal void Know(string word)
  {
    // _seen is case-sensitive, so words that differ only in case are each appended.
    if (!string.IsNullOrEmpty(word) && _seen.Add(word))
      Words += " " + word.ToLowerInvariant();
  }
}

internal sealed class IndexBuilder
{
  private readonly List<Raw> _raw;
  private int _next;
  private readonly HashSet<string> _placedUnique = [];
  private readonly Dictionary<string, int> _candidates = [];
  private readonly Dictionary<string, KindData> _byPrefab = [];
  internal readonly List<Entry> Entries;
  internal readonly Dictionary<string, KindData> Kinds = [];
  // Prefabs no rule recognised.
  internal readonly HashSet<string> Other = [];

  internal IndexBuilder(List<Raw> raw)
  {
    _raw = raw;
    Entries = new List<Entry>(raw.Count);
    // All placed unique prefabs are collected first, so the candidate counts below do not depend
    // on row order.
    foreach (Raw r in raw)
      if (r.Unique && r.Placed)
        _placedUnique.Add(r.Prefab);
    foreach (Raw r in raw)
      if (r.Unique && !_placedUnique.Contains(r.Prefab))
        _candidates[r.Prefab] = _candidates.TryGetValue(r.Prefab, out int c) ? c + 1 : 1;
  }

  internal bool Finished => _next >= _raw.Count;
  internal int Total => _raw.Count;

  // Classify up to `milliseconds` of entries and return; the caller gets a
  // sliver of every frame until the list is complete.
  internal void Step(double milliseconds)
  {
    var timer = System.Diagnostics.Stopwatch.StartNew();
    while (_next < _raw.Count)
    {
      Add(_raw[_next++]);
      // The clock is read every 64 entries only.
      if ((_next & 63) == 0 && timer.Elapsed.TotalMilliseconds >= milliseconds)
        break;
    }
  }

  private KindData GroupOf(string prefab)
  {
    // Classify runs once per prefab; later rows reuse the group.
    if (_byPrefab.TryGetValue(prefab, out KindData known))
      return known;
    Categories.Classify(prefab, out string category, out string kind);
    if (category == "other")
      Other.Add(prefab);
    string key = category + "|" + kind;
    if (!Kinds.TryGetValue(key, out KindData group))
    {
      group = new KindData
      {
        Key = key,
        Category = category,
        Kind = kind,
        Words = (kind + " " + category + " " + Categories.Titles[category]).ToLowerInvariant(),
      };
      Kinds[key] = group;
    }
    group.Know(prefab);
    group.Prefabs.Add(prefab);
    _byPrefab[prefab] = group;
    return group;
  }

  private void Add(Raw r)
  {
    // A unique prefab with a placed row keeps only its placed rows. Its unplaced rows are dropped.
    bool dropped = r.Unique && _placedUnique.Contains(r.Prefab);
    if (dropped && !r.Placed)
      return;
    KindData group = GroupOf(r.Prefab);
    group.Know(r.Biome);
    // For example, a unique prefab with three unplaced rows and none placed gives three possible
    // entries, each with Candidates 3.
    bool possible = r.Unique && !dropped;
    var entry = new Entry
    {
      Prefab = r.Prefab,
      Kind = group.Kind,
      Category = group.Category,
      Biome = r.Biome,
      X = r.X,
      Y = r.Y,
      Z = r.Z,
      Placed = r.Placed,
      Possible = possible,
      Candidates = possible ? _candidates[r.Prefab] : 0,
      Group = group,
    };
    group.Items.Add(entry);
    Entries.Add(entry);
  }
}

internal static class LocationIndex
{
  internal static List<Entry> Build(IEnumerable<Raw> raw, out List<string> unclassified)
  {
    var builder = new IndexBuilder([.. raw]);
    // With an unbounded budget, a single call classifies the whole list.
    builder.Step(double.MaxValue);
    unclassified = [.. builder.Other.OrderBy(p => p, StringComparer.Ordinal)];
    return builder.Entries;
  }

  internal static List<Raw> FromGame()
  {
    ZoneSystem system = ZoneSystem.instance;
    if (system == null)
      return null;
    var result = new List<Raw>();
    foreach (ZoneSystem.LocationInstance loc in system.GetLocationList())
    {
      if (loc.m_location == null)
        continue;
      result.Add(new Raw
      {
        Prefab = loc.m_location.m_prefabName,
        Unique = loc.m_location.m_unique,
        X = loc.m_position.x,
        Y = loc.m_position.y,
        Z = loc.m_position.z,
        Placed = loc.m_placed,
        Biome = loc.m_location.m_biome.ToString(),
      });
    }
    return result;
  }

  // Count and placement count: enough to notice a new world or a discovery
  // without comparing hundreds of entries every second.
  internal static string Signature()
  {
    ZoneSystem system = ZoneSystem.instance;
    if (system == null)
      return "";
    int total = 0;
    int placed = 0;
    foreach (ZoneSystem.LocationInstance location in system.GetLocationList())
    {
      total++;
      if (location.m_placed)
        placed++;
    }
    // For example, "500|37". Without a ZoneSystem the result is empty.
    return total + "|" + placed;
  }
}
