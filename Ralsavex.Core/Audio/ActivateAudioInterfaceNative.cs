/*
 * Declares the COM interfaces, by their IIDs, that complete an asynchronous audio-interface
 * activation and read captured packets with device position and QPC timestamp.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Audio;

// COM-интерфейсы асинхронной активации аудиоинтерфейса.

[ComImport]
[Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceAsyncOperation
{
    /// <summary>
    /// Without PreserveSig, a failing HRESULT from this call becomes an exception. The activation's
    /// own result code comes back separately in activateResult and must be checked by the caller.
    /// </summary>
    void GetActivateResult(out int activateResult,
        [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
}

[ComImport]
[Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceCompletionHandler
{
    /// <summary>
    /// The implementer gets the finished operation here and calls GetActivateResult on it.
    /// </summary>
    void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
}

/// <summary>
/// Нативный интерфейс захвата звука (IAudioCaptureClient) с доступом к позиции устройства
/// и отметке времени QPC каждого пакета.
/// </summary>
[ComImport]
[Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClientNative
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int, so callers test codes instead of catching
    /// exceptions. The data pointer is meant to be read only until ReleaseBuffer.
    /// </summary>
    [PreserveSig]
    int GetBuffer(out nint data, out uint numFramesToRead, out uint flags, out ulong devicePosition,
        out ulong qpcPosition);

    [PreserveSig]
    int ReleaseBuffer(uint numFramesRead);

    [PreserveSig]
    int GetNextPacketSize(out uint numFramesInNextPacket);
}
