/*
 * Loads a libretro core from a native library, binds its exports, registers static callbacks with
 * it and drives it one frame at a time. A static _active field routes every native callback to the
 * single live instance, so construction fails while another core is loaded, and Dispose clears the
 * field. The expected order is: construct, optionally call SetOption, call LoadGame, call Run once
 * per frame, then Dispose. Unmanaged strings handed to the core (directories, log struct, game
 * path and bytes, option values) are allocated here and freed in Dispose.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static SF2AI.Emulation.Libretro.LibretroApi;

namespace SF2AI.Emulation.Libretro
{
    /// <summary>
    /// One libretro core, loaded from the core file's path. Only one core
    /// can be loaded at a time.
    /// </summary>
    public sealed class LibretroCore : IDisposable
    {
        /// <summary>
        /// This is the instance that native callbacks dispatch to; it is set after binding succeeds
        /// and cleared in Dispose, so callbacks arriving with no core loaded return defaults.
        /// </summary>
        static LibretroCore _active;

        /// <summary>
        /// The delegates are held in static fields so the garbage collector never reclaims a
        /// delegate whose function pointer the core keeps.
        /// </summary>
        static readonly LibretroApi.EnvironmentCb EnvDelegate = OnEnvironment;
        static readonly LibretroApi.VideoRefreshCb VideoDelegate = OnVideo;
        static readonly LibretroApi.AudioSampleCb AudioDelegate = OnAudio;
        static readonly LibretroApi.AudioSampleBatchCb AudioBatchDelegate = OnAudioBatch;
        static readonly LibretroApi.InputPollCb PollDelegate = OnPoll;
        static readonly LibretroApi.InputStateCb StateDelegate = OnInputState;
        static readonly LibretroApi.LogPrintfCb LogDelegate = OnLog;

        /// <summary>
        /// This is the native module handle; zero means not yet loaded or already disposed, which
        /// is what makes Dispose safe to repeat.
        /// </summary>
        IntPtr _module;

        // The core file, as resolved (GetFullPath), for error/log context.
        readonly string _corePath;

        /// <summary>
        /// Bind fills these export delegates; if any export is absent, construction throws
        /// MissingMethodException.
        /// </summary>
        VoidFn _init, _deinit, _run, _unloadGame, _reset;
        UIntFn _apiVersion;
        SetEnvironmentFn _setEnvironment;
        SetVideoRefreshFn _setVideo;
        SetAudioSampleFn _setAudio;
        SetAudioSampleBatchFn _setAudioBatch;
        SetInputPollFn _setInputPoll;
        SetInputStateFn _setInputState;
        GetSystemInfoFn _getSystemInfo;
        GetSystemAvInfoFn _getAvInfo;
        LoadGameFn _loadGame;
        SerializeSizeFn _serializeSize;
        SerializeFn _serialize, _unserialize;
        GetMemoryDataFn _getMemoryData;
        GetMemorySizeFn _getMemorySize;
        SetControllerPortDeviceFn _setPortDevice;

        /// <summary>
        /// These are unmanaged ANSI strings and a one-pointer log struct that the core receives
        /// through environment commands; they stay allocated until Dispose.
        /// </summary>
        IntPtr _systemDir, _saveDir, _logStruct;
        IntPtr _gamePath;
        IntPtr _gameData;
        /// <summary>
        /// Tells Dispose whether retro_unload_game must run before retro_deinit.
        /// </summary>
        bool _gameLoaded;

        /// <summary>
        /// Holds the environment commands that were seen but not handled, so each one is logged
        /// only once.
        /// </summary>
        readonly HashSet<uint> _unhandled = new HashSet<uint>();
        /// <summary>
        /// Holds option values as strings; _optionPtrs holds unmanaged ANSI copies of the same
        /// values, which ENV_GET_VARIABLE hands to the core.
        /// </summary>
        readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        readonly Dictionary<string, IntPtr> _optionPtrs = new Dictionary<string, IntPtr>();

        /// <summary>Host video sink: (pixels, width, height, pitch).</summary>
        public Action<IntPtr, int, int, int> VideoFrame;
        /// <summary>Queried per (port, button id) while the core reads input.</summary>
        public Func<uint, uint, bool> InputPressed;
        /// <summary>
        /// Invoked from the core's input poll callback, separately from the per-button InputPressed
        /// queries.
        /// </summary>
        public Action InputPoll;
        /// <summary>Raw stereo 16-bit interleaved frames.</summary>
        public Action<IntPtr, int> AudioBatch;

        public LibretroCore(string corePath, string systemDir, string saveDir)
        {
            _corePath = Path.GetFullPath(corePath);
            // This check runs before any allocation or directory creation, so a second core fails
            // without side effects.
            if (_active != null) throw new InvalidOperationException("a libretro core is already loaded");
            if (!File.Exists(_corePath)) throw new FileNotFoundException("libretro core not found", _corePath);
            Directory.CreateDirectory(systemDir);
            Directory.CreateDirectory(saveDir);

            // The directories are copied as ANSI strings into unmanaged memory because the core
            // receives raw char pointers.
            _systemDir = Marshal.StringToHGlobalAnsi(Path.GetFullPath(systemDir));
            _saveDir = Marshal.StringToHGlobalAnsi(Path.GetFullPath(saveDir));
            // The log struct is a single function pointer to OnLog; ENV_GET_LOG_INTERFACE copies
            // that pointer into the core's own struct.
            _logStruct = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(_logStruct, Marshal.GetFunctionPointerForDelegate(LogDelegate));

            // Let the core's own dependencies resolve from the core's directory.
            Native.SetDllDirectory(Path.GetDirectoryName(_corePath));
            // A zero handle means the load failed, and the exception text then includes the last
            // Win32 error code.
            _module = Native.LoadLibrary(_corePath);
            if (_module == IntPtr.Zero)
                throw new Exception($"LoadLibrary failed ({Marshal.GetLastWin32Error()}): {_corePath}");

            Bind();
            // _active must be set before set_environment and retro_init, because the core may
            // issue environment commands during them and OnEnvironment refuses every command while
            // _active is null.
            _active = this;

            // System info is read before init; need_fullpath decides whether LoadGame also passes
            // the ROM bytes.
            _getSystemInfo(out var info);
            LibraryName = Marshal.PtrToStringAnsi(info.library_name);
            LibraryVersion = Marshal.PtrToStringAnsi(info.library_version);
            NeedFullPath = info.need_fullpath;

            // The environment callback is registered first, then the others, then retro_init, so
            // the core can use every callback during init.
            _setEnvironment(EnvDelegate);
            _setVideo(VideoDelegate);
            _setAudio(AudioDelegate);
            _setAudioBatch(AudioBatchDelegate);
            _setInputPoll(PollDelegate);
            _setInputState(StateDelegate);
            _init();
            UnityEngine.Debug.Log($"[Libretro] {LibraryName} {LibraryVersion} api={_apiVersion()} ({_corePath})");
        }

        public string LibraryName { get; private set; }
        public string LibraryVersion { get; private set; }
        public bool NeedFullPath { get; private set; }
        /// <summary>
        /// Starts as 0RGB1555 until the core requests another format through ENV_SET_PIXEL_FORMAT;
        /// VideoFrame consumers need this value to decode pixels.
        /// </summary>
        public int PixelFormat { get; private set; } = LibretroApi.PIXEL_0RGB1555;
        public LibretroApi.SystemAvInfo AvInfo { get; private set; }
        public IReadOnlyCollection<uint> UnhandledEnvironment => _unhandled;
        public IReadOnlyDictionary<string, string> Options => _options;

        public void SetOption(string key, string value)
        {
            _options[key] = value;
            // Replacing a key frees its old unmanaged copy before storing the new one, so each key
            // owns one allocation until Dispose.
            if (_optionPtrs.TryGetValue(key, out var old)) Marshal.FreeHGlobal(old);
            _optionPtrs[key] = Marshal.StringToHGlobalAnsi(value);
        }

        /// <summary>
        /// Looks up an export by name and wraps it as a delegate of type T; a missing symbol throws
        /// MissingMethodException naming it.
        /// </summary>
        T Fn<T>(string name) where T : Delegate
        {
            var ptr = Native.GetProcAddress(_module, name);
            if (ptr == IntPtr.Zero) throw new MissingMethodException("libretro core lacks " + name);
            return Marshal.GetDelegateForFunctionPointer<T>(ptr);
        }

        /// <summary>
        /// Every export is bound up front, so a core lacking any of them fails at construction
        /// rather than during a frame.
        /// </summary>
        void Bind()
        {
            _init = Fn<VoidFn>("retro_init");
            _deinit = Fn<VoidFn>("retro_deinit");
            _run = Fn<VoidFn>("retro_run");
            _reset = Fn<VoidFn>("retro_reset");
            _unloadGame = Fn<VoidFn>("retro_unload_game");
            _apiVersion = Fn<UIntFn>("retro_api_version");
            _setEnvironment = Fn<SetEnvironmentFn>("retro_set_environment");
            _setVideo = Fn<SetVideoRefreshFn>("retro_set_video_refresh");
            _setAudio = Fn<SetAudioSampleFn>("retro_set_audio_sample");
            _setAudioBatch = Fn<SetAudioSampleBatchFn>("retro_set_audio_sample_batch");
            _setInputPoll = Fn<SetInputPollFn>("retro_set_input_poll");
            _setInputState = Fn<SetInputStateFn>("retro_set_input_state");
            _getSystemInfo = Fn<GetSystemInfoFn>("retro_get_system_info");
            _getAvInfo = Fn<GetSystemAvInfoFn>("retro_get_system_av_info");
            _loadGame = Fn<LoadGameFn>("retro_load_game");
            _serializeSize = Fn<SerializeSizeFn>("retro_serialize_size");
            _serialize = Fn<SerializeFn>("retro_serialize");
            // retro_unserialize shares retro_serialize's signature, so both use SerializeFn.
            _unserialize = Fn<SerializeFn>("retro_unserialize");
            _getMemoryData = Fn<GetMemoryDataFn>("retro_get_memory_data");
            _getMemorySize = Fn<GetMemorySizeFn>("retro_get_memory_size");
            _setPortDevice = Fn<SetControllerPortDeviceFn>("retro_set_controller_port_device");
        }

        public void LoadGame(string romPath)
        {
            // The path is always passed. When the core does not need the full path, the ROM
            // bytes are also passed in data and size; meta stays zero.
            _gamePath = Marshal.StringToHGlobalAnsi(Path.GetFullPath(romPath));
            var game = new LibretroApi.GameInfo { path = _gamePath };
            if (!NeedFullPath)
            {
                var bytes = File.ReadAllBytes(romPath);
                // The ROM bytes go into unmanaged memory held in _gameData until Dispose, rather
                // than being freed after the call.
                _gameData = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, _gameData, bytes.Length);
                game.data = _gameData;
                // UIntPtr gives size_t width on either pointer size; for example, a 1 MiB ROM
                // gives a size of 1048576.
                game.size = (UIntPtr)(ulong)bytes.Length;
            }
            // On failure _gameLoaded stays false, so Dispose skips retro_unload_game.
            if (!_loadGame(ref game)) throw new Exception("retro_load_game failed: " + romPath);
            _gameLoaded = true;
            // AV info is read after the load, since geometry and timing come from the loaded game.
            _getAvInfo(out var av);
            AvInfo = av;
            UnityEngine.Debug.Log($"[Libretro] game loaded {Path.GetFileName(romPath)} " +
                $"{av.geometry.base_width}x{av.geometry.base_height} " +
                $"fps={av.timing.fps:0.###} pixfmt={PixelFormat}");
        }

        /// <summary>
        /// Device values built with LibretroApi.JoypadSubclass give each port a distinct joypad
        /// type.
        /// </summary>
        public void SetControllerPortDevice(uint port, uint device) => _setPortDevice(port, device);

        /// <summary>Advance exactly one frame.</summary>
        public void Run() => _run();

        public void Reset() => _reset();

        /// <summary>
        /// The pointer-sized size_t is cast through uint to reach int; callers size their Serialize
        /// and Unserialize buffers from this value.
        /// </summary>
        public int SerializeSize => (int)(uint)_serializeSize();

        public bool Serialize(byte[] buffer)
        {
            // The array is pinned for the native call so the collector cannot move it while the
            // core writes, and the handle is freed even if the call throws.
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try { return _serialize(handle.AddrOfPinnedObject(), (UIntPtr)(ulong)buffer.Length); }
            finally { handle.Free(); }
        }

        public bool Unserialize(byte[] buffer)
        {
            // Uses the same pinning as Serialize; the whole buffer length is passed as the state
            // size.
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try { return _unserialize(handle.AddrOfPinnedObject(), (UIntPtr)(ulong)buffer.Length); }
            finally { handle.Free(); }
        }

        /// <summary>Live RETRO_MEMORY_SYSTEM_RAM (the emulated address space).</summary>
        public (IntPtr data, int size) SystemRam =>
            (_getMemoryData(LibretroApi.RETRO_MEMORY_SYSTEM_RAM),
             (int)(uint)_getMemorySize(LibretroApi.RETRO_MEMORY_SYSTEM_RAM));

        public void Dispose()
        {
            // A zero module means the core is already disposed, so repeated calls return here.
            if (_module == IntPtr.Zero) return;
            try
            {
                // Unload runs before deinit; the finally block still frees the module and memory
                // if either call throws.
                if (_gameLoaded) _unloadGame();
                _deinit();
            }
            finally
            {
                // The library is freed before the strings it could read.
                Native.FreeLibrary(_module);
                _module = IntPtr.Zero;
                // _active is cleared only when this instance is active, which lets a new core be
                // constructed afterwards.
                if (ReferenceEquals(_active, this)) _active = null;
                // free the caller-allocated surfaces the environment callback handed out
                foreach (var p in new[] { _systemDir, _saveDir, _logStruct, _gamePath, _gameData })
                    if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                foreach (var p in _optionPtrs.Values) Marshal.FreeHGlobal(p);
                _optionPtrs.Clear();
                // Zeroing the pointers means a later Dispose finds nothing left to free.
                _systemDir = _saveDir = _logStruct = _gamePath = _gameData = IntPtr.Zero;
            }
        }

        // ---------- callbacks ----------

        [AOT.MonoPInvokeCallback(typeof(LibretroApi.EnvironmentCb))]
        static bool OnEnvironment(uint cmd, IntPtr data)
        {
            // The callbacks are static, so the instance comes from _active; with no core loaded,
            // every command is refused.
            var self = _active;
            if (self == null) return false;
            // Masking out the experimental bit dispatches, for example, 0x1000F as 15, which is
            // ENV_GET_VARIABLE.
            switch (cmd & ~LibretroApi.ENV_EXPERIMENTAL)
            {
                case LibretroApi.ENV_GET_CAN_DUPE:
                    // Writes a one-byte true, letting the core send null frames to repeat the last
                    // one; OnVideo skips those.
                    Marshal.WriteByte(data, 1);
                    return true;

                case LibretroApi.ENV_GET_VARIABLE:
                {
                    // Only the key is read; the value field at offset IntPtr.Size receives the
                    // stored pointer, which stays valid until that key is set again or Dispose
                    // runs.
                    var v = Marshal.PtrToStructure<LibretroApi.Variable>(data);
                    var key = Marshal.PtrToStringAnsi(v.key);
                    if (key != null && self._optionPtrs.TryGetValue(key, out var p))
                    {
                        Marshal.WriteIntPtr(data, IntPtr.Size, p);
                        return true;
                    }
                    // An unknown key returns false and leaves value untouched.
                    return false;
                }

                case LibretroApi.ENV_SET_VARIABLES:
                {
                    var size = Marshal.SizeOf<LibretroApi.Variable>();
                    // Steps through the core's array by the struct size (two pointers) until an
                    // entry with a null key.
                    for (var p = data; ; p += size)
                    {
                        var v = Marshal.PtrToStructure<LibretroApi.Variable>(p);
                        if (v.key == IntPtr.Zero) break;
                        var key = Marshal.PtrToStringAnsi(v.key);
                        var desc = Marshal.PtrToStringAnsi(v.value) ?? "";
                        // "label; default|alt..." -> default
                        var semi = desc.IndexOf(';');
                        // For example, "Region; auto|us|jp" is cut after the ';' to " auto|us|jp",
                        // trimmed, and yields "auto"; a description without ';' is used whole.
                        var defaultValue = (semi >= 0 ? desc.Substring(semi + 1) : desc).Trim().Split('|')[0];
                        // keep user/host overrides made before load; only
                        // supply the core's default otherwise.
                        if (!self._options.ContainsKey(key))
                            self.SetOption(key, defaultValue);
                    }
                    return true;
                }

                case LibretroApi.ENV_SET_PIXEL_FORMAT:
                {
                    // The core passes a pointer to an int; unknown values are refused, so
                    // PixelFormat only ever holds one of the three known formats.
                    var fmt = Marshal.ReadInt32(data);
                    if (fmt != LibretroApi.PIXEL_0RGB1555 && fmt != LibretroApi.PIXEL_XRGB8888 && fmt != LibretroApi.PIXEL_RGB565)
                        return false;
                    self.PixelFormat = fmt;
                    return true;
                }

                case LibretroApi.ENV_GET_SYSTEM_DIRECTORY:
                    // Writes the char pointer into the core's out slot.
                    Marshal.WriteIntPtr(data, self._systemDir);
                    return true;

                case LibretroApi.ENV_GET_SAVE_DIRECTORY:
                    Marshal.WriteIntPtr(data, self._saveDir);
                    return true;

                case LibretroApi.ENV_GET_LOG_INTERFACE:
                    // Copies OnLog's function pointer into the first field of the core's log
                    // struct.
                    Marshal.WriteIntPtr(data, Marshal.ReadIntPtr(self._logStruct));
                    return true;

                default:
                    // HashSet.Add returns false for a repeat, so each unknown command is logged
                    // once but is refused every time.
                    if (self._unhandled.Add(cmd))
                        UnityEngine.Debug.Log($"[Libretro] environment cmd {cmd} not handled");
                    return false;
            }
        }

        [AOT.MonoPInvokeCallback(typeof(LibretroApi.VideoRefreshCb))]
        static void OnVideo(IntPtr data, uint width, uint height, UIntPtr pitch)
        {
            // Null data is a duplicated frame, which ENV_GET_CAN_DUPE permits; skipping it leaves
            // the host's previous frame in place.
            if (data == IntPtr.Zero) return;
            _active?.VideoFrame?.Invoke(data, (int)width, (int)height, (int)(uint)pitch);
        }

        /// <summary>
        /// Single-sample audio is discarded; only the batch path reaches the host.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(LibretroApi.AudioSampleCb))]
        static void OnAudio(short l, short r) { }

        [AOT.MonoPInvokeCallback(typeof(LibretroApi.AudioSampleBatchCb))]
        static UIntPtr OnAudioBatch(IntPtr data, UIntPtr frames)
        {
            _active?.AudioBatch?.Invoke(data, (int)(uint)frames);
            // Returning the full count reports every frame as consumed, even when no AudioBatch
            // handler is set.
            return frames;
        }

        [AOT.MonoPInvokeCallback(typeof(LibretroApi.InputPollCb))]
        static void OnPoll() => _active?.InputPoll?.Invoke();

        [AOT.MonoPInvokeCallback(typeof(LibretroApi.InputStateCb))]
        static short OnInputState(uint port, uint device, uint index, uint id)
        {
            var self = _active;
            // With no core or no input handler, every button reads as released.
            if (self == null || self.InputPressed == null) return 0;
            // Masking reduces a subclass such as 0x201 to RETRO_DEVICE_JOYPAD; any other device
            // type reads 0, and the index argument is ignored.
            if ((device & LibretroApi.RETRO_DEVICE_MASK) != LibretroApi.RETRO_DEVICE_JOYPAD) return 0;
            // port = the physical pad (see LibretroApi.JoypadSubclass).
            return (short)(self.InputPressed(port, id) ? 1 : 0);
        }

        [AOT.MonoPInvokeCallback(typeof(LibretroApi.LogPrintfCb))]
        static void OnLog(int level, IntPtr fmt,
            IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6)
        {
            // Levels below 2 are dropped; level 2 logs normally, and 3 or higher logs as a
            // warning.
            if (level < 2) return;
            // Expand the core's printf format against the six varargs in
            // order, so the message keeps its arguments.
            var msg = FormatC(Marshal.PtrToStringAnsi(fmt) ?? "",
                new[] { a1, a2, a3, a4, a5, a6 }).TrimEnd();
            if (level >= 3) UnityEngine.Debug.LogWarning("[Libretro core] " + msg);
            else UnityEngine.Debug.Log("[Libretro core] " + msg);
        }

        /// <summary>Expands C printf %% %d/%i/%u/%x/%X/%c/%s against the core's
        /// six varargs; flags, widths and `l`/`h`/`z` length modifiers are
        /// skipped (cores emit %zu/%ld/%lu/%lx). Any other conversion is
        /// written as '?'.</summary>
        internal static string FormatC(string fmt, IntPtr[] args)
        {
            var sb = new System.Text.StringBuilder();
            int ai = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                char c = fmt[i];
                // A '%' that is the last character is copied unchanged.
                if (c != '%' || i + 1 >= fmt.Length) { sb.Append(c); continue; }

                // Skips flags, width, precision and length letters; in "%08lx", for example, j
                // stops on 'x'.
                int j = i + 1;
                while (j < fmt.Length && "-+ #0123456789.lhz".IndexOf(fmt[j]) >= 0) j++;
                // A format that ends inside a specifier stops output there, dropping the partial
                // specifier.
                if (j >= fmt.Length) break;
                char conv = fmt[j];
                // Moving i to the conversion character makes the loop resume after it.
                i = j;
                if (conv == '%') { sb.Append('%'); continue; }

                // Each conversion other than %% takes the next vararg; past the sixth, the
                // argument reads as zero.
                IntPtr arg = ai < args.Length ? args[ai++] : IntPtr.Zero;
                long v = arg.ToInt64();
                switch (conv)
                {
                    case 's': sb.Append(arg == IntPtr.Zero ? "(null)" : Marshal.PtrToStringAnsi(arg)); break;
                    // Integer conversions use the low 32 bits of the pointer-sized argument: an
                    // argument of 0xFFFFFFFF prints -1 with %d and 4294967295 with %u.
                    case 'd': case 'i': sb.Append((int)v); break;
                    case 'u': sb.Append((uint)v); break;
                    case 'x': sb.Append(((uint)v).ToString("x")); break;
                    case 'X': sb.Append(((uint)v).ToString("X")); break;
                    // Only the low byte is used, so 0x141 prints 'A'.
                    case 'c': sb.Append((char)(v & 0xFF)); break;
                    default: sb.Append('?'); break;
                }
            }
            return sb.ToString();
        }
    }
}
