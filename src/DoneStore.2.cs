using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimNavigator
{
    /// <summary>
    /// Finished locations, each kept as a line of prefab and coordinates. The list lives in a file
    /// named after the world, or after the world UID when the game provides one.
    /// </summary>
    internal sealed class DoneStore
    {
        private const string Header = "# ValheimNavigator done list, one location per line: prefab, x, z";
        private readonly string _path;
        private readonly HashSet<string> _keys = new HashSet<string>();

        internal DoneStore(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] p = line.Split('\t');
                int n;
                // Keeps only lines of three tab-separated fields whose x and z parse as integers,
                // so the header and malformed lines are dropped; n only receives the parsed
                // values.
                if (!line.StartsWith("#") && p.Length == 3 && int.TryParse(p[1], out n) && int.TryParse(p[2], out n))
                    _keys.Add(line);
            }
        }

        internal static string FileFor(string folder, string world)
        {
            // Characters invalid in file names become '_' and the result is trimmed, so "My:World"
            // maps to "My_World.done.txt"; a null or blank name falls back to "world".
            string safe = new string((world ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            if (safe.Length == 0) safe = "world";
            return Path.Combine(folder, safe + ".done.txt");
        }

        internal int Count
        {
            get { return _keys.Count; }
        }

        /// <summary>The list of the world with this UID; any other world gets its own.</summary>
        internal static string FileFor(string folder, string world, long uid)
        {
            // A UID of 0 counts as none and falls back to the name; X16 pads to 16 hex digits, so
            // 255 gives "world_00000000000000FF.done.txt".
            return uid != 0 ? Path.Combine(folder, "world_" + uid.ToString("X16") + ".done.txt") : FileFor(folder, world);
        }

        /// <summary>
        /// Takes in every mark the legacy file holds that the given entries match and this list does
        /// not yet hold, after keeping the current list as a timestamped file beside it.
        /// </summary>
        internal int ImportLegacy(string legacy, IEnumerable<Entry> entries)
        {
            // Importing from this list's own file would only read back what it already holds.
            if (!File.Exists(legacy) || legacy == _path) return 0;
            HashSet<string> wanted = new HashSet<string>(entries.Select(e => e.Key));
            // Adopts only legacy lines that are keys of the given entries and not yet in this
            // list.
            List<string> adopt = File.ReadAllLines(legacy).Where(wanted.Contains).Where(k => !_keys.Contains(k)).ToList();
            if (adopt.Count == 0) return 0;
            // The backup is taken before Save overwrites the file; the millisecond stamp keeps
            // repeated imports apart.
            if (File.Exists(_path))
                File.Copy(_path, _path + ".bak_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"));
            foreach (string k in adopt) _keys.Add(k);
            Save();
            return adopt.Count;
        }

        internal bool Contains(Entry entry)
        {
            return _keys.Contains(entry.Key);
        }

        internal bool Mark(Entry entry)
        {
            bool added = _keys.Add(entry.Key);
            if (added) Save();
            return added;
        }

        internal bool Unmark(Entry entry)
        {
            bool removed = _keys.Remove(entry.Key);
            if (removed) Save();
            return removed;
        }

        /// <summary>Forgets every key among the given entries.</summary>
        internal int Reset(IEnumerable<Entry> entries)
        {
            // Each key is removed while counting, so a duplicate entry counts once and keys not
            // held count zero.
            int removed = entries.Count(e => _keys.Remove(e.Key));
            if (removed > 0) Save();
            return removed;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Ordinal sorting keeps the file content stable for the same set; no BOM, so the first
            // line starts with '#'.
            File.WriteAllText(_path, "# ValheimNavigator done list, one location per line: prefab, x, z\n" + string.Join("\n", _keys.OrderBy(k => k, StringComparer.Ordinal)) + "\n", new UTF8Encoding(false));
        }
    }
}
