/*
 * Converts an .ico file into a square PNG for the toast identity: decodes every frame, takes the
 * smallest one at least as large as the requested edge (else the largest), scales it to exactly
 * that edge and encodes it as PNG. An icon with no decodable frame gives null.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralsavex.App.Notifications;

/// <summary>ICO → PNG.</summary>
internal static class IcoPng
{
    /// <summary>The PNG bytes of <paramref name="ico"/> at <paramref name="size"/>×<paramref name="size"/>, or null.</summary>
    internal static byte[]? FromIco(byte[] ico, int size)
    {
        BitmapFrame? best;
        try
        {
            using var input = new MemoryStream(ico);
            var decoder = new IconBitmapDecoder(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frames = decoder.Frames.OrderBy(f => f.PixelWidth).ToList();
            best = frames.FirstOrDefault(f => f.PixelWidth >= size) ?? frames.LastOrDefault();
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException)
        {
            return null;
        }

        if (best is null || best.PixelWidth == 0 || best.PixelHeight == 0)
        {
            return null;
        }

        BitmapSource scaled = best.PixelWidth == size && best.PixelHeight == size
            ? best
            : new TransformedBitmap(best, new ScaleTransform((double)size / best.PixelWidth, (double)size / best.PixelHeight));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
