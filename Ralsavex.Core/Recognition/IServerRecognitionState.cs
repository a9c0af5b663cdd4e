namespace Ralsavex.Core.Recognition;

/// <summary>The remembered server recognition answer for the current server.</summary>
public interface IServerRecognitionState
{
    /// <summary>Null while this server has given no answer.</summary>
    bool? ServerAsrEnabled { get; }

    string CurrentServerUrl { get; }

    /// <summary>Stores the answer for <paramref name="serverUrl"/>; a null answer keeps the last known one.</summary>
    void Remember(bool? serverAsrEnabled, string serverUrl);
}
