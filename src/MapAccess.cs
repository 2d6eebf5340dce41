/*
 * Gives direct access to private Minimap fields: the fog texture, the large-map material, the
 * height texture, the forest mask texture and the pin list. Each accessor is looked up once by
 * field name.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    internal static class MapAccess
    {
        /// <summary>
        /// Each accessor is called with a Minimap instance and returns that instance's field by
        /// reference, so it can be read or assigned.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Minimap, Texture2D> Fog =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
        internal static readonly AccessTools.FieldRef<Minimap, Material> LargeShader =
            AccessTools.FieldRefAccess<Minimap, Material>("m_mapLargeShader");
        internal static readonly AccessTools.FieldRef<Minimap, Texture2D> Height =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_heightTexture");
        internal static readonly AccessTools.FieldRef<Minimap, Texture2D> Mask =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_forestMaskTexture");
        internal static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    }
}
