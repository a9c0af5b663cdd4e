/*
 * Saves what support needs to look at a problem (the logs and a short description of this install)
 * into one zip archive the user can send on.
 */
namespace Ralsavex.Core.Diagnostics;

/// <summary>Сохранение диагностики в zip-архив для поддержки.</summary>
public interface IDiagnosticsExporter
{
    /// <summary>Writes the archive and returns its full path.</summary>
    Task<string> ExportAsync(CancellationToken ct);
}
