/*
 * STAND-IN for the Ralsavex server, not the server itself: the routes of Core's ServerRoutes and
 * nothing else, answered from what the stand-in was sent (ServerState). It has no licence:
 * transcript delivery and audio upload are always refused with 402 and a Retry-After, as the
 * server does while its licence is inactive. Error bodies are {"detail": "..."}; a token the
 * stand-in does not know (revoked by a new pairing of the same install, or issued before a
 * restart) gets 401 with the reason header device_revoked. Given a release at start, the version
 * feed offers it, managed and signed, and the stand-in serves its file on its own origin; given
 * a MAX bot link, the public config offers MAX pairing. Tests start it in-process with
 * Create(...) on http://127.0.0.1:0.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Ralsavex.Core.Server;

namespace RalsavexServer;

/// <summary>Builds the stand-in server.</summary>
public static class StandInServer
{
    /// <summary>Where the stand-in serves the published installer, on its own origin.</summary>
    public const string ReleaseFiles = "updates/";

    /// <summary>How long the stand-in asks clients to wait while its licence is inactive.</summary>
    public static readonly TimeSpan LicenceRetryAfter = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The server with its routes, not started yet. <paramref name="args"/> are the host's
    /// (for example "--urls http://127.0.0.1:5080") and the stand-in's own: "--release <file>
    /// --release-version 1.2.3 [--release-key <Base64>]" and "--max-bot-link <url>". The codes,
    /// the release and the public key to bake are printed at start.
    /// </summary>
    public static WebApplication Create(string adminCode, string? transcriptsFolder, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        var options = builder.Configuration;
        var maxBotLink = options["max-bot-link"];
        // The code the MAX bot would send: six digits, other than the administrator's.
        string? maxCode = null;
        while (maxBotLink is not null && (maxCode is null || maxCode == adminCode))
            maxCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var state = new ServerState(adminCode, transcriptsFolder)
        {
            MaxBotLink = maxBotLink,
            MaxCode = maxCode,
            PublishedRelease = options["release"] is { } file
                ? ServerState.Release.Publish(file, options["release-version"] ?? throw new ArgumentException("--release needs --release-version"), options["release-key"])
                : null,
        };
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        var log = app.Logger;
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            Console.WriteLine("Ralsavex stand-in server on " + string.Join(", ", app.Urls));
            Console.WriteLine("Administrator pairing code: " + adminCode);
            Console.WriteLine("Transcripts folder: " + (transcriptsFolder ?? "(none)"));
            if (state.MaxCode is not null)
                Console.WriteLine("MAX bot link: " + maxBotLink + "; the code the bot would send: " + state.MaxCode);
            if (state.PublishedRelease is { } release)
            {
                Console.WriteLine($"Release {release.Version}: {release.File} (SHA-256 {release.Sha256})");
                Console.WriteLine("Update public key to bake: -p:RalsavexUpdatePublicKey=" + release.PublicKey);
                if (options["release-key"] is null)
                    Console.WriteLine("Signing key made now (keep it with --release-key): " + release.SigningKey);
            }
        });

        app.MapGet(ServerRoutes.Health, () => Results.Json(new { status = "ok" }, Json));

        app.MapGet(ServerRoutes.PublicConfig, () => Results.Json(new
        {
            bot_username = "ralsavex_bot",
            telegram_pairing_enabled = false,
            max_pairing_enabled = maxBotLink is not null,
            max_bot_link = maxBotLink,
        }, Json));

        app.MapPost(ServerRoutes.Pair, async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var installId = Text(body, "install_id") ?? Guid.NewGuid().ToString("D");
            var (device, locked, waiting) = state.Pair(
                Text(body, "code"), installId, Text(body, "user_name") ?? "", Text(body, "device_name") ?? "", DateTimeOffset.UtcNow);
            if (locked is { } wait)
                return Error(HttpStatusCode.TooManyRequests, "Слишком много попыток ввода кода. Подождите минуту и попробуйте снова.", wait);
            if (waiting)
                log.LogInformation("MAX pairing of {User} ({Device}) waits for approval: type \"approve {Install}\" and press Enter",
                    Text(body, "user_name"), Text(body, "device_name"), installId);
            else if (device is null)
                return Error(HttpStatusCode.NotFound, "Код привязки не найден. Проверьте код у администратора.");
            else
                log.LogInformation("Device paired: {User} ({Device}), install {Install}", device.UserName, device.DeviceName, installId);
            return Results.Json(new
            {
                device_token = device?.Token,
                status = waiting ? "pending" : "paired",
                warning = (string?)null,
                install_id = installId,
                max_pairing_enabled = maxBotLink is not null,
                max_bot_link = maxBotLink,
            }, Json);
        });

        app.MapPost(ServerRoutes.PairResult, async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var (device, waiting) = state.PairResult(Text(body, "code"), Text(body, "install_id") ?? "");
            return waiting ? Results.Json(new { device_token = (string?)null, status = "pending" }, Json)
                : device is null ? Error(HttpStatusCode.NotFound, "Заявка на привязку не найдена.")
                : Results.Json(new { device_token = device.Token, status = "paired" }, Json);
        });

        app.MapGet(ServerRoutes.Poll, (HttpRequest request) => Authorized(request, state, device =>
        {
            device.AppVersion = request.Headers["X-App-Version"].ToString();
            var tasks = state.TakeTasks(device).Select(static t => new
            {
                id = t.TaskId,
                type = t.Type,
                payload = new { transcript_id = t.TranscriptId },
            });
            return Results.Json(new
            {
                tasks,
                calendar_events = Array.Empty<object>(),
                config_version = 1,
                // It recognises no speech: recordings are transcribed on the computer.
                server_asr_enabled = false,
                diagnostics_enabled = true,
            }, Json);
        }));

        app.MapPost(ServerRoutes.Transcripts, async (HttpRequest request) =>
        {
            if (Unauthorized(request, state) is { } refused)
                return refused;
            state.Keep(state.HeldTranscripts, await ReadJsonAsync(request));
            return LicenceInactive();
        });

        app.MapPost(ServerRoutes.AudioUploads, async (HttpRequest request) =>
        {
            if (Unauthorized(request, state) is { } refused)
                return refused;
            var form = await request.ReadFormAsync();
            state.Keep(state.RefusedUploads, form["client_job_id"] + ": " + string.Join(", ", form.Files.Select(static f => f.Name + " " + f.Length.ToString(CultureInfo.InvariantCulture))));
            return LicenceInactive();
        });

        app.MapGet(ServerRoutes.MyTranscripts, (HttpRequest request, int? offset, int? limit) => Authorized(request, state, _ =>
        {
            var all = state.ReadyTranscripts();
            var skip = Math.Max(0, offset ?? 0);
            var take = Math.Clamp(limit ?? 50, 1, 200);
            var items = all.Skip(skip).Take(take).Select(static f => new
            {
                id = f.Id,
                title = f.Title,
                started_at = f.WrittenAt,
                created_at = f.WrittenAt,
                updated_at = f.WrittenAt,
                duration_seconds = (double?)null,
                status = "ready",
                size = f.Size,
            });
            return Results.Json(new { items, has_more = skip + take < all.Count }, Json);
        }));

        app.MapGet(ServerRoutes.MyTranscriptDownloadTemplate, (HttpRequest request, int id) => Authorized(request, state, _ =>
            state.ReadyTranscripts().FirstOrDefault(f => f.Id == id) is { } file
                ? Results.Bytes(File.ReadAllBytes(file.Path), "text/markdown; charset=utf-8")
                : Error(HttpStatusCode.NotFound, "Расшифровка не найдена.")));

        app.MapPost(ServerRoutes.Diagnostics, async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var signature = Text(body, "kind") + "|" + Text(body, "event") + "|" + Text(body, "message");
            return state.Report(body, signature, DateTimeOffset.UtcNow, isReport: true) is { } r
                ? Results.Json(new { status = "received", report_id = r.Id, signature = r.Signature, occurrence_count = r.Count }, Json)
                : Error(HttpStatusCode.TooManyRequests, "Слишком много отчётов. Повторите позже.", TimeSpan.FromMinutes(1));
        });

        app.MapPost(ServerRoutes.DiagnosticsSummary, async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var r = state.Report(body, "summary|" + Text(body, "day"), DateTimeOffset.UtcNow, isReport: false)!.Value;
            return Results.Json(new { status = "received", report_id = r.Id, signature = r.Signature, occurrence_count = r.Count }, Json);
        });

        app.MapPost(ServerRoutes.SupportTickets, async (HttpRequest request) =>
        {
            if (Unauthorized(request, state) is { } refused)
                return refused;
            state.Keep(state.Tickets, await ReadJsonAsync(request));
            return Results.Json(new { status = "received" }, Json);
        });

        // Without a release the feed names the asking version as the latest: nothing is offered.
        // A release is offered to everyone (rollout 100 %), from the stand-in's own origin.
        app.MapGet(ServerRoutes.VersionFeed, (HttpRequest request) => state.PublishedRelease is not { } release
            ? Results.Json(new
            {
                platform = "windows",
                latest = request.Headers["X-App-Version"].ToString(),
                min = "",
                url = "",
                notes = "",
            }, Json)
            : Results.Json(new
            {
                platform = "windows",
                latest = release.Version,
                min = "",
                url = $"{request.Scheme}://{request.Host}/{ReleaseFiles}{Uri.EscapeDataString(Path.GetFileName(release.File))}",
                notes = "",
                source = "db",
                rollout = new { version = release.Version, percent = 100 },
                sha256 = release.Sha256,
                signature = release.Signature,
            }, Json));

        app.MapGet(ReleaseFiles + "{name}", (string name) =>
            state.PublishedRelease is { } release && name == Path.GetFileName(release.File)
                ? Results.File(release.File, "application/octet-stream")
                : Error(HttpStatusCode.NotFound, "Файл не найден."));

        return app;
    }

    private static IResult LicenceInactive() =>
        Error(HttpStatusCode.PaymentRequired, "Лицензия сервера неактивна: данные будут приняты после её продления.", LicenceRetryAfter);

    private static IResult Authorized(HttpRequest request, ServerState state, Func<ServerState.Device, IResult> answer) =>
        Unauthorized(request, state) ?? answer(state.DeviceFor(request.Headers["X-Device-Token"].ToString())!);

    /// <summary>The 401 for a request without a token the stand-in knows, or null when it is known.</summary>
    private static IResult? Unauthorized(HttpRequest request, ServerState state)
    {
        var token = request.Headers["X-Device-Token"].ToString();
        if (string.IsNullOrEmpty(token))
            return Error(HttpStatusCode.Unauthorized, "Нужен токен устройства.");
        if (state.DeviceFor(token) is not null)
            return null;
        request.HttpContext.Response.Headers["X-Ralsavex-Reason"] = "device_revoked";
        return Error(HttpStatusCode.Unauthorized, "Устройство отвязано от сервера. Привяжите его заново.");
    }

    private static IResult Error(HttpStatusCode status, string detail, TimeSpan? retryAfter = null) =>
        new ErrorResult((int)status, detail, retryAfter);

    private sealed class ErrorResult(int status, string detail, TimeSpan? retryAfter) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            if (retryAfter is { } wait)
                context.Response.Headers.RetryAfter = Math.Ceiling(wait.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            context.Response.StatusCode = status;
            return context.Response.WriteAsJsonAsync(new { detail }, Json);
        }
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
