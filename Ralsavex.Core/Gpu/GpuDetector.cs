/*
 * Reads the display adapters Windows lists under the display device class in the registry
 * (DriverDesc, ProviderName, dedicated memory) and picks the strongest one: NVIDIA first, then a
 * discrete AMD or Intel card, then anything else. NVIDIA gets CUDA, another discrete card gets
 * Vulkan, an integrated adapter or none at all runs on the CPU. Any failure to read yields the
 * CPU answer.
 */
using Microsoft.Win32;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Gpu;

/// <summary>Detects the local GPU from the Windows display adapter registry.</summary>
public sealed class GpuDetector : IGpuDetector
{
    private const string DisplayClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Dedicated memory from which an AMD or Intel adapter counts as a discrete card.</summary>
    private const long DiscreteMemoryBytes = 2L * 1024 * 1024 * 1024;

    private static readonly GpuInfo CpuOnly =
        new(GpuVendor.Unknown, false, "", WhisperModelCatalog.DefaultVariant, GpuRuntime.None);

    public GpuInfo Detect()
    {
        if (!OperatingSystem.IsWindows()) return CpuOnly;
        try
        {
            var adapters = ReadAdapters();
            return adapters
                .OrderByDescending(a => a.Vendor == GpuVendor.Nvidia)
                .ThenByDescending(a => a.IsDiscrete)
                .Select(Recommend)
                .FirstOrDefault() ?? CpuOnly;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "GPU detection failed — using the CPU");
            return CpuOnly;
        }
    }

    internal static GpuInfo Recommend((GpuVendor Vendor, bool IsDiscrete, string Name) adapter)
    {
        var runtime = adapter.Vendor == GpuVendor.Nvidia ? GpuRuntime.Cuda
            : adapter.IsDiscrete ? GpuRuntime.Vulkan
            : GpuRuntime.None;
        // large-v3 is only worth its size when a discrete card runs it.
        var model = runtime != GpuRuntime.None && adapter.IsDiscrete ? "large-v3" : WhisperModelCatalog.DefaultVariant;
        return new GpuInfo(adapter.Vendor, adapter.IsDiscrete, adapter.Name, model, runtime);
    }

    internal static GpuVendor VendorOf(string text) =>
        text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
        : text.Contains("AMD", StringComparison.OrdinalIgnoreCase)
          || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
          || text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
        : text.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel
        : GpuVendor.Unknown;

    private static List<(GpuVendor Vendor, bool IsDiscrete, string Name)> ReadAdapters()
    {
        var found = new List<(GpuVendor, bool, string)>();
        if (!OperatingSystem.IsWindows()) return found;
        using var display = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
        if (display is null) return found;
        foreach (var child in display.GetSubKeyNames())
        {
            // Adapter entries are numbered 0000, 0001, …; "Properties" and "Configuration" are not adapters.
            if (child.Length != 4 || !child.All(char.IsDigit)) continue;
            using var adapter = display.OpenSubKey(child);
            if (adapter?.GetValue("DriverDesc") is not string name || string.IsNullOrWhiteSpace(name)) continue;
            var vendor = VendorOf(name + " " + adapter.GetValue("ProviderName"));
            var memory = adapter.GetValue("HardwareInformation.qwMemorySize") switch
            {
                long q => q,
                byte[] { Length: >= 8 } b => BitConverter.ToInt64(b, 0),
                int i => (uint)i,
                byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b, 0),
                _ => 0L,
            };
            // NVIDIA adapters are always discrete cards; AMD and Intel also ship integrated ones.
            found.Add((vendor, vendor == GpuVendor.Nvidia || memory >= DiscreteMemoryBytes, name.Trim()));
        }
        return found;
    }
}
