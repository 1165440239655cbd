using System.Numerics;

namespace Calsavel;

/// <summary>Members of newer BCL statics that net48 lacks and no package fills.</summary>
static class BclGaps
{
    extension(BitOperations)
    {
        public static int PopCount(ulong value)
        {
            int n = 0;
            for (; value != 0; value &= value - 1) n++;
            return n;
        }
    }

    extension(GC)
    {
        /// <summary>The machine's physical memory where the system tells it (/proc/meminfo), else 0.</summary>
        public static GcMemory GetGCMemoryInfo()
        {
            try
            {
                var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                return new GcMemory(long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024);
            }
            catch { return new GcMemory(0); }
        }
    }
}

readonly struct GcMemory(long total)
{
    public long TotalAvailableMemoryBytes => total;
}
