namespace Ralsavex.Core.Gpu;

/// <summary>
/// Summary of the local GPU together with the recognition model and runtime recommended for it.
/// </summary>
public sealed record GpuInfo(
    GpuVendor Vendor,
    bool IsDiscrete,
    string AdapterName,
    string RecommendedModel,
    GpuRuntime RecommendedRuntime);
