using System.Globalization;

namespace Ralsavex.Core.Updates;

/// <summary><b>The Setup process itself</b> — its pid together with its start time on the Windows clock.</summary>
/// <remarks>
/// <para>This object crosses the process boundary by itself: it is passed to the relaunch watcher
/// on the command line instead of the bare pid. The start time stands in for the handle that the
/// wait could not keep open, and it answers the only thing the watcher must know before it acts —
/// <em>which</em> installer process it has been shown: the very one that started it, or another
/// Setup chosen by the same pid in the meantime.</para>
/// <para>The strings produced here are fixed — BOTH ends are this program, and a build keeps
/// the old app and its watcher IN that same state: a watcher started under the old program reads
/// this string in its own shape. They may be renamed, dropped or changed only together with the
/// version number of the installed watcher — and whoever does that should rather leave these
/// strings alone, whether they bring a gain.</para>
/// </remarks>
public sealed record InstallerRef(int Pid, long StartTicksUtc)
{
    /// <summary>The form that goes on the command line: <c>"{Pid}:{StartTicks}"</c>.</summary>
    public override string ToString()
        => Pid.ToString(CultureInfo.InvariantCulture) + ":" + StartTicksUtc.ToString(CultureInfo.InvariantCulture);

    /// <summary>Decoding <see cref="ToString"/> — <c>null</c> when a field is bad.</summary>
    /// <remarks>Both numbers are <b>unsigned</b> decimal: a space, <c>+</c> or <c>-</c> in front of
    /// a number is a bad argument and not small lenience — the ToString form of this object never had
    /// a sign in front of the number.</remarks>
    public static InstallerRef? Parse(string? s)
    {
        // Null, empty or blank input yields null rather than an exception, so a missing argument
        // drops out like a bad one.
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // ToString joins exactly two numbers with one colon, and neither number can hold a colon,
        // so any other part count cannot come from this type.
        var parts = s.Split(':');
        if (parts.Length != 2)
        {
            return null;
        }

        // NumberStyles.None accepts only decimal digits, so " 12", "+12", "-12" and "1,2" all fail
        // here.
        const NumberStyles strict = NumberStyles.None;
        // A pid of zero or below is refused even when it parses, so 0:5 gives null.
        if (!int.TryParse(parts[0], strict, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
        {
            return null;
        }

        // Ticks must be above zero, which is why the runner writes 1 rather than 0 when it has no
        // start time; "42:0" is refused and "42:1" is accepted.
        return long.TryParse(parts[1], strict, CultureInfo.InvariantCulture, out var ticks) && ticks > 0
            ? new InstallerRef(pid, ticks)
            : null;
    }

    /// <summary>
    /// Whether <paramref name="startTimeUtc"/> reads the very same start time.
    /// </summary>
    /// <returns>
    /// <para>Exact equality of the ticks is NOT asked for: two readings of the same start time may
    /// differ slightly, so a tolerance of one second is allowed.</para>
    /// <para>On its own this answers «same time» and nothing more — the possibility of the pid number
    /// being reused belongs to the watcher's full check, not here.</para>
    /// </returns>
    public bool Matches(DateTime startTimeUtc)
        => Math.Abs(startTimeUtc.Ticks - StartTicksUtc) <= ClockTolerance;

    // The widest permitted disagreement between two start-time readings of the same process.
    private static readonly long ClockTolerance = TimeSpan.FromSeconds(1).Ticks;
}
