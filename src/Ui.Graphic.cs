/*
 * Turns three caller-filled lists into one UI mesh: segments become quads of a set width, dots
 * become squares textured with a generated soft circle, and symbols become groups of thin stroke
 * quads. Callers fill Segs, Dots and Symbols, then call Refresh so Unity rebuilds the mesh through
 * OnPopulateMesh. Segments and dots share one shape budget, and segments are drawn first, so dots
 * get only what room is left. Symbols sit outside that budget and only stop when the vertex count
 * gets high. One circle texture is built on first use and shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    internal sealed class MarkerGraphic : MaskableGraphic
    {
        private const int TextureSize = 64;
        /// <summary>
        /// The budget covers segments and dots together, not each list separately; symbols are not
        /// counted.
        /// </summary>
        private const int MaxShapes = 15000;

        // route segments, dots, and named symbols for the map layer
        internal readonly List<Dot> Dots = new List<Dot>();
        internal readonly List<Seg> Segs = new List<Seg>();
        internal readonly List<Symbol> Symbols = new List<Symbol>();

        /// <summary>
        /// Static and built lazily, so every MarkerGraphic draws with the same texture.
        /// </summary>
        private static Texture2D _circle;

        /// <summary>
        /// Segments and strokes give every vertex the UV (0.5, 0.5), the circle's opaque centre, so
        /// they render solid. Dots span the full 0..1 UV range and so show the round edge.
        /// </summary>
        public override Texture mainTexture { get { return Circle(); } }

        private static Texture2D Circle()
        {
            if (_circle != null) return _circle;
            Texture2D t = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            _circle = t;
            float center = TextureSize / 2f;
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float dx = x + 0.5f - center, dy = y + 0.5f - center;
                    // Alpha is the distance inside the circle's rim, clamped to 0..1, which gives
                    // a one-pixel soft edge. For example, at x=0, y=32 the distance is about 31.5,
                    // edge is about 0.5 and alpha is 126; the centre pixel clamps to 255 and a
                    // corner pixel to 0.
                    float edge = Mathf.Clamp01(center - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)(edge * 255f));
                }
            }
            _circle.SetPixels32(pixels);
            // Uploads without mipmaps, matching the texture's creation without a mip chain.
            _circle.Apply(false);
            return _circle;
        }

        /// <summary>
        /// Marks the vertices dirty, so OnPopulateMesh runs on Unity's next graphic rebuild rather
        /// than at once.
        /// </summary>
        internal void Refresh() { SetVerticesDirty(); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Vector2 center = new Vector2(0.5f, 0.5f);
            int drawn = 0;
            // Each quad adds four vertices, so stopping below 59996 keeps the total at 60000 or
            // less. drawn counts loop passes, so a skipped zero-length segment still uses up
            // budget.
            for (int i = 0; i < Segs.Count && drawn < MaxShapes && vh.currentVertCount < 59996; i++, drawn++)
            {
                Seg s = Segs[i];
                float dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                // Segments this short have no usable direction, and dividing by len would blow up
                // the normal.
                if (len < 0.01f) continue;
                // This is the unit perpendicular scaled to half the width. For (0,0)→(10,0) with
                // width 2: len=10, nx=0, ny=1, so the corners are (0,1), (0,-1), (10,-1) and
                // (10,1).
                float nx = -dy / len * s.Width * 0.5f, ny = dx / len * s.Width * 0.5f;
                int b = vh.currentVertCount;
                vh.AddVert(new Vector3(s.X0 + nx, s.Y0 + ny), s.Color, center);
                vh.AddVert(new Vector3(s.X0 - nx, s.Y0 - ny), s.Color, center);
                vh.AddVert(new Vector3(s.X1 - nx, s.Y1 - ny), s.Color, center);
                vh.AddVert(new Vector3(s.X1 + nx, s.Y1 + ny), s.Color, center);
                // The two triangles split the quad along the b to b+2 diagonal; the winding is the
                // same in all three quad builders.
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
            for (int i = 0; i < Dots.Count && drawn < MaxShapes && vh.currentVertCount < 59996; i++, drawn++)
            {
                Dot d = Dots[i];
                int b = vh.currentVertCount;
                // Each corner gets the matching UV corner, so the whole circle texture fills a
                // square of side 2·Radius around the dot.
                vh.AddVert(new Vector3(d.X - d.Radius, d.Y - d.Radius), d.Color, new Vector2(0f, 0f));
                vh.AddVert(new Vector3(d.X - d.Radius, d.Y + d.Radius), d.Color, new Vector2(0f, 1f));
                vh.AddVert(new Vector3(d.X + d.Radius, d.Y + d.Radius), d.Color, new Vector2(1f, 1f));
                vh.AddVert(new Vector3(d.X + d.Radius, d.Y - d.Radius), d.Color, new Vector2(1f, 0f));
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
            }
            foreach (Symbol s in Symbols) Glyph(vh, s);
        }

        /// <summary>
        /// Stroke endpoints are in units of 0.7·Radius around the symbol centre, and the
        /// half-thickness is 10% of Radius but never below 0.45. With Radius 10, a stroke from
        /// (-1,0) to (1,0) spans ±7 and is 2 thick; with Radius 3 the half-thickness floors at
        /// 0.45.
        /// </summary>
        private static void Stroke(VertexHelper vh, Symbol s, float x0, float y0, float x1, float y1)
        {
            // Up to 59990 vertices this still adds four, so a symbol stroke never pushes the count
            // past 59994.
            if (vh.currentVertCount > 59990) return;
            float scale = s.Radius * 0.7f;
            Vector2 a = new Vector2(s.X + x0 * scale, s.Y + y0 * scale);
            Vector2 b = new Vector2(s.X + x1 * scale, s.Y + y1 * scale);
            Vector2 n = new Vector2(-(b.y - a.y), b.x - a.x).normalized * Mathf.Max(0.45f, s.Radius * 0.1f);
            int i = vh.currentVertCount; Vector2 c = new Vector2(0.5f, 0.5f);
            vh.AddVert(a + n, s.Color, c); vh.AddVert(a - n, s.Color, c); vh.AddVert(b - n, s.Color, c); vh.AddVert(b + n, s.Color, c);
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }

        /// <summary>
        /// The branch order matters: codes 13–17 and 32 or more are tested before the low codes.
        /// Anything not matched, such as 0, 1, 2, 8, 9, 10, 12, 18–31 or a negative code, falls
        /// through to the open-bottom frame at the end.
        /// </summary>
        private static void Glyph(VertexHelper vh, Symbol s)
        {
            if (s.Code == 13)
            {
                Stroke(vh, s, -1.0f, -0.6f, 1.0f, -0.6f); Stroke(vh, s, -1.0f, -1.0f, -1.0f, 0.8f); Stroke(vh, s, 1.0f, -1.0f, 1.0f, 0.2f); Stroke(vh, s, -1.0f, 0.2f, 1.0f, 0.2f);
            }
            else if (s.Code == 14)
            {
                Stroke(vh, s, -1.0f, -0.3f, -0.5f, -0.9f); Stroke(vh, s, -0.5f, -0.9f, 0.5f, -0.9f); Stroke(vh, s, 0.5f, -0.9f, 1.0f, -0.3f); Stroke(vh, s, 0.0f, -0.3f, 0.0f, 1.0f); Stroke(vh, s, 0.0f, 1.0f, 0.9f, 0.1f);
            }
            else if (s.Code == 15)
            {
                Stroke(vh, s, -0.6f, -1.0f, -0.6f, 0.6f); Stroke(vh, s, -0.6f, 0.6f, 0.0f, 1.0f); Stroke(vh, s, 0.0f, 1.0f, 0.6f, 0.6f); Stroke(vh, s, 0.6f, 0.6f, 0.6f, -1.0f); Stroke(vh, s, -0.6f, -1.0f, 0.6f, -1.0f);
            }
            else if (s.Code == 16)
            {
                Stroke(vh, s, -0.8f, 0.8f, 0.0f, -0.8f); Stroke(vh, s, 0.0f, -0.8f, 0.8f, 0.8f); Stroke(vh, s, -0.8f, 0.8f, -1.0f, 1.2f); Stroke(vh, s, 0.8f, 0.8f, 1.0f, 1.2f);
            }
            else if (s.Code == 17)
            {
                Stroke(vh, s, -1.0f, -0.8f, 1.0f, -0.8f); Stroke(vh, s, -1.0f, -0.8f, -1.0f, 0.8f); Stroke(vh, s, 1.0f, -0.8f, 1.0f, 0.8f); Stroke(vh, s, -1.0f, 0.8f, 1.0f, 0.8f); Stroke(vh, s, -1.0f, 0.0f, 1.0f, 0.0f); Stroke(vh, s, 0.0f, -0.4f, 0.0f, 0.3f);
            }
            else if (s.Code >= 32)
            {
                // Code minus 32 is read as a six-bit mask over a vertical spine. Bit bi picks row
                // bi/2 (y of -0.65, 0 or 0.65) and the left side for even bits or the right side
                // for odd ones. For example, Code 37 gives bits 0b101, which draws ticks on the
                // left at rows 0 and 1. Higher bits are ignored, so Code 96 draws only the spine.
                int bits = s.Code - 32;
                Stroke(vh, s, 0f, -1f, 0f, 1f);
                for (int bi = 0; bi < 6; bi++)
                    if ((bits & (1 << bi)) != 0)
                    {
                        float yy = (bi / 2 - 1) * 0.65f;
                        float xx = bi % 2 == 0 ? -1f : 1f;
                        Stroke(vh, s, 0f, yy - 0.25f, xx * 0.8f, yy + 0.25f);
                    }
            }
            else if (s.Code == 3)
            {
                Stroke(vh, s, -0.9f, 0.0f, 0.9f, 0.0f); Stroke(vh, s, -0.5f, -0.9f, 0.5f, 0.9f); Stroke(vh, s, -0.5f, 0.9f, 0.5f, -0.9f);
            }
            else if (s.Code == 4 || s.Code == 11)
            {
                Stroke(vh, s, -0.8f, -0.8f, 0.8f, 0.8f); Stroke(vh, s, -0.8f, 0.8f, 0.8f, -0.8f);
                if (s.Code == 11) Stroke(vh, s, -0.8f, 0.9f, 0.8f, 0.9f);
            }
            else if (s.Code >= 5 && s.Code <= 7)
            {
                Stroke(vh, s, -1.0f, -0.7f, 0.0f, 0.9f); Stroke(vh, s, 0.0f, 0.9f, 1.0f, -0.7f); Stroke(vh, s, -1.0f, -0.7f, 1.0f, -0.7f);
                // Code 6 adds a level bar at y -0.2, and code 7 adds a slanted bar from 0.3 down
                // to -0.2.
                if (s.Code != 5) Stroke(vh, s, -0.4f, s.Code == 6 ? -0.2f : 0.3f, 0.4f, -0.2f);
            }
            else
            {
                Stroke(vh, s, -0.75f, -0.9f, -0.75f, 0.7f); Stroke(vh, s, 0.75f, -0.9f, 0.75f, 0.7f); Stroke(vh, s, -0.75f, 0.7f, 0.75f, 0.7f);
                // The extra strokes below stack onto the shared frame, and a code can match more
                // than one line; code 2 gets both the centre post and the crossbar.
                if (s.Code == 1 || s.Code == 2 || s.Code == 10) Stroke(vh, s, 0.0f, -0.9f, 0.0f, 0.3f);
                if (s.Code == 2 || s.Code == 9 || s.Code == 12) Stroke(vh, s, -0.75f, -0.2f, 0.75f, -0.2f);
                if (s.Code == 8 || s.Code == 9) { Stroke(vh, s, -0.75f, 0.7f, -0.75f, 1.1f); Stroke(vh, s, 0.75f, 0.7f, 0.75f, 1.1f); }
            }
        }
    }
}
