/*
 * Who a recording's files belong to and under which recordings root they were written; it
 * travels with the job and the upload journal as JSON.
 */
using System.Text.Json.Serialization;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Audio;

public sealed record CaptureOwnershipContext(
    [property: JsonPropertyName("recordings_root")] string RecordingsRoot,
    [property: JsonPropertyName("owner")] RecordingFileOwner Owner);
