/*
 * Runs the game in its own MAME process and talks to it one line at a time: each call writes one
 * command and blocks until the next '@' line answers it. Runs, state loads and RAM writes only
 * mark the cached RAM stale, and the next Read fetches every mapped span in one command and
 * decodes it through Snapshot. Dispose asks MAME to quit, kills it if it lingers and deletes the
 * arcade start file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SF2AI.Core;
using UnityEngine;

namespace SF2AI.Emulation.MameBridge
{
    /// <summary>
    /// The game in its own MAME process, driven through bridge.lua's line protocol (see the top
    /// of bridge.lua): pads held for n frames, the map's RAM bytes read back, RAM writes, state
    /// files. One process per instance; instances may be made and stepped in parallel, each by
    /// one thread at a time.
    /// </summary>
    public sealed class MameBridgeEmulator : IEmulator, IDisposable
    {
        readonly RamMap _map;
        readonly GameStateReader _reader;
        readonly Process _proc;
        readonly PadButtons[] _pads = new PadButtons[2];
        readonly System.Random _rng = new System.Random();
        /// <summary>The read command's ranges: every mapped field, neighbours merged.</summary>
        readonly string _readRanges;
        readonly Snapshot _ram;
        /// <summary>
        /// _stale starts true so the first Read fetches RAM, and every call that can change RAM
        /// sets it again.
        /// </summary>
        bool _stale = true, _disposed;
        string _arcadeStart;

        public MameBridgeEmulator(RamMap map)
        {
            _map = map;
            _reader = new GameStateReader(map);
            var spans = Spans(map);
            // Each range is the start address in hex and the length in decimal, so a 17-byte span
            // at 0xFF0010 is sent as ff0010:17.
            _readRanges = string.Join(" ", spans.Select(s => $"{s.start:x}:{s.length}"));
            _ram = new Snapshot(spans);

            var exe = Path.Combine(ProjectPaths.Tools, "mame", OperatingSystem.IsWindows() ? "mame.exe" : "mame");
            var lua = Path.Combine(ProjectPaths.Root, "SF2AI.Emulation.MameBridge", "src", "bridge.lua");
            // MAME's working directory is its own folder, which is why SaveState and LoadState
            // pass full paths rather than relative ones.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // With no game name in the map, sf2ce is started, with no video or sound and no
            // throttle.
            foreach (var a in new[] { map.Game ?? "sf2ce", "-rompath", ProjectPaths.Roms, "-autoboot_script", lua,
                                      "-video", "none", "-sound", "none", "-nothrottle", "-skip_gameinfo" })
                psi.ArgumentList.Add(a);
            _proc = Process.Start(psi) ?? throw new InvalidOperationException("MAME did not start: " + exe);
            ChildProcessJob.Add(_proc);
            _proc.StandardInput.NewLine = "\n";
            Reply();   // @ready: the game is at power-on
        }

        /// <summary>
        /// With -video none there is no picture, so Frame is null and FrameUpdated handlers are
        /// dropped and never called.
        /// </summary>
        public Texture2D Frame => null;
        public event Action FrameUpdated { add { } remove { } }
        public long FrameNumber { get; private set; }

        public void SetButtons(PadButtons buttons) => _pads[0] = buttons;
        public void SetButtons(int port, PadButtons buttons) => _pads[port] = buttons;

        public void RunFrames(int n)
        {
            // A count of zero or less sends nothing and leaves FrameNumber and the cache
            // unchanged.
            if (n <= 0) return;
            Command($"run {(int)_pads[0]} {(int)_pads[1]} {n}");
            FrameNumber += n;
            _stale = true;
        }

        /// <summary>Holds both pads for n frames and returns the state after the last one.</summary>
        public GameState Step(PadButtons p1, PadButtons p2 = PadButtons.None, int frames = 1)
        {
            _pads[0] = p1;
            _pads[1] = p2;
            RunFrames(frames);
            return Read();
        }

        public GameState Read()
        {
            // With no run, load or write since the last read, the cached bytes are decoded again
            // with no round trip.
            if (_stale)
            {
                // After its first three characters, the reply is the hex of all spans back to
                // back; FromHexString throws on odd-length or non-hex text.
                _ram.Fill(Convert.FromHexString(Command("read " + _readRanges).Substring(3)));
                _stale = false;
            }
            return _reader.Read(_ram, FrameNumber);
        }

        public void SaveState(string path)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Command("save " + path);
        }

        public void LoadState(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("state not found", path);
            Command("load " + path);
            _stale = true;
        }

        /// <summary>Keeps the power-on state so BeginArcade can start again from it.</summary>
        public void PrepareArcade()
        {
            // The process id and a new GUID keep parallel instances apart; the name is kept, so
            // each later PrepareArcade overwrites the same file.
            _arcadeStart ??= Path.Combine(Path.GetTempPath(), $"sf2ai_arcade_{_proc.Id}_{Guid.NewGuid():N}.state");
            SaveState(_arcadeStart);
        }

        /// <summary>A fresh 1P arcade run as character: power-on, a random idle of 0..delayMax frames, the first round start.</summary>
        public GameState BeginArcade(string character, int startDelayMax)
        {
            if (_arcadeStart == null) PrepareArcade();
            // Next excludes its upper bound, hence + 1: startDelayMax 120 gives an idle of 0..120
            // frames; a negative value gives 0 and anything above 36000 is capped.
            int idle = _rng.Next(0, Math.Clamp(startDelayMax, 0, 36000) + 1);
            return FreshArcadeStart.Make(this, () => LoadState(_arcadeStart), _map.CharIds[character], idle);
        }

        /// <summary>Both healths back to max and the timer to 99, with no frame run.</summary>
        public GameState RestorePracticeVitals()
        {
            // P2 gets the p1 field's Max too; 144 is used when the map has no p1_health field.
            int max = _map["p1_health"]?.Max ?? 144;
            Write("p1_health", max);
            Write("p2_health", max);
            Write("round_timer", 99);
            return Read();
        }

        void Write(string name, int value)
        {
            var f = _map[name];
            // Unknown or unaddressed fields are skipped silently, with no command sent.
            if (f == null || !f.IsKnown) return;
            Command($"write {f.Address.Value:x} {f.Size} {RamMap.Encode(f, value)}");
            _stale = true;
        }

        public void SetAffinity(long mask) => _proc.ProcessorAffinity = (IntPtr)mask;

        string Command(string line)
        {
            _proc.StandardInput.WriteLine(line);
            _proc.StandardInput.Flush();
            return Reply();
        }

        /// <summary>The next '@' line; other lines are MAME's own output.</summary>
        string Reply()
        {
            while (true)
            {
                // A null line means MAME closed its output, so the process has ended.
                var line = _proc.StandardOutput.ReadLine() ?? throw new IOException("MAME ended");
                if (!line.StartsWith("@")) continue;
                if (line.StartsWith("@error")) throw new InvalidOperationException("MAME bridge: " + line.Substring(1));
                return line.Substring(1);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { Command("quit"); } catch (Exception) { }
            try
            {
                _proc.StandardInput.Close();
                // Closing standard input comes first; a MAME still running after 5 seconds is
                // killed with its child processes.
                if (!_proc.WaitForExit(5000)) _proc.Kill(true);
            }
            catch (Exception) { }
            _proc.Dispose();
            if (_arcadeStart != null) File.Delete(_arcadeStart);
        }

        static List<(uint start, int length)> Spans(RamMap map)
        {
            var spans = new List<(uint start, int length)>();
            foreach (var f in map.Fields.Values.Where(f => f.IsKnown).OrderBy(f => f.Address.Value))
            {
                uint a = f.Address.Value, end = a + (uint)f.Size;
                // Gaps of up to 16 bytes join the span: fields at 0xFF0010 (2 bytes) and 0xFF0020
                // (1 byte) give one 17-byte span, since 0xFF0020 <= 0xFF0012 + 16.
                if (spans.Count > 0 && a <= spans[^1].start + (uint)spans[^1].length + 16)
                {
                    var s = spans[^1];
                    spans[^1] = (s.start, (int)Math.Max(s.start + (uint)s.length, end) - (int)s.start);
                }
                else spans.Add((a, f.Size));
            }
            return spans;
        }

        /// <summary>The bytes of the last read, by 68000 address; anything else reads 0.</summary>
        sealed class Snapshot : IMemoryReader
        {
            readonly List<(uint start, int length)> _spans;
            byte[] _bytes = Array.Empty<byte>();

            public Snapshot(List<(uint start, int length)> spans) => _spans = spans;

            public void Fill(byte[] bytes) => _bytes = bytes;

            public byte Read8(uint address)
            {
                int o = 0;
                foreach (var (start, length) in _spans)
                {
                    // With spans (0xFF0000, 4) and (0xFF0100, 2), address 0xFF0101 lies in the
                    // second span with o = 4, so it reads byte 5; a buffer too short gives 0.
                    if (address >= start && address < start + length) return o + (int)(address - start) < _bytes.Length ? _bytes[o + address - start] : (byte)0;
                    o += length;
                }
                return 0;
            }

            public ushort Read16(uint address) => (ushort)(Read8(address) << 8 | Read8(address + 1));
        }
    }
}
