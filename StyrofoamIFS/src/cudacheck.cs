/*
 * Probes for the NVIDIA driver by loading nvapi.dll and then nvcuda.dll with
 * DONT_RESOLVE_DLL_REFERENCES, freeing each handle at once; cuda_found returns true only when both
 * load.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace StyrofoamIFS
{
    public static class cudacheck
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, LoadLibraryFlags dwFlags);
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
        [Flags]
        public enum LoadLibraryFlags : uint
        {
            DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
            LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x00000010,
            LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
            LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 0x00000040,
            LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020,
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008,
        }
        public static bool cuda_found()
        {
            // This flag maps the module without running its entry point or loading its imports, so
            // the probe tests only that the file can be found and mapped.
            IntPtr checkptr_nvapi = LoadLibraryEx("nvapi.dll", IntPtr.Zero, LoadLibraryFlags.DONT_RESOLVE_DLL_REFERENCES);
            if (checkptr_nvapi == IntPtr.Zero)
            {
                return false;
            }
            else
            {
                // Freed at once because only presence matters; no export is looked up.
                FreeLibrary(checkptr_nvapi);
            }
            // Reached only after nvapi.dll loaded, so a missing nvapi.dll returns false without
            // trying this library.
            IntPtr checkptr_nvcuda = LoadLibraryEx("nvcuda.dll", IntPtr.Zero, LoadLibraryFlags.DONT_RESOLVE_DLL_REFERENCES);
            if (checkptr_nvcuda == IntPtr.Zero)
            {
                return false;
            }
            else
            {
                FreeLibrary(checkptr_nvcuda);
                return true;
            }
        }
    }    
}
