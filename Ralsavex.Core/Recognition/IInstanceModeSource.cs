namespace Ralsavex.Core.Recognition;

/// <summary>The server's remembered <c>instance_mode</c> and the download policy it implies.</summary>
public interface IInstanceModeSource
{
    string? Current { get; }

    bool ForeignDownloadsBlocked { get; }

    void Remember(string? instanceMode, string serverUrl);

    /// <summary>Raised when <see cref="ForeignDownloadsBlocked"/> flips.</summary>
    event EventHandler? Changed;
}
