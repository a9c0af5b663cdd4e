/*
 * Fixed catalog of the model variants, giving each one's file name, download source, expected byte
 * size and SHA-256 hash. Keys are compared ignoring case, so any casing of a listed variant name
 * finds its entry.
 */
using System;
using System.Collections.Generic;

namespace Ralsavex.Core.Transcription;

public static class WhisperModelCatalog
{
    /// <summary>
    /// Must match a key in Models for TryGet to find it.
    /// </summary>
    public const string DefaultVariant = "large-v3-turbo";

    private const string TurboUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo.bin";
    private const string LargeUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3.bin";

    /// <summary>
    /// Returns false with a null entry for an unknown variant; a null variant throws
    /// ArgumentNullException from the dictionary.
    /// </summary>
    public static bool TryGet(string variant, out Entry? entry)
    {
        return Models.TryGetValue(variant, out entry);
    }

    /// <summary>
    /// Each key repeats its entry's Variant, so a lookup by the stored name always finds the same
    /// entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Entry> Models = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
    {
        ["large-v3-turbo"] = new Entry(
            Variant: "large-v3-turbo",
            Filename: "ggml-large-v3-turbo.bin",
            Url: TurboUrl,
            ExpectedSize: 1_624_555_275L,
            ExpectedSha256: "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69"),
        ["large-v3"] = new Entry(
            Variant: "large-v3",
            Filename: "ggml-large-v3.bin",
            Url: LargeUrl,
            ExpectedSize: 3_095_033_483L,
            ExpectedSha256: "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2")
    };

    public sealed record Entry(
        string Variant,
        string Filename,
        string Url,
        long ExpectedSize,
        string ExpectedSha256);
}
