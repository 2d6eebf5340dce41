using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimNavigator
{
    /// <summary>
    /// Set of done keys for one world, each kept as the exact text of a file line. Every change
    /// rewrites the whole file.
    /// </summary>
    internal sealed class DoneStore
    {
        const string Header = "# ValheimNavigator done list, one location per line: prefab, x, z";
        readonly string _path;
        readonly HashSet<string> _keys = new HashSet<string>();

        internal DoneStore(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('\t');
                // a torn or merged line in a hand edited file costs that one entry, not the mod
                if (line.StartsWith("#") || parts.Length != 3 || !int.TryParse(parts[1], out _)
                    || !int.TryParse(parts[2], out _)) continue;
                // The raw line is the key, so it matches an entry only when its text is exactly
                // the same as Entry.Key.
                _keys.Add(line);
            }
        }

        internal static string FileFor(string folder, string world)
        {
            // Each character that is not valid in a file name becomes '_', so "a/b" gives "a_b".
            // Null or blank names fall back to "world".
            var name = new string((world ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            if (name.Length == 0) name = "world";
            return Path.Combine(folder, name + ".done.txt");
        }

        internal int Count => _keys.Count;

        // The world's uid names the file when there is one, so worlds sharing a display name
        // keep separate lists; the name is the fallback when there is no uid.
        internal static string FileFor(string folder, string world, long uid)
        {
            // X16 always gives 16 hex digits, and a negative uid prints as its two's complement. A
            // uid of 0 counts as no uid.
            if (uid != 0) return Path.Combine(folder, "world_" + uid.ToString("X16") + ".done.txt");
            return FileFor(folder, world);
        }

        // Takes over entries from an older list that still name a known location; the current
        // list is backed up first.
        internal int ImportLegacy(string legacy, IEnumerable<Entry> entries)
        {
            if (!File.Exists(legacy) || legacy == _path) return 0;
            var still = new HashSet<string>(entries.Select(e => e.Key));
            // Only lines naming a current entry that is not already listed are taken, so headers
            // and stale locations drop out.
            var found = File.ReadAllLines(legacy).Where(still.Contains).Where(k => !_keys.Contains(k)).ToList();
            if (found.Count == 0) return 0;
            // The backup is made only when something will be added. The millisecond stamp keeps
            // backups from the same second apart.
            if (File.Exists(_path)) File.Copy(_path, _path + ".bak_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"));
            foreach (var key in found) _keys.Add(key);
            Save();
            return found.Count;
        }
        internal bool Contains(Entry entry) => _keys.Contains(entry.Key);

        internal bool Mark(Entry entry)
        {
            var added = _keys.Add(entry.Key);
            if (added) Save();
            return added;
        }

        internal bool Unmark(Entry entry)
        {
            var removed = _keys.Remove(entry.Key);
            if (removed) Save();
            return removed;
        }

        internal int Reset(IEnumerable<Entry> entries)
        {
            // Count runs the removal once per entry, and a key repeated in entries counts once.
            var count = entries.Count(e => _keys.Remove(e.Key));
            if (count > 0) Save();
            return count;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Ordinal order keeps the file identical for the same set. The header starts with '#',
            // so the loader skips it.
            var text = Header + "\n" + string.Join("\n", _keys.OrderBy(k => k, StringComparer.Ordinal)) + "\n";
            File.WriteAllText(_path, text, new UTF8Encoding(false));
        }
    }
}
