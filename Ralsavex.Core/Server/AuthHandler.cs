/*
 * A DelegatingHandler that stamps every request with the app version and, for requests flagged
 * through RequiresAuthKey, attaches the device token stored for the request's server. Unflagged
 * requests pass straight through. A 401 with the device_revoked reason header starts the
 * revocation path: the body is checked for an expiry reason, the token is deleted only if it is
 * still the one that was sent, and pairing listeners are told only when that server is the current
 * endpoint.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Server;

/// <summary>
/// Авторизация запроса устройством. Каждому запросу добавляет заголовок версии приложения;
/// только для запросов с <see cref="RequiresAuthKey"/> просит токен у стора и кладёт его
/// в заголовок. На 401 с причиной device_revoked удаляет локальный токен и требует
/// повторной привязки.
/// </summary>
public sealed class AuthHandler(
    IDeviceTokenStore tokenStore,
    IReauthorizationNotifier reauthorizationNotifier,
    ILogger<AuthHandler> log,
    IPairingStateNotifier? pairedNotifier = null,
    IServerEndpointProvider? endpoint = null) : DelegatingHandler
{
    // Предел ожидания тела ответа 401 при разборе причины.
    private static readonly TimeSpan BodyReadLimit = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Callers opt in per request by setting this option to true; an absent or false option skips
    /// all token work.
    /// </summary>
    public static readonly HttpRequestOptionsKey<bool> RequiresAuthKey = new("Ralsavex.RequiresAuth");

    private readonly IPairingStateNotifier _pairedNotifier = pairedNotifier ?? NoOpPairingStateNotifier.Instance;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // A version header the caller already set is kept.
        if (!request.Headers.Contains("X-App-Version"))
            request.Headers.TryAddWithoutValidation("X-App-Version", RalsavexVersion.AppVersion);

        if (!(request.Options.TryGetValue(RequiresAuthKey, out var requiresAuth) && requiresAuth))
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var server = request.RequestUri;
        // The token is looked up by this URI, so a relative URI, or one whose origin
        // ServerOrigin.Normalize rejects, fails before any credential access.
        if (server is null || !server.IsAbsoluteUri
            || ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority)) is null)
            throw new ServerResponseException("Неверный адрес сервера: требуется HTTPS.", null);

        string? token;
        try
        {
            token = await tokenStore.GetDeviceTokenForServerAsync(server, cancellationToken).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // The credential store could not be read; the pairing itself is kept.
            log.LogWarning("Credential Manager unavailable (error {ErrorCode}); pairing retained", ex.NativeErrorCode);
            // Wrapping the error lets callers tell an unreadable store apart from a missing
            // pairing.
            throw new CredentialStoreUnavailableException(ex);
        }

        if (string.IsNullOrWhiteSpace(token))
            throw new NotPairedException();

        // Removing first means a header set earlier is replaced rather than sent twice.
        request.Headers.Remove("X-Device-Token");
        request.Headers.TryAddWithoutValidation("X-Device-Token", token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // A 401 without the device_revoked header, like any other status, goes back to the caller
        // as is.
        if (response.StatusCode != HttpStatusCode.Unauthorized || !ResponseSaysRevoked(response))
            return response;

        var status = response.StatusCode;
        var expired = false;
        try
        {
            // The body must be read before the response is disposed below, which is why this check
            // runs first.
            expired = await SaysTokenExpiredAsync(response, cancellationToken).ConfigureAwait(false);
            // Passing the sent token lets the store refuse when its entry no longer holds that
            // token; the response is then returned undisposed instead of throwing.
            if (!await tokenStore.DeleteDeviceTokenForServerAsync(server, token, cancellationToken).ConfigureAwait(false))
                return response; // a same-server replacement entered during the await
        }
        catch
        {
            response.Dispose();
            throw;
        }
        response.Dispose();
        // A revocation from a server that is no longer the configured one still deletes its token,
        // but it leaves the pairing state and the reauthorization notice alone.
        if (endpoint is not null
            && ServerOrigin.Normalize(server.GetLeftPart(UriPartial.Authority)) != ServerOrigin.Current(endpoint))
            throw new UnauthorizedServerException(expired);

        _pairedNotifier.NotifyPairingStateChanged(false);
        reauthorizationNotifier.NotifyRequired();
        log.LogWarning(
            "Server returned {Status} with device_revoked — local device token deleted, reauth required",
            (int)status);
        throw new UnauthorizedServerException(expired);
    }

    // Reads at most 8 KiB of the error body and tells whether its reason says the token expired.
    private static async Task<bool> SaysTokenExpiredAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(BodyReadLimit);
            var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            // The buffer is one byte past the 8 KiB limit: filling all 8193 bytes means the body
            // is too long, and count > 8192 then rejects it.
            var body = new byte[8193];
            var count = 0;
            while (count < body.Length)
            {
                var read = await stream.ReadAsync(body.AsMemory(count), timeout.Token).ConfigureAwait(false);
                if (read == 0)
                    break;
                count += read;
            }
            if (count > 8192 || !ServerErrorBody.TryParse(Encoding.UTF8.GetString(body, 0, count), out var reason))
                return false;
            return reason?.Contains("истёк", StringComparison.OrdinalIgnoreCase) == true
                || reason?.Contains("истек", StringComparison.OrdinalIgnoreCase) == true
                || reason?.Contains("expired", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the 5-second cap fired here, not the caller's token, so a slow body just means
            // no expiry reason; a cancellation by the caller still propagates.
            return false; // слишком медленное тело
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the response carries the X-Ralsavex-Reason header with device_revoked.
    /// </summary>
    private static bool ResponseSaysRevoked(HttpResponseMessage response)
    {
        return response.Headers.TryGetValues("X-Ralsavex-Reason", out var values)
            && values.Any(v => string.Equals(v, "device_revoked", StringComparison.OrdinalIgnoreCase));
    }
}
