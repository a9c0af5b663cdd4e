namespace Ralsavex.Core.Gpu;

/// <summary>Finds the local GPU and the runtime and model recommended for it.</summary>
public interface IGpuDetector
{
    GpuInfo Detect();
}
