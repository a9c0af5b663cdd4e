/*
 * Interleaves a session's mic and system recordings into a two-channel AAC file: the mic goes to
 * the left channel and the mono-folded system audio to the right, with no summing. MergeAsync
 * checks that both inputs exist, then on a worker thread checks free space and matching sample
 * rates, builds the channel mix, and has PrepareEncoderInput convert it to 16-bit PCM at 44.1 or
 * 48 kHz. Encoding writes to a ".part" file beside the target and renames it only on success. A
 * wrapping provider checks cancellation on every read.
 */
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Ralsavex.Core.Audio;

/// <summary>
/// Merges the mic and system tracks of one session into a single AAC (<c>.m4a</c>)
/// file with Windows Media Foundation, NAudio's <see cref="MediaFoundationEncoder"/>.
/// </summary>
/// <remarks>
/// <para>
/// The merge runs in the background; it checks for free disk space first.
/// </para>
/// <para>
/// The two tracks are put on separate stereo channels, not summed: the mic goes to
/// channel 0 (left) and the system track to channel 1 (right). A stereo system track is
/// first mixed down to mono.
/// </para>
/// <para>
/// Both inputs must share one sample rate; the mix is resampled to 48 kHz when its rate
/// is neither 44.1 nor 48 kHz.
/// </para>
/// </remarks>
public sealed class AacAudioMerger : IAudioMerger
{
    /// <summary>The merged track's bitrate.</summary>
    public const int DesiredBitRate = 128_000;

    private readonly ILogger<AacAudioMerger> _log;
    /// <summary>
    /// Returns free bytes for the output's drive, or null when unknown; a null result skips the
    /// space check.
    /// </summary>
    private readonly Func<string, long?> _availableBytes;

    /// <summary>
    /// Converts the mix to 16-bit PCM for the encoder, resampling it to 48 kHz first when
    /// its rate is neither 44.1 nor 48 kHz.
    /// </summary>
    public static IWaveProvider PrepareEncoderInput(ISampleProvider input)
    {
        // For example, a 32 kHz mix is resampled to 48 kHz, while a 44.1 kHz mix passes through
        // unchanged.
        if (input.WaveFormat.SampleRate is not (44_100 or 48_000))
        {
            input = new WdlResamplingSampleProvider(input, 48_000);
        }
        return input.ToWaveProvider16();
    }

    public AacAudioMerger(
        ILogger<AacAudioMerger> log,
        Func<string, long?>? availableBytes = null)
    {
        _log = log;
        // The default probes the drive of the output file's directory; tests can inject a fixed
        // answer.
        _availableBytes = availableBytes ?? (path =>
            new Storage.DriveFreeSpaceProbe(Path.GetDirectoryName(path), null).AvailableBytes());
    }

