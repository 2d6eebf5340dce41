/*
 * Turns the game's location list into entries grouped by category and kind. FromGame copies each
 * location instance into a Raw record. IndexBuilder then classifies each prefab once, files its
 * entries under a shared KindData with searchable words, and marks the unplaced copies of unique
 * locations as candidates with a count. Step spreads this work over calls, and LocationIndex.Build
 * runs it all at once. Signature gives a short count string that changes when locations are added
 * or placed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ValheimNavigator
{
    // One location as the index sees it, named and grouped.
    sealed class Entry
    {
        internal string Prefab;
        internal string Kind;
        internal string Category;
        internal string Biome;
        internal float X, Y, Z;
        internal bool Placed;
        internal bool Possible;
        internal int Candidates;
        internal bool Done;
        internal KindData Group;

        /// <summary>
        /// Rounds X and Z to whole units; X 12.4 and Z -40.6 give the prefab, then "12" and "-41",
        /// separated by tabs.
        /// </summary>
        internal string Key => Prefab + "\t" + (int)Math.Round(X) + "\t" + (int)Math.Round(Z);
    }

    // A category and kind with the locations that belong to it.
    sealed class KindData
    {
        internal string Key, Category, Kind;
        internal readonly List<Entry> Items = new List<Entry>();
        internal readonly HashSet<string> Prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal string Words;      // one haystack instead of five per location
        internal int Done;

        readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Ignores null, empty and already seen words; the check is case-sensitive, but the
        /// appended copy is lowercased.
        /// </summary>
        internal void Know(string word)
        {
            if (string.IsNullOrEmpty(word) || !_seen.Add(word)) return;
            Words = Words + " " + word.ToLowerInvariant();
        }
    }

    // Builds the index a few milliseconds at a time.
    sealed class IndexBuilder
    {
        readonly List<Raw> _raw;
        int _next;
        readonly HashSet<string> _placedUnique = new HashSet<string>();
        readonly Dictionary<string, int> _candidates = new Dictionary<string, int>();
        readonly Dictionary<string, KindData> _byPrefab = new Dictionary<string, KindData>(StringComparer.Ordinal);

        internal readonly Dictionary<string, KindData> Kinds = new Dictionary<string, KindData>();
        internal readonly List<Entry> Entries;
        internal readonly HashSet<string> Other = new HashSet<string>();

        // A unique location that is already placed leaves its other entries out; until then every
        // entry of it counts as one of its candidates.
        internal IndexBuilder(List<Raw> raw)
        {
            _raw = raw;
            Entries = new List<Entry>(raw.Count);
            // All placed unique prefabs are gathered before any counting, so the second loop knows
            // for every entry whether any copy of its prefab is placed, whatever the list order.
            foreach (Raw r in raw) if (r.Unique && r.Placed) _placedUnique.Add(r.Prefab);
            foreach (Raw r in raw)
            {
                if (!r.Unique || _placedUnique.Contains(r.Prefab)) continue;
                // A missing prefab leaves c at 0; a unique prefab with three unplaced entries and
                // no placed one ends at 3.
                _candidates.TryGetValue(r.Prefab, out int c);
                _candidates[r.Prefab] = c + 1;
            }
        }

        internal bool Finished => _next >= _raw.Count;
        internal int Total => _raw.Count;

        internal void Step(double milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (_next < _raw.Count)
            {
                Add(_raw[_next++]);
                // The clock is read only after every 64 entries, so each call adds at least 64
                // entries while any remain.
                if ((_next & 63) == 0 && clock.Elapsed.TotalMilliseconds >= milliseconds) break;
            }
        }

        /// <summary>
        /// Classifies each prefab once and caches its group by exact name. Categories.Titles must
        /// hold every category that Classify returns.
        /// </summary>
        KindData GroupOf(string prefab)
        {
            if (_byPrefab.TryGetValue(prefab, out KindData hit)) return hit;
            Categories.Classify(prefab, out string category, out string kind);
            if (category == "other") Other.Add(prefab);
            string key = category + "|" + kind;
            if (!Kinds.TryGetValue(key, out KindData group))
            {
                group = new KindData { Key = key, Category = category, Kind = kind, Words = (kind + " " + category + " " + Categories.Titles[category]).ToLowerInvariant() };
                Kinds[key] = group;
            }
            group.Know(prefab);
            group.Prefabs.Add(prefab);
            _byPrefab[prefab] = group;
            return group;
        }

        void Add(Raw r)
        {
            // For a unique prefab with a placed copy, unplaced copies are dropped and the placed
            // one is kept, but not as a candidate.
            bool ghost = r.Unique && _placedUnique.Contains(r.Prefab);
            if (ghost && !r.Placed) return;
            KindData group = GroupOf(r.Prefab);
            group.Know(r.Biome);
            bool candidate = r.Unique && !ghost;
            var entry = new Entry
            {
                Prefab = r.Prefab,
                Kind = group.Kind,
                Category = group.Category,
                Biome = r.Biome,
                X = r.X, Y = r.Y, Z = r.Z,
                Placed = r.Placed,
                Possible = candidate,
                Candidates = candidate ? _candidates[r.Prefab] : 0,
                Group = group,
            };
            group.Items.Add(entry);
            Entries.Add(entry);
        }
    }

    static class LocationIndex
    {
        // In one go.
        internal static List<Entry> Build(IEnumerable<Raw> raw, out List<string> unclassified)
        {
            var builder = new IndexBuilder(raw.ToList());
            // An unbounded budget processes every entry in one call.
            builder.Step(double.MaxValue);
            unclassified = builder.Other.OrderBy(p => p, StringComparer.Ordinal).ToList();
            return builder.Entries;
        }

        /// <summary>
        /// Returns null when there is no zone system, and skips instances that have no location.
        /// </summary>
        internal static List<Raw> FromGame()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return null;
            var raw = new List<Raw>();
            foreach (ZoneSystem.LocationInstance hit in zones.GetLocationList())
            {
                if (hit.m_location == null) continue;
                raw.Add(new Raw
                {
                    Prefab = hit.m_location.m_prefabName,
                    Unique = hit.m_location.m_unique,
                    X = hit.m_position.x, Y = hit.m_position.y, Z = hit.m_position.z,
                    Placed = hit.m_placed,
                    Biome = hit.m_location.m_biome.ToString(),
                });
            }
            return raw;
        }

        // The number of locations and of those placed.
        internal static string Signature()
        {
            // Returns "" with no zone system, and otherwise "all|placed", such as "1200|35".
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return "";
            int placed = 0, all = 0;
            foreach (ZoneSystem.LocationInstance hit in zones.GetLocationList())
            {
                all++;
                if (hit.m_placed) placed++;
            }
            return all + "|" + placed;
        }
    }
}
