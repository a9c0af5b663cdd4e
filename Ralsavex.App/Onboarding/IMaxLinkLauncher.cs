/*
 * Opens the MAX bot link the server sent, in the browser or the MAX app the link is registered to.
 * The wizard moves on to code entry whatever the result, so a failure is only logged.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Onboarding;

/// <summary>Открывает ссылку на бота MAX.</summary>
public interface IMaxLinkLauncher
{
    /// <summary>False when the shell could not open the link.</summary>
    bool TryOpenMaxLink(Uri link);
}

/// <summary>Hands the link to the Windows shell.</summary>
public sealed class ShellMaxLinkLauncher : IMaxLinkLauncher
{
    private readonly ILogger<ShellMaxLinkLauncher> _log;

    public ShellMaxLinkLauncher(ILogger<ShellMaxLinkLauncher> log) => _log = log;

    public bool TryOpenMaxLink(Uri link)
    {
        try
        {
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "MAX bot link could not be opened");
            return false;
        }
    }
}
