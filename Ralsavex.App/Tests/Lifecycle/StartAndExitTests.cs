/*
 * The rules at both ends of a run: the command-line entries Program.Main handles before
 * anything else opens (StartupBootstrap.TryHandle), and the exit code and update-on-exit decision
 * AppShutdown makes from the recorded reason for stopping.
 */
using Ralsavex.App.Lifecycle;

namespace Ralsavex.App.Tests.Lifecycle;

public class StartAndExitTests
{
    [Theory]
    // A plain launch (or any other argument) goes on to the normal start.
    [InlineData(false, 0)]
    [InlineData(false, 0, "--minimized")]
    // The probe a prepared watcher copy is sent answers at once, whatever the case.
    [InlineData(true, 0, "--RALSAVEX-WATCHER-PROBE")]
    // The watcher with a wrong argument count or a bad Setup reference refuses.
    [InlineData(true, 2, "--ralsavex-watch-installer", "1:1")]
    [InlineData(true, 2, "--ralsavex-watch-installer", "0:5", "no-such-install-root", "Ralsavex.exe")]
    // The Setup is gone but left no program in "current": nothing is started.
    [InlineData(true, 3, "--ralsavex-watch-installer", "2147483647:1", "no-such-install-root", "Ralsavex.exe")]
    public void The_early_entries_end_the_launch_with_their_exit_code(bool handled, int exitCode, params string[] args)
    {
        Assert.Equal(handled, StartupBootstrap.TryHandle(args, out var code));
        Assert.Equal(exitCode, code);
    }

    [Theory]
    // A host that stopped with no recorded reason did not exit on purpose.
    [InlineData(1, false)]
    [InlineData(0, true, AppShutdown.TrayExitReason)]
    // The first reason wins: a tray Quit during a Windows logoff installs nothing.
    [InlineData(0, false, AppShutdown.SessionEndingReason, AppShutdown.TrayExitReason)]
    [InlineData(0, false, ProcessUpdateInstallerLauncher.InstallerExitReason)]
    public void Only_a_tray_quit_exits_cleanly_into_the_downloaded_update(int exitCode, bool installs, params string[] requests)
    {
        AppShutdown.ResetForTests();
        foreach (var reason in requests)
            AppShutdown.Request(reason);

        var code = AppShutdown.ExitCodeForHostStop(AppShutdown.RequestedReason);

        Assert.Equal(exitCode, code);
        Assert.Equal(installs, AppShutdown.InstallsDownloadedUpdate(AppShutdown.RequestedReason, code));
    }
}