    /// <summary>
    /// Missing inputs throw synchronously, before any Task exists; every later failure surfaces
    /// through the returned Task.
    /// </summary>
    public Task MergeAsync(string micPath, string systemPath, string outputPath, CancellationToken ct)
    {
        if (!File.Exists(micPath))
        {
            throw new AacAudioMergerException("mic file not found: " + micPath);
        }
        if (!File.Exists(systemPath))
        {
            throw new AacAudioMergerException("system file not found: " + systemPath);
        }

        return Task.Run(() =>
        {
            // Checked again inside the work item, because Task.Run's token only prevents a start
            // that has not begun yet.
            ct.ThrowIfCancellationRequested();

            using var micReader = new AudioFileReader(micPath);
            using var systemReader = new AudioFileReader(systemPath);

            // The space needed is sized after the longer of the two tracks.
            long requiredSpace = AudioPreparationSpacePolicy.RequiredAacBytes(
                micReader.TotalTime > systemReader.TotalTime ? micReader.TotalTime : systemReader.TotalTime);
            // When space is short, the exception is thrown before anything is written to disk.
            if (_availableBytes(outputPath) is { } available && available < requiredSpace)
            {
                throw new IOException("Недостаточно свободного места для объединения записи. Освободите место и повторите обработку.");
            }

            // Checked after the space check; the multiplexer cannot combine inputs at different
            // rates.
            if (micReader.WaveFormat.SampleRate != systemReader.WaveFormat.SampleRate)
            {
                throw new AacAudioMergerException(
                    $"sample rate mismatch: mic={micReader.WaveFormat.SampleRate}, " +
                    $"system={systemReader.WaveFormat.SampleRate}");
            }

            // A stereo system track is mixed down to mono so it fills one channel of the merge.
            ISampleProvider systemSource = systemReader;
            // Each side is halved, so a full-scale stereo signal stays within full scale after the
            // fold.
            if (systemReader.WaveFormat.Channels == 2)
            {
                systemSource = new StereoToMonoSampleProvider(systemReader)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f,
                };
            }

            // Inputs with more than one channel feed extra input channels; the system track starts
            // after all mic channels, so a stereo mic fills only the left output with its first channel.
            var multiplexer = new MultiplexingSampleProvider(new[] { micReader, systemSource }, 2);
            multiplexer.ConnectInputToOutput(0, 0);   // mic -> left channel
            multiplexer.ConnectInputToOutput(micReader.WaveFormat.Channels, 1);   // system -> right channel

            // The wrapper sits outermost, so every encoder read checks cancellation.
            IWaveProvider source = new CancellationWaveProvider(PrepareEncoderInput(multiplexer), ct);

            // Covers output paths whose folder does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            // Encode beside the final path and rename on success, so the .m4a only appears
            // once the merge is complete.
            string encodeTarget = Path.Combine(
                Path.GetDirectoryName(outputPath)!,
                Path.GetFileNameWithoutExtension(outputPath) + ".part" + Path.GetExtension(outputPath));
            try
            {
                // A leftover part file from an earlier failed run is removed first.
                if (File.Exists(encodeTarget))
                {
                    File.Delete(encodeTarget);
                }
                MediaFoundationEncoder.EncodeToAac(source, encodeTarget, DesiredBitRate);
                // Cancellation right after encoding still keeps the finished output path from
                // appearing.
                ct.ThrowIfCancellationRequested();
                // overwrite: true replaces an existing merged file from an earlier run.
                File.Move(encodeTarget, outputPath, overwrite: true);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Media Foundation reports its own error codes, e.g. on server SKUs
                // without the Media Feature Pack.
                TryDelete(encodeTarget);
                // Media Foundation failures are wrapped in this type; other errors are rethrown
                // unchanged by the next catch.
                throw new AacAudioMergerException(
                    "Media Foundation AAC encoder failed (Server SKU without MediaPack?)", ex);
            }
            catch
            {
                // Partial encode output must not look like a finished merge
                TryDelete(encodeTarget);
                throw;
            }
        }, ct);
    }

    /// <summary>Best-effort removal of a partial or abandoned output file.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // best effort — a leftover partial file is not a merge failure
        }
    }

    /// <summary>
    /// For example, "rec/abc_mic.wav" becomes "rec/abc_merged.m4a", while "rec/x.wav" becomes
    /// "rec/x_merged.m4a".
    /// </summary>
    public static string MergedOutputPath(string micPath)
    {
        string directory = Path.GetDirectoryName(micPath)!;
        string fileName = Path.GetFileName(micPath);
        string baseName = fileName.EndsWith("_mic.wav", StringComparison.Ordinal)
            ? fileName[..^"_mic.wav".Length]
            : Path.GetFileNameWithoutExtension(fileName);
        return Path.Combine(directory, baseName + "_merged.m4a");
    }

    /// <summary>
    /// Aborts the Media Foundation read loop as soon as cancellation is requested.
    /// </summary>
    private sealed class CancellationWaveProvider : IWaveProvider
    {
        private readonly IWaveProvider _source;
        private readonly CancellationToken _cancellationToken;

        public CancellationWaveProvider(IWaveProvider source, CancellationToken cancellationToken)
        {
            _source = source;
            _cancellationToken = cancellationToken;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            // Checking before and after the inner read stops a long encode within one buffer.
            _cancellationToken.ThrowIfCancellationRequested();
            int read = _source.Read(buffer, offset, count);
            _cancellationToken.ThrowIfCancellationRequested();
            return read;
        }
    }
}

/// <summary>
/// Raised for missing inputs, mismatched sample rates and Media Foundation encoder errors.
/// </summary>
public sealed class AacAudioMergerException : Exception
{
    public AacAudioMergerException(string msg, Exception? inner = null) : base(msg, inner)
    {
    }
}
