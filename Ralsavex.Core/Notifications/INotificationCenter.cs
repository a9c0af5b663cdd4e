/*
 * Declares the gatekeeper that sits on top of the plain toast service. Callers report call and
 * recording state, consume or dismiss call prompts, snooze topics, withdraw expired toasts and
 * lift the startup hold. A small value type names a toast that is on screen.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// Decides which toasts may reach the user, taking the current call / recording
/// activity and snoozed topics into account.
/// </summary>
public interface INotificationCenter : IToastNotificationService
{
    public bool IsQuiet { get; }
    /// <summary>
    /// These default members let implementations without call prompts compile unchanged. The prompt
    /// is never reported as suppressed, and the visibility event discards every handler added to
    /// it.
    /// </summary>
    bool CallPromptSuppressed => false;
    event EventHandler CallPromptVisibilityChanged {
        add { }
        remove { }
    }

    /// <summary>
    /// Inform the center about call / recording state so toasts can be
    /// suppressed.
    /// </summary>
    void SetActivity(bool callActive, bool recording);

    /// <summary>
    /// Consume a live call prompt. Returns false when the prompt can no longer be consumed.
    /// </summary>
    bool TryConsumePrompt(string promptId);

    /// <summary>Dismiss a call prompt.</summary>
    void DismissPrompt(string promptId, string reason);

    /// <summary>Mute a topic from the toast buttons.</summary>
    void Snooze(string topic);

    /// <summary>Drop delivered toasts whose lifetime has ended.</summary>
    void WithdrawStale();

    /// <summary>Release the startup hold on delivery.</summary>
    void EndStartupHold();
}

/// <summary>What is currently on screen.</summary>
public readonly record struct DeliveredToast(string Tag, string? Group);
