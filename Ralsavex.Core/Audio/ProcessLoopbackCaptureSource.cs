/*
 * Process loopback: everything the system plays, on every output, except this process's own
 * sound, through ActivateAudioInterfaceAsync (Windows 10 2004 and later). The activated audio
 * client runs event-driven on its own thread; each packet goes on as a TimestampedCapturePacket
 * whose end comes from the packet's QPC stamp.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Ralsavex.Core.Audio;

internal sealed class ProcessLoopbackCaptureSource : ICaptureSource
{
    /// <summary>The virtual device that process loopback is activated on.</summary>
    private const string VirtualProcessLoopbackDevice = "VAD\\Process_Loopback";

    private static readonly Guid AudioClientIid = new("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");
    private static readonly Guid AudioCaptureClientIid = new("C8ADBD64-E71E-48A0-A4DE-185C395CD317");

    /// <summary>Activation normally completes at once; past this the source is not offered.</summary>
    private static readonly TimeSpan ActivationTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The shared-mode buffer, as NAudio's own WASAPI capture asks for (100 ms).</summary>
    private const long BufferDuration100ns = 1_000_000;

    /// <summary>How long the pump waits for a packet event before it looks again.</summary>
    private const int PacketWaitMilliseconds = 200;

    private const uint SilentFlag = 0x2;

    private readonly AudioClient _client;
    private readonly IAudioCaptureClientNative _captureClient;
    private readonly EventWaitHandle _packetReady = new(false, EventResetMode.AutoReset);
    private readonly TaskCompletionSource _disposal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _thread;
    private volatile bool _stopRequested;
    private int _promoted;
    private int _disposed;
    private int _released;

    private ProcessLoopbackCaptureSource(AudioClient client, IAudioCaptureClientNative captureClient, WaveFormat format)
    {
        _client = client;
        _captureClient = captureClient;
        WaveFormat = format;
    }

    /// <summary>Opens a loopback of the whole system that leaves out the process tree of <paramref name="excludedProcessId"/>.</summary>
    public static ICaptureSource Open(int excludedProcessId)
    {
        var audioClient = Activate((uint)excludedProcessId);
        var client = new AudioClient(audioClient);
        try
        {
            // Process loopback has no mix format of its own: the engine converts to what is asked.
            var format = new WaveFormat(AudioCaptureSession.SampleRate, 16, 2);
            client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm,
                BufferDuration100ns, 0, format, Guid.Empty);
            Marshal.ThrowExceptionForHR(audioClient.GetService(AudioCaptureClientIid, out var service));
            var source = new ProcessLoopbackCaptureSource(client, (IAudioCaptureClientNative)service, format);
            client.SetEventHandle(source._packetReady.SafeWaitHandle.DangerousGetHandle());
            return source;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public Task DisposalCompletion => _disposal.Task;

    public void StartRecording()
    {
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(ProcessLoopbackCaptureSource));
        if (_thread is not null) throw new InvalidOperationException("Process loopback is already recording.");
        _stopRequested = false;
        _client.Start();
        _thread = new Thread(Pump) { IsBackground = true, Name = "Process loopback capture" };
        _thread.Start();
    }

    public void StopRecording() => _stopRequested = true;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopRequested = true;
        // A running pump releases the client itself once it has left the native buffer.
        if (_thread is null) Release();
    }

    private void Pump()
    {
        Exception? failure = null;
        try
        {
            while (!_stopRequested)
            {
                if (_packetReady.WaitOne(PacketWaitMilliseconds)) ReadPackets();
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        try { _client.Stop(); }
        catch (Exception ex) { failure ??= ex; }
        _thread = null;
        try
        {
            RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
        }
        finally
        {
            if (Volatile.Read(ref _disposed) != 0) Release();
        }
    }

    private void ReadPackets()
    {
        CaptureThreadPriority.PromoteOnce(ref _promoted);
        while (!_stopRequested)
        {
            Marshal.ThrowExceptionForHR(_captureClient.GetNextPacketSize(out var next));
            if (next == 0) return;

            Marshal.ThrowExceptionForHR(_captureClient.GetBuffer(
                out var data, out var frames, out var flags, out _, out var firstFrameQpc));
            var receipt = CaptureClock.Now();
            var receiptQpc = CapturePacketTimestamp.CurrentQpc100ns();
            var bytes = checked((int)frames * WaveFormat.BlockAlign);
            var buffer = new byte[bytes];
            try
            {
                // A silent packet's buffer is not to be read; the zeros stand for it.
                if ((flags & SilentFlag) == 0) Marshal.Copy(data, buffer, 0, bytes);
            }
            finally
            {
                Marshal.ThrowExceptionForHR(_captureClient.ReleaseBuffer(frames));
            }

            var end = CapturePacketTimestamp.ResolveEnd(
                firstFrameQpc, receiptQpc, receipt, frames, WaveFormat.SampleRate, flags);
            DataAvailable?.Invoke(this, new TimestampedCapturePacket(buffer, bytes, end));
        }
    }

    private void Release()
    {
        // Both the pump and Dispose may get here; the first one releases.
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        try
        {
            Marshal.ReleaseComObject(_captureClient);
            _client.Dispose();
            _packetReady.Dispose();
        }
        catch (Exception ex)
        {
            _disposal.TrySetException(ex);
            return;
        }
        _disposal.TrySetResult();
    }

    /// <summary>Activates an audio client on the process-loopback device and waits for it.</summary>
    private static IAudioClient Activate(uint excludedProcessId)
    {
        var handler = new CompletionHandler();
        // The native side reads the parameters until it completes, so the handler frees them then.
        handler.Parameters = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        Marshal.StructureToPtr(new ActivationParams
        {
            ActivationType = ActivationTypeProcessLoopback,
            TargetProcessId = excludedProcessId,
            ProcessLoopbackMode = ExcludeTargetProcessTree,
        }, handler.Parameters, false);
        handler.Variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobPropVariant>());
        Marshal.StructureToPtr(new BlobPropVariant
        {
            Vt = VtBlob,
            BlobSize = (uint)Marshal.SizeOf<ActivationParams>(),
            BlobData = handler.Parameters,
        }, handler.Variant, false);

        try
        {
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(
                VirtualProcessLoopbackDevice, AudioClientIid, handler.Variant, handler, out _));
        }
        catch
        {
            handler.Free();
            throw;
        }

        // Throws the activation's own error, or TimeoutException when it never completes.
        return handler.Completed.WaitAsync(ActivationTimeout).GetAwaiter().GetResult();
    }

    private const int ActivationTypeProcessLoopback = 1;
    private const int ExcludeTargetProcessTree = 1;
    private const ushort VtBlob = 65;

    /// <summary>AUDIOCLIENT_ACTIVATION_PARAMS with its process-loopback member.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>A PROPVARIANT holding a BLOB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobPropVariant
    {
        public ushort Vt;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public uint BlobSize;
        public IntPtr BlobData;
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>Marks the handler free-threaded, as ActivateAudioInterfaceAsync requires.</summary>
    [ComImport]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }

    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        private readonly TaskCompletionSource<IAudioClient> _completed =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public IntPtr Parameters;
        public IntPtr Variant;

        public Task<IAudioClient> Completed => _completed.Task;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                activateOperation.GetActivateResult(out var hr, out var activated);
                Marshal.ThrowExceptionForHR(hr);
                _completed.TrySetResult((IAudioClient)activated);
            }
            catch (Exception ex)
            {
                _completed.TrySetException(ex);
            }
            finally
            {
                Free();
            }
        }

        public void Free()
        {
            Marshal.FreeHGlobal(Interlocked.Exchange(ref Variant, IntPtr.Zero));
            Marshal.FreeHGlobal(Interlocked.Exchange(ref Parameters, IntPtr.Zero));
        }
    }
}
