/*
 * The Windows power and session notifications behind IPowerEvents: sleep and wake, the end of the
 * user session, the switches of the session (lock, unlock, console and remote connects) and a
 * battery that has become critical. Microsoft.Win32.SystemEvents delivers them; its session switch
 * reasons carry the WTS_SESSION_* values SessionSwitchKind keeps. A critical battery is reported
 * once, when it becomes critical.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Ralsavex.Core.Power;

namespace Ralsavex.App.Power;

/// <summary>Power and session notifications through <see cref="SystemEvents"/>.</summary>
public sealed class SystemPowerEvents : IPowerEvents, IDisposable
{
    // SYSTEM_POWER_STATUS.BatteryFlag: 4 critical (below five percent), 128 no battery.
    private const byte BatteryCriticalFlag = 4;
    private const byte NoBatteryFlag = 128;

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    private bool _batteryCritical;
    private int _disposed;

    public event EventHandler Suspending = delegate { };
    public event EventHandler Resuming = delegate { };
    public event EventHandler SessionEnding = delegate { };
    public event EventHandler BatteryCritical = delegate { };
    public event EventHandler<SessionSwitchedEventArgs> SessionSwitched = delegate { };

    public SystemPowerEvents()
    {
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionEnding += OnSessionEnding;
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Suspend:
                Raise(Suspending, "suspend");
                break;
            case PowerModes.Resume:
                Raise(Resuming, "resume");
                break;
            case PowerModes.StatusChange:
                var critical = GetSystemPowerStatus(out var status)
                               && (status.BatteryFlag & NoBatteryFlag) == 0
                               && (status.BatteryFlag & BatteryCriticalFlag) != 0;
                var becameCritical = critical && !_batteryCritical;
                _batteryCritical = critical;
                if (becameCritical) Raise(BatteryCritical, "battery critical");
                break;
        }
    }

    private void OnSessionEnding(object sender, SessionEndingEventArgs e) => Raise(SessionEnding, "session ending");

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        try { SessionSwitched(this, new SessionSwitchedEventArgs((SessionSwitchKind)(int)e.Reason)); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Power events: a session switch subscriber threw"); }
    }

    private void Raise(EventHandler handler, string what)
    {
        Serilog.Log.Information("Power events: {What}", what);
        try { handler(this, EventArgs.Empty); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Power events: a {What} subscriber threw", what); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // SystemEvents is static: a handler left attached keeps this object alive for good.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
