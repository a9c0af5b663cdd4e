/*
 * The rules of the server client that the stand-in server cannot show: which error status becomes
 * which exception for which caller, the Retry-After given as a date, the server's detail read from
 * its error body, the https-only address check before anything is sent, the health answer, the
 * poll query and a poll reply without lists, the 512 MiB upload cap and the canonical origin.
 * The real RalsavexHttpClient runs over a canned network (Fakes/CannedServer).
 */
using System.Net.Http.Headers;
using Ralsavex.Core.Server;
using Ralsavex.Core.Tests.Fakes;

namespace Ralsavex.Core.Tests.Server;

/// <summary>
/// Each test builds a CannedServer from a function that returns the reply for a request, takes the
/// client from its Client(), and reads its Requests to see whether anything reached the network.
/// </summary>
public class ServerClientRulesTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// A minimal body of one segment over one second, shared so that only the canned status decides
    /// how SendTranscriptAsync ends.
    /// </summary>
    private static readonly TranscriptRequest Transcript = new()
    {
        Segments = [new TranscriptSegmentPayload(0, 1, "SPEAKER_1", "Да", null, null, null)],
        Language = "ru",
        DurationSeconds = 1,
    };

    /// <summary>
    /// Assert.IsType demands the exact type, so the plain-error rows pass only with
    /// ServerHttpException itself, not with any type derived from it.
    /// </summary>
    [Theory]
    // Delivery reads 402 as the licence and 503 as a hold; diagnostics read 429 as a rate limit.
    [InlineData("transcript", 402, typeof(LicenseInactiveException))]
    [InlineData("transcript", 503, typeof(ServerMaintenanceHoldException))]
    [InlineData("diagnostics", 429, typeof(ServerRateLimitedException))]
    // Every other caller and status stays a plain HTTP error.
    [InlineData("transcript", 429, typeof(ServerHttpException))]
    [InlineData("diagnostics", 503, typeof(ServerHttpException))]
    [InlineData("config", 402, typeof(ServerHttpException))]
    public async Task An_error_status_becomes_the_exception_its_caller_handles(string call, int status, Type expected)
    {
        // The reply ignores the request: every call gets this status with a string detail.
        var client = new CannedServer(_ => CannedServer.Reply(status, """{"detail":"Нет"}""")).Client();

        // Record.ExceptionAsync returns the exception instead of failing the test, or null when
        // nothing is thrown, which IsType then rejects; the default arm serves the "config" rows.
        var error = await Record.ExceptionAsync(() => call switch
        {
            "transcript" => client.SendTranscriptAsync(Transcript, Ct),
            "diagnostics" => client.SendDiagnosticsAsync(new DiagnosticsReport("crash", "app_crash", "", "{}", "1.4.2"), Ct),
            _ => client.GetPublicConfigAsync(Ct),
        });

        Assert.IsType(expected, error);
    }

    [Fact]
    public async Task A_Retry_After_sent_as_a_date_becomes_the_wait_until_that_date()
    {
        var client = new CannedServer(_ =>
        {
            var reply = CannedServer.Reply(503);
            // An absolute date, not a delta: the client has to turn it into a wait measured from
            // its own clock.
            reply.Headers.RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(10));
            return reply;
        }).Client();

        var hold = await Assert.ThrowsAsync<ServerMaintenanceHoldException>(() => client.SendTranscriptAsync(Transcript, Ct));

        // The HTTP date format keeps whole seconds and some time passes before the client reads
        // it, so now plus 10 minutes arrives as slightly less, hence a range of 9 to 10 minutes
        // rather than an exact value.
        Assert.InRange(hold.RetryAfter!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
    }

    [Theory]
    [InlineData("""{"detail":"Код устарел"}""", "Код устарел")]
    // FastAPI's validation errors carry a list: no text of the server's own to show.
    [InlineData("""{"detail":[{"msg":"field required"}]}""", null)]
    [InlineData("<html>Bad Gateway</html>", null)]
    public async Task The_servers_detail_is_taken_only_when_it_is_a_string(string body, string? detail)
    {
        // Status 400 with the row's body, so the detail parsing is the only variable.
        var client = new CannedServer(_ => CannedServer.Reply(400, body)).Client();

        var error = await Assert.ThrowsAsync<ServerHttpException>(() => client.GetPublicConfigAsync(Ct));

        Assert.Equal(detail, error.ServerDetail);
        // The preview is kept in every row, including the non-JSON one; these bodies are short
        // enough to appear whole.
        Assert.Equal(body, error.BodyPreview);
    }

    [Fact]
    public async Task A_plain_http_address_other_than_this_computer_is_refused_before_sending()
    {
        // A reply of 200 if anything were sent, so the failure can come only from the address
        // check.
        var network = new CannedServer(_ => CannedServer.Reply(200, "{}"));

        await Assert.ThrowsAsync<ServerResponseException>(() => network.Client().GetPublicConfigAsync("http://server.example", Ct));

        // No recorded request shows the address was refused before any connection.
        Assert.Empty(network.Requests);
    }

    [Theory]
    [InlineData(200, """{"status":"OK"}""", true)]
    [InlineData(200, """{"status":"degraded"}""", false)]
    [InlineData(500, """{"detail":"down"}""", false)]
    public async Task Health_is_an_ok_status_in_any_case_and_false_on_any_failure(int status, string body, bool healthy)
    {
        var client = new CannedServer(_ => CannedServer.Reply(status, body)).Client();

        // "OK" in capitals counts as healthy; another status text or a 500 gives false rather than
        // an exception.
        Assert.Equal(healthy, await client.IsHealthyAsync(Ct));
    }

    [Fact]
    public async Task A_poll_names_the_version_updated_from_and_a_reply_without_lists_gives_empty_lists()
    {
        // The reply carries neither a tasks list nor a calendar events list.
        var network = new CannedServer(_ => CannedServer.Reply(200, """{"config_version":3}"""));

        var reply = await network.Client().PollAsync("1.4.1", null, Ct);

        // The version passed in is the only query parameter.
        Assert.Equal("?updated_from=1.4.1", Assert.Single(network.Requests).RequestUri!.Query);
        Assert.Empty(reply.Tasks);
        Assert.Empty(reply.CalendarEvents);
    }

    [Theory]
    [InlineData(AudioUploadLimits.MaximumChannelBytes, null, false)]
    [InlineData(AudioUploadLimits.MaximumChannelBytes + 1, null, true)]
    [InlineData(1L, AudioUploadLimits.MaximumChannelBytes, false)]
    [InlineData(1L, AudioUploadLimits.MaximumChannelBytes + 1, true)]
    public void A_track_is_refused_only_above_512_MiB(long mic, long? system, bool refused)
    {
        // Record.Exception gives null when both lengths are accepted; a null system length means
        // there is no system track.
        var error = Record.Exception(() => AudioUploadLimits.ValidateLengths(mic, system));

        Assert.Equal(refused, error is AudioUploadTooLargeException);
    }

    [Fact]
    public async Task A_track_over_the_cap_is_refused_before_any_byte_is_sent()
    {
        var mic = Path.Combine(Path.GetTempPath(), "ralsavex-mic-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            // Sparse: the length is what counts.
            await using (var file = File.Create(mic))
                file.SetLength(AudioUploadLimits.MaximumChannelBytes + 1);
            // A reply of 200, so only the size check can stop the upload.
            var network = new CannedServer(_ => CannedServer.Reply(200, "{}"));

            await Assert.ThrowsAsync<AudioUploadTooLargeException>(() =>
                network.Client().UploadAudioAsync(new AudioUploadRequest(mic, null, 60, Guid.NewGuid().ToString(), "ru"), Ct));

            Assert.Empty(network.Requests);
        }
        finally
        {
            // In finally so the large file goes even when an assertion fails.
            File.Delete(mic);
        }
    }

    /// <summary>
    /// The host is lowercased, the default port 443 and a trailing slash dropped, spaces trimmed,
    /// and other ports kept; http is accepted only for loopback, and a path or user info gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("https://Server.Example:443/", "https://server.example")]
    [InlineData(" https://server.example:8443 ", "https://server.example:8443")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("http://server.example", null)]
    [InlineData("https://server.example/api", null)]
    [InlineData("https://user@server.example", null)]
    public void An_origin_has_one_spelling_and_only_an_acceptable_address_has_one(string url, string? origin)
    {
        Assert.Equal(origin, ServerOrigin.Normalize(url));
    }
}
