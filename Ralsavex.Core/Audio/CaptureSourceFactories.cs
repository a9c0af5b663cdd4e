/*
 * The seams through which WasapiAudioCapture opens its sources and devices; tests inject fakes,
 * production uses the WASAPI defaults.
 */
using NAudio.CoreAudioApi;

namespace Ralsavex.Core.Audio;

/// <summary>Opens the microphone capture source on a device.</summary>
public delegate ICaptureSource MicSourceFactory(MMDevice device);

/// <summary>Opens a loopback capture source on an output device.</summary>
public delegate ICaptureSource LoopbackSourceFactory(MMDevice device);

/// <summary>Opens a process-loopback source of the whole system, or null where it is not offered.</summary>
public delegate ICaptureSource? ProcessLoopbackSourceFactory();

/// <summary>Picks an output device, or null when there is none.</summary>
public delegate MMDevice? RenderDeviceResolver(MMDeviceEnumerator enumerator);
