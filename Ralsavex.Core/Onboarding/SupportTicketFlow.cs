/*
 * Sends the support form: the trimmed text with the app version and platform goes to the server,
 * and the outcome is one line for the form, the sent notice or the error in Russian.
 */
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Onboarding;

/// <summary>Итог отправки обращения: ушло ли оно и что показать под формой.</summary>
public sealed record SupportTicketOutcome(bool Sent, string Status);

/// <summary>Отправка обращения в поддержку.</summary>
public static class SupportTicketFlow
{
    public const string Platform = "windows";

    /// <summary>
    /// Never throws except on cancellation: a failure comes back as Sent false with
    /// <see cref="SupportTexts.Error"/>. The recipient is the server's administrator, the method
    /// of this app's wizard.
    /// </summary>
    public static async Task<SupportTicketOutcome> SendAsync(
        IServerClient server, string text, string appVersion, CancellationToken ct)
    {
        try
        {
            await server.SendSupportTicketAsync(
                new SupportTicketRequest((text ?? "").Trim(), appVersion, Platform), ct).ConfigureAwait(false);
            return new SupportTicketOutcome(true, SupportTexts.Sent(PairingMethod.AdminCode));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new SupportTicketOutcome(false, SupportTexts.Error(ex));
        }
    }
}
