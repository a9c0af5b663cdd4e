using System.IO;
using Serilog;

namespace Ralsavex.Core.Storage;

// Free space of the volume holding the recordings directory, on top of the
// BCL's DriveInfo. The directory is resolved through a delegate on every
// probe, so a directory that moves to another volume is followed.
public sealed class DriveFreeSpaceProbe : IFreeSpaceProbe
{
    private readonly Func<string> _directoryProvider;

    public DriveFreeSpaceProbe(string directory, Func<string>? directoryProvider = null)
    {
        // Without a provider the constructor directory is used for every probe.
        _directoryProvider = directoryProvider ?? (() => directory);
    }

    public long? AvailableBytes()
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(_directoryProvider()));
            // A relative path with no resolvable root yields null, which means unknown.
            if (string.IsNullOrEmpty(root))
                return null;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            // Best effort only: a probe failure must never break recording.
            Log.Debug(ex, "Free space of the recordings volume could not be read");
            return null;
        }
    }
}
