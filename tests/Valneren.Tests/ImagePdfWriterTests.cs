/*
 * Tests of ImagePdfWriter: JPEGs of different pixel sizes, dpi and colour become pages of the right
 * size in points, embedded unchanged, in a PDF whose cross-reference table points at each object.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Valneren.Core.Pdf;
using Xunit;

namespace Valneren.Tests;

public sealed class ImagePdfWriterTests
{
    [Fact]
    public void Two_jpegs_give_two_pages_sized_by_their_dpi()
    {
        // An RGB receipt-sized image behind an APP0 segment, and a gray one behind a DHT segment
        // (FFC4 lies in the SOF marker range but is not a frame header).
        var rgb = Jpeg(873, 1241, components: 3, before: [0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46]);
        var gray = Jpeg(1000, 500, components: 1, before: [0xFF, 0xC4, 0x00, 0x03, 0x00]);

        var pdf = ImagePdfWriter.Write([new PdfPageImage(rgb, 150), new PdfPageImage(gray, 200)]);
        var text = Encoding.Latin1.GetString(pdf);

        Assert.Contains("/Count 2", text);
        var boxes = Regex.Matches(text, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]")
            .Select(m => (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                          double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)))
            .ToList();
        Assert.Equal([(419.04, 595.68), (360.0, 180.0)], boxes);
        Assert.Contains("/Width 873 /Height 1241 /ColorSpace /DeviceRGB", text);
        Assert.Contains("/Width 1000 /Height 500 /ColorSpace /DeviceGray", text);
        Assert.Contains(Encoding.Latin1.GetString(rgb), text);
        Assert.Contains(Encoding.Latin1.GetString(gray), text);

        // Every xref entry points at the start of its object.
        var xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
        var offsets = Regex.Matches(text[xref..], @"(\d{10}) 00000 n ").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.Equal(8, offsets.Count);
        for (int i = 0; i < offsets.Count; i++)
            Assert.StartsWith($"{i + 1} 0 obj", text[offsets[i]..]);
    }

    /// <summary>
    /// A JPEG reduced to what the writer reads: SOI, the given segment, a baseline SOF0 header with
    /// the size and component count, and EOI.
    /// </summary>
    private static byte[] Jpeg(int width, int height, int components, byte[] before)
    {
        var sof = new List<byte> { 0xFF, 0xC0, 0x00, (byte)(8 + 3 * components), 8,
            (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, (byte)components };
        for (int c = 1; c <= components; c++) sof.AddRange([(byte)c, 0x11, 0x00]);
        return [0xFF, 0xD8, .. before, .. sof, 0xFF, 0xD9];
    }
}
