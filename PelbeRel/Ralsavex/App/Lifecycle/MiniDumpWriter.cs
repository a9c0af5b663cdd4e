/*
 * Writes at most one minidump per process into a "dumps" folder under the data directory, pruning
 * older dumps first. A static flag admits only the first TryWriteDump call; every later call
 * returns null without touching disk. The file name joins a UTC timestamp with a sanitised tag,
 * and the native dbghelp MiniDumpWriteDump writes thread information through the open file's
 * handle. Any failure is logged and turned into a null return instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Ralsavex.Core.Storage;
using Serilog;

namespace Ralsavex.App.Lifecycle;

[SupportedOSPlatform("windows")]
public static class MiniDumpWriter
{
    /// <summary>
    /// 0 until the first TryWriteDump call, then 1 for the rest of the process;
    /// Interlocked.Exchange lets exactly one racing caller through.
    /// </summary>
    private static int _attempted;
    /// <summary>
    /// Number of existing dumps kept before the new one is written, so at most five .dmp files
    /// remain after a write.
    /// </summary>
    private const int KeepNewest = 4;

    [Flags]
    private enum MiniDumpType : uint
    {
        Normal = 0x00000000,
        WithDataSegs = 0x00000001,
        WithFullMemory = 0x00000002,
        WithHandleData = 0x00000004,
        WithThreadInfo = 0x00001000,
        WithProcessThreadData = 0x00000100,
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the native failure code, and the
    /// search-path attribute loads dbghelp only from System32.
    /// </summary>
    [DllImport("dbghelp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool MiniDumpWriteDump(
        nint hProcess,
        uint processId,
        nint hFile,
        MiniDumpType dumpType,
        nint exceptionParam,
        nint userStreamParam,
        nint callbackParam);

    /// <summary>Returns the dump path, or null if already attempted this process or the write failed.</summary>
    public static string? TryWriteDump(string tag, string? dataDirectory = null)
    {
        if (Interlocked.Exchange(ref _attempted, 1) != 0)
            return null;

        try
        {
            var root = dataDirectory ?? RalsavexPaths.AppDataDir;
            var dumpsDir = Path.Combine(root, "dumps");
            Directory.CreateDirectory(dumpsDir);

            // Keep only the newest older dumps.
            foreach (var stale in Directory.EnumerateFiles(dumpsDir, "*.dmp")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Skip(KeepNewest))
            {
                // A file that cannot be deleted, for example one still open elsewhere, is skipped
                // so pruning and the new dump still go ahead.
                try { File.Delete(stale); } catch (Exception) { }
            }

            // The tag becomes part of a file name, so it is reduced to letters, digits, '_' and
            // '-'.
            var safeTag = SanitiseTag(tag);
            // Milliseconds and the invariant culture give a fixed-width, sortable stamp whatever
            // the user's locale.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
            var fileName = $"ralsavex-{stamp}-{safeTag}.dmp";
            var fullPath = Path.Combine(dumpsDir, fileName);

            // Create overwrites a same-named file; the stream must stay open, because the raw
            // handle below is only valid while fs is alive.
            using var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write);
            var handle = fs.SafeFileHandle.DangerousGetHandle();

            using var self = System.Diagnostics.Process.GetCurrentProcess();

            // Zero for the exception, user-stream and callback parameters means no exception
            // record or extra streams are written.
            var ok = MiniDumpWriteDump(
                self.Handle,
                (uint)self.Id,
                handle,
                MiniDumpType.WithThreadInfo,
                exceptionParam: 0,
                userStreamParam: 0,
                callbackParam: 0);

            if (!ok)
            {
                var err = Marshal.GetLastWin32Error();
                Log.Warning("MiniDumpWriteDump returned false (Win32Error={Err}); dump file may be incomplete: {File}", err, fileName);
                return null;
            }

            Log.Information("Minidump written: {File}", fileName);
            return fullPath;
        }
        catch (Exception ex)
        {
            // If the process is wedged enough to want a dump, this may also fail — swallow.
            Log.Warning(ex, "Failed to write minidump for tag={Tag}", SanitiseTag(tag));
            return null;
        }
    }

    /// <summary>
    /// Null or whitespace gives "unknown"; otherwise each other character becomes '_', so "crash:
    /// UI/thread" turns into "crash__UI_thread".
    /// </summary>
    private static string SanitiseTag(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "unknown";
        var chars = raw.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-')
                chars[i] = '_';
        }
        // Caps the tag at 24 characters to bound the file name length.
        return new string(chars, 0, Math.Min(chars.Length, 24));
    }
}
