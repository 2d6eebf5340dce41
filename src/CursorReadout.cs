/*
 * Shows a one-line readout on the large map for the point under the pointer: world x and z, then
 * outside the world, unexplored, or height above sea or water depth, plus a spawn area note when
 * enabled. Frame builds the box lazily, hides it when the pointer leaves the map, and refreshes
 * the text at most ten times a second.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Describes the map spot under the pointer.
    internal static class CursorReadout
    {
        private const float WorldRadius = 10500f;

        private static TMP_Text _text;
        private static float _next;

        internal static void Frame(Minimap map, RectTransform rect, Camera camera)
        {
            Vector2 local = Vector2.zero;
            // The final Contains test is needed because the conversion also succeeds for points
            // outside the rectangle; Panel.PointerOver hides the readout while the pointer is over
            // the panel.
            bool inside = Settings.CursorTerrain.Value && !Panel.PointerOver
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition, camera, out local)
                && rect.rect.Contains(local);
            if (!inside)
            {
                if (_text != null)
                {
                    _text.transform.parent.gameObject.SetActive(false);
                }
                return;
            }
            if (_text == null)
            {
                GameObject box = new GameObject("ValheimNavigator_Cursor", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                RectTransform map_rect = (RectTransform)map.m_largeRoot.transform;
                Ui.Place(box, map_rect, 14f, map_rect.rect.height - 80f, 640f, 30f);
                box.GetComponent<Image>().color = new Color(0.06f, 0.05f, 0.04f, 0.72f);
                // Turning off raycastTarget keeps the box from catching clicks meant for the map.
                box.GetComponent<Image>().raycastTarget = false;
                _text = Ui.Label(box.transform, "Readout", 8f, 0f, 624f, 30f, 16f, TextAlignmentOptions.MidlineLeft, Ui.Ink);
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("map cursor terrain readout created");
                }
            }
            _text.transform.parent.gameObject.SetActive(true);
            _text.gameObject.SetActive(true);
            RectTransform moved = (RectTransform)_text.transform.parent;
            float beside = 14f + Panel.RightEdge;
            // Kept 14 units right of Panel.RightEdge; the 0.5 tolerance avoids rewriting the
            // position every frame, and because this runs before the throttle the box follows the
            // panel at once.
            if (Mathf.Abs(moved.anchoredPosition.x - beside) > 0.5f)
            {
                moved.anchoredPosition = new Vector2(beside, moved.anchoredPosition.y);
            }
            if (Time.unscaledTime < _next)
            {
                return;
            }
            // Unscaled time keeps the 0.1 s refresh running even when the game's time scale is
            // zero.
            _next = Time.unscaledTime + 0.1f;

            Rect shown = map.m_mapImageLarge.uvRect;
            // The pointer's fraction across the rect is mapped into the visible part of the map
            // texture: with the rect spanning -320 to 320 and uvRect x 0.25, width 0.5, a pointer
            // at 0 gives u 0.5.
            float u = shown.x + (local.x - rect.rect.xMin) / rect.rect.width * shown.width;
            float v = shown.y + (local.y - rect.rect.yMin) / rect.rect.height * shown.height;
            float size = map.m_textureSize * map.m_pixelSize;
            // u and v are centred on 0.5, so the texture middle is world 0,0; if size were 20000,
            // u 0.75 would give x 5000.
            Vector3 spot = new Vector3((u - 0.5f) * size, 0f, (v - 0.5f) * size);
            string line = "x " + spot.x.ToString("F0") + ", z " + spot.z.ToString("F0");
            Texture2D height = MapAccess.Height(map);
            Texture2D fog = MapAccess.Fog(map);
            if (spot.x * spot.x + spot.z * spot.z > WorldRadius * WorldRadius)
            {
                line += "    Outside the world";
            }
            else if (!Settings.UnexploredShown && fog != null && fog.GetPixelBilinear(u, v).r > 0.5f)
            {
                line += "    Unexplored";
            }
            else if (height != null)
            {
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                float ground = height.GetPixelBilinear(u, v).r;
                // The height texture's red channel is read as metres and compared with the water
                // level, or with 30 when no ZoneSystem exists: 42.5 prints Ground 12.5 m above
                // sea, 18 prints Water depth 12.0 m.
                line += ground >= sea ? "    Ground " + (ground - sea).ToString("F1") + " m above sea" : "    Water depth " + (sea - ground).ToString("F1") + " m";
            }
            if (Settings.SpawnSafe.Value)
            {
                int area = SpawnAreas.StateAt(spot.x, spot.z);
                if (area > 0)
                {
                    line += "    " + SpawnAreas.Describe(area);
                }
            }
            _text.text = line;
        }

    
    }
}
