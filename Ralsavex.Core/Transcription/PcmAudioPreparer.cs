/*
 * Converts a recording into the input the local engines read: 16 kHz, mono, 16-bit PCM WAV. The
 * copy lands next to the source as <source name>_16k_<32 hex>.wav, so a meeting channel
 * recording_<ts>_mic.wav becomes recording_<ts>_mic_16k_<hex>.wav, the name the retention cleaner
 * and the data wipe know. It is written as <copy>.part and renamed only when complete, so a crash
 * never leaves a half copy under the final name. Every call writes a new file, which the caller
 * owns and deletes. Channels are averaged, so a voice on any one channel is kept.
 */
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Audio;

/// <summary>Makes the 16 kHz mono 16-bit copy of a recording that recognition reads.</summary>
public interface IPcmAudioPreparer
{
    /// <summary>Returns the path of a new prepared copy; the caller deletes it when done.</summary>
    Task<string> PrepareAsync(string wavPath, CancellationToken cancellationToken);
}

/// <inheritdoc />
public sealed class PcmAudioPreparer : IPcmAudioPreparer
{
    public const int SampleRate = 16000;

    private static readonly Regex PreparedCopyName =
        new(@"_16k_[0-9a-f]{32}\.wav(?:\.part)?$", RegexOptions.CultureInvariant);

    /// <summary>True for a copy (finished or still .part) this preparer wrote.</summary>
    public static bool IsPreparedCopyPath(string path) => PreparedCopyName.IsMatch(Path.GetFileName(path));

    public Task<string> PrepareAsync(string wavPath, CancellationToken cancellationToken) =>
        Task.Run(() => Prepare(wavPath, cancellationToken), cancellationToken);

    internal static string PreparedPathFor(string wavPath) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(wavPath))!,
            $"{Path.GetFileNameWithoutExtension(wavPath)}_16k_{Guid.NewGuid():N}.wav");

    private static string Prepare(string wavPath, CancellationToken ct)
    {
        var target = PreparedPathFor(wavPath);
        var part = target + ".part";
        try
        {
            using (var reader = OpenReader(wavPath))
            {
                ISampleProvider samples = SamplesOf(reader);
                if (samples.WaveFormat.Channels > 1) samples = new MeanMonoSampleProvider(samples);
                if (samples.WaveFormat.SampleRate != SampleRate) samples = new WdlResamplingSampleProvider(samples, SampleRate);
                var pcm = samples.ToWaveProvider16();
                using var writer = new WaveFileWriter(part, pcm.WaveFormat);
                var buffer = new byte[pcm.WaveFormat.AverageBytesPerSecond];
                int read;
                while ((read = pcm.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    writer.Write(buffer, 0, read);
                }
            }
            File.Move(part, target);
            return target;
        }
        catch
        {
            TryDelete(part);
            throw;
        }
    }

    private static WaveFileReader OpenReader(string wavPath)
    {
        try
        {
            var reader = new WaveFileReader(wavPath);
            // Only PCM and IEEE float (plain or extensible) convert to samples.
            if (reader.WaveFormat.Encoding is not (WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat
                or WaveFormatEncoding.Extensible))
            {
                reader.Dispose();
                throw new AudioFormatException($"Формат записи не поддерживается: {reader.WaveFormat.Encoding}.");
            }
            return reader;
        }
        catch (FormatException ex)
        {
            throw new AudioFormatException("Файл записи повреждён или не является WAV: " + ex.Message);
        }
    }

    /// <summary>
    /// Capture clips carry the device's WAVE_FORMAT_EXTENSIBLE header; its PCM or float data is read
    /// as the plain format it stands for. The sub-format GUID starts 6 bytes into the extra data,
    /// and its first two bytes are the plain format tag.
    /// </summary>
    private static ISampleProvider SamplesOf(WaveFileReader reader)
    {
        var format = reader.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.Extensible) return reader.ToSampleProvider();
        var extra = (format as WaveFormatExtraData)?.ExtraData;
        var tag = extra is { Length: >= 8 } ? (WaveFormatEncoding)BitConverter.ToUInt16(extra, 6) : WaveFormatEncoding.Unknown;
        var plain = tag switch
        {
            WaveFormatEncoding.Pcm => new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels),
            WaveFormatEncoding.IeeeFloat => WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels),
            _ => throw new AudioFormatException($"Формат записи не поддерживается: {tag}."),
        };
        return new RawSourceWaveStream(reader, plain).ToSampleProvider();
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
