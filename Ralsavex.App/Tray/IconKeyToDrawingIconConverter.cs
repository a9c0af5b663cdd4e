/*
 * Turns the tray model's IconKey into the System.Drawing.Icon H.NotifyIcon shows. ComposeKey
 * derives that key from a TrayIconState: the formatter's key, or the error glyph while a failure
 * waits to be read (a running recording keeps its own glyph). The converter maps every key onto
 * one of the four glyphs the view loads: paused onto recording (the capture is still open),
 * action and offline onto error (both ask for the user's attention), anything unknown — such as
 * the view's theme-swap sentinel — onto idle. Icons are built at the small-icon size and cached
 * per glyph for as long as the glyph's bytes stay the same array, so a theme change (new bytes)
 * yields new icons.
 */
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Data;

namespace Ralsavex.App.Tray;

/// <summary>Icon key → tray icon, over the view's glyph bytes.</summary>
public sealed class IconKeyToDrawingIconConverter : IValueConverter
{
    private const int SM_CXSMICON = 49;
    private const int SM_CYSMICON = 50;

    /// <summary>The view's dictionary; the view rewrites its values on a theme change.</summary>
    private readonly IReadOnlyDictionary<string, byte[]> _iconBytes;
    private readonly Dictionary<string, (byte[] Bytes, Icon Icon)> _cache = new(StringComparer.Ordinal);

    public IconKeyToDrawingIconConverter(IReadOnlyDictionary<string, byte[]> iconBytes) => _iconBytes = iconBytes;

    /// <summary>The key of the glyph the tray should show for <paramref name="state"/>.</summary>
    public static string ComposeKey(TrayIconState state)
        => state.ShowErrorBadge && state.IconKey is not ("recording" or "paused")
            ? "error"
            : state.IconKey;

    /// <summary>The loaded glyph a key is drawn with.</summary>
    internal static string GlyphFor(string? key) => key switch
    {
        "idle" or "recording" or "processing" or "error" => key,
        "paused" => "recording",
        "action" or "offline" => "error",
        _ => "idle",
    };

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var glyph = GlyphFor(value as string);
        if (!_iconBytes.TryGetValue(glyph, out var bytes))
        {
            return null;
        }

        lock (_cache)
        {
            if (_cache.TryGetValue(glyph, out var cached) && ReferenceEquals(cached.Bytes, bytes))
            {
                return cached.Icon;
            }

            using var stream = new MemoryStream(bytes);
            var icon = new Icon(stream, new Size(GetSystemMetrics(SM_CXSMICON), GetSystemMetrics(SM_CYSMICON)));
            _cache[glyph] = (bytes, icon);
            return icon;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
