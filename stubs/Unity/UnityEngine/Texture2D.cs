// Stand-in for UnityEngine's textures (the Unity engine can't be had here): pixel memory in RGBA32,
// RGB24 or BGRA32 and PNG encoding. Nothing is drawn; ReadPixels reads the blank screen.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        byte[] _data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and only the base level is stored. Unity allocates the whole mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _data = new byte[width * height * Bpp];
        }

        int Bpp => format == TextureFormat.RGB24 ? 3 : 4;

        /// <summary>
        /// Returns the live array, so writes to it change the texture. Unity's byte[] overload
        /// returns a copy.
        /// </summary>
        public byte[] GetRawTextureData() => _data;
        public void LoadRawTextureData(byte[] data) => _data = (byte[])data.Clone();
        public void LoadRawTextureData(IntPtr data, int size) => System.Runtime.InteropServices.Marshal.Copy(data, _data, 0, Math.Min(size, _data.Length));
        /// <summary>
        /// An empty body here. In Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < width * height; i++) SetAt(i, colors[i]);
        }

        internal Color32 GetPixel32At(int i)
        {
            int o = i * Bpp;
            return format switch
            {
                TextureFormat.BGRA32 => new Color32(_data[o + 2], _data[o + 1], _data[o], _data[o + 3]),
                TextureFormat.RGB24 => new Color32(_data[o], _data[o + 1], _data[o + 2], 255),
                _ => new Color32(_data[o], _data[o + 1], _data[o + 2], _data[o + 3]),
            };
        }

        void SetAt(int i, Color32 c)
        {
            int o = i * Bpp;
            if (format == TextureFormat.BGRA32) { _data[o] = c.b; _data[o + 1] = c.g; _data[o + 2] = c.r; _data[o + 3] = c.a; return; }
            _data[o] = c.r; _data[o + 1] = c.g; _data[o + 2] = c.b;
            if (Bpp == 4) _data[o + 3] = c.a;
        }

        /// <summary>The stand-in renders nothing, so the screen reads back black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    SetAt((destY + y) * width + destX + x, new Color32(0, 0, 0, 255));
        }
    }

    public static class ImageConversion
    {
        /// <summary>An 8-bit RGBA PNG, rows top first (Unity's rows are bottom first).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1);
                for (int x = 0; x < w; x++)
                {
                    var c = tex.GetPixel32At((h - 1 - y) * w + x);
                    int o = row + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (var b in new ReadOnlySpan<byte>(head, 4, 4).ToArray()) crc = Crc(crc, b);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            BE(tail, 0, crc ^ 0xFFFFFFFF);
            s.Write(tail);
        }

        static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }

        static void BE(byte[] a, int o, uint v) { a[o] = (byte)(v >> 24); a[o + 1] = (byte)(v >> 16); a[o + 2] = (byte)(v >> 8); a[o + 3] = (byte)v; }
    }
}
