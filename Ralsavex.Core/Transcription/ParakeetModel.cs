/*
 * Describes two variants of one speech model: the fixed file set each must hold, with names, byte
 * sizes, SHA-256 hashes and download addresses, the folder each lives in, and whether a copy
 * counts as installed. Files feeds both ManifestText and the installed check. IsInstalled first
 * requires every pinned file to exist with its exact byte size. It then compares a SHA256SUMS file
 * in that folder against text generated from the same list. The file contents are not rehashed
 * here, so the manifest is the only hash evidence this check reads.
 */
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Transcription;

/// <summary>sherpa-onnx Parakeet TDT transducer model family.</summary>
public static class ParakeetModel
{
    public const string EncoderFile = "encoder.int8.onnx";
    public const string DecoderFile = "decoder.int8.onnx";
    public const string JoinerFile = "joiner.int8.onnx";
    public const string TokensFile = "tokens.txt";
    public const string ManifestFile = "SHA256SUMS";
    public const int FeatureDim = 128;
    /// <summary>
    /// Both variants pin the same tokens file, with the same size and hash, so the value is shared.
    /// </summary>
    private const string TokensSha256 = "d58544679ea4bc6ac563d1f545eb7d474bd6cfa467f0a6e2c1dc1c7d37e3c35d";
    /// <summary>
    /// Each base address ends in a slash, so Files appends the file name directly.
    /// </summary>
    private const string V3Url = "https://huggingface.co/csukuangfj/sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8/resolve/2bda32ec70b097a55adaa07d9a7173915b43cc78/";
    private const string UltraUrl = "https://huggingface.co/Alexqwqw/parakeet-ultra-sherpa-onnx-int8/resolve/3e585661a664da28ff5d9293c5baaca22f930b8e/";

    /// <summary>True when the sherpa-onnx binding ships in this build.</summary>
    public static bool InBuild => true;

    /// <summary>
    /// Unknown enum values throw rather than fall back to a default name.
    /// </summary>
    public static string DisplayName(ParakeetVariant variant) => variant switch
    {
        ParakeetVariant.V3 => "Parakeet v3",
        ParakeetVariant.Ultra => "Parakeet Ultra",
        _ => throw new ArgumentOutOfRangeException(nameof(variant)),
    };

    public static string FolderName(ParakeetVariant variant) => variant switch
    {
        ParakeetVariant.V3 => "parakeet-tdt-0.6b-v3-int8",
        ParakeetVariant.Ultra => "parakeet-ultra-int8",
        _ => throw new ArgumentOutOfRangeException(nameof(variant)),
    };

    /// <summary>
    /// Sizes are in bytes. Each list ends with the voice-activity file from GigaAmModel. List order
    /// matters, because ManifestText follows it, so reordering entries changes the expected
    /// manifest text.
    /// </summary>
    public static IReadOnlyList<PinnedModelFile> Files(ParakeetVariant variant) => variant switch
    {
        ParakeetVariant.V3 => [
            new(EncoderFile, 652_184_281, "acfc2b4456377e15d04f0243af540b7fe7c992f8d898d751cf134c3a55fd2247", V3Url + EncoderFile),
            new(DecoderFile, 11_845_275, "179e50c43d1a9de79c8a24149a2f9bac6eb5981823f2a2ed88d655b24248db4e", V3Url + DecoderFile),
            new(JoinerFile, 6_355_277, "3164c13fc2821009440d20fcb5fdc78bff28b4db2f8d0f0b329101719c0948b3", V3Url + JoinerFile),
            new(TokensFile, 93_939, TokensSha256, V3Url + TokensFile),
            GigaAmModel.SileroVad,
        ],
        ParakeetVariant.Ultra => [
            new(EncoderFile, 652_282_395, "4ef28650a81a38bc05124745dcfe776ff2bca7ac1d6009893a0f87d64bdf8b43", UltraUrl + EncoderFile),
            new(DecoderFile, 11_845_275, "94373c6405c8149d1c9d1e9862514e0e3e88dab1c7de18fac9d5df9c6ba5efdd", UltraUrl + DecoderFile),
            new(JoinerFile, 6_355_277, "8a71aaccfdba3d451775507a889afd2257d2e754463fd81095a8c8f290f924c2", UltraUrl + JoinerFile),
            new(TokensFile, 93_939, TokensSha256, UltraUrl + TokensFile),
            GigaAmModel.SileroVad,
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(variant)),
    };

    public static string Directory(ParakeetVariant variant) =>
        Path.Combine(RalsavexPaths.ModelsDir, FolderName(variant));

    /// <summary>
    /// Writes one line per file as hash, two spaces, name, newline. For two files this gives two
    /// lines, each ending in a newline, in list order.
    /// </summary>
    internal static string ManifestText(IReadOnlyList<PinnedModelFile> files) =>
        string.Concat(files.Select(f => $"{f.Sha256}  {f.Name}\n"));

    /// <summary>
    /// A null directory falls back to the variant's folder under the models directory.
    /// </summary>
    public static bool IsInstalled(ParakeetVariant variant, string? directory = null) =>
        InBuild && IsInstalled(Files(variant), directory ?? Directory(variant));

    internal static bool IsInstalled(IReadOnlyList<PinnedModelFile> files, string directory)
    {
        try
        {
            // The exact length check means a partly downloaded file with the right name still
            // fails.
            if (!files.All(f => new FileInfo(Path.Combine(directory, f.Name))
                    is { Exists: true } info && info.Length == f.Size))
            {
                return false;
            }
            var manifest = Path.Combine(directory, ManifestFile);
            // Line endings are normalised so a CRLF manifest still matches. The comparison ignores
            // case, which covers hex digits and file names alike. An extra line or a missing
            // trailing newline makes it fail.
            return File.Exists(manifest)
                   && string.Equals(File.ReadAllText(manifest).ReplaceLineEndings("\n"),
                       ManifestText(files), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Read or path errors count as not installed instead of propagating to the caller.
            return false;
        }
    }
}
