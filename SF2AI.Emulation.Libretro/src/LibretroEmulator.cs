using System;
using System.IO;
using System.Runtime.InteropServices;
using SF2AI.Core;
using UnityEngine;
using static SF2AI.Emulation.Libretro.LibretroApi;

namespace SF2AI.Emulation.Libretro
{
    /// <summary>
    /// The game inside a libretro core, in this process: pads in, frames stepped, RAM read through
    /// the map, save states as files. Main thread only, one at a time (see LibretroCore).
    /// </summary>
    public sealed class LibretroEmulator : IEmulator, IDisposable
    {
        /// <summary>
        /// PadButtons per libretro joypad id (B, Y, SELECT, START, UP, DOWN, LEFT, RIGHT, A, X, L, R):
        /// the six attacks sit on Y X L (punches) and B A R (kicks), SELECT is the coin.
        /// </summary>
        static readonly PadButtons[] ButtonOfId =
        {
            PadButtons.LK, PadButtons.LP, PadButtons.Coin, PadButtons.Start,
            PadButtons.Up, PadButtons.Down, PadButtons.Left, PadButtons.Right,
            PadButtons.MK, PadButtons.MP, PadButtons.HP, PadButtons.HK,
        };

        readonly GameStateReader _reader;
        readonly PadButtons[] _pads = new PadButtons[2];
        readonly RamWindow _ram;
        readonly byte[] _pixels;

        public LibretroCore Core { get; }
        public RamMap Map { get; }
        public IMemoryReader Memory => _ram;
        public bool RamAvailable => _ram.Size > 0;
        public double Fps => Core.AvInfo.timing.fps;
        public long FrameNumber { get; private set; }
        /// <summary>The live picture: one texture, rewritten in place on every new frame.</summary>
        public Texture2D Frame { get; }
        public event Action FrameUpdated;

        /// <param name="dataDir">Writable folder for the core's system and save directories.</param>
        /// <param name="autoSkipIntro">Asks the core to skip its disclaimer and warning screens.</param>
        /// <param name="fastTilemap">Kept for the callers; no core option is set for it.</param>
        /// <param name="forceType">Kept for the callers; no core option is set for it.</param>
        public LibretroEmulator(string corePath, string romPath, RamMap map, string dataDir,
            bool fastTilemap = false, bool autoSkipIntro = false, bool forceType = false)
        {
            Map = map;
            _reader = new GameStateReader(map);
            Core = new LibretroCore(corePath, Path.Combine(dataDir, "system"), Path.Combine(dataDir, "save"));
            try
            {
                if (autoSkipIntro)
                {
                    Core.SetOption("mame2003-plus_skip_disclaimer", "enabled");
                    Core.SetOption("mame2003-plus_skip_warnings", "enabled");
                }
                Core.LoadGame(romPath);
                for (uint port = 0; port < 2; port++) Core.SetControllerPortDevice(port, JoypadSubclass(port));
            }
            catch
            {
                Core.Dispose();
                throw;
            }
            Core.InputPressed = (port, id) => port < 2 && id < ButtonOfId.Length && (_pads[port] & ButtonOfId[id]) != 0;
            Core.VideoFrame = OnVideo;
            _ram = OpenRam(map);

            var g = Core.AvInfo.geometry;
            Frame = new Texture2D((int)g.base_width, (int)g.base_height, TextureFormat.BGRA32, false);
            _pixels = new byte[Frame.width * Frame.height * 4];
        }

        /// <summary>
        /// The work RAM window: the core_ram entry made for this core library (or any "wram" entry),
        /// else the system RAM as it is.
        /// </summary>
        RamWindow OpenRam(RamMap map)
        {
            var (data, size) = Core.SystemRam;
            CoreRamAccess access = null;
            foreach (var a in map.CoreRam.Values)
                if (a.Source == "wram" && (access == null || a.Library == Core.LibraryName)) access = a;
            return new RamWindow(data, data == IntPtr.Zero ? 0 : size, access?.Offset ?? 0, access?.Swap16 ?? false);
        }

        public void SetButtons(PadButtons buttons) => _pads[0] = buttons;
        public void SetButtons(int port, PadButtons buttons) => _pads[port] = buttons;

