/*
 * Keeps one reference-counted Whisper.net factory loaded for a model variant and hands it out as
 * leases. AcquireAsync runs under a one-slot gate. It reuses the current entry when the variant
 * matches; otherwise it resolves the model path through the manager, loads on the detected GPU
 * runtime with a CPU fallback, replaces the current entry and raises RuntimeChanged. Disposing a
 * lease lowers the count, and an entry marked for disposal is freed by whoever drops the last
 * reference. A one-minute timer frees an unused factory after five idle minutes, and disposal
 * detaches the current entry so that later releases finish the cleanup.
 */
using System;
using System.Runtime.Intrinsics.X86;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ralsavex.Core.Gpu;
using Serilog;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Whisper.net.Logger;

namespace Ralsavex.Core.Transcription;

/// <summary>
/// The static runtime order and ExpectsGpuInference are shared by every instance in the process,
/// while the loaded entry belongs to one instance.
/// </summary>
public sealed class WhisperFactoryHandle : IWhisperFactoryHandle, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// RuntimeOrderFor returns this same instance for GpuRuntime.None and for any runtime it does
    /// not list.
    /// </summary>
    public static IReadOnlyList<RuntimeLibrary> CpuOnlyRuntimeOrder { get; } =
        new[] { RuntimeLibrary.Cpu };

    /// <summary>
    /// Display name reported by ActualRuntime after a CPU load, and the runtime named in the
    /// HardwareIncompatibleException thrown by AcquireAsync.
    /// </summary>
    public const string CpuRuntimeName = "процессор (AVX2)";

    /// <summary>
    /// Static and volatile, so whichever instance loaded last decides the value, and it is read
    /// without locks; a CPU load or a CPU fallback clears it.
    /// </summary>
    internal static volatile bool ExpectsGpuInference;

    /// <summary>
    /// Checks run once a minute and evict only after more than five idle minutes, so a factory is
    /// freed between five and about six minutes after its last lease is disposed.
    /// </summary>
    private static readonly TimeSpan IdleEvictionTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan EvictionCheckPeriod = TimeSpan.FromMinutes(1);

    private readonly IWhisperModelManager _manager;
    /// <summary>
    /// Serializes loads, disposal and eviction, so only one of them replaces or frees _current at a
    /// time; reference counts are guarded separately by _refLock.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Guards RefCount, MarkedForDisposal, _current, _handleDisposed and _lastReleasedAt; native
    /// factories are always disposed after leaving this lock.
    /// </summary>
    private readonly object _refLock = new();
    private FactoryEntry? _current;
    private bool _handleDisposed;
    private readonly Timer _idleEvictionTimer;
    /// <summary>
    /// The public constructors pass WhisperFactory.FromPath; the internal ones accept any loader
    /// with the same shape.
    /// </summary>
    private readonly Func<string, WhisperFactoryOptions, WhisperFactory> _loadFactory;
    private volatile bool _gpuActuallyLoaded;
    private DateTime _lastReleasedAt = DateTime.UtcNow;
    private volatile string _actualRuntime;
    /// <summary>
    /// Process-wide flag, so the Whisper.net log bridge is installed at most once however many
    /// instances are built.
    /// </summary>
    private static int _loggerInstalled;

    public WhisperFactoryHandle(IWhisperModelManager manager)
        : this(manager, WhisperFactory.FromPath) { }

    internal WhisperFactoryHandle(
        IWhisperModelManager manager,
        Func<string, WhisperFactoryOptions, WhisperFactory> loadFactory)
    {
        _manager = manager;
        _loadFactory = loadFactory;
        _actualRuntime = CpuRuntimeName;

        // Exchange returns the previous value, so only the caller that flips 0 to 1 installs the
        // logger, even under concurrent construction; if installing throws, the flag stays set and
        // no later instance retries.
        if (Interlocked.Exchange(ref _loggerInstalled, 1) == 0)
        {
            try
            {
                LogProvider.AddLogger((level, message) =>
                {
                    // Errors and warnings keep their level in Serilog; every other Whisper.net
                    // level is logged as Debug.
                    var line = $"[Whisper.net/{level}] {message}";
                    if (level == WhisperLogLevel.Error) Serilog.Log.Error(line);
                    else if (level == WhisperLogLevel.Warning) Serilog.Log.Warning(line);
                    else Serilog.Log.Debug(line);
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to install Whisper.net logger");
            }
        }

        // Sets the global library order to CPU only; the GPU-aware constructor runs after this and
        // may replace it.
        ApplyCpuOnlyRuntime();

        // The callback discards the eviction task, which catches its own exceptions so that it
        // never faults.
        _idleEvictionTimer = new Timer(
            _ => _ = EvictIfIdleAsync(),
            null,
            EvictionCheckPeriod,
            EvictionCheckPeriod);
    }

    /// <summary>
    /// Writes a fresh copy into the global Whisper.net setting, which affects every factory loaded
    /// afterwards in the process.
    /// </summary>
    public static void ApplyCpuOnlyRuntime()
    {
        RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>(CpuOnlyRuntimeOrder);
    }

    public static WhisperFactoryOptions CreateCpuOnlyFactoryOptions()
    {
        return new WhisperFactoryOptions
        {
            UseGpu = false
        };
    }

    /// <summary>
    /// Resets the global order first, because an earlier GPU attempt may have left a GPU library at
    /// the front of the list.
    /// </summary>
    private WhisperFactory LoadCpuFactory(string modelPath)
    {
        ApplyCpuOnlyRuntime();

        // Fails before calling the loader when the processor lacks AVX2.
        if (!Avx2.IsSupported)
        {
            throw new HardwareIncompatibleException(
                "Whisper AVX2",
                new PlatformNotSupportedException("AVX2 required by Whisper CPU runtime"));
        }

        var factory = _loadFactory(modelPath, CreateCpuOnlyFactoryOptions());

        // Recorded only after the loader returns, so a throwing load leaves the previous runtime
        // state unchanged.
        SetLoadedRuntime(onGpu: false, CpuRuntimeName);

        return factory;
    }

    private void SetLoadedRuntime(bool onGpu, string name)
    {
        _gpuActuallyLoaded = onGpu;
        _actualRuntime = name;
        ExpectsGpuInference = onGpu;
    }

    /// <summary>
    /// When the GPU path is inactive, including after this instance blacklisted it, load stays null
    /// and the CPU load runs on the thread pool instead.
    /// </summary>
    private Task<WhisperFactory> LoadFactoryAsync(
        string modelPath,
        string variant,
        System.Threading.CancellationToken ct)
    {
        Task<WhisperFactory>? load = null;
        StartGpuLoad(modelPath, variant, ct, ref load);
        return load ?? Task.Run(() => LoadCpuFactory(modelPath), ct);
    }

    private void StartGpuLoad(string modelPath, string variant, System.Threading.CancellationToken ct,
        ref Task<WhisperFactory>? load)
    {
        if (GpuPathActive)
        {
            load = LoadOnGpuOrFallBackAsync(modelPath, variant, ct);
        }
    }

    /// <summary>
    /// Raised after each successful fresh load, once the gate is released; reusing an existing
    /// entry does not raise it.
    /// </summary>
    public event EventHandler? RuntimeChanged;

    /// <summary>
    /// Each returned lease holds one reference and must be disposed. Cancellation while waiting on
    /// the gate throws before any state changes.
    /// </summary>
    public async Task<IWhisperFactoryLease> AcquireAsync(string variant, System.Threading.CancellationToken ct)
    {
        await _loadGate.WaitAsync(ct).ConfigureAwait(false);
        var runtimeChanged = false;
        try
        {
            var existing = _current;
            // Reuse needs an ordinal, case-sensitive match on the variant and an entry that has
            // not been marked for disposal.
            if (existing != null
                && existing.Variant == variant
                && !existing.MarkedForDisposal)
            {
                // Incremented under _refLock because Release runs outside the gate and can
                // decrement at the same moment.
                lock (_refLock)
                {
                    existing.RefCount++;
                }

                return new Lease(this, existing);
            }

            // The previous entry stays current while this load runs and is replaced only if the
            // load succeeds.
            var modelPath = await _manager.GetLocalPathAsync(variant, ct).ConfigureAwait(false);

            WhisperFactory factory;
            // A failure is classified as follows: an existing file that the integrity check calls
            // corrupt is deleted and reported as unavailable; an existing file that is not judged
            // corrupt means a hardware or runtime problem; a missing file means the model is
            // unavailable. Cancellation propagates unchanged.
            try
            {
                factory = await LoadFactoryAsync(modelPath, variant, ct).ConfigureAwait(false);
                Serilog.Log.Information("WhisperFactoryHandle: factory loaded for {Variant}, runtime={Runtime}",
                    variant, _actualRuntime);
                runtimeChanged = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // If the check itself throws, IsCorruptModelSafe returns false, so an unverifiable
                // file goes to the hardware branch and is not deleted.
                if (System.IO.File.Exists(modelPath) && IsCorruptModelSafe(modelPath, variant))
                {
                    Serilog.Log.Warning(ex,
                        "WhisperFactory.FromPath failed and the model file does not match the catalog hash — discarding {ModelFile}",
                        Logging.LoggingConventions.AudioBaseName(modelPath));
                    // A failed delete is only logged; the caller still gets
                    // ModelNotAvailableException.
                    try { ModelIntegrity.Discard(modelPath); }
                    catch (Exception delEx) { Serilog.Log.Warning(delEx, "Could not delete the corrupt model file"); }
                    throw new ModelNotAvailableException(variant);
                }

                if (System.IO.File.Exists(modelPath))
                {
                    Serilog.Log.Warning(ex,
                        "WhisperFactory.FromPath failed (model file exists) — hardware/runtime issue for {Variant}, runtime={Runtime}",
                        variant, CpuRuntimeName);
                    throw new HardwareIncompatibleException(CpuRuntimeName, ex);
                }

                Serilog.Log.Warning(ex,
                    "WhisperFactory.FromPath failed for {Variant} — model file not found ({ModelFile})",
                    variant, Logging.LoggingConventions.AudioBaseName(modelPath));
                throw new ModelNotAvailableException(variant);
            }

            FactoryEntry? toDispose = null;
            FactoryEntry entry;

            // The old entry is marked so that no new acquisition reuses it. If it has no leases it
            // is disposed below; otherwise its last Release disposes it.
            lock (_refLock)
            {
                if (_current != null)
                {
                    _current.MarkedForDisposal = true;
                    if (_current.RefCount == 0)
                    {
                        toDispose = _current;
                    }
                }

                // Starts at one reference, which belongs to the lease returned below.
                entry = new FactoryEntry
                {
                    Factory = factory,
                    Variant = variant,
                    RefCount = 1,
                    // Once the handle is disposed the entry is not kept; the last Release disposes it.
                    MarkedForDisposal = _handleDisposed
                };
                // If a dispose ran during the load, the entry is not published, so only this lease
                // can free it.
                if (!_handleDisposed) _current = entry;
            }

            // Disposed outside _refLock so that Release and eviction are not held up by native
            // cleanup.
            toDispose?.Factory.Dispose();

            return new Lease(this, entry);
        }
        finally
        {
            // The gate is released before the event is raised, so a handler can call AcquireAsync
            // without deadlocking.
            _loadGate.Release();

            if (runtimeChanged)
            {
                // Handler exceptions are logged and swallowed, so a faulty subscriber cannot fail
                // an acquisition that already succeeded.
                try { RuntimeChanged?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "RuntimeChanged subscriber threw"); }
            }
        }
    }

    /// <summary>
    /// Disposing the timer first stops further eviction checks from being scheduled; the method
    /// then waits up to ten seconds for any running load before detaching.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _idleEvictionTimer?.Dispose();

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var gateAcquired = true;
        try
        {
            await _loadGate.WaitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Warning("WhisperFactoryHandle.DisposeAsync: could not acquire load gate within 10s - proceeding with forced dispose");
            // Detaching goes ahead without the gate; a load still running then sees
            // _handleDisposed and leaves its entry unpublished.
            gateAcquired = false;
        }

        try
        {
            DetachCurrent();
        }
        finally
        {
            // Released only if it was taken, because releasing a one-slot SemaphoreSlim that is
            // already free throws SemaphoreFullException.
            if (gateAcquired) _loadGate.Release();
        }
    }

    /// <summary>
    /// Called once per lease. At zero references the idle clock restarts, and an entry already
    /// marked for disposal is freed outside the lock. Example: two leases on a replaced entry; the
    /// first release leaves 1, and the second reaches 0 and disposes it.
    /// </summary>
    private void Release(FactoryEntry entry)
    {
        var shouldDispose = false;
        lock (_refLock)
        {
            entry.RefCount--;
            if (entry.RefCount == 0)
            {
                _lastReleasedAt = DateTime.UtcNow;
                if (entry.MarkedForDisposal)
                {
                    shouldDispose = true;
                }
            }
        }

        if (shouldDispose)
        {
            entry.Factory.Dispose();
        }
    }

    private async Task EvictIfIdleAsync()
    {
        // Every exception is caught here, ObjectDisposedException without logging, so the task
        // discarded by the timer never faults.
        try
        {
            // A zero timeout means a busy gate (a load or disposal in progress) skips this tick
            // instead of waiting.
            if (!await _loadGate.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                FactoryEntry? toDispose = null;
                string? variant = null;
                TimeSpan idle = TimeSpan.Zero;
                lock (_refLock)
                {
                    // Only the published, unmarked entry with no leases is evicted; marked entries
                    // are left to Release. Example: a last release at minute 0 and a check at
                    // minute 5.5 gives an idle time above five minutes, so the entry is evicted; a
                    // check at minute 4.5 waits for a later tick.
                    if (_current != null && _current.RefCount == 0 && !_current.MarkedForDisposal)
                    {
                        idle = DateTime.UtcNow - _lastReleasedAt;
                        if (idle > IdleEvictionTimeout)
                        {
                            toDispose = _current;
                            variant = _current.Variant;
                            // With _current cleared, the next AcquireAsync loads the model from
                            // disk again.
                            _current = null;
                        }
                    }
                }

                if (toDispose != null)
                {
                    Serilog.Log.Information(
                        "WhisperFactoryHandle: evicting idle factory variant={Variant} idle={IdleSec}s — native memory will be released",
                        variant, (int)idle.TotalSeconds);
                    try { toDispose.Factory.Dispose(); }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "WhisperFactoryHandle: factory dispose during eviction threw"); }
                    ReleaseGpuAfterEviction();
                }
            }
            finally
            {
                _loadGate.Release();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "WhisperFactoryHandle.EvictIfIdleAsync failed");
        }
    }

    /// <summary>
    /// Acts only when a CUDA factory actually ended up on the GPU; Vulkan and CPU loads skip it.
    /// </summary>
    private void ReleaseGpuAfterEviction()
    {
        if (_gpuActuallyLoaded && _recommendedRuntime == GpuRuntime.Cuda)
        {
            CudaRuntimeLibraries.ReleaseAfterEviction();
        }
    }

    /// <summary>
    /// Unlike DisposeAsync, it skips the gate, so a load may be running; that load sees
    /// _handleDisposed and keeps its entry unpublished.
    /// </summary>
    public void Dispose()
    {
        _idleEvictionTimer?.Dispose();
        DetachCurrent();
    }

    /// <summary>
    /// Repeat calls find _current null and only set the flag again. An entry that still has leases
    /// is marked and left for its last Release.
    /// </summary>
    private void DetachCurrent()
    {
        FactoryEntry? toDispose = null;
        lock (_refLock)
        {
            _handleDisposed = true;
            if (_current != null)
            {
                _current.MarkedForDisposal = true;
                if (_current.RefCount == 0) toDispose = _current;
                _current = null;
            }
        }
        toDispose?.Factory.Dispose();
    }

    /// <summary>
    /// Any exception from the check counts as not corrupt. The file stays on disk, and in the GPU
    /// path the CPU fallback is still allowed.
    /// </summary>
    private static bool IsCorruptModelSafe(string modelPath, string variant)
    {
        try
        {
            return ModelIntegrity.IsCorrupt(modelPath, variant);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Model integrity check failed — treating the model as intact");
            return false;
        }
    }

    /// <summary>
    /// RefCount and MarkedForDisposal are read and written under _refLock; Factory and Variant are
    /// fixed at creation.
    /// </summary>
    private sealed class FactoryEntry
    {
        public required WhisperFactory Factory { get; init; }
        public required string Variant { get; init; }
        public int RefCount;
        public bool MarkedForDisposal;
    }

    /// <summary>
    /// Holds one reference to an entry; a second Dispose does nothing, so the count is lowered only
    /// once.
    /// </summary>
    private sealed class Lease : IWhisperFactoryLease
    {
        private readonly WhisperFactoryHandle _owner;
        private readonly FactoryEntry _entry;
        private bool _disposed;

        public Lease(WhisperFactoryHandle owner, FactoryEntry entry)
        {
            _owner = owner;
            _entry = entry;
        }

        public WhisperFactory Factory => _entry.Factory;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner.Release(_entry);
        }
    }

    public const string CudaRuntimeName = "видеокарта (CUDA)";
    public const string VulkanRuntimeName = "видеокарта (Vulkan)";

    /// <summary>
    /// Set only by the GPU-aware constructor; the other constructors leave it at the enum's
    /// default.
    /// </summary>
    private readonly GpuRuntime _recommendedRuntime;

    /// <summary>
    /// Set once a GPU attempt throws or silently loads the CPU library, and never cleared, so every
    /// later load on this instance goes straight to the CPU.
    /// </summary>
    private volatile bool _gpuRuntimeBlacklisted;

    public string ActualRuntime => _actualRuntime;

    public bool IsUsingGpu => _gpuActuallyLoaded;

    /// <summary>
    /// GPU detection runs once, here, and its result is not refreshed.
    /// </summary>
    public WhisperFactoryHandle(IWhisperModelManager manager, IGpuDetector gpuDetector)
        : this(manager, gpuDetector.Detect(), WhisperFactory.FromPath) { }

    /// <summary>
    /// Chains to the base constructor, which installs the logger, the CPU-only order and the timer,
    /// then overrides the runtime name, the static ExpectsGpuInference and the global order from
    /// the detected GPU.
    /// </summary>
    internal WhisperFactoryHandle(
        IWhisperModelManager manager,
        GpuInfo gpu,
        Func<string, WhisperFactoryOptions, WhisperFactory> loadFactory)
        : this(manager, loadFactory)
    {
        _recommendedRuntime = gpu.RecommendedRuntime;
        // Before any load, ActualRuntime names the recommended runtime, which may later turn out
        // to fall back to the CPU.
        _actualRuntime = RuntimeName(_recommendedRuntime);
        ExpectsGpuInference = _recommendedRuntime != GpuRuntime.None;

        if (ExpectsGpuInference)
        {
            Serilog.Log.Information(
                "WhisperFactoryHandle: GPU detected ({Name}), {Runtime} will be attempted",
                gpu.AdapterName, _recommendedRuntime);
        }

        ApplyRuntimeOrder();
    }

    /// <summary>
    /// True while a GPU runtime is recommended and no GPU load on this instance has failed or
    /// fallen back.
    /// </summary>
    private bool GpuPathActive => _recommendedRuntime != GpuRuntime.None && !_gpuRuntimeBlacklisted;

    private void ApplyRuntimeOrder()
    {
        if (GpuPathActive)
        {
            RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>(RuntimeOrderFor(_recommendedRuntime));
        }
        else
        {
            ApplyCpuOnlyRuntime();
        }
    }

    /// <summary>
    /// Example: Cuda gives Cuda then Cpu, so the CPU library follows as a fallback; None or an
    /// unlisted value gives the shared CPU-only list.
    /// </summary>
    public static IReadOnlyList<RuntimeLibrary> RuntimeOrderFor(GpuRuntime runtime) => runtime switch
    {
        GpuRuntime.Cuda => new[] { RuntimeLibrary.Cuda, RuntimeLibrary.Cpu },
        GpuRuntime.Vulkan => new[] { RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu },
        _ => CpuOnlyRuntimeOrder
    };

    private static string RuntimeName(GpuRuntime runtime) => runtime switch
    {
        GpuRuntime.Cuda => CudaRuntimeName,
        GpuRuntime.Vulkan => VulkanRuntimeName,
        _ => CpuRuntimeName
    };

    /// <summary>
    /// Falls back only when the GPU load threw for a file that exists and is not judged corrupt. A
    /// missing or corrupt file, or cancellation, propagates for AcquireAsync to classify.
    /// </summary>
    private async Task<WhisperFactory> LoadOnGpuOrFallBackAsync(
        string modelPath,
        string variant,
        System.Threading.CancellationToken ct)
    {
        try
        {
            return await Task.Run(() => LoadGpuFactory(modelPath), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && System.IO.File.Exists(modelPath)
            && !IsCorruptModelSafe(modelPath, variant))
        {
            Serilog.Log.Warning(ex,
                "WhisperFactory load failed on {Runtime} — falling back to the CPU for {Variant}",
                _recommendedRuntime, variant);
            // Later acquisitions on this instance skip the GPU path.
            _gpuRuntimeBlacklisted = true;
            ExpectsGpuInference = false;
            // If the CPU load also throws, that exception propagates to AcquireAsync.
            return await Task.Run(() => LoadCpuFactory(modelPath), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Because the library order lists the CPU after the GPU library, the load can succeed on the
    /// CPU; RuntimeOptions.LoadedLibrary is checked afterwards to learn which library was actually
    /// used.
    /// </summary>
    private WhisperFactory LoadGpuFactory(string modelPath)
    {
        if (_recommendedRuntime == GpuRuntime.Cuda)
        {
            // CUDA libraries are preloaded before the order is applied and the factory is created.
            CudaRuntimeLibraries.Preload();
        }

        ApplyRuntimeOrder();

        var factory = _loadFactory(modelPath, new WhisperFactoryOptions { UseGpu = true });

        switch (RuntimeOptions.LoadedLibrary)
        {
            case RuntimeLibrary.Cuda:
                SetLoadedRuntime(onGpu: true, CudaRuntimeName);
                return factory;
            case RuntimeLibrary.Vulkan:
                SetLoadedRuntime(onGpu: true, VulkanRuntimeName);
                return factory;
            // The factory is still returned and usable, but the GPU path is blacklisted, so later
            // loads go through LoadCpuFactory and its AVX2 check.
            default:
                Serilog.Log.Warning(
                    "WhisperFactoryHandle: {Runtime} expected, the CPU runtime was loaded",
                    _recommendedRuntime);
                _gpuRuntimeBlacklisted = true;
                SetLoadedRuntime(onGpu: false, CpuRuntimeName);
                return factory;
        }
    }
}
