/*
 * Saves the diagnostics archive for support from the Connection settings tab: the app's log files
 * (already scrubbed when written) and a short text about this install (version, build, Windows,
 * time), in one zip on the desktop. Logs are read with sharing, because the running logger keeps
 * the current file open; a file that cannot be read is left out and named in the text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Diagnostics;

public sealed class DiagnosticsExporter : IDiagnosticsExporter
{
    private readonly ILogger<DiagnosticsExporter> _log;

    public DiagnosticsExporter(ILogger<DiagnosticsExporter> log) => _log = log;

    public Task<string> ExportAsync(CancellationToken ct) => Task.Run(() => Export(ct), ct);

    private string Export(CancellationToken ct)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) folder = RalsavexPaths.AppDataDir;
        var path = Path.Combine(folder, $"Ralsavex-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        var skipped = new StringBuilder();
        try
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                if (Directory.Exists(RalsavexPaths.LogDirectory))
                {
                    foreach (var file in Directory.EnumerateFiles(RalsavexPaths.LogDirectory, "*.log"))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            using var source = new FileStream(file, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete);
                            using var target = zip.CreateEntry("logs/" + Path.GetFileName(file)).Open();
                            source.CopyTo(target);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            skipped.AppendLine("Не прочитан: " + Path.GetFileName(file) + " (" + ex.GetType().Name + ")");
                        }
                    }
                }

                using var info = new StreamWriter(zip.CreateEntry("info.txt").Open(), Encoding.UTF8);
                info.WriteLine("Ralsavex " + RalsavexVersion.AppVersion);
                info.WriteLine("Сборка: " + AppConstants.Profile.Name);
                info.WriteLine("Windows: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : ""));
                info.WriteLine(".NET: " + Environment.Version);
                info.WriteLine("Создан: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                info.Write(skipped.ToString());
            }
        }
        catch
        {
            // A half-written archive is not left behind.
            try { File.Delete(path); } catch (Exception deleteEx) { _log.LogDebug(deleteEx, "Partial diagnostics archive not removed"); }
            throw;
        }

        _log.LogInformation("Diagnostics archive saved: {Path}", path);
        return path;
    }
}
