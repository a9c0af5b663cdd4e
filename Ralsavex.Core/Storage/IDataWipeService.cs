/*
 * Deleting all data of this build: a preview of what would be lost, and the wipe itself.
 */
namespace Ralsavex.Core.Storage;

/// <summary>Удаление всех данных этой сборки Ralsavex.</summary>
public interface IDataWipeService
{
    /// <summary>Counts what is not delivered yet, for the confirmation text.</summary>
    Task<DataWipeSummary> PreviewAsync(CancellationToken ct = default);

    /// <summary>Starts the wipe; the app shuts down so the helper can delete its data.</summary>
    Task WipeAsync(CancellationToken ct = default);
}
