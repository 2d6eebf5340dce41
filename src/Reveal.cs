/*
 * Swaps the large map's fog texture between the map's own fog and a cached one-pixel texture while
 * unexplored terrain is to be shown. Apply writes the chosen texture into the _FogTex slot of the
 * large map material. It restores the native fog only if it had swapped it earlier, then marks the
 * terrain overlay dirty. Any exception is logged once.
 */
using System;
using UnityEngine;

namespace ValheimNavigator
{
    internal static class Reveal
    {
        private const string FogName = "_FogTex";

        private static Texture2D _all;
        private static bool _applied;
        private static bool _warned;

        internal static Texture All(Minimap map)
        {
            if (_all != null)
            {
                return _all;
            }
            // Made on first use and reused: a 1x1 RGBA32 texture without mipmaps, holding one
            // black pixel at full alpha.
            _all = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _all.SetPixel(0, 0, new Color(0f, 0f, 0f, 1f));
            _all.Apply(false);
            return _all;
        }

        internal static Texture Fog(Minimap map)
        {
            Texture2D normal = MapAccess.Fog(map);
            // The one-pixel texture is used only while the option is on and TerrainOverlay reports
            // ready; otherwise the map's own fog is returned.
            return Settings.UnexploredShown && TerrainOverlay.Ready(map) ? (Texture)All(map) ?? normal : normal;
        }

        internal static void Apply(Minimap map)
        {
            try
            {
                if (map == null)
                {
                    return;
                }
                Material shader = MapAccess.LargeShader(map);
                if (shader == null)
                {
                    return;
                }
                if (Settings.UnexploredShown)
                {
                    shader.SetTexture(FogName, Fog(map));
                    // Records that the slot may hold a replacement, so turning the option off
                    // later restores the native fog.
                    _applied = true;
                }
                else if (_applied)
                {
                    // Put the map's own fog texture back.
                    shader.SetTexture(FogName, MapAccess.Fog(map));
                    _applied = false;
                }
                TerrainOverlay.Dirty();
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("unexplored display " + (Settings.UnexploredShown ? "shaded" : "native fog"));
                }
            }
            catch (Exception error)
            {
                if (!_warned)
                {
                    Plugin.Log.LogWarning("could not show the unexplored terrain: " + error.Message);
                }
                _warned = true;
            }
        }
    }
}
