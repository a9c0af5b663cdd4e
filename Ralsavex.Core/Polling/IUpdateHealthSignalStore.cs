namespace Ralsavex.Core.Polling;

/// <summary>
/// The update health marker that the next poll reports to the server: which version this install
/// was updated or rolled back from.
/// </summary>
public interface IUpdateHealthSignalStore
{
    /// <summary>Reads the marker to send; an empty signal when there is nothing to report.</summary>
    UpdateHealthSignal Capture();

    void RecordUpdatedFrom(string version);

    void RecordRolledBackFrom(string version);

    /// <summary>Clears the marker once <paramref name="signal"/> was sent, unless a newer one replaced it.</summary>
    void ClearSent(UpdateHealthSignal signal);
}
