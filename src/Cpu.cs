using System;
using System.Runtime.InteropServices;

namespace Calsavel;

/// <summary>How much of the machine one solver gets by default. Physical cores,
/// not logical ones: on a machine with efficiency cores only the performance
/// cores help a CPU-bound solver.</summary>
public static class Cpu
{
    static (int Physical, int Performance, int Efficiency, int Logical)? cache;

    struct MemStatus
    {
        /// <summary>
        /// Field order and widths must match MEMORYSTATUSEX.
        /// </summary>
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExt;
    }
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref int length);

    public static double RamGB
    {
        get
        {
            // Length must hold the struct size before the call.
            var m = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
            // Converts bytes to GB, so 17179869184 bytes gives 16.0. If the call fails, the GC's
            // total available memory is used instead.
            bool ok;
            // Off Windows (Mono) there is no kernel32 to ask, and the GC's figure is used.
            try { ok = GlobalMemoryStatusEx(ref m); } catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { ok = false; }
            return ok ? m.TotalPhys / (1024.0*1024.0*1024.0)
                 : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0*1024.0*1024.0);
        }
    }

    /// <summary>Physical cores, performance cores, efficiency cores (0 without a
    /// hybrid CPU), logical processors. Read once, then cached.</summary>
    public static (int Physical, int Performance, int Efficiency, int Logical) Info()
    {
        if (cache is { } c) return c;
        // Fallback for when the call fails or throws: every logical processor counts as a
        // performance core and none as efficiency.
        int logical = Environment.ProcessorCount, physical = logical, perfCores = physical, effCores = 0;
        try
        {
            int len = 0;
            // This first call has no buffer and only fills len with the size needed. Its result is
            // ignored.
            GetLogicalProcessorInformation(IntPtr.Zero, ref len);
            IntPtr buf = Marshal.AllocHGlobal(len);
            try
            {
                if (GetLogicalProcessorInformation(buf, ref len))
                {
                    // 24-byte entries on x86, 32 on x64.
                    int step = IntPtr.Size == 8 ? 32 : 24;
                    int cores = 0, perf = 0, threads = 0;
                    // A trailing partial entry is never read.
                    for (int off = 0; off + step <= len; off += step)
                    {
                        // Relationship follows the ProcessorMask, so it sits at offset
                        // IntPtr.Size. A value of 0 marks a core entry.
                        if (Marshal.ReadInt32(buf, off + IntPtr.Size) != 0) continue;   // RelationProcessorCore
                        long coreMask = IntPtr.Size == 8 ? Marshal.ReadInt64(buf, off) : Marshal.ReadInt32(buf, off);
                        // Flags of the core entry: 1 = hyper-threaded core, which on hybrid CPUs
                        // marks the performance cores.
                        byte flags = Marshal.ReadByte(buf,
                            off + IntPtr.Size + 4 + (IntPtr.Size == 8 ? 4 : 0));
                        cores++;
                        if (flags == 1) perf++;
                        // Each core's mask has one bit per logical processor, so 8 cores with 2
                        // threads each sum to 16.
                        threads += System.Numerics.BitOperations.PopCount((ulong)coreMask);
                    }
                    // A hybrid CPU is assumed only when some cores are flagged but not all. With 6
                    // flagged out of 14, that gives 6 performance and 8 efficiency cores. When all
                    // or none are flagged, every core counts as performance.
                    if (cores > 0) { physical = cores; logical = Math.Max(threads, logical);
                                     perfCores = perf > 0 && perf < cores ? perf : cores;
                                     effCores = perf > 0 && perf < cores ? cores - perf : 0; }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { /* fall through to the conservative default */ }
        // The fallback is cached as well, so a failed read is never retried.
        cache = (physical, perfCores, effCores, logical);
        return cache.Value;
    }

    /// <summary>All physical cores without efficiency cores, performance cores
    /// only with them.</summary>
    public static int DefaultCores
    {
        // 6 performance plus 8 efficiency cores gives 6, and 8 cores without a hybrid split gives
        // 8.
        get { var (p, perf, e, _) = Info(); return e > 0 ? perf : p; }
    }

    /// <summary>"this PC: 16 cores" — what the dialog shows before anyone asks.</summary>
    public static string Describe
    {
        get
        {
            var (p, perf, e, l) = Info();
            return e > 0 ? $"this PC: {p} cores · {perf} performance + {e} efficiency · {l} threads"
                         : $"this PC: {p} cores · {l} threads";
        }
    }
}
