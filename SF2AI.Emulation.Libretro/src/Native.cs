using System;
using System.Runtime.InteropServices;

namespace SF2AI.Emulation.Libretro
{
    /// <summary>
    /// Loads the libretro core library: kernel32 on Windows, dlopen/dlsym/dlclose elsewhere. Both
    /// record the last error, so Marshal.GetLastWin32Error after a failed LoadLibrary gives the
    /// Windows error code or the errno dlopen left.
    /// </summary>
    static class Native
    {
        static readonly bool Windows = OperatingSystem.IsWindows();
        const int RTLD_NOW = 2;

        public static IntPtr LoadLibrary(string path)
        {
            if (Windows) return LoadLibraryW(path);
            var h = dlopen(path, RTLD_NOW);
            // dlerror's text says more than errno; keep it in the log.
            if (h == IntPtr.Zero) UnityEngine.Debug.LogWarning("[Libretro] dlopen: " + Marshal.PtrToStringAnsi(dlerror()));
            return h;
        }

        public static IntPtr GetProcAddress(IntPtr module, string name)
            => Windows ? GetProcAddressW32(module, name) : dlsym(module, name);

        public static bool FreeLibrary(IntPtr module) => Windows ? FreeLibraryW32(module) : dlclose(module) == 0;

        /// <summary>
        /// Windows only; elsewhere the core's own dependencies resolve through its RPATH or
        /// LD_LIBRARY_PATH, so this does nothing.
        /// </summary>
        public static bool SetDllDirectory(string dir) => !Windows || SetDllDirectoryW(dir);

        [DllImport("kernel32", EntryPoint = "LoadLibraryW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32", EntryPoint = "GetProcAddress", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr GetProcAddressW32(IntPtr module, string name);
        [DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
        static extern bool FreeLibraryW32(IntPtr module);
        [DllImport("kernel32", EntryPoint = "SetDllDirectoryW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectoryW(string dir);

        [DllImport("libdl.so.2", SetLastError = true)]
        static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlsym(IntPtr module, string name);
        [DllImport("libdl.so.2")]
        static extern int dlclose(IntPtr module);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlerror();
    }
}
