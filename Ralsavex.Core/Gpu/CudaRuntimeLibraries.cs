/*
 * whisper.cpp's CUDA backend needs the CUDA runtime and cuBLAS next to it. Preload loads them from
 * the application's CUDA runtime folders (or the system search path) before a GPU factory is
 * created, so a missing library fails the load cleanly and the CPU fallback takes over; the handles
 * are kept. ReleaseAfterEviction drops those handles once the idle factory is gone, so the
 * libraries can unload with it. Both are best effort and never throw.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Gpu;

/// <summary>Loads and releases the CUDA runtime libraries used by the CUDA whisper runtime.</summary>
public static class CudaRuntimeLibraries
{
    // Loaded in dependency order: cuBLAS needs cuBLASLt and the runtime.
    private static readonly string[][] Libraries =
    [
        ["cudart64_13", "cudart64_12"],
        ["cublasLt64_13", "cublasLt64_12"],
        ["cublas64_13", "cublas64_12"],
    ];

    private static readonly object Gate = new();
    private static readonly List<IntPtr> Handles = [];

    public static void Preload()
    {
        lock (Gate)
        {
            if (Handles.Count > 0) return;
            foreach (var names in Libraries)
            {
                var handle = LoadFirst(names);
                if (handle == IntPtr.Zero)
                {
                    Serilog.Log.Warning("CUDA runtime library {Library} not found", names[^1]);
                    continue;
                }
                Handles.Add(handle);
            }
        }
    }

    public static void ReleaseAfterEviction()
    {
        lock (Gate)
        {
            // Reverse order, so nothing is freed while a library loaded after it still holds it.
            for (var i = Handles.Count - 1; i >= 0; i--)
            {
                try { NativeLibrary.Free(Handles[i]); }
                catch (Exception ex) { Serilog.Log.Debug(ex, "CUDA runtime library release failed"); }
            }
            Handles.Clear();
        }
    }

    private static IntPtr LoadFirst(IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            foreach (var dir in SearchDirectories())
            {
                var path = Path.Combine(dir, name + ".dll");
                if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle)) return handle;
            }
            if (NativeLibrary.TryLoad(name, out var fromSearchPath)) return fromSearchPath;
        }
        return IntPtr.Zero;
    }

    private static IEnumerable<string> SearchDirectories()
    {
        var runtimes = Path.Combine(AppContext.BaseDirectory, "runtimes");
        foreach (var flavour in new[] { "cuda", "cuda12" })
            yield return Path.Combine(runtimes, flavour, "win-x64");
        yield return AppContext.BaseDirectory;
        if (Environment.GetEnvironmentVariable("CUDA_PATH") is { Length: > 0 } cudaPath)
            yield return Path.Combine(cudaPath, "bin");
    }
}
