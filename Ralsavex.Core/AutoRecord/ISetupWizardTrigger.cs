/*
 * The setup wizard as Core sees it. The wizard itself is a window of the full program; Core code
 * that needs the wizard to exist (the auto-recorder is built with it) depends on this interface,
 * and the program registers its wizard coordinator under it.
 */
namespace Ralsavex.Core.AutoRecord;

/// <summary>
/// The program's setup wizard, seen from Core. The full program's wizard coordinator implements
/// it and is registered under it.
/// </summary>
public interface ISetupWizardTrigger
{
}
