/*
 * Image steps shared by scanning and PDF compression: decode scanner or renderer bytes into a
 * bitmap, make a small preview, bring a page to the pixel format of its colour mode (24-bit colour,
 * 8-bit grey, or grey with only pure black and white for text), and encode JPEG or PNG. Every
 * bitmap returned is frozen, because callers make them on worker threads and show them on the UI
 * thread.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valneren.App.Scanning;

public static class ScanImages
{
    /// <summary>Порог чёрно-белого режима: светлее — белый, темнее — чёрный.</summary>
    private const byte BlackWhiteThreshold = 128;

    /// <summary>Декодирует PNG/BMP/JPEG целиком в память (поток после этого не нужен).</summary>
    public static BitmapSource Decode(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>Уменьшенная копия, длинная сторона не больше <paramref name="maxSide"/>; меньшие картинки не увеличиваются.</summary>
    public static BitmapSource Thumbnail(BitmapSource source, int maxSide)
    {
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(source.PixelWidth, source.PixelHeight));
        // The copy holds only the small pixels, so the full-size scan is not kept alive by the preview.
        var thumb = new WriteableBitmap(new TransformedBitmap(source, new ScaleTransform(scale, scale)));
        thumb.Freeze();
        return thumb;
    }

    /// <summary>Приводит страницу к формату её цветности: Bgr24, Gray8 или Gray8 только из чёрного и белого.</summary>
    public static BitmapSource Normalize(BitmapSource source, ScanColor color)
    {
        BitmapSource result = color switch
        {
            ScanColor.Gray => Convert(source, PixelFormats.Gray8),
            ScanColor.BlackWhite => Threshold(Convert(source, PixelFormats.Gray8)),
            _ => Convert(source, PixelFormats.Bgr24),
        };
        result.Freeze();
        return result;
    }

    public static byte[] ToJpeg(BitmapSource image, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(image));
        return Encode(encoder);
    }

    public static byte[] ToPng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        return Encode(encoder);
    }

    private static byte[] Encode(BitmapEncoder encoder)
    {
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static BitmapSource Convert(BitmapSource source, PixelFormat format) =>
        source.Format == format ? source : new FormatConvertedBitmap(source, format, null, 0);

    private static BitmapSource Threshold(BitmapSource gray)
    {
        var stride = gray.PixelWidth;
        var pixels = new byte[stride * gray.PixelHeight];
        gray.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = pixels[i] < BlackWhiteThreshold ? (byte)0 : (byte)255;
        }
        return BitmapSource.Create(gray.PixelWidth, gray.PixelHeight, gray.DpiX, gray.DpiY,
            PixelFormats.Gray8, null, pixels, stride);
    }
}
