/*
 * Reports physical memory in megabytes through the Windows GlobalMemoryStatusEx call. When that
 * call fails, throws or reports zero, it falls back to the memory figure the .NET GC sees.
 */
namespace GarvoLor.Services
{
    public static class HardwareInfo {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(
            [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Sequential layout keeps the fields in declared order to match the native structure; as a
        /// class it is passed by reference, so In/Out lets the native call fill it.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class MEMORYSTATUSEX {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
            public MEMORYSTATUSEX() {
                // The native call requires dwLength to hold the structure size before the call, so
                // every instance sets it on construction.
                dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            }
        }

        /// <summary>物理内存总量（MB）</summary>
        public static int TotalPhysicalMb() {
            try {
                var mem = new MEMORYSTATUSEX();
                // Worked example: 17179869184 bytes divided by 1024 twice gives 16384 MB.
                if (GlobalMemoryStatusEx(mem) && mem.ullTotalPhys > 0)
                    return (int)(mem.ullTotalPhys / 1024 / 1024);
            } catch { }
            // Reached when the call returns false, reports zero or throws; the value is the memory
            // limit the runtime itself observes.
            return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);
        }

        /// <summary>物理内存可用量（MB）</summary>
        public static int AvailablePhysicalMb() {
            try {
                var mem = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(mem) && mem.ullAvailPhys > 0)
                    return (int)(mem.ullAvailPhys / 1024 / 1024);
            } catch { }
            // When available memory cannot be read, the total is returned in its place.
            return TotalPhysicalMb();
        }
    }
}
