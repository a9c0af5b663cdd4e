/*
 * The WAV track behind the WASAPI capture: one fixed format whatever the device delivers, a gap
 * in the packets (a loopback with nothing playing) filled with silence so both tracks stay in
 * step, and paused time left out of the file and of that reckoning.
 */
using NAudio.Wave;
using Ralsavex.Core.Audio;

namespace Ralsavex.Core.Tests.Pipeline;

public sealed class AudioCaptureSessionTests
{
    [Fact]
    public void Tracks_KeepTheirFormat_FillGapsWithSilence_AndLeaveOutPausedTime()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ralsavex-session-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var clock = TimeSpan.FromSeconds(100);
            var (micPath, systemPath) = (Path.Combine(folder, "mic.wav"), Path.Combine(folder, "system.wav"));
            using (var mic = new AudioCaptureSession(micPath, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2), 1, clock, () => clock))
            using (var system = new AudioCaptureSession(systemPath, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2), 2, clock, () => clock))
            {
                // Second 0-1: both sides deliver.
                Packet(mic, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2), clock + TimeSpan.FromSeconds(1));
                Packet(system, WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2), clock + TimeSpan.FromSeconds(1));
                // Seconds 1-3: the microphone is paused; nothing plays on the output.
                clock += TimeSpan.FromSeconds(1);
                mic.SetPaused(true);
                Packet(mic, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2), clock + TimeSpan.FromSeconds(1));
                clock += TimeSpan.FromSeconds(2);
                mic.SetPaused(false);
                // Second 3-4: the output moved to a 16-bit mono device.
                var device = new WaveFormat(48_000, 16, 1);
                system.UpdateInputFormat(device);
                Packet(mic, WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2), clock + TimeSpan.FromSeconds(1));
                Packet(system, device, clock + TimeSpan.FromSeconds(1));
            }

            using var micFile = new WaveFileReader(micPath);
            using var systemFile = new WaveFileReader(systemPath);
            Assert.Equal((48_000, 16, 1), (micFile.WaveFormat.SampleRate, micFile.WaveFormat.BitsPerSample, micFile.WaveFormat.Channels));
            Assert.Equal((48_000, 16, 2), (systemFile.WaveFormat.SampleRate, systemFile.WaveFormat.BitsPerSample, systemFile.WaveFormat.Channels));
            Assert.Equal(2.0, micFile.TotalTime.TotalSeconds, 2);
            Assert.Equal(4.0, systemFile.TotalTime.TotalSeconds, 2);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>One second of tone in <paramref name="format"/>, ending at <paramref name="end"/> on the capture clock.</summary>
    private static void Packet(AudioCaptureSession session, WaveFormat format, TimeSpan end)
    {
        var frames = format.SampleRate;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
            for (var i = 0; i < frames * format.Channels; i++)
            {
                var value = 0.25 * Math.Sin(2 * Math.PI * 440 * (i / format.Channels) / format.SampleRate);
                if (format.Encoding == WaveFormatEncoding.IeeeFloat) writer.Write((float)value);
                else writer.Write((short)(value * short.MaxValue));
            }
        session.Write(stream.ToArray(), (int)stream.Length, end);
    }
}
