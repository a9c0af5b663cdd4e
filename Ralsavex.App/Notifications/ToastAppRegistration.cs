/*
 * Gives the process's toast identity a branded display name and icon. The explicit AUMID is read
 * from shell32, and an embedded .ico is converted to a 64-pixel PNG and written under local app
 * data. DisplayName and IconUri are then set under a per-AUMID HKCU key. Every step runs inside
 * one catch, so a failure leaves whatever registration already exists.
 */
using System.IO;
using System.Runtime.InteropServices;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Ralsavex.App.Notifications;

/// <summary>
/// Names the toast app identity so Windows shows Ralsavex rather than the executable stem: for the
/// running process's explicit AUMID it writes the display name and icon under HKCU.
/// </summary>
internal static class ToastAppRegistration
{
    /// <summary>Pack URI of the identity icon as resources carry it.</summary>
    private const string IconPackUri = "pack://application:,,,/Resources/Icons/ralsavex.ico";

    /// <summary>
    /// The running process's explicit AUMID; none is set when the app does not run as an installed build.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] out string? appId);

    /// <summary>
    /// Writes the branded identity (HKCU DisplayName + IconUri) for the running process's own AUMID, and
    /// never throws: a name/icon problem must not cost the toasts themselves.
    ///
    /// Without an explicit AUMID nothing is written and the toasts keep the toolkit's name and icon.
    /// </summary>
    /// <remarks>Failures to resolve the icon resource land in the catch below.</remarks>
    public static void Apply(ILogger log)
    {
        try
        {
            // A null AUMID stops the method before any file or registry write.
            var aumid = ExplicitAumid();
            if (aumid is null)
            {
                log.LogInformation(
                    "No explicit AUMID (not an installed build) — toast name and icon left to the toolkit");
                return;
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The icon path is derived from local app data and the AUMID. When it is null the icon
            // resource is never loaded.
            var iconPath = ToastAppIdentity.IconPath(localAppData, aumid);
            // A null result from FromIco is treated like a missing path: no file is written and no
            // IconUri is set.
            var png = iconPath is null ? null : IcoPng.FromIco(LoadIco(), 64);
            if (iconPath is not null && png is not null)
                WriteAtomically(iconPath, png);
            else
                // The toolkit's icon is only ever replaced with a resolved one.
                log.LogWarning("Toast icon not rewritten for {Aumid}: no usable icon path or frame", aumid);

            // CreateSubKey opens the key if it already exists, so repeated runs overwrite the same
            // values. The display name is written even when the icon was skipped.
            using var key = Registry.CurrentUser.CreateSubKey(ToastAppIdentity.RegistrySubKey(aumid));
            key.SetValue("DisplayName", ToastAppIdentity.DisplayNameFor(AppConstants.Profile));
            // The icon path is recorded only when the png was written.
            if (iconPath is not null && png is not null)
                key.SetValue("IconUri", iconPath);
            log.LogInformation(
                "Toast identity written for {Aumid}: {Name}, icon {Bytes} bytes",
                aumid, ToastAppIdentity.DisplayNameFor(AppConstants.Profile), png?.Length ?? 0);
        }
        catch (Exception ex)
        {
            // A name/icon problem must not cost the toasts themselves.
            log.LogWarning(ex, "Toast name/icon could not be written; the toolkit's registration stays");
        }
    }

    private static byte[] LoadIco()
    {
        // A missing resource becomes an exception that the caller's catch turns into a warning.
        var info = System.Windows.Application.GetResourceStream(new Uri(IconPackUri, UriKind.Absolute))
            ?? throw new InvalidOperationException("Icon resource not found: " + IconPackUri);
        using var source = info.Stream;
        using var ms = new MemoryStream();
        // The bytes are copied into memory so the returned array outlives the resource stream.
        source.CopyTo(ms);
        return ms.ToArray();
    }

    private static void WriteAtomically(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a sibling temp file and then moving it over the target means the icon path
        // never holds a partly written file. An existing target is replaced.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    public static void Uninstall() { }

    /// <summary>
    /// The explicit AUMID of the running process, or null when none is set.
    /// </summary>
    internal static string? ExplicitAumid()
    {
        try
        {
            // Only a zero HRESULT with a non-blank id counts as set; blank ids are treated like
            // none.
            return GetCurrentProcessExplicitAppUserModelID(out var aumid) == 0 && !string.IsNullOrWhiteSpace(aumid)
                ? aumid
                : null;
        }
        catch (Exception)
        {
            // A failing HRESULT or a missing entry point reads as "not set" rather than take the toasts
            // down with it.
            return null;
        }
    }
}
