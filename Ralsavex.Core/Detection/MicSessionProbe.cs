/*
 * Lists the processes that have an active audio session on any active capture device, using
 * NAudio's Core Audio wrappers. ProcessesCapturingMicrophone walks every active capture endpoint
 * and hands each one to CollectActiveSessions, which adds the owning PIDs to one shared set. On
 * failure the results fall back to emptiness. An error while listing devices empties the whole
 * result, while an error on one device only drops that device.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Serilog;

namespace Ralsavex.Core.Detection {

    /// <summary>
    /// Реальный <see cref="IMicSessionProbe"/>: core audio, те же WASAPI-сессии, что подсвечивает
    /// Windows значком микрофона в панели задач. По активным микрофонам только читаем сессии —
    /// безопасная операция, в них не пишем и не создаём дополнительный захват.
    /// </summary>
    public sealed class MicSessionProbe : IMicSessionProbe {
        /// <summary>
        /// Read once at construction, so this program's own recording is never reported as a call
        /// holding the microphone.
        /// </summary>
        private readonly int _ownProcessId = Environment.ProcessId;

        /// <inheritdoc />
        public IReadOnlySet<int> ProcessesCapturingMicrophone() {
            // Off Windows there is no Core Audio, so the shared empty set is returned.
            if (!OperatingSystem.IsWindows()) return None;

            var capturing = new HashSet<int>();
            try {
                using var enumerator = new MMDeviceEnumerator();
                var microphones = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                for (var index = 0; index < microphones.Count; index++) {
                    // Each device wrapper is disposed at the end of its loop pass, before the next
                    // device is opened.
                    using var microphone = microphones[index];
                    CollectActiveSessions(microphone, capturing);
                }
            } catch (Exception error) {
                // Не определили — CallDetector уйдёт в обычный grace по заголовку окна.
                Log.Debug(error, "Call detection: could not list the microphone sessions");
                return None;
            }
            return capturing;
        }

        private void CollectActiveSessions(MMDevice microphone, HashSet<int> capturing) {
            try {
                var manager = microphone.AudioSessionManager;
                // Sessions are refreshed first, so sessions opened since the previous query are
                // included.
                manager.RefreshSessions();
                var sessions = manager.Sessions;
                for (var index = 0; index < sessions.Count; index++) {
                    using var session = sessions[index];
                    if (session.State != AudioSessionState.AudioSessionStateActive) continue;
                    // Системные звуки Windows («ding») не считаются собеседником.
                    if (session.IsSystemSoundsSession) continue;

                    var pid = (int)session.GetProcessID;
                    // A PID seen on several microphones is stored once, because the set ignores
                    // duplicates.
                    if (pid > 0 && pid != _ownProcessId) capturing.Add(pid);
                }
            } catch (Exception error) {
                Log.Debug(error, "Call detection: could not read the sessions of one microphone");
            }
        }

        /// <summary>
        /// One shared empty instance for every "none" answer, exposed only through the read-only
        /// interface.
        /// </summary>
        private static readonly IReadOnlySet<int> None = new HashSet<int>();
    }
}
