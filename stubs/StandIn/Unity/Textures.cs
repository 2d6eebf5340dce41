// Stands in for UnityEngine's textures and materials as CPU data: Texture2D/RenderTexture pixel buffers,
// Texture2DArray (the type only), Graphics.Blit, Material (a named property bag), Shader, Sprite and
// AssetBundle; also UnityEngine.Experimental.Rendering (GraphicsFormat) and Unity.Collections (NativeArray).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24, RGBA32, ARGB32, BGRA32, RFloat, RG16, R8 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, sRGB }

    // Texels stored bottom row first, in the format's byte layout.
    internal sealed class PixelBuffer
    {
        internal readonly int Width, Height, Stride;
        internal readonly TextureFormat Format;
        internal readonly byte[] Data;
        internal PixelBuffer(int width, int height, TextureFormat format)
        {
            Width = width; Height = height; Format = format;
            Stride = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.R8 ? 1 : format == TextureFormat.RG16 ? 2 : 4;
            Data = new byte[width * height * Stride];
        }
        internal Color Get(int x, int y)
        {
            byte[] d = Data;
            int i = (y * Width + x) * Stride;
            switch (Format)
            {
                case TextureFormat.ARGB32: return new Color32(d[i + 1], d[i + 2], d[i + 3], d[i]);
                case TextureFormat.BGRA32: return new Color32(d[i + 2], d[i + 1], d[i], d[i + 3]);
                case TextureFormat.RGB24: return new Color32(d[i], d[i + 1], d[i + 2], 255);
                case TextureFormat.R8: return new Color(d[i] / 255f, 0f, 0f, 1f);
                case TextureFormat.RG16: return new Color(d[i] / 255f, d[i + 1] / 255f, 0f, 1f);
                case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(d, i), 0f, 0f, 1f);
                default: return new Color32(d[i], d[i + 1], d[i + 2], d[i + 3]);
            }
        }
        internal void Set(int x, int y, Color c)
        {
            byte[] d = Data;
            int i = (y * Width + x) * Stride;
            if (Format == TextureFormat.RFloat) { float f = c.r; MemoryMarshal.Write(new Span<byte>(d, i, 4), ref f); return; }
            Color32 q = c;
            switch (Format)
            {
                case TextureFormat.ARGB32: d[i] = q.a; d[i + 1] = q.r; d[i + 2] = q.g; d[i + 3] = q.b; break;
                case TextureFormat.BGRA32: d[i] = q.b; d[i + 1] = q.g; d[i + 2] = q.r; d[i + 3] = q.a; break;
                case TextureFormat.RGB24: d[i] = q.r; d[i + 1] = q.g; d[i + 2] = q.b; break;
                case TextureFormat.R8: d[i] = q.r; break;
                case TextureFormat.RG16: d[i] = q.r; d[i + 1] = q.g; break;
                default: d[i] = q.r; d[i + 1] = q.g; d[i + 2] = q.b; d[i + 3] = q.a; break;
            }
        }
    }

    public abstract class Texture : Object
    {
        public int width => Buffer(0).Width;
        public int height => Buffer(0).Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.None;
        internal abstract PixelBuffer Buffer(int slice);

        internal int Wrap(int i, int size) => wrapMode == TextureWrapMode.Repeat ? ((i % size) + size) % size : Math.Max(0, Math.Min(size - 1, i));
        // Samples at uv (0..1 over the texture, texel centres at half steps) with the texture's filter and wrap modes.
        internal Color Sample(float u, float v, int slice)
        {
            PixelBuffer b = Buffer(slice);
            float fx = u * b.Width - 0.5f, fy = v * b.Height - 0.5f;
            if (filterMode == FilterMode.Point)
                return b.Get(Wrap((int)Math.Floor(fx + 0.5f), b.Width), Wrap((int)Math.Floor(fy + 0.5f), b.Height));
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            int xa = Wrap(x0, b.Width), xb = Wrap(x0 + 1, b.Width), ya = Wrap(y0, b.Height), yb = Wrap(y0 + 1, b.Height);
            Color bottom = Color.Lerp(b.Get(xa, ya), b.Get(xb, ya), tx), top = Color.Lerp(b.Get(xa, yb), b.Get(xb, yb), tx);
            return Color.Lerp(bottom, top, ty);
        }
        internal static GraphicsFormat FormatOf(TextureFormat f, bool linear)
        {
            switch (f)
            {
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                case TextureFormat.BGRA32: return linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB;
                default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        readonly PixelBuffer _pixels;
        readonly bool _linear;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain is ignored in this stub, unlike Unity, which allocates mip levels for it; there
        /// is one level, and the mipLevel arguments below are ignored too.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _pixels = new PixelBuffer(width, height, textureFormat);
            _linear = linear;
        }
        public TextureFormat format => _pixels.Format;
        public override GraphicsFormat graphicsFormat => FormatOf(_pixels.Format, _linear);
        internal override PixelBuffer Buffer(int slice) => _pixels;

        public Color GetPixel(int x, int y) => _pixels.Get(Wrap(x, width), Wrap(y, height));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels.Set(x, y, color); }
        public Color GetPixelBilinear(float u, float v) => Sample(u, v, 0);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = _pixels.Get(x + i, y + j);
            return result;
        }
        public Color32[] GetPixels32()
        {
            var result = new Color32[width * height];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels.Get(i % width, i / width);
            return result;
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length; i++) _pixels.Set(i % width, i / width, colors[i]); }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            ReadOnlySpan<byte> src = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            if (src.Length < _pixels.Data.Length) throw new ArgumentException("SetPixelData: not enough data for the texture");
            src.Slice(0, _pixels.Data.Length).CopyTo(_pixels.Data);
        }
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>(_pixels.Data);
        /// <summary>
        /// Empty in this stub, unlike Unity, where Apply uploads the CPU pixels to the GPU; here
        /// the buffer is the only copy, so writes show at once.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
        // Copies from RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) return;
            PixelBuffer src = from.Buffer(0);
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < src.Width && sy < src.Height && dx < width && dy < height) _pixels.Set(dx, dy, src.Get(sx, sy));
                }
        }
    }

    // The texture the plug-in looks for on a heightmap's material. The stand-in's heightmaps have no
    // material, so none is ever made: no constructor and no slices.
    public sealed class Texture2DArray : Texture
    {
        Texture2DArray() { }
        public int depth => 0;
        internal override PixelBuffer Buffer(int slice) => null;
    }

    public sealed class RenderTexture : Texture
    {
        readonly PixelBuffer _pixels;
        bool _created;
        /// <summary>
        /// depth, format and readWrite are ignored in this stub, unlike Unity, which honours them:
        /// every render texture here holds RGBA32 texels.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            _pixels = new PixelBuffer(width, height, TextureFormat.RGBA32);
        }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        internal override PixelBuffer Buffer(int slice) => _pixels;
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created && !destroyed;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Unity hands out pooled textures; this stub makes a new one on each call, and
        /// ReleaseTemporary only marks it as not created.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.Create();
            return rt;
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static void ReleaseTemporary(RenderTexture temp) => temp._created = false;
    }

    public static class Graphics
    {
        // CPU copy: each destination texel samples the source at its centre (resampling when the sizes differ).
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, 0, 0);
        /// <summary>
        /// RenderTexture.active is left unchanged in this stub, unlike Unity, where dest becomes
        /// the active target after a blit; destDepthSlice is ignored.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice)
        {
            if (dest == null) return;
            PixelBuffer d = dest.Buffer(0);
            for (int y = 0; y < d.Height; y++)
                for (int x = 0; x < d.Width; x++)
                    d.Set(x, y, source.Sample((x + 0.5f) / d.Width, (y + 0.5f) / d.Height, sourceDepthSlice));
            dest.Create();
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> Names = new List<string>();
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        internal readonly HashSet<string> Properties;

        internal Shader(string name, IEnumerable<string> properties) { this.name = name; Properties = new HashSet<string>(properties); }
        /// <summary>
        /// Always true in this stub; Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// An unknown name gives a new shader with no properties in this stub, unlike Unity, which
        /// returns null.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (Found)
            {
                if (!Found.TryGetValue(name, out Shader s)) Found[name] = s = new Shader(name, Array.Empty<string>());
                return s;
            }
        }
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) { id = Names.Count; Ids[name] = id; Names.Add(name); }
                return id;
            }
        }
        internal static string NameOf(int id) { lock (Ids) return id >= 0 && id < Names.Count ? Names[id] : ""; }
        // No lighting here: every global colour is unset (clear).
        public static Color GetGlobalColor(int nameID) => default;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._vectors) _vectors[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }
        /// <summary>
        /// Unity answers from the shader's properties alone; this stub also counts any name set on
        /// the material itself.
        /// </summary>
        public bool HasProperty(string name) =>
            _floats.ContainsKey(name) || _vectors.ContainsKey(name) || _textures.ContainsKey(name) || (shader != null && shader.Properties.Contains(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public Vector4 GetVector(string name) => _vectors.TryGetValue(name, out Vector4 v) ? v : default;
        public void SetColor(string name, Color value) => _vectors[name] = value;
        public Color GetColor(string name) => _vectors.TryGetValue(name, out Vector4 v) ? (Color)v : default;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get; }
        /// <summary>
        /// rect and pivot are ignored in this stub, unlike Unity, where they set the sprite's area
        /// and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    // A bundle here is UTF-8 text, one asset a line: "shader <Name> [<property> ...]"; blank lines and lines
    // starting with '#' are skipped. Data with any other line is not a bundle (LoadFromMemory returns null).
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0] != "shader" || parts.Length < 2) return null;
                bundle._assets[parts[1]] = new Shader(parts[1], new ArraySegment<string>(parts, 2, parts.Length - 2));
            }
            return bundle;
        }
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out Object o) ? o as T : null;
        public void Unload(bool unloadAllLoadedObjects) { if (unloadAllLoadedObjects) foreach (Object o in _assets.Values) o.destroyed = true; _assets.Clear(); }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_UNorm, R8G8_UNorm, R8G8B8_UNorm, R8G8B8_SRGB, R8G8B8A8_UNorm, R8G8B8A8_SRGB,
        B8G8R8A8_UNorm, B8G8R8A8_SRGB, R32_SFloat
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("_SRGB");
    }
}

namespace Unity.Collections
{
    // A read-only view over bytes (a texture's own buffer from GetPixelData).
    public struct NativeArray<T> where T : struct
    {
        readonly byte[] _bytes;
        internal NativeArray(byte[] bytes) { _bytes = bytes; }
        Span<T> Items => MemoryMarshal.Cast<byte, T>(new Span<byte>(_bytes));
        public T this[int index] => Items[index];
        public T[] ToArray() => Items.ToArray();
    }
}
