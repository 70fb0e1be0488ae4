/*
 * Declares the constants, sequential struct layouts and Cdecl delegate types used to talk to a
 * native libretro core. Structs are filled by core exports or passed to them. The callback
 * delegates are handed to the core through the set_* exports. The remaining delegates type the
 * exports that LibretroCore looks up by name. Nothing here holds state; it only fixes the binary
 * shapes both sides must agree on.
 */
using System;
using System.Runtime.InteropServices;

namespace SF2AI.Emulation.Libretro
{
    /// <summary>
    /// Minimal libretro ABI (RETRO_API_VERSION 1) — only what one console
    /// core needs. Structs match the reference RetroArch/libretro.h.
    /// </summary>
    public static class LibretroApi
    {
        // environment commands
        public const uint ENV_GET_CAN_DUPE = 3;
        public const uint ENV_SET_PERFORMANCE_LEVEL = 8;
        public const uint ENV_GET_SYSTEM_DIRECTORY = 9;
        public const uint ENV_SET_PIXEL_FORMAT = 10;
        public const uint ENV_GET_VARIABLE = 15;
        public const uint ENV_SET_VARIABLES = 16;
        public const uint ENV_GET_LOG_INTERFACE = 27;
        public const uint ENV_GET_SAVE_DIRECTORY = 31;
        /// <summary>
        /// A flag bit that may be OR-ed into a command; OnEnvironment clears it before dispatch, so
        /// an experimental form of a known command is handled like the plain one.
        /// </summary>
        public const uint ENV_EXPERIMENTAL = 0x10000;

        /// <summary>
        /// Pixel format values the core may request through ENV_SET_PIXEL_FORMAT; OnEnvironment
        /// accepts only these three and refuses anything else.
        /// </summary>
        public const int PIXEL_0RGB1555 = 0;
        public const int PIXEL_XRGB8888 = 1;
        public const int PIXEL_RGB565 = 2;

        public const uint RETRO_DEVICE_JOYPAD = 1;
        /// <summary>
        /// The low byte of a device value holds the base device type; masking a subclass value such
        /// as 0x101 (JoypadSubclass(0)) with it gives back RETRO_DEVICE_JOYPAD.
        /// </summary>
        public const uint RETRO_DEVICE_MASK = 0xff;

        // joypad buttons
        public const uint B = 0, Y = 1, SELECT = 2, START = 3,
            UP = 4, DOWN = 5, LEFT = 6, RIGHT = 7, A = 8, X = 9, L = 10, R = 11;

        public const uint RETRO_MEMORY_SYSTEM_RAM = 2;

        /// <summary>RETRO_DEVICE_SUBCLASS_JOYPAD(i): a device *type* that
        /// requests the cores base joypad under a distinct bind key, so the
        /// per-pad calls can never collapse onto port 0.</summary>
        public static uint JoypadSubclass(uint id) => ((id + 1) << 8) | RETRO_DEVICE_JOYPAD;

        /// <summary>
        /// Fields are sequential and must keep the C header's order and types; reordering or
        /// retyping one shifts every later field the core writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GameGeometry
        {
            public uint base_width, base_height;
            public uint max_width, max_height;
            public float aspect_ratio;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SystemTiming
        {
            public double fps, sample_rate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SystemAvInfo
        {
            public GameGeometry geometry;
            public SystemTiming timing;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SystemInfo
        {
            /// <summary>
            /// The strings are kept as raw pointers because the core owns them; LibretroCore copies
            /// them with PtrToStringAnsi and does not free them.
            /// </summary>
            public IntPtr library_name;
            public IntPtr library_version;
            public IntPtr valid_extensions;
            /// <summary>
            /// U1 marshals these as one-byte C bools; the default four-byte bool marshaling would
            /// misplace block_extract.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public bool need_fullpath;
            [MarshalAs(UnmanagedType.U1)] public bool block_extract;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GameInfo
        {
            public IntPtr path;
            public IntPtr data;
            /// <summary>
            /// This is pointer-sized unsigned to match size_t; LibretroCore sets it only together
            /// with data.
            /// </summary>
            public UIntPtr size;
            public IntPtr meta;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Variable
        {
            /// <summary>
            /// A null key ends the array the core passes with ENV_SET_VARIABLES; for
            /// ENV_GET_VARIABLE the host writes value at offset IntPtr.Size.
            /// </summary>
            public IntPtr key;
            public IntPtr value;
        }

        // log callback is C varargs: (level, fmt, a1..a6)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogPrintfCb(int level, IntPtr fmt,
            IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6);

        /// <summary>
        /// The return is marshaled as a one-byte bool; true tells the core the command was handled
        /// and any out data was written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool EnvironmentCb(uint cmd, IntPtr data);

        /// <summary>
        /// Pitch is the byte length of one row and can exceed width times pixel size, so rows must
        /// be stepped by pitch.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VideoRefreshCb(IntPtr data, uint width, uint height, UIntPtr pitch);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void AudioSampleCb(short left, short right);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UIntPtr AudioSampleBatchCb(IntPtr data, UIntPtr frames);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InputPollCb();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate short InputStateCb(uint port, uint device, uint index, uint id);

        /// <summary>
        /// These are delegate types for core exports; LibretroCore resolves each by name and wraps
        /// it with GetDelegateForFunctionPointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate uint UIntFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VoidFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GetSystemInfoFn(out SystemInfo info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GetSystemAvInfoFn(out SystemAvInfo info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool LoadGameFn(ref GameInfo game);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UIntPtr SerializeSizeFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool SerializeFn(IntPtr data, UIntPtr size);
        /// <summary>
        /// The setters hand a managed callback to the core as a function pointer that the core
        /// keeps, so the delegate must stay reachable while the core can call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetEnvironmentFn(EnvironmentCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetVideoRefreshFn(VideoRefreshCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetAudioSampleFn(AudioSampleCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetAudioSampleBatchFn(AudioSampleBatchCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetInputPollFn(InputPollCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetInputStateFn(InputStateCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr GetMemoryDataFn(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UIntPtr GetMemorySizeFn(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SetControllerPortDeviceFn(uint port, uint device);
    }
}
