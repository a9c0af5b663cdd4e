namespace Ralsavex.Core.Detection;

/// <summary>
/// Whether a call's app is the one holding the microphone right now.
///
/// <para>For a browser call, only the process the call was found in counts; for a native call,
/// every process name known for its app counts.</para>
/// </summary>
public static class CallMicrophone
{
    /// <summary>
    /// Matching goes by process name rather than pid, so any process of the app that holds the
    /// microphone counts.
    /// </summary>
    public static bool IsHeldBy(DetectedCall call, IReadOnlyList<ProcessSnapshot> processes, IReadOnlySet<int> capturingPids)
    {
        // Returns early when nothing is capturing, which skips building the name set.
        if (capturingPids.Count == 0)
        {
            return false;
        }

        var names = NamesOf(call, processes);
        if (names.Count == 0)
        {
            return false;
        }

        foreach (var process in processes)
        {
            if (capturingPids.Contains(process.Pid) && names.Contains(process.Name))
            {
                return true;
            }
        }

        return false;
    }

    internal static HashSet<string> NamesOf(DetectedCall call, IReadOnlyList<ProcessSnapshot> processes)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A browser name such as chrome would match every browser tab, so only the name of the
        // call's own pid is used.
        if (call.ViaBrowser)
        {
            foreach (var process in processes)
            {
                if (process.Pid == call.Pid)
                {
                    names.Add(process.Name);
                }
            }

            // Empty when the call's pid is not among the snapshots, so the call then never counts
            // as holding the microphone.
            return names;
        }

        foreach (var entry in CallKeywordCatalog.Native)
        {
            if (entry.Kind != call.Kind)
            {
                continue;
            }

            foreach (var name in entry.ProcessNames)
            {
                names.Add(name);
            }
        }

        if (call.Kind == CallAppKind.MicrosoftTeams)
        {
            // Teams may hold the microphone from its WebView2 host process.
            names.Add("msedgewebview2");
        }

        return names;
    }
}
