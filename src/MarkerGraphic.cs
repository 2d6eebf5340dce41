/*
 * Draws everything handed to it in three lists as one UI mesh textured with a generated soft-edged
 * disc. Segments become quads as thick as their width, dots become quads that show the whole disc,
 * and symbols become small icons built from stroke quads. Callers fill or clear Segs, Dots and
 * Symbols, then call Refresh so Unity rebuilds the mesh through OnPopulateMesh. Segments are
 * emitted first, then dots, then symbols, so later kinds cover earlier ones. Segments and strokes
 * sample only the opaque centre of the disc, so they come out as flat colour.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>Flat coloured shapes: line segments, dots and line-built icon glyphs.</summary>
    internal sealed class MarkerGraphic : MaskableGraphic
    {
        private const int TextureSize = 64;
        /// <summary>
        /// Shared cap for segments and dots together; symbols are not counted against it.
        /// </summary>
        private const int MaxShapes = 15000;

        /// <summary>Solid white disc with a soft edge.</summary>
        private static Texture2D _circle;

        /// <summary>
        /// Edits to these lists show only after Refresh has been called.
        /// </summary>
        internal readonly List<Dot> Dots = new List<Dot>();
        internal readonly List<Seg> Segs = new List<Seg>();
        internal readonly List<Symbol> Symbols = new List<Symbol>();

        /// <summary>
        /// Every shape draws from this one texture; the UVs given to each vertex decide whether the
        /// full disc or only its solid centre shows.
        /// </summary>
        public override Texture mainTexture => Circle();

        private static Texture2D Circle()
        {
            // Built once and then shared by every instance.
            if (_circle != null) return _circle;
            var circle = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            _circle = circle;
            float radius = TextureSize / 2f;
            var pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float dx = x + 0.5f - radius;
                    float dy = y + 0.5f - radius;
                    // Alpha is 1 up to one pixel inside the rim and falls linearly to 0 at the
                    // rim: with radius 32, a pixel centre 31.5 from the middle gets alpha 0.5, and
                    // one at 32 or beyond gets 0.
                    float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            _circle.SetPixels32(pixels);
            // Uploads the pixels; false skips mipmap recalculation, and the texture was created
            // without mipmaps.
            _circle.Apply(false);
            return _circle;
        }

        internal void Refresh()
        {
            // Marks the mesh for rebuild, so Unity calls OnPopulateMesh before the next render.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The mesh is rebuilt from scratch from the lists on every rebuild.
            vh.Clear();
            var centre = new Vector2(0.5f, 0.5f);
            int count = 0;
            // Stops at MaxShapes or once 59996 vertices exist, so each four-vertex quad ends below
            // 60000; count also advances for segments skipped as too short.
            for (int i = 0; i < Segs.Count && count < MaxShapes && vh.currentVertCount < 59996; i++, count++)
            {
                Seg s = Segs[i];
                float dx = s.X1 - s.X0;
                float dy = s.Y1 - s.Y0;
                float length = Mathf.Sqrt(dx * dx + dy * dy);
                // Segments shorter than 0.01 are skipped because computing the normal would divide
                // by almost zero.
                if (length < 0.01f) continue;
                float half = s.Width * 0.5f;
                // (nx, ny) is the unit perpendicular scaled to half the width: a segment
                // (0,0)-(10,0) of width 4 gives (0, 2), so the quad corners are (0,2), (0,-2),
                // (10,-2), (10,2).
                float nx = -dy / length * half;
                float ny = dx / length * half;
                int v = vh.currentVertCount;
                vh.AddVert(new Vector3(s.X0 + nx, s.Y0 + ny), s.Color, centre);
                vh.AddVert(new Vector3(s.X0 - nx, s.Y0 - ny), s.Color, centre);
                vh.AddVert(new Vector3(s.X1 - nx, s.Y1 - ny), s.Color, centre);
                vh.AddVert(new Vector3(s.X1 + nx, s.Y1 + ny), s.Color, centre);
                // Two triangles sharing the diagonal from v to v+2 fill the quad.
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
            // Dots continue the same count, so they get only what segments left of MaxShapes.
            for (int i = 0; i < Dots.Count && count < MaxShapes && vh.currentVertCount < 59996; i++, count++)
            {
                Dot d = Dots[i];
                int v = vh.currentVertCount;
                // Corner UVs run from 0 to 1, mapping the whole disc texture onto the square so
                // the soft circle shows; the dot's diameter is twice Radius.
                vh.AddVert(new Vector3(d.X - d.Radius, d.Y - d.Radius), d.Color, new Vector2(0f, 0f));
                vh.AddVert(new Vector3(d.X - d.Radius, d.Y + d.Radius), d.Color, new Vector2(0f, 1f));
                vh.AddVert(new Vector3(d.X + d.Radius, d.Y + d.Radius), d.Color, new Vector2(1f, 1f));
                vh.AddVert(new Vector3(d.X + d.Radius, d.Y - d.Radius), d.Color, new Vector2(1f, 0f));
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
            // Symbols have no MaxShapes check; each Stroke instead refuses to add vertices once
            // more than 59990 exist.
            foreach (Symbol s in Symbols)
            {
                Glyph(vh, s);
            }
        }

        /// <summary>One icon stroke between two points in the icon's own unit box.</summary>
        private static void Stroke(VertexHelper vh, Symbol s, float x0, float y0, float x1, float y1)
        {
            // At most 59990 plus four vertices can be reached through strokes.
            if (vh.currentVertCount > 59990) return;
            // Unit-box coordinates of ±1 reach 0.7 of the symbol radius, and half the stroke width
            // is at least 0.45. For example, radius 10 gives scale 7 and half-width 1, so a stroke
            // from (-1,0) to (1,0) spans 14 pixels and is 2 thick.
            float scale = s.Radius * 0.7f;
            Vector2 a = new Vector2(s.X + x0 * scale, s.Y + y0 * scale);
            Vector2 b = new Vector2(s.X + x1 * scale, s.Y + y1 * scale);
            Vector2 normal = new Vector2(-(b.y - a.y), b.x - a.x).normalized *
                             Mathf.Max(0.45f, s.Radius * 0.1f);
            var centre = new Vector2(0.5f, 0.5f);
            int v = vh.currentVertCount;
            vh.AddVert(a + normal, s.Color, centre);
            vh.AddVert(a - normal, s.Color, centre);
            vh.AddVert(b - normal, s.Color, centre);
            vh.AddVert(b + normal, s.Color, centre);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }

        /// <summary>Draws the icon glyph for the symbol's code, built from line segments.</summary>
        private static void Glyph(VertexHelper vh, Symbol s)
        {
            // Codes are tested in this order: 13 to 17, 3, 4, 5 to 7 and 11 get their own shapes,
            // and 32 and above get bit glyphs. Every other code, including 0 and anything from 18
            // to 31 or negative, falls through to the frame at the end.
            if (s.Code == 13)
            {
                Stroke(vh, s, -1f, -0.6f, 1f, -0.6f);
                Stroke(vh, s, -1f, -1f, -1f, 0.8f);
                Stroke(vh, s, 1f, -1f, 1f, 0.2f);
                Stroke(vh, s, -1f, 0.2f, 1f, 0.2f);
                return;
            }
            if (s.Code == 14)
            {
                Stroke(vh, s, -1f, -0.3f, -0.5f, -0.9f);
                Stroke(vh, s, -0.5f, -0.9f, 0.5f, -0.9f);
                Stroke(vh, s, 0.5f, -0.9f, 1f, -0.3f);
                Stroke(vh, s, 0f, -0.3f, 0f, 1f);
                Stroke(vh, s, 0f, 1f, 0.9f, 0.1f);
                return;
            }
            if (s.Code == 15)
            {
                Stroke(vh, s, -0.6f, -1f, -0.6f, 0.6f);
                Stroke(vh, s, -0.6f, 0.6f, 0f, 1f);
                Stroke(vh, s, 0f, 1f, 0.6f, 0.6f);
                Stroke(vh, s, 0.6f, 0.6f, 0.6f, -1f);
                Stroke(vh, s, -0.6f, -1f, 0.6f, -1f);
                return;
            }
            if (s.Code == 16)
            {
                Stroke(vh, s, -0.8f, 0.8f, 0f, -0.8f);
                Stroke(vh, s, 0f, -0.8f, 0.8f, 0.8f);
                Stroke(vh, s, -0.8f, 0.8f, -1f, 1.2f);
                Stroke(vh, s, 0.8f, 0.8f, 1f, 1.2f);
                return;
            }
            if (s.Code == 17)
            {
                Stroke(vh, s, -1f, -0.8f, 1f, -0.8f);
                Stroke(vh, s, -1f, -0.8f, -1f, 0.8f);
                Stroke(vh, s, 1f, -0.8f, 1f, 0.8f);
                Stroke(vh, s, -1f, 0.8f, 1f, 0.8f);
                Stroke(vh, s, -1f, 0f, 1f, 0f);
                Stroke(vh, s, 0f, -0.4f, 0f, 0.3f);
                return;
            }
            if (s.Code >= 32)
            {
                // vertical stem with one short branch per set bit of the code above 32
                int depth = s.Code - 32;
                Stroke(vh, s, 0f, -1f, 0f, 1f);
                // Only the low six bits are read; higher bits of depth draw nothing extra.
                for (int bit = 0; bit < 6; bit++)
                {
                    if ((depth & (1 << bit)) == 0) continue;
                    float y = ((bit / 2) - 1) * 0.65f;
                    float side = bit % 2 == 0 ? -1f : 1f;
                    Stroke(vh, s, 0f, y - 0.25f, side * 0.8f, y + 0.25f);
                }
                return;
            }
            if (s.Code == 3)
            {
                Stroke(vh, s, -0.9f, 0f, 0.9f, 0f);
                Stroke(vh, s, -0.5f, -0.9f, 0.5f, 0.9f);
                Stroke(vh, s, -0.5f, 0.9f, 0.5f, -0.9f);
                return;
            }
            if (s.Code == 4 || s.Code == 11)
            {
                // two crossed lines, 11 adds a bar across the top
                Stroke(vh, s, -0.8f, -0.8f, 0.8f, 0.8f);
                Stroke(vh, s, -0.8f, 0.8f, 0.8f, -0.8f);
                if (s.Code == 11) Stroke(vh, s, -0.8f, 0.9f, 0.8f, 0.9f);
                return;
            }
            if (s.Code >= 5 && s.Code <= 7)
            {
                // triangle, 6 and 7 add a bar inside
                Stroke(vh, s, -1f, -0.7f, 0f, 0.9f);
                Stroke(vh, s, 0f, 0.9f, 1f, -0.7f);
                Stroke(vh, s, -1f, -0.7f, 1f, -0.7f);
                // Code 6 draws a level bar at y -0.2; code 7 slants it from (-0.4, 0.3) down to
                // (0.4, -0.2).
                if (s.Code != 5) Stroke(vh, s, -0.4f, s.Code == 6 ? -0.2f : 0.3f, 0.4f, -0.2f);
                return;
            }
            // open frame with the code-specific bars inside
            Stroke(vh, s, -0.75f, -0.9f, -0.75f, 0.7f);
            Stroke(vh, s, 0.75f, -0.9f, 0.75f, 0.7f);
            Stroke(vh, s, -0.75f, 0.7f, 0.75f, 0.7f);
            if (s.Code == 1 || s.Code == 2 || s.Code == 10) Stroke(vh, s, 0f, -0.9f, 0f, 0.3f);
            if (s.Code == 2 || s.Code == 9 || s.Code == 12) Stroke(vh, s, -0.75f, -0.2f, 0.75f, -0.2f);
            if (s.Code == 8 || s.Code == 9) { Stroke(vh, s, -0.75f, 0.7f, -0.75f, 1.1f); Stroke(vh, s, 0.75f, 0.7f, 0.75f, 1.1f); }
        }
    }

    /// <summary>A disc, in pixels of the layer.</summary>
    internal struct Dot
    {
        internal float X, Y, Radius;
        internal Color32 Color;
    }

    /// <summary>A line segment, in pixels of the layer.</summary>
    internal struct Seg
    {
        internal float X0, Y0, X1, Y1, Width;
        internal Color32 Color;
    }

    /// <summary>An icon glyph: TypeSymbols codes 0-12, KnownMark kinds 13-17, bit glyphs from 32.</summary>
    internal struct Symbol
    {
        /// <summary>
        /// Code selects the glyph in Glyph; Radius sets both its scale and its stroke width.
        /// </summary>
        internal float X, Y, Radius;
        internal int Code;
        internal Color32 Color;
    }
}
