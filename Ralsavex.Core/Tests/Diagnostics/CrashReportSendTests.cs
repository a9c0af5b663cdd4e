/*
 * What one queued crash report becomes after its send, for each answer the server or the network
 * can give: gone once the server has it or refused it for good, due again later with one attempt
 * more, dropped at the last attempt, left untouched when the network or the rate limit stops the
 * drain, and never sent to a server that no longer accepts diagnostics. The real CrashReporter
 * and RalsavexHttpClient run over a canned network (Fakes/CannedServer).
 */
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Tests.Fakes;

namespace Ralsavex.Core.Tests.Diagnostics;

public sealed class CrashReportSendTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 4, 9, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ralsavex-crash-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(200, """{"status":"received"}""", 0, true, "sent")]
    [InlineData(200, """{"status":"ok"}""", 0, true, "sent")]
    [InlineData(200, """{"status":"queued"}""", 0, true, "later")]
    // A 4xx with the server's own detail is final; without it, or a 5xx, is tried again.
    [InlineData(400, """{"detail":"Неверный отчёт"}""", 0, true, "dropped")]
    [InlineData(400, "", 0, true, "later")]
    [InlineData(500, """{"detail":"Ошибка"}""", 3, true, "later")]
    [InlineData(500, """{"detail":"Ошибка"}""", CrashReporter.MaxAttempts - 1, true, "dropped")]
    // The rate limit and a network failure stop the drain without spending an attempt.
    [InlineData(429, """{"detail":"Слишком много"}""", 0, true, "kept")]
    [InlineData(0, "", 0, true, "kept")]
    // The server stopped accepting diagnostics since the report was queued: dropped unsent.
    [InlineData(200, """{"status":"received"}""", 0, false, "dropped")]
    public async Task A_report_is_removed_retried_or_kept_by_the_answer_to_its_send(
        int status, string body, int attempts, bool originEnabled, string fate)
    {
        var network = new CannedServer(_ => status == 0
            ? throw new HttpRequestException("Connection refused")
            : CannedServer.Reply(status, body));
        var queue = new DiagnosticsReportQueue(Path.Combine(_folder, "reports"));
        var entry = new DiagnosticsQueueEntry
        {
            Id = Guid.NewGuid(), Kind = CrashReporter.CrashKind, Event = CrashReporter.CrashEvent,
            ServerUrl = "https://server.example", CreatedAt = Now, Attempts = attempts,
        };
        queue.Enqueue(entry, Now);
        var reporter = new CrashReporter(queue, new SessionMarker(_folder), network.Client())
        {
            Now = () => Now,
            IsOriginEnabled = _ => originEnabled,
        };

        var sent = await reporter.DrainAsync(CancellationToken.None);

        Assert.Equal(originEnabled ? 1 : 0, network.Requests.Count);
        Assert.Equal(fate == "sent" ? 1 : 0, sent);
        switch (fate)
        {
            case "sent" or "dropped":
                Assert.Empty(queue.Entries);
                break;
            case "kept":
                Assert.Equal(entry, Assert.Single(queue.Entries));
                break;
            default:
                var left = Assert.Single(queue.Entries);
                Assert.Equal(attempts + 1, left.Attempts);
                Assert.Equal(Now + TranscriptRetryPolicy.BackoffFor(attempts + 1), left.NotBefore);
                break;
        }
    }
}
