using System.Numerics;
using System.Runtime.CompilerServices;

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

    /// <summary>Sets the key's value, replacing one already there.</summary>
    public static void AddOrUpdate<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value)
        where TKey : class where TValue : class
    {
        table.Remove(key);
        table.Add(key, value);
    }

    extension(nint)
    {
        public static nint Zero => 0;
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

/// <summary>The float maths net48 lacks.</summary>
static class MathF
{
    public static float Max(float a, float b) => Math.Max(a, b);
}
