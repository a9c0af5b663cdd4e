/*
 * Decides whether a detected call's program holds the microphone by checking the capturing PIDs
 * against the process snapshot. NamesOf picks the process names that stand for the call. IsHeldBy
 * then accepts any snapshot process that has one of those names and whose PID is capturing.
 */
namespace Ralsavex.Core.Detection {

    /// <summary>
    /// Связка созвона и микрофона: держит ли программа созвона микрофон. Только так конец
    /// встречи отделяется от рестарта браузера — в обоих случаях окно созвона пропадает.
    /// </summary>
    public static class CallMicrophone {
        /// <summary>
        /// Захватывает ли микрофон процесс созвона. В вебе созвон живёт в браузере — это процесс
        /// браузера с PID созвона; у нативного клиента — процессы из каталога.
        /// </summary>
        public static bool IsHeldBy(DetectedCall call, IReadOnlyList<ProcessSnapshot> processes,
                                    IReadOnlySet<int> capturingPids) {
            // No capturing PIDs, or no names, gives false, so an empty probe result never keeps a
            // call alive.
            if (capturingPids.Count == 0) return false;

            var names = NamesOf(call, processes);
            if (names.Count == 0) return false; // не знаем, за какие процессы держать созвон

            foreach (var process in processes) {
                // Matching goes by name, not only by the call's PID: a call window at PID 100
                // counts as held when PID 200 with the same process name captures.
                if (capturingPids.Contains(process.Pid) && names.Contains(process.Name)) return true;
            }
            return false;
        }

        internal static HashSet<string> NamesOf(DetectedCall call, IReadOnlyList<ProcessSnapshot> processes) {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // For a browser call the names come from the snapshot entries with the call's PID; if
            // that process has left the snapshot, the set stays empty and IsHeldBy returns false.
            if (call.ViaBrowser) {
                foreach (var process in processes) {
                    if (process.Pid == call.Pid) names.Add(process.Name);
                }
                return names;
            }

            // For a native client every catalog entry of the call's kind adds its process names;
            // the set drops duplicates case-insensitively.
            foreach (var native in CallKeywordCatalog.Native) {
                if (native.Kind != call.Kind) continue;
                foreach (var name in native.ProcessNames) names.Add(name);
            }
            // На Windows новый Teams живёт в подпроцессах движка.
            if (call.Kind == CallAppKind.MicrosoftTeams) names.Add("msedgewebview2");
            return names;
        }
    }
}
