/*
 * The rules the polling jobs rest on: the licence hold (its default wait, one notice per stretch,
 * ended by an accepted delivery), the "my transcripts" sync reading every page of the list and
 * replacing a transcript the server changed in place, and a poll that finds no server showing as
 * "Сервер недоступен" on the connection tab (the poll sets ServerStatus.Error, the tab reads
 * Unreachable). The sync and the poll run against the stand-in server (Server/ServerTestHost).
 */
using Ralsavex.Core.Polling;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.Core.Tests.Polling;

public class PollingRulesTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public void A_licence_refusal_holds_uploads_and_asks_for_one_notice_per_stretch()
    {
        var clock = new MovableClock();
        var gate = new LicenseGate(clock);

        // No Retry-After: the default hour.
        Assert.True(gate.ReportInactive(null));
        Assert.Equal(clock.UtcNow + LicenseInactive.DefaultWait, gate.RetryNotBefore!.Value, TimeSpan.FromSeconds(1));
        // A second refusal of the same stretch sets the server's wait but asks for no notice.
        Assert.False(gate.ReportInactive(TimeSpan.FromMinutes(5)));
        Assert.True(gate.IsHolding);
        clock.Offset = TimeSpan.FromMinutes(6);
        Assert.False(gate.IsHolding);

        // An accepted delivery ends the stretch; the next refusal is news again.
        gate.ReportActive();
        Assert.Null(gate.RetryNotBefore);
        Assert.True(gate.ReportInactive(TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public async Task My_transcripts_are_read_past_the_first_page_and_a_changed_one_is_replaced_in_place()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        // One more than a page of the list.
        for (var i = 0; i < 51; i++)
            await File.WriteAllTextAsync(Path.Combine(host.ServerTranscripts, $"Встреча {i:00}.md"), $"# Встреча {i}\n");
        var sync = host.Get<IMyTranscriptsSync>();
        var folder = Path.Combine(host.Recordings, "Расшифровки");

        await sync.SyncAsync(MyTranscriptsTrigger.Manual, null, Ct);

        Assert.Equal(51, Directory.GetFiles(folder, "*.md").Length);
        var local = Directory.GetFiles(folder, "* Встреча 07.md").Single();
        var changed = Path.Combine(host.ServerTranscripts, "Встреча 07.md");
        await File.WriteAllTextAsync(changed, "# Встреча 7, исправлено\n");
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(5));

        await sync.SyncAsync(MyTranscriptsTrigger.Manual, null, Ct);

        Assert.Equal(51, Directory.GetFiles(folder, "*.md").Length);
        Assert.Equal("# Встреча 7, исправлено\n", await File.ReadAllTextAsync(local));
        Assert.True(File.GetAttributes(local).HasFlag(FileAttributes.ReadOnly));
    }

    [Fact]
    public async Task A_poll_that_finds_no_server_shows_it_unreachable_on_the_connection_tab()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        await host.StopServerAsync();

        await host.Get<PollWorker>().PollOnceAsync(Ct);

        var feed = host.Get<IServerStatusFeed>();
        Assert.Equal(ConnectionState.Unreachable, ConnectionStatusView.StateOf(feed, isPaired: true));
        Assert.False(feed.RequiresPairing);
    }
}
