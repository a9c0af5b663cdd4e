/*
 * The pairing-method enum shared by the wizard, the settings and the tray. Manual, Code and None
 * are other names some screens use for the administrator-code method.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>
/// Which way this device is paired: with a code an administrator
/// issues, or through the MAX chat bot (Telegram in builds that pair through
/// the Telegram bot). The choice belongs to the deployment (the server's
/// <c>pairing_method</c> setting) and travels with the orchestrator's
/// catalogue, so build profiles stay universal: the wizard asks the server
/// when it can and remembers the answer for offline starts.
/// </summary>
public enum PairingMethod
{
    AdminCode,
    Max,
    Telegram,
    Manual = AdminCode,
    Code = AdminCode,
    None = AdminCode,
}
