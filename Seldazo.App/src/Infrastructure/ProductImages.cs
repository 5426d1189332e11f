using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// Product images are kept SMALL: any picture is re-encoded as a JPEG of at most 256 px.
/// </summary>
public static class ProductImages
{
    public const int Size = 256;

    /// <summary>Decode any supported image file and re-encode it as a 256 px JPEG.</summary>
    public static byte[] FromFile(string path)
    {
        BitmapFrame source;
        // OnLoad decodes fully while the stream is open, so the file can be closed right after.
        using (var fs = File.OpenRead(path))
            source = BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        // Scale only down, never up: a 512×128 picture gives min(0.5, 2) = 0.5, so 256×64; a
        // 100×80 one keeps scale 1.
        double scaleTo = Math.Min(1.0, Math.Min(Size / (double)source.PixelWidth, Size / (double)source.PixelHeight));
        // Max(1, …) keeps a very thin image from rounding to a zero-pixel side.
        int w = Math.Max(1, (int)Math.Round(source.PixelWidth * scaleTo));
        int h = Math.Max(1, (int)Math.Round(source.PixelHeight * scaleTo));

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Transparent areas would otherwise encode as black, so a white background is painted
            // first.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h)); // JPEG has no alpha
            dc.DrawImage(source, new Rect(0, 0, w, h));
        }
        // 96 DPI makes one drawing unit equal one pixel, so the w×h rectangle fills the bitmap
        // exactly.
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Decode stored bytes into a frozen, bindable image (null when empty/corrupt).</summary>
    public static ImageSource? ToImage(byte[]? data)
    {
        if (data == null || data.Length == 0) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad copies the pixels before Freeze, so the image no longer needs the stream and
            // can cross threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(data);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
