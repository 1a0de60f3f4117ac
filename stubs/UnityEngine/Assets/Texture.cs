// Stand-in for the engine: textures that hold their pixels in memory and are never uploaded anywhere.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        DXT5 = 12,
        RG16 = 62,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
    }

    /// <summary>Pixels row by row from the bottom, as Color32.</summary>
    public class Texture2D : Texture
    {
        private readonly TextureFormat _format;
        private readonly Color32[] _pixels;
        private bool _readable = true;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            _format = textureFormat;
            _pixels = new Color32[width * height];
        }

        /// <summary>A 4x4 opaque white texture, made once.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        /// <summary>False once an Apply dropped the CPU copy.</summary>
        public override bool isReadable => _readable;

        public Color32[] GetPixels32()
        {
            // Unity throws UnityException for a texture that is not readable, so a handler written
            // for that type will not catch this InvalidOperationException.
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            return (Color32[])_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        /// <summary>Raw data in the texture's format: RG16 gives red and green, RGBA32 all four bytes.</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            // Every format but RG16, DXT5 included, is read as four raw bytes per pixel, and
            // mipLevel is ignored; Unity instead takes the data in the texture's own format for
            // the given mip level.
            int stride = _format == TextureFormat.RG16 ? 2 : 4;
            for (int i = 0; i < _pixels.Length && (i + 1) * stride <= bytes.Length; i++)
            {
                int o = i * stride;
                _pixels[i] = stride == 2
                    ? new Color32(bytes[o], bytes[o + 1], 0, 255)
                    : new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bytes[o + 3]);
            }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        /// <summary>Nothing to compress without a graphics device.</summary>
        public void Compress(bool highQuality) { }

        /// <summary>Render targets hold no pixels here, so what is read is clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, new Color(0f, 0f, 0f, 0f));
        }
    }

    public static class ImageConversion
    {
        /// <summary>This stand-in decodes no image files, so the texture stays as it was.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => false;
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    /// <summary>A render target of a size; nothing is ever drawn into it.</summary>
    public class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }

        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing, unlike Unity, which
        /// keeps released temporaries in a pool and hands them out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { }

        public bool Create() => _created = true;
        public bool IsCreated() => _created;
        public void Release() => _created = false;
    }
}
