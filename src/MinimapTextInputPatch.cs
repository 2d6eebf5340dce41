using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// Valheim leaves its map keys alone while Minimap.InTextInput() is true. Ui says when a box
    /// of ours has focus, so typing there does not also move or mark the map.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "InTextInput")]
    internal static class MinimapTextInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // This only ever turns the result on, so the game's own text input checks still apply.
            if (Ui.Typing) __result = true;
        }
    }

    /// <summary>
    /// The mouse wheel is cleared while the cursor is over the panel, so scrolling the panel
    /// does not also zoom the map.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class MouseWheelPatch
    {
        private static void Postfix(ref float __result)
        {
            // A zero wheel is passed through without the pointer test.
            if (__result != 0f && Panel.PointerOver) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class MinimapUpdatePatch
    {
        // The panel and the map overlays are driven from the map's own update.
        private static void Postfix(Minimap __instance)
        {
            // Runs after the map's own Update, so m_mode already holds this frame's mode.
            Panel.Tick(__instance);
        }
    }

    // A left click that picks a layer marker under the mouse is not passed on to the game,
    // otherwise the game's marker rules are untouched.
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class MinimapMarkerClickPatch
    {
        private static bool Prefix()
        {
            // Returning false from a Harmony prefix skips the game's OnMapLeftClick entirely.
            return !Layers.PickUnderMouse();
        }
    }
}
