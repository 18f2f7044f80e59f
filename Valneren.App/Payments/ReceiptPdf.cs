/*
 * Draws an A5 payment receipt on a WPF visual, renders it to a 150 dpi JPEG and wraps that single
 * image in a PDF, returning the bytes. Build lays out the page from top to bottom with a running y
 * coordinate, and Line moves y down after each label/value row. Text does all the glyph drawing.
 * The layout is in device-independent units and becomes pixels only when the visual is rendered.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Valneren.Core.Licensing;
using Valneren.Core.Pdf;

namespace Valneren.App.Payments;

/// <summary>Квитанция об оплате лицензии — PDF из одного нарисованного листа.</summary>
public static class ReceiptPdf
{
    // 150 dpi: достаточно, чтобы строчный шрифт читался, и файл не тянет мегабайты.
    private const double Dpi = 150;
    /// <summary>
    /// Page size is in WPF units of 1/96 inch, and the pixel size below is derived from these two
    /// values.
    /// </summary>
    private const double WidthDip = 559;   // A5, 148 × 210 mm
    private const double HeightDip = 794;

    /// <summary>Готовый PDF-файл в памяти.</summary>
    public static byte[] Build(OrderDto order)
    {
        // Only the first eight characters of the order id are shown, upper-cased, so "ab12cd34ef"
        // prints as "AB12CD34". Shorter ids print whole.
        var id = order.OrderId.Length >= 8 ? order.OrderId[..8].ToUpperInvariant() : order.OrderId.ToUpperInvariant();
        // A missing payment time prints as a dash instead of a date.
        var paid = order.PaidAtValue?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? "—";

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, WidthDip, HeightDip));

            // Running vertical position: the title sits at 48, the subtitle 40 lower, then 48 more
            // before the first row.
            double y = 48;
            Text(dc, "Квитанция об оплате", 26, FontWeights.SemiBold, Brushes.Black, 40, y);
            y += 40;
            Text(dc, "Лицензия программы «Смарт Нотариус»", 14, FontWeights.Normal, Brushes.Gray, 40, y);
            y += 48;

            Line(dc, "Заказ №", id, ref y);
            Line(dc, "Дата оплаты", paid, ref y);
            Line(dc, "Способ оплаты", "Kaspi QR", ref y);
            Line(dc, "Срок лицензии", PurchaseFormat.Term(order.Months), ref y);
            Line(dc, "Сумма", PurchaseFormat.Money(order.Amount, unit: true), ref y);

            // The key row is drawn only when a key exists, so without one the footer sits 32 units
            // higher.
            if (!string.IsNullOrEmpty(order.LicenseKey))
                Line(dc, "Ключ лицензии", order.LicenseKey!, ref y);

            y += 24;
            Text(dc, "Документ подтверждает оплату лицензии и не является", 11, FontWeights.Normal, Brushes.Gray, 40, y);
            Text(dc, "фискальным чеком. Чек об операции вы получили в приложении банка.", 11, FontWeights.Normal, Brushes.Gray, 40, y + 16);
        }

        // Converting DIP to pixels at 150 dpi gives a width of 559 × 150 / 96 = 873.4375, rounded
        // to 873, and a height of 794 × 150 / 96 = 1240.625, rounded to 1241.
        int pixelW = (int)Math.Round(WidthDip * Dpi / 96.0);
        int pixelH = (int)Math.Round(HeightDip * Dpi / 96.0);

        var bitmap = new RenderTargetBitmap(pixelW, pixelH, Dpi, Dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var jpeg = new MemoryStream();
        encoder.Save(jpeg);

        return ImagePdfWriter.Write([new PdfPageImage(jpeg.ToArray(), Dpi)]);
    }

    /// <summary>Строка «метка   значение» — метка серым, значение жирным.</summary>
    private static void Line(DrawingContext dc, string label, string value, ref double y)
    {
        // Labels start at x 40 and values at x 190, so values form one column, and each row takes
        // 32 units.
        Text(dc, label, 14, FontWeights.Normal, Brushes.Gray, 40, y);
        Text(dc, value, 14, FontWeights.SemiBold, Brushes.Black, 190, y);
        y += 32;
    }

    private static void Text(DrawingContext dc, string text, double size, FontWeight weight, Brush brush, double x, double y)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.GetCultureInfo("ru-RU"),
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, 1.0);
        dc.DrawText(formatted, new Point(x, y));
    }
}
