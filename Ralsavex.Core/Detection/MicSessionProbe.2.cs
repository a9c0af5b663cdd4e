/*
 * Gathers the process IDs holding an active microphone session by walking every active WASAPI
 * capture endpoint and collecting each one's active, non-system sessions. Off Windows, or when the
 * endpoints cannot be listed, an empty set is returned. A failure on one microphone is logged and
 * skipped, so the others still count.
 */
using NAudio.CoreAudioApi;
using Serilog;

namespace Ralsavex.Core.Detection;

/// <summary>
/// Which processes own an active microphone session right now.
///
/// <para>WASAPI reports capture sessions per process; our own process is not counted.</para>
/// </summary>
public sealed class MicSessionProbe : IMicSessionProbe
{
    /// <summary>
    /// One shared empty set, returned for every "nothing known" case.
    /// </summary>
    private static readonly IReadOnlySet<int> None = new HashSet<int>();

    private readonly int _ownProcessId = Environment.ProcessId;

    public IReadOnlySet<int> ProcessesCapturingMicrophone()
    {
        if (!OperatingSystem.IsWindows())
        {
            return None;
        }

        var capturing = new HashSet<int>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Every active capture endpoint, not only the default one.
            var microphones = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            for (var i = 0; i < microphones.Count; i++)
            {
                using var microphone = microphones[i];
                CollectActiveSessions(microphone, capturing);
            }
        }
        catch (Exception exception)
        {
            // A flaky audio endpoint must not silence call detection outright.
            Log.Debug(exception, "Call detection: could not list the microphone sessions");
            // Any IDs already collected from earlier microphones are dropped, so the caller sees
            // no capture at all.
            return None;
        }

        return capturing;
    }

    private void CollectActiveSessions(MMDevice microphone, HashSet<int> capturing)
    {
        try
        {
            var manager = microphone.AudioSessionManager;
            // Re-reads the session list before counting, so sessions that started since the last
            // check are included.
            manager.RefreshSessions();
            SessionCollection sessions = manager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                if (session.State != NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive)
                {
                    continue;
                }

                if (session.IsSystemSoundsSession)
                {
                    continue;
                }

                var pid = (int)session.GetProcessID;
                // An ID of zero or less is not a real process, and our own recording must not
                // count as a call.
                if (pid > 0 && pid != _ownProcessId)
                {
                    capturing.Add(pid);
                }
            }
        }
        catch (Exception exception)
        {
            // Sessions added before the error stay in the set; only the rest of this microphone is
            // lost.
            Log.Debug(exception, "Call detection: could not read the sessions of one microphone");
        }
    }
}
