namespace Ralsavex.Core.Transcription;

/// <summary>What <see cref="GigaAmModel.PeekStatus()"/> knows about the GigaAM model without hashing.</summary>
public enum GigaAmModelStatus
{
    /// <summary>A candidate directory has not been verified yet.</summary>
    Checking,
    /// <summary>A verified model directory was found.</summary>
    Ready,
    /// <summary>No candidate directory holds a valid model.</summary>
    NotFound,
    /// <summary>The verification itself failed.</summary>
    Failed,

    Unknown = Checking,
    Found = Ready,
    Available = Ready,
    Missing = NotFound,
    NotDownloaded = NotFound,
}

/// <summary>Why no GigaAM model is usable.</summary>
public enum GigaAmModelFault
{
    /// <summary>No directory holds the complete file set.</summary>
    Missing,
    /// <summary>A complete file set failed its manifest or SHA-256 check.</summary>
    Damaged,

    MissingFiles = Missing,
    InvalidFiles = Damaged,
    ChecksumMismatch = Damaged,
}
