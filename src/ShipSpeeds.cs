/*
 * Finds the paddle, low-sail and high-sail speeds for a ship prefab. It first looks in the
 * ShipSpeedList setting, then falls back to defaults picked from the prefab name.
 */
using System;
using System.Globalization;

namespace ValheimNavigator
{
    internal static class ShipSpeeds
    {
        internal static bool Of(string prefab, out float paddle, out float low, out float high)
        {
            string p = prefab ?? "";
            // Entries are split on ',' or ';' and look like "Karve=3/4/7". The first entry that
            // parses and passes the checks wins. Malformed or non-positive entries are skipped.
            foreach (string pair in (Settings.ShipSpeedList.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                // The prefab match ignores case and surrounding spaces, but the numbers are not
                // trimmed before parsing.
                if (kv.Length != 2 || !string.Equals(kv[0].Trim(), p, StringComparison.OrdinalIgnoreCase)) continue;
                string[] f = kv[1].Split('/');
                if (f.Length == 3
                    && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out paddle)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out low)
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out high)
                    && paddle > 0 && low > 0 && high >= low) return true;
            }
            // The name checks run in order, so a name containing both "Raft" and "Karve" gets the
            // raft speeds.
            if (p.IndexOf("Raft", StringComparison.OrdinalIgnoreCase) >= 0) { paddle = 1.6f; low = 2.2f; high = 3.1f; return true; }
            if (p.IndexOf("Karve", StringComparison.OrdinalIgnoreCase) >= 0) { paddle = 3.14f; low = 3.9f; high = 7f; return true; }
            if (p.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0) { paddle = 2.5f; low = 4.65f; high = 8.9f; return true; }
            paddle = 3.16f; low = 5f; high = 9.5f;
            // Unmatched prefabs still receive these defaults, but the method reports true only for
            // exactly "VikingShip".
            return p == "VikingShip";
        }
    }
}
