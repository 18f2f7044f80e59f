/*
 * Wraps JPEG images into a PDF, one image per page, without any PDF library. Each JPEG is embedded
 * unchanged as a DCTDecode image (gray for one-component JPEGs, RGB otherwise), so the file costs
 * only a few hundred bytes more than its images. The page size in points is the pixel size from
 * the JPEG's SOF header times 72 divided by the image's dpi, so a scan keeps its real size.
 */
using System.Globalization;
using System.Text;

namespace Valneren.Core.Pdf;

/// <summary>Одна страница PDF: JPEG и его разрешение в точках на дюйм.</summary>
public sealed record PdfPageImage(byte[] Jpeg, double Dpi);

public static class ImagePdfWriter
{
    /// <summary>PDF из изображений, по странице на каждое.</summary>
    public static byte[] Write(IReadOnlyList<PdfPageImage> pages)
    {
        using var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Text(string s) { var b = Encoding.Latin1.GetBytes(s); pdf.Write(b, 0, b.Length); }
        void Begin() { offsets.Add(pdf.Position); Text($"{offsets.Count} 0 obj\n"); }
        static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        Text("%PDF-1.4\n%\u00E2\u00E3\n");
        // Objects 1 and 2 are the catalog and the page tree; each page then takes three objects:
        // page 3k+3, its content stream 3k+4 and its image 3k+5.
        var kids = string.Join(" ", pages.Select((_, k) => $"{3 * k + 3} 0 R"));
        Begin(); Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(); Text($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\nendobj\n");

        for (int k = 0; k < pages.Count; k++)
        {
            var page = pages[k];
            var (width, height, components) = ReadSof(page.Jpeg);
            var w = Num(width * 72.0 / page.Dpi);
            var h = Num(height * 72.0 / page.Dpi);
            var content = $"q {w} 0 0 {h} 0 0 cm /Im0 Do Q";

            Begin();
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] " +
                 $"/Resources << /XObject << /Im0 {3 * k + 5} 0 R >> >> /Contents {3 * k + 4} 0 R >>\nendobj\n");
            Begin();
            Text($"<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");
            Begin();
            Text($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                 $"/ColorSpace {(components == 1 ? "/DeviceGray" : "/DeviceRGB")} /BitsPerComponent 8 " +
                 $"/Filter /DCTDecode /Length {page.Jpeg.Length} >>\nstream\n");
            pdf.Write(page.Jpeg, 0, page.Jpeg.Length);
            Text("\nendstream\nendobj\n");
        }

        var xref = pdf.Position;
        Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Text($"{o:D10} 00000 n \n");
        Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    /// <summary>
    /// Walks the JPEG marker segments to the first start-of-frame and reads the image width, height
    /// and number of colour components from it.
    /// </summary>
    private static (int Width, int Height, int Components) ReadSof(byte[] jpeg)
    {
        int i = 2;
        while (i + 9 < jpeg.Length)
        {
            if (jpeg[i] != 0xFF) { i++; continue; }
            byte marker = jpeg[i + 1];
            // SOF0–SOF15, leaving out DHT (C4), JPG (C8) and DAC (CC), which share the range.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6], jpeg[i + 9]);
            // Fill bytes and markers without a length segment are stepped over.
            if (marker is 0xFF) { i++; continue; }
            if (marker is 0x01 or 0xD8 or (>= 0xD0 and <= 0xD7)) { i += 2; continue; }
            i += 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
        }
        throw new InvalidDataException("Изображение не является JPEG: нет заголовка SOF.");
    }
}
