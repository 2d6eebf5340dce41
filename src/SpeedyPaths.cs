/*
 * Reads per-ground speed multipliers from another plugin through reflection when that plugin is
 * loaded. It also maps building materials and terrain paint colours to the ground numbers those
 * speeds are indexed by. Read first resets every entry to 1, so a skipped or failed read leaves
 * all speeds at 1.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    // The surface speeds from Speedy Paths, which is optional. When it is not installed all
    // speeds stay at one.
    internal static class SpeedyPaths
    {
        private const string Guid = "nex.SpeedyPaths";
        /// <summary>
        /// One entry for each ground number from 0 to 9.
        /// </summary>
        private static readonly float[] Speeds = new float[Grausten + 1];

        /// <summary>
        /// Checked by guid among the plugins BepInEx has loaded.
        /// </summary>
        internal static bool Installed => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

        // The speed modifiers the mod applies at runtime.
        internal static bool Read(out float fastest)
        {
            fastest = 1f;
            for (int i = 0; i < Speeds.Length; i++) Speeds[i] = 1f;
            if (!Installed) return false;
            try
            {
                // Looks up a static dictionary field on the other plugin's client type. Any
                // missing step gives null, and Read returns false with the defaults.
                object map = AccessTools.Field(AccessTools.TypeByName("SpeedyPaths.SpeedyPathsClientMod"), "_speedModifiers")?.GetValue(null);
                if (!(map is IDictionary modifiers)) return false;
                foreach (DictionaryEntry entry in modifiers)
                {
                    int key = Convert.ToInt32(entry.Key);
                    // Each value is read through its Value property. Keys outside 0 to 9, values
                    // that are not floats and values that are not positive are skipped. fastest
                    // never drops below 1.
                    object value = entry.Value?.GetType().GetProperty("Value")?.GetValue(entry.Value);
                    if (key < 0 || key >= Speeds.Length || !(value is float speed) || speed <= 0f) continue;
                    Speeds[key] = speed;
                    fastest = Mathf.Max(fastest, speed);
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SpeedyPaths speeds could not be read: " + e.Message);
                return false;
            }
        }

        internal const int Untamed = 0, DirtPath = 1, StonePath = 2, Cultivated = 3, Wood = 4,
            HardWood = 5, Stone = 6, Iron = 7, Marble = 8, Grausten = 9;

        internal static float Of(int ground)
        {
            // Ground 0 and any number outside the table give 1.
            return ground > 0 && ground < Speeds.Length ? Speeds[ground] : 1f;
        }

        internal static int FromMaterial(int material)
        {
            // Unknown material numbers map to Untamed.
            switch (material)
            {
                case 0: return Wood;
                case 1: return Stone;
                case 2: return Iron;
                case 3: return HardWood;
                case 4: return Marble;
                case 5: return Grausten;
                default: return Untamed;
            }
        }

        internal static int FromPaint(Color paint)
        {
            // Blue is checked first, then red, then green, each above 0.4. So (0.5, 0, 0.5) counts
            // as stone path.
            if (paint.b > 0.4f) return StonePath;
            if (paint.r > 0.4f) return DirtPath;
            if (paint.g > 0.4f) return Cultivated;
            return Untamed;
        }
    }
}
