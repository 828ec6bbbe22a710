// Stands in for the engine's textures: Texture, Texture2D, Texture2DArray, Sprite, Graphics.CopyTexture, Resources and NativeArray; pixel data kept as bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Collections
{
    /// <summary>A view over a managed array; writes go to the array it was made over.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] a;
        internal NativeArray(T[] array) => a = array;
        public int Length => a.Length;
        public T this[int i] { get => a[i]; set => a[i] = value; }
        public T[] ToArray() => (T[])a.Clone();
        public void Dispose() { }
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src, srcIndex, dst.a, dstIndex, length);
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>Each element (1 for a 2D texture, one per slice for an array) holds its whole mip chain, level 0 first.</summary>
    public class Texture : Object
    {
        internal static readonly List<Texture> live = new List<Texture>();
        internal byte[][] data;
        internal TextureFormat format;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int mipmapCount { get; protected set; }
        public bool isReadable { get; protected set; } = true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public bool isDataSRGB { get; protected set; }
        /// <summary>Loaded textures with a mip chain, while mip streaming is on.</summary>
        public static int streamingTextureCount { get { live.RemoveAll(t => t.dead); return QualitySettings.streamingMipmapsActive ? live.FindAll(t => t.mipmapCount > 1).Count : 0; } }

        protected void Make(int w, int h, int elements, TextureFormat f, bool mips)
        {
            width = w; height = h; format = f;
            mipmapCount = mips ? (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) + 1 : 1;
            data = new byte[elements][];
            for (int e = 0; e < elements; e++) data[e] = new byte[Offset(mipmapCount)];
            live.Add(this);
        }
        internal int LevelSize(int m)
        {
            int w = Math.Max(1, width >> m), h = Math.Max(1, height >> m);
            switch (format)
            {
                case TextureFormat.DXT1: return ((w + 3) / 4) * ((h + 3) / 4) * 8;
                case TextureFormat.DXT5: return ((w + 3) / 4) * ((h + 3) / 4) * 16;
                case TextureFormat.RGB24: return w * h * 3;
                case TextureFormat.Alpha8: return w * h;
                default: return w * h * 4;
            }
        }
        internal int Offset(int m) { int o = 0; for (int i = 0; i < m; i++) o += LevelSize(i); return o; }
        internal override Object CloneObject()
        {
            var t = (Texture)base.CloneObject();
            t.data = Array.ConvertAll(data, d => (byte[])d.Clone());
            live.Add(t);
            return t;
        }
        /// <summary>Rebuilds levels 1.. of an RGBA32 element from level 0 by averaging 2x2 blocks.</summary>
        protected void BuildMips(byte[] d)
        {
            if (format != TextureFormat.RGBA32) return;
            for (int m = 1; m < mipmapCount; m++)
            {
                int pw = Math.Max(1, width >> (m - 1)), ph = Math.Max(1, height >> (m - 1)), w = Math.Max(1, width >> m), h = Math.Max(1, height >> m);
                int src = Offset(m - 1), dst = Offset(m);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < 4; c++)
                        {
                            int sum = 0;
                            for (int k = 0; k < 4; k++) sum += d[src + (Math.Min(ph - 1, y * 2 + k / 2) * pw + Math.Min(pw - 1, x * 2 + k % 2)) * 4 + c];
                            d[dst + (y * w + x) * 4 + c] = (byte)((sum + 2) / 4);
                        }
            }
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Make(width, height, 1, format, mipChain); isDataSRGB = !linear; }

        byte[] Pixels()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            // Pixel access works only on RGBA32 here, while Unity's SetPixel and GetPixels32 also
            // accept other uncompressed formats such as RGB24 and Alpha8.
            if (format != TextureFormat.RGBA32) throw new InvalidOperationException($"Texture '{name}': pixel access needs RGBA32, not {format}");
            return data[0];
        }
        public void SetPixel(int x, int y, Color c)
        {
            // Coordinates go straight into the byte index here, so out-of-range ones land in other
            // rows, in the mip levels or past the array. Unity clamps or repeats them according to
            // the wrap mode.
            var d = Pixels(); Color32 p = c; int i = (y * width + x) * 4;
            d[i] = p.r; d[i + 1] = p.g; d[i + 2] = p.b; d[i + 3] = p.a;
        }
        public void SetPixels32(Color32[] px)
        {
            var d = Pixels();
            for (int i = 0; i < width * height; i++) { d[i * 4] = px[i].r; d[i * 4 + 1] = px[i].g; d[i * 4 + 2] = px[i].b; d[i * 4 + 3] = px[i].a; }
        }
        public Color32[] GetPixels32()
        {
            var d = Pixels(); var r = new Color32[width * height];
            for (int i = 0; i < r.Length; i++) r[i] = new Color32(d[i * 4], d[i * 4 + 1], d[i * 4 + 2], d[i * 4 + 3]);
            return r;
        }
        /// <summary>The whole mip chain's bytes, written in place (byte views only).</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>((T[])(object)data[0]);
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps) BuildMips(data[0]);
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class Texture2DArray : Texture
    {
        public int depth => data.Length;
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear) { Make(width, height, depth, format, mipChain); isDataSRGB = !linear; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps) foreach (var d in data) BuildMips(d);
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = t, rect = r, pivot = new Vector2(pivot.x * r.width, pivot.y * r.height), pixelsPerUnit = pixelsPerUnit, name = t.name };
    }

    public static class Resources
    {
        /// <summary>Every loaded texture and scene component of type T.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Texture.live.Where(t => !t.dead).Cast<Object>().Concat(Object.FindObjectsByType(typeof(T), FindObjectsInactive.Include, FindObjectsSortMode.None)).OfType<T>().ToArray();
    }

    public static class Graphics
    {
        /// <summary>Copies one mip level of one element; both must have the same format and level size.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            int n = src.LevelSize(srcMip);
            if (src.format != dst.format || n != dst.LevelSize(dstMip))
                throw new ArgumentException($"CopyTexture: '{src.name}' level {srcMip} and '{dst.name}' level {dstMip} differ in size or format");
            Array.Copy(src.data[srcElement], src.Offset(srcMip), dst.data[dstElement], dst.Offset(dstMip), n);
        }
        /// <summary>Copies every mip level the two have in common.</summary>
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            for (int m = 0; m < Math.Min(src.mipmapCount, dst.mipmapCount); m++) CopyTexture(src, srcElement, m, dst, dstElement, m);
        }
    }
}
