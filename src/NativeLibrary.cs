/*
 * Load chooses a loader from the reported platform: Unix and MacOSX go through dlopen, and every
 * other platform goes through LoadLibraryW. Either path turns a failed load into a
 * DllNotFoundException that carries the operating system's error text, and it returns the raw
 * module handle otherwise.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace renraNor
{
    /// <summary>
    /// The project's own small stand-in for .NET's NativeLibrary, which net48 lacks. Load opens a
    /// native library by full path and keeps it loaded for the life of the process: dlopen with
    /// RTLD_NOW | RTLD_GLOBAL on Linux (through libdl.so.2, or plain libdl), LoadLibrary on Windows.
    /// </summary>
    internal static class NativeLibrary
    {
        /// <summary>
        /// RTLD_NOW resolves every symbol while loading, so missing symbols fail here; RTLD_GLOBAL
        /// lets libraries loaded later see this one's symbols.
        /// </summary>
        private const int RTLD_NOW = 0x002;
        private const int RTLD_GLOBAL = 0x100;

        public static IntPtr Load(string libraryPath)
        {
            if (string.IsNullOrEmpty(libraryPath))
            {
                // An empty path is rejected with the same exception as null.
                throw new ArgumentNullException(nameof(libraryPath));
            }

            if (Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.MacOSX)
            {
                IntPtr module = Kernel32.LoadLibraryW(libraryPath);
                if (module == IntPtr.Zero)
                {
                    // This error code is readable only because the import sets SetLastError, and
                    // it must be read before any other native call replaces it.
                    string reason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    throw new DllNotFoundException("네이티브 라이브러리를 불러오지 못했습니다: " + libraryPath + " (" + reason + ")");
                }
                return module;
            }

            IntPtr handle;
            string error;
            try
            {
                handle = LibDl2.dlopen(libraryPath, RTLD_NOW | RTLD_GLOBAL);
                // dlerror is read at once, since it reports the latest failure and later dl calls
                // would replace it.
                error = handle == IntPtr.Zero ? Marshal.PtrToStringAnsi(LibDl2.dlerror()) : null;
            }
            catch (DllNotFoundException)
            {
                // This fallback runs only when libdl.so.2 itself cannot be bound; a target that
                // merely fails to open returns zero instead of throwing.
                handle = LibDl.dlopen(libraryPath, RTLD_NOW | RTLD_GLOBAL);
                error = handle == IntPtr.Zero ? Marshal.PtrToStringAnsi(LibDl.dlerror()) : null;
            }

            if (handle == IntPtr.Zero)
            {
                throw new DllNotFoundException("네이티브 라이브러리를 불러오지 못했습니다: " + libraryPath + " (" + error + ")");
            }
            return handle;
        }

        private static class Kernel32
        {
            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibraryW(string lpLibFileName);
        }

        private static class LibDl2
        {
            [DllImport("libdl.so.2")]
            public static extern IntPtr dlopen(string fileName, int flags);

            [DllImport("libdl.so.2")]
            public static extern IntPtr dlerror();
        }

        private static class LibDl
        {
            [DllImport("libdl")]
            public static extern IntPtr dlopen(string fileName, int flags);

            [DllImport("libdl")]
            public static extern IntPtr dlerror();
        }
    }
}
