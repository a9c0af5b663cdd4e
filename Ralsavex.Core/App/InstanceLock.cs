/*
 * Builds the kernel object names that keep one app instance per build profile and Windows user,
 * and takes a mutex without waiting. ForCurrentUser reads the current user's SID and passes it to
 * ForIdentity, which checks both parts before it composes the names.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Ralsavex.Core.App;

/// <summary>
/// Имена именованных объектов ядра для экземпляра приложения: в пространстве Global\,
/// отдельно для каждого профиля сборки и пользователя Windows.
/// </summary>
public sealed record ProcessInstanceNames(string Mutex, string Signal, string InteractiveOwner)
{
    private const string InstanceSuffix = ".Instance";
    /// <summary>
    /// Example: "Global\Ralsavex.X.User-S-1-5-21.Instance" gives
    /// "Global\Ralsavex.X.User-S-1-5-21.Exiting".
    /// </summary>
    public string Exiting => (Mutex.EndsWith(InstanceSuffix, StringComparison.Ordinal)
        ? Mutex[..^InstanceSuffix.Length]
        : Mutex) + ".Exiting";

    public static ProcessInstanceNames ForIdentity(string profile, string userSid)
    {
        // Only ASCII letters, digits and the characters - . _ pass, so no backslash or space from
        // the profile can reach the composed name.
        if (string.IsNullOrWhiteSpace(profile) || profile.Length > 80
            || profile.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
            throw new ArgumentException("Invalid application profile.", nameof(profile));
        // The SID needs at least two numeric parts after "S-1-": "S-1-5-21-7" passes, while
        // "S-1-5" fails.
        if (string.IsNullOrWhiteSpace(userSid) || userSid.Length > 184
            || !Regex.IsMatch(userSid, "^S-1-[0-9]+(?:-[0-9]+){1,15}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("Invalid user SID.", nameof(userSid));
        var scope = "Global\\Ralsavex." + profile + ".User-" + userSid;
        // Имя с самым длинным суффиксом должно уложиться в 260 символов.
        if (scope.Length + ".Activation".Length > 260)
            throw new ArgumentException("Kernel object name is too long.", nameof(profile));
        // The Instance and Activation names share the profile-and-user scope. The interactive
        // owner name leaves out the profile, so all profiles of the same user resolve to one
        // object.
        return new("Global\\Ralsavex." + profile + ".User-" + userSid + ".Instance",
            "Global\\Ralsavex." + profile + ".User-" + userSid + ".Activation",
            "Global\\Ralsavex.InteractiveOwner.User-" + userSid);
    }

    [SupportedOSPlatform("windows")]
    public static ProcessInstanceNames ForCurrentUser(string profile)
    {
        // The identity is disposed once the SID string is read. A null User throws instead of
        // building a name without a user part.
        using var identity = WindowsIdentity.GetCurrent();
        return ForIdentity(profile, identity.User?.Value
            ?? throw new InvalidOperationException("Не удалось определить пользователя Windows. Ralsavex не запущен, чтобы не открыть общие данные дважды."));
    }
}

public static class MutexOwnership
{
    /// <summary>
    /// A true result means the caller now owns the mutex and must release it.
    /// </summary>
    public static bool TryAcquire(System.Threading.Mutex mutex)
    {
        // WaitOne(0) returns at once. When the previous owner ended without releasing the mutex,
        // the AbandonedMutexException still hands ownership to this thread, so that case also
        // counts as acquired.
        try { return mutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { return true; }
    }
}
