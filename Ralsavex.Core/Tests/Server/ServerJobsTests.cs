/*
 * The server jobs run end to end against the stand-in server: pairing with the code it
 * prints, the poll worker and its transcript_ready task, the "my transcripts" sync, transcript
 * delivery held by the server's inactive licence, crash reports and the support ticket; then the
 * error paths those jobs rest on: a wrong code and the 429 after too many, and a revoked device.
 * Each test gets its own stand-in, services and temp folder (ServerTestHost).
 */
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using RalsavexServer;

namespace Ralsavex.Core.Tests.Server;

public class ServerJobsTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task Pairing_with_the_printed_code_stores_the_token_for_that_server()
    {
        await using var host = await ServerTestHost.StartAsync();

        var flow = await host.PairAsync();

        Assert.Equal(PairingStep.Done, flow.State.Step);
        // Kept under the stand-in's origin, and the token is the one the stand-in issued.
        var token = host.StoredToken();
        Assert.Equal("Анна Петрова", host.ServerState.DeviceFor(token)?.UserName);
        Assert.Equal(token, await host.Get<IDeviceTokenStore>().GetDeviceTokenAsync(Ct));
    }

    [Fact]
    public async Task A_wrong_code_fails_as_invalid_and_too_many_end_in_too_many_attempts()
    {
        await using var host = await ServerTestHost.StartAsync();

        var flow = await host.PairAsync("000001");

        Assert.Equal(PairingStep.Failed, flow.State.Step);
        Assert.Equal(PairingErrorCode.InvalidCode, flow.State.FailureCode);
        // The server's own Russian detail is what the wizard shows.
        Assert.StartsWith("Код привязки не найден", flow.State.FailureMessage);
        for (var i = 1; i < ServerState.WrongCodesBeforeLock; i++)
        {
            flow.RetryAfterFailure();
            await flow.SubmitCodeAsync(Ct);
        }

        // Locked out: the server answers 429, even to the right code.
        flow.RetryAfterFailure();
        flow.UpdatePairingCode(ServerTestHost.AdminCode);
        await flow.SubmitCodeAsync(Ct);

        Assert.Equal(PairingErrorCode.TooManyAttempts, flow.State.FailureCode);
        Assert.Null(host.StoredToken());
    }

    [Fact]
    public async Task A_poll_runs_the_transcript_ready_task_into_a_read_only_markdown_file()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        const string text = "# Планёрка\n\nОбсудили сроки.\n";
        await File.WriteAllTextAsync(Path.Combine(host.ServerTranscripts, "Планёрка.md"), text);
        // Online already, so no catch-up sync runs: only the task can fetch the file.
        host.Get<ProductionServerStatusFeed>().SetSuccess(host.Clock.UtcNow);

        await host.Get<PollWorker>().PollOnceAsync(Ct);

        var folder = Path.Combine(host.Recordings, "Расшифровки");
        Assert.True(await ServerTestHost.EventuallyAsync(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*.md").Length == 1));
        var file = Directory.GetFiles(folder, "*.md").Single();
        Assert.EndsWith(" Планёрка.md", file);
        Assert.Equal(text, await File.ReadAllTextAsync(file));
        Assert.True(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly));
        Assert.Equal(ServerStatus.Online, host.Get<IServerStatusFeed>().Current);
    }

    [Fact]
    public async Task My_transcripts_land_as_markdown_files_and_one_the_user_deleted_stays_deleted()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        await File.WriteAllTextAsync(Path.Combine(host.ServerTranscripts, "Встреча с клиентом.md"), "# Встреча\n");
        await File.WriteAllTextAsync(Path.Combine(host.ServerTranscripts, "Ретро.md"), "# Ретро\n");
        var sync = host.Get<IMyTranscriptsSync>();
        var folder = Path.Combine(host.Recordings, "Расшифровки");

        await sync.SyncAsync(MyTranscriptsTrigger.Manual, null, Ct);

        var files = Directory.GetFiles(folder, "*.md").Order().ToArray();
        Assert.Equal(2, files.Length);
        File.SetAttributes(files[0], FileAttributes.Normal);
        File.Delete(files[0]);

        await sync.SyncAsync(MyTranscriptsTrigger.Manual, null, Ct);

        Assert.Equal([files[1]], Directory.GetFiles(folder, "*.md"));
    }

    [Fact]
    public async Task A_queued_transcript_is_held_by_the_inactive_licence_with_one_toast_and_no_attempt_spent()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        var queue = host.Get<IPendingTranscriptQueue>();
        await queue.EnqueueAsync(Guid.NewGuid(), new TranscriptRequest
        {
            Segments = [new TranscriptSegmentPayload(0, 1.5, "SPEAKER_1", "Добрый день", null, null, null)],
            Language = "ru",
            DurationSeconds = 2,
        });
        var worker = host.Get<PollWorker>();

        await worker.PollOnceAsync(Ct);
        await worker.WaitForDrainAsync(Ct);
        // While held, the next poll sends nothing.
        await worker.PollOnceAsync(Ct);
        await worker.WaitForDrainAsync(Ct);

        Assert.Single(host.ServerState.HeldTranscripts);
        var gate = host.Get<ILicenseGate>();
        Assert.True(gate.IsHolding);
        // The hold lasts the server's Retry-After.
        Assert.InRange(gate.RetryNotBefore!.Value - host.Clock.UtcNow,
            StandInServer.LicenceRetryAfter - TimeSpan.FromSeconds(30), StandInServer.LicenceRetryAfter);
        var licence = ToastTemplates.LicenseInactive();
        Assert.True(await ServerTestHost.EventuallyAsync(() => host.Toasts.Shown.Any(t => t.Cause == licence.Cause)));
        Assert.Single(host.Toasts.Shown, t => t.Cause == licence.Cause);
        Assert.Equal(0, Assert.Single(await queue.DequeueAllAsync(Ct)).RetryCount);
    }

    [Fact]
    public async Task A_crash_of_the_previous_run_is_reported_to_the_server_and_leaves_the_queue()
    {
        await using var host = await ServerTestHost.StartAsync();
        var folder = Path.Combine(host.Data, "crash");
        CrashReporter Reporter() => new(
            new DiagnosticsReportQueue(Path.Combine(folder, "reports")), new SessionMarker(folder), host.Get<IServerClient>())
        {
            CurrentServerUrl = () => host.Origin,
        };

        // A run that never ends cleanly, then the next start.
        Assert.False(Reporter().Launch("1.4.2", 4242));
        var next = Reporter();
        Assert.True(next.Launch("1.4.2", 4243));

        Assert.Equal(1, await next.DrainAsync(Ct));

        Assert.Empty(next.Queue.Entries);
        var report = Assert.Single(host.ServerState.Reports);
        Assert.Equal(CrashReporter.CrashKind, report.GetProperty("kind").GetString());
        Assert.Equal(host.Origin, report.GetProperty("server_url").GetString());
    }

    [Fact]
    public async Task A_support_ticket_needs_the_pairing_and_then_reaches_the_server()
    {
        await using var host = await ServerTestHost.StartAsync();
        var server = host.Get<IServerClient>();

        var unpaired = await SupportTicketFlow.SendAsync(server, "  Не пришла расшифровка ", "1.4.2", Ct);
        await host.PairAsync();
        var paired = await SupportTicketFlow.SendAsync(server, "  Не пришла расшифровка ", "1.4.2", Ct);

        Assert.False(unpaired.Sent);
        Assert.True(paired.Sent);
        Assert.Equal("Не пришла расшифровка", Assert.Single(host.ServerState.Tickets).GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_revoked_device_loses_its_token_and_polling_waits_for_a_new_pairing()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        // The same install pairs again elsewhere (a reinstall): the token held here is revoked.
        var installId = await host.Get<IDeviceInstallIdStore>().GetOrCreateForServerAsync(new Uri(host.Origin), Ct);
        await host.Get<IServerClient>().PairAsync(host.Origin,
            new PairRequest(ServerTestHost.AdminCode, "windows", "Другой ПК", "Анна Петрова", "1.4.2", installId), Ct);
        var worker = host.Get<PollWorker>();

        await worker.PollOnceAsync(Ct);

        Assert.Null(host.StoredToken());
        Assert.True(worker.IsAwaitingRepair);
        Assert.True(host.Get<IServerStatusFeed>().RequiresPairing);
        Assert.True(((ReauthorizationNotifier)host.Get<IReauthorizationNotifier>()).IsRequired);
    }
}
