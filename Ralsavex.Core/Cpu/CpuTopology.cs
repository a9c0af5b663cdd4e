/*
 * Counts physical processor cores once per process. On Windows each RelationProcessorCore record of
 * GetLogicalProcessorInformationEx is one core; on Linux /proc/cpuinfo pairs "physical id" with
 * "core id". Whenever the count cannot be read, the logical processor count stands in.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Cpu;

/// <summary>Physical core count, for sizing native inference thread pools.</summary>
public static class CpuTopology
{
    private const int RelationProcessorCore = 0;

    private static readonly Lazy<int> Physical = new(Detect);

    /// <summary>At least 1; the logical processor count when the topology cannot be read.</summary>
    public static int PhysicalCoreCount => Physical.Value;

    private static int Detect()
    {
        try
        {
            var cores = OperatingSystem.IsWindows() ? CountWindowsCores()
                : OperatingSystem.IsLinux() ? CountLinuxCores()
                : 0;
            if (cores > 0) return cores;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                       or IOException or UnauthorizedAccessException)
        {
        }
        return Math.Max(1, Environment.ProcessorCount);
    }

    private static int CountWindowsCores()
    {
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
        if (length == 0) return 0;
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length)) return 0;
            // Each record starts with Relationship (4 bytes) and Size (4 bytes); one record per core.
            var count = 0;
            for (var offset = 0; offset < length;)
            {
                var size = Marshal.ReadInt32(buffer, offset + 4);
                if (size <= 0) break;
                if (Marshal.ReadInt32(buffer, offset) == RelationProcessorCore) count++;
                offset += size;
            }
            return count;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int CountLinuxCores()
    {
        const string cpuInfo = "/proc/cpuinfo";
        if (!File.Exists(cpuInfo)) return 0;
        var cores = new HashSet<(string Package, string Core)>();
        string package = "0";
        foreach (var line in File.ReadLines(cpuInfo))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key == "physical id") package = value;
            else if (key == "core id") cores.Add((package, value));
        }
        return cores.Count;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLogicalProcessorInformationEx(
        int relationshipType, IntPtr buffer, ref uint returnedLength);
}