        public void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) { Core.Run(); FrameNumber++; }
        }

        public GameState Read() => RamAvailable ? _reader.Read(_ram, FrameNumber) : new GameState { Frame = FrameNumber };

        public void SaveState(string path)
        {
            var buf = new byte[Core.SerializeSize];
            if (!Core.Serialize(buf)) throw new InvalidOperationException("retro_serialize failed");
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, buf);
        }

        public void LoadState(string path)
        {
            if (!Core.Unserialize(File.ReadAllBytes(path))) throw new InvalidOperationException("retro_unserialize failed: " + path);
        }

        /// <summary>Power-on.</summary>
        public void Reset() => Core.Reset();

        /// <summary>P2's health goes to 0, so the game KOs P2 on the next frame.</summary>
        public void FinishOpponentRoundForCapture() => Write(Map["p2_health"], 0);

        /// <summary>Writes a named map field (BCD fields take 0..99); false when it cannot.</summary>
        public bool TryApplyDemoAnomaly(string field, int value)
        {
            var f = Map[field];
            if (f == null || !f.IsKnown || !RamAvailable) return false;
            if (f.Bcd && (value < 0 || value > 99)) throw new InvalidOperationException($"{field}: {value} is not a BCD byte");
            Write(f, value);
            return true;
        }

        void Write(RamField f, int value)
        {
            if (f == null || !f.IsKnown) return;
            int raw = RamMap.Encode(f, value);
            uint a = f.Address.Value;
            if (f.Size == 2) { _ram.Write8(a, (byte)(raw >> 8)); _ram.Write8(a + 1, (byte)raw); }
            else _ram.Write8(a, (byte)raw);
        }

        /// <summary>Copies the core's picture into Frame, top row last (Unity textures start at the bottom).</summary>
        void OnVideo(IntPtr data, int w, int h, int pitch)
        {
            int tw = Frame.width, th = Frame.height, fmt = Core.PixelFormat;
            for (int y = 0; y < Math.Min(h, th); y++)
            {
                IntPtr row = data + y * pitch;
                int o = (th - 1 - y) * tw * 4;
                for (int x = 0; x < Math.Min(w, tw); x++, o += 4)
                {
                    int c;
                    if (fmt == PIXEL_XRGB8888) c = Marshal.ReadInt32(row, x * 4);
                    else
                    {
                        int v = (ushort)Marshal.ReadInt16(row, x * 2);
                        c = fmt == PIXEL_RGB565
                            ? ((v >> 11) * 255 / 31) << 16 | ((v >> 5 & 63) * 255 / 63) << 8 | (v & 31) * 255 / 31
                            : ((v >> 10 & 31) * 255 / 31) << 16 | ((v >> 5 & 31) * 255 / 31) << 8 | (v & 31) * 255 / 31;
                    }
                    _pixels[o] = (byte)c; _pixels[o + 1] = (byte)(c >> 8); _pixels[o + 2] = (byte)(c >> 16); _pixels[o + 3] = 255;
                }
            }
            Frame.LoadRawTextureData(_pixels);
            Frame.Apply();
            FrameUpdated?.Invoke();
        }

        public void Dispose() => Core.Dispose();

        /// <summary>68000 addresses 0xFF0000.. over the core's RAM buffer; outside it reads 0.</summary>
        sealed class RamWindow : IMemoryReader
        {
            readonly IntPtr _data;
            readonly int _offset;
            readonly bool _swap16;
            public readonly int Size;

            public RamWindow(IntPtr data, int size, int offset, bool swap16)
            {
                _data = data; Size = size; _offset = offset; _swap16 = swap16;
            }

            int Index(uint address)
            {
                long i = _offset + (long)address - 0xFF0000;
                if (_swap16) i ^= 1;
                return i >= 0 && i < Size ? (int)i : -1;
            }

            public byte Read8(uint address)
            {
                int i = Index(address);
                return i < 0 ? (byte)0 : Marshal.ReadByte(_data, i);
            }

            public ushort Read16(uint address) => (ushort)(Read8(address) << 8 | Read8(address + 1));

            public void Write8(uint address, byte value)
            {
                int i = Index(address);
                if (i >= 0) Marshal.WriteByte(_data, i, value);
            }
        }
    }
}
