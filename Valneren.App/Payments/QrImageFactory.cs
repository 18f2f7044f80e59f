/*
 * Turns text into a WPF image of its QR code, or returns null for empty or whitespace input.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Valneren.App.Payments;

/// <summary>QR состоит из тёмных элементов на светлом поле, в том числе в тёмной теме.</summary>
public static class QrImageFactory
{
    public static ImageSource? Create(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var generator = new QRCodeGenerator();
        // Level M is the QR standard's medium error correction, a middle ground between damage
        // tolerance and code density.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Each module is eight pixels, and the surrounding quiet zone is included in the PNG.
        var png = new PngByteQRCode(data).GetGraphic(8, drawQuietZones: true);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not read
        // afterwards. Freeze then makes the image read-only and usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
