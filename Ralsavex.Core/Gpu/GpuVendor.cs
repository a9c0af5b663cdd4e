namespace Ralsavex.Core.Gpu;

/// <summary>Maker of the display adapter.</summary>
public enum GpuVendor
{
    Unknown,
    Nvidia,
    Amd,
    Intel,
}

/// <summary>whisper.cpp runtime to try for inference.</summary>
public enum GpuRuntime
{
    /// <summary>CPU only.</summary>
    None,
    Cuda,
    Vulkan,
}
