/*
 * Declares the raw toast surface the notification center drives: show a card under a tag, with
 * or without a popup, remove a card by tag and group, and list the cards still delivered. All
 * policy stays in the center; the platform only renders.
 */
namespace Ralsavex.Core.Notifications;

/// <summary>
/// The platform's toast API (the tray balloon in the full app). Calls may be slow; the
/// notification center makes them outside its lock, one at a time.
/// </summary>
public interface IToastPlatform
{
    /// <summary>
    /// Show or replace the card with <paramref name="tag"/>. With <paramref name="popup"/> false
    /// the card is updated without a banner.
    /// </summary>
    void Show(ToastMessage message, string tag, bool popup);

    /// <summary>Interactive counterpart of <see cref="Show"/>.</summary>
    void ShowInteractive(InteractiveToastMessage message, string tag, bool popup);

    /// <summary>Remove the card with <paramref name="tag"/> in <paramref name="group"/>.</summary>
    void Remove(string tag, string? group);

    /// <summary>The cards of this application that are still delivered.</summary>
    IReadOnlyList<DeliveredToast> GetDelivered();
}
