// The host's `snap FILE`: a PNG of the large map as it stands, so a person can look at it. Not a
// renderer: it paints the map's images, plain UI boxes and the plug-in's meshes flat on the screen,
// clipped to their masks, and leaves text out.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using StandIn;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    internal static class Snap
    {
        internal static void Write(string path)
        {
            Minimap map = Minimap.instance ?? throw new InvalidOperationException("no map on a dedicated server");
            int w = Screen.width, h = Screen.height;
            var pixels = new Color[w * h];
            foreach (Graphic graphic in Engine.Drawn())
            {
                if (!graphic.transform.IsChildOf(map.m_largeRoot.transform) || graphic is TMPro.TMP_Text) continue;
                Rect clip = Clip(graphic.transform, w, h);
                if (graphic is RawImage raw) Quad(pixels, w, clip, graphic, raw.texture, raw.uvRect, raw.color);
                else if (graphic is Image image) Quad(pixels, w, clip, graphic, image.sprite != null ? image.sprite.texture : null, new Rect(0, 0, 1, 1), image.color);
                else Mesh(pixels, w, clip, graphic);
            }
            WritePng(path, pixels, w, h);
        }

        // The screen rectangle the graphic may paint in: the screen cut by every RectMask2D above it.
        private static Rect Clip(Transform t, int w, int h)
        {
            Rect clip = new Rect(0, 0, w, h);
            for (; t != null; t = t.parent)
                if (t.GetComponent<RectMask2D>() != null && t is RectTransform rt)
                {
                    Rect r = ScreenRect(rt);
                    clip = Rect.MinMaxRect(Math.Max(clip.xMin, r.xMin), Math.Max(clip.yMin, r.yMin), Math.Min(clip.xMax, r.xMax), Math.Min(clip.yMax, r.yMax));
                }
            return clip;
        }

        private static Rect ScreenRect(RectTransform rt)
        {
            Rect r = rt.rect;
            Vector3 a = rt.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)), b = rt.TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        // An image's rectangle, its texture shown through the uv window and tinted by its colour.
        private static void Quad(Color[] pixels, int w, Rect clip, Graphic graphic, Texture texture, Rect uv, Color tint)
        {
            Rect r = ScreenRect(graphic.rectTransform);
            for (int y = (int)Math.Max(clip.yMin, r.yMin); y < Math.Min(clip.yMax, r.yMax); y++)
                for (int x = (int)Math.Max(clip.xMin, r.xMin); x < Math.Min(clip.xMax, r.xMax); x++)
                {
                    Color c = tint;
                    if (texture != null)
                        c = Mul(c, texture.Sample(uv.x + (x + 0.5f - r.xMin) / r.width * uv.width, uv.y + (y + 0.5f - r.yMin) / r.height * uv.height, 0));
                    Blend(pixels, y * w + x, c);
                }
        }

        // A graphic's own mesh: each triangle filled with its first vertex's colour and texture.
        private static void Mesh(Color[] pixels, int w, Rect clip, Graphic graphic)
        {
            VertexHelper mesh = Engine.Mesh(graphic);
            if (mesh == null) return;
            var stream = new List<UIVertex>();
            mesh.GetUIVertexStream(stream);
            Texture texture = graphic.mainTexture;
            var p = new Vector3[3];
            for (int i = 0; i + 2 < stream.Count; i += 3)
            {
                for (int k = 0; k < 3; k++) p[k] = graphic.transform.TransformPoint(stream[i + k].position);
                float minX = Math.Max(clip.xMin, Math.Min(p[0].x, Math.Min(p[1].x, p[2].x))), maxX = Math.Min(clip.xMax, Math.Max(p[0].x, Math.Max(p[1].x, p[2].x)));
                float minY = Math.Max(clip.yMin, Math.Min(p[0].y, Math.Min(p[1].y, p[2].y))), maxY = Math.Min(clip.yMax, Math.Max(p[0].y, Math.Max(p[1].y, p[2].y)));
                float area = Edge(p[0], p[1], p[2].x, p[2].y);
                if (Math.Abs(area) < 1e-6f) continue;
                for (int y = (int)minY; y < maxY; y++)
                    for (int x = (int)minX; x < maxX; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float a = Edge(p[1], p[2], px, py) / area, b = Edge(p[2], p[0], px, py) / area, c = 1f - a - b;
                        if (a < 0f || b < 0f || c < 0f) continue;
                        Color colour = Mul(stream[i].color, graphic.color);
                        if (texture != null)
                        {
                            Vector4 u = stream[i].uv0, v = stream[i + 1].uv0, t = stream[i + 2].uv0;
                            colour = Mul(colour, texture.Sample(u.x * a + v.x * b + t.x * c, u.y * a + v.y * b + t.y * c, 0));
                        }
                        Blend(pixels, y * w + x, colour);
                    }
            }
        }

        private static Color Mul(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);

        private static float Edge(Vector3 a, Vector3 b, float x, float y) => (b.x - a.x) * (y - a.y) - (b.y - a.y) * (x - a.x);

        private static void Blend(Color[] pixels, int i, Color c)
        {
            Color under = pixels[i];
            pixels[i] = new Color(c.r * c.a + under.r * (1f - c.a), c.g * c.a + under.g * (1f - c.a), c.b * c.a + under.b * (1f - c.a), c.a + under.a * (1f - c.a));
        }

        // An 8-bit RGBA PNG, rows from the top.
        private static void WritePng(string path, Color[] pixels, int w, int h)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(255);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
            using var file = new BinaryWriter(File.Create(path));
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new MemoryStream();
            header.Write(BigEndian(w)); header.Write(BigEndian(h)); header.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(file, "IHDR", header.ToArray());
            Chunk(file, "IDAT", packed.ToArray());
            Chunk(file, "IEND", Array.Empty<byte>());
        }

        private static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private static void Chunk(BinaryWriter file, string type, byte[] data)
        {
            byte[] body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            file.Write(BigEndian(data.Length));
            file.Write(body);
            file.Write(BigEndian((int)Crc(body)));
        }

        private static uint Crc(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
