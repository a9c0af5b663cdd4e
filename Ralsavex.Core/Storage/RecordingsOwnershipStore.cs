/*
 * Records naming a recording file's owner, relative path, kind and SHA-256 hash for owned-file
 * cleanup.
 */
namespace Ralsavex.Core.Storage;

public sealed record RecordingFileOwner(
    string ProfilePrefix,
    string ServerOrigin,
    string InstallId);

public sealed record OwnedRecordingFile(
    string RelativePath,
    string Kind,
    RecordingFileOwner Owner,
    string Sha256);
