/*
 * Reduces a PDF below a byte budget by rasterizing every page and rebuilding the document from
 * JPEG images. CompressAsync loads the whole file into one in-memory stream, then walks the preset
 * ladder from mildest to harshest. For each rung it renders pages through RenderAsync, normalizes
 * and encodes them via ScanImages, and hands the collected images to ImagePdfWriter. The first
 * assembled document within the budget wins; otherwise the last rung's output is used, and only a
 * result smaller than the original is written, under a name from UniquePath. Open, password,
 * empty-document and unreadable-page outcomes come back as a CompressResult with no output path,
 * while cancellation inside the page loop surfaces as OperationCanceledException.
 */
using Valneren.App.Scanning;          // decode/normalize/recompress
using Valneren.Core.Pdf;              // ImagePdfWriter, PdfPageImage
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace Valneren.App.PdfTools;

/// <summary>
/// Адаптивное сжатие PDF под заданный лимит размера. Если файл и так в пределах
/// лимита — сообщить и выйти, не трогая его; иначе перекодировать JPEG по лестнице пресетов
/// (DPI × качество), выбирая первый вариант с итоговым размером <c>≤ targetBytes</c>; когда
/// лестница исчерпана — вернуть результат последней ступени с честным
/// сообщением. Входной файл никогда не перезаписывается (<see cref="UniquePath"/>): у юриста
/// должна остаться возможность вернуться к оригиналу.
/// </summary>
public static class PdfCompressor
{
    /// <summary>
    /// Ступени пресета от мягкого к сильному: каждая следующая режет и DPI, и качество.
    /// </summary>
    private static readonly Preset[] Ladder =
    {
        new(200, 80),
        new(170, 75),
        new(150, 70),
        new(130, 65),
        new(110, 55),
        new(100, 45),
        new(85,  40),
    };

    /// <summary>Главный вход: путь к источнику, целевой размер и режим цвета — остальное сам.</summary>
    public static async Task<CompressResult> CompressAsync(
        string path,
        long targetBytes,
        bool gray,
        IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        // A target equal to the file size already counts as fitting, so in that case nothing is
        // read or written.
        var originalBytes = new FileInfo(path).Length;
        if (originalBytes <= targetBytes)
        {
            // Нечего делать — не трогать файл и не создавать копию рядом.
            return new CompressResult(null, originalBytes, originalBytes, true,
                "Файл уже в пределах лимита, сжимать не нужно.");
        }

        // Файл читается один раз; поток живёт до конца метода, потому что PdfDocument
        // обращается к нему лениво при загрузке страниц.
        using var source = new InMemoryRandomAccessStream();
        PdfDocument doc;
        try
        {
            // The bytes go into a Windows Runtime stream because LoadFromStreamAsync takes an
            // IRandomAccessStream. The rewind to 0 is required because writing leaves the position
            // at the end.
            var sourceBytes = await File.ReadAllBytesAsync(path, cancel).ConfigureAwait(false);
            await source.WriteAsync(sourceBytes.AsBuffer());
            source.Seek(0);
            doc = await PdfDocument.LoadFromStreamAsync(source);
        }
        catch (Exception ex)
        {
            // Any failure while reading or parsing becomes a non-fitting result carrying the
            // exception message. This includes a cancellation raised during the file read.
            return new CompressResult(null, originalBytes, originalBytes, false,
                $"Не удалось открыть PDF: {ex.Message}");
        }

        if (doc.IsPasswordProtected)
            return new CompressResult(null, originalBytes, originalBytes, false,
                "PDF защищён паролем: снимите защиту и повторите.");

        var pageCount = (int)doc.PageCount;
        if (pageCount == 0)
            return new CompressResult(null, originalBytes, originalBytes, false,
                "В PDF нет страниц.");

        // Последний собранный вариант: как только очередная ступень уложилась под лимит, глубже
        // уже не идём (мягче картинка = лучше для подписи).
        byte[]? fallbackBytes = null;
        // Example with a 5 MB target: rung 1 (200 DPI, quality 80) overflows after page 7. The
        // loop then re-renders from page 1 at 170 DPI and quality 75. If that rung assembles to
        // 4.6 MB, it is kept and the harsher rungs are never tried.
        for (var presetIndex = 0; presetIndex < Ladder.Length; presetIndex++)
        {
            cancel.ThrowIfCancellationRequested();

            var preset = Ladder[presetIndex];
            var lastRung = presetIndex == Ladder.Length - 1;
            var images = new List<PdfPageImage>();
            long totalJpegBytes = 0;
            var hitBudget = false;

            for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Report($"Страница {pageIndex + 1} из {pageCount}, попытка {presetIndex + 1} из {Ladder.Length}…");

                // Each page is disposed right after rendering. A rung's JPEGs, however, all stay
                // in memory until the PDF is assembled or the rung is abandoned.
                using var page = doc.GetPage((uint)pageIndex);
                var rendered = await RenderAsync(page, preset.Dpi);
                var prepared = ScanImages.Normalize(rendered, gray ? ScanColor.Gray : ScanColor.Color);
                var jpeg = ScanImages.ToJpeg(prepared, preset.Quality);
                images.Add(new PdfPageImage(jpeg, preset.Dpi));
                // The running sum counts JPEG payload only. The assembled PDF adds its own
                // overhead, which is why its size is checked again after ImagePdfWriter.Write.
                totalJpegBytes += jpeg.Length;

                // Выйти, как только сумма уже превысила лимит; на последней ступени лестницы
                // досрочный выход не нужен — её результат собирается целиком.
                if (!lastRung && totalJpegBytes > targetBytes)
                {
                    hitBudget = true;
                    break;
                }
            }

            // A rung that overflowed partway through is discarded without building a PDF.
            // fallbackBytes keeps whatever an earlier full rung produced.
            if (hitBudget)
                continue;

            // This check only runs for multi-page documents, because a single page is trivially
            // identical to itself. Comparing lengths first avoids byte-by-byte comparison in the
            // usual case where sizes differ.
            if (pageCount > 1 &&
                images.Select(x => x.Jpeg.Length).Distinct().Count() == 1 &&
                images.All(x => x.Jpeg.AsSpan().SequenceEqual(images[0].Jpeg)))
            {
                // Все страницы отрисовались в одинаковую картинку: лучше честно отказаться,
                // чем сделать вид, что сжатие сработало.
                return new CompressResult(null, originalBytes, originalBytes, false,
                    "Не удалось прочитать страницы этого PDF. Файл не изменён.");
            }

            // This is reassigned on every fully rendered rung. After the loop it therefore holds
            // the latest finished rung, which is the fitting one if the loop broke early.
            fallbackBytes = ImagePdfWriter.Write(images);
            if (fallbackBytes.Length <= targetBytes)
                break;
        }

        if (fallbackBytes == null)
            return new CompressResult(null, originalBytes, originalBytes, false, "Не удалось сжать файл.");

        // Не сохранять, если резать НЕЧЕГО: плотный, уже экономно упакованный исходник не
        // уменьшить перекодировкой даже на минимальном пресете — размер ЧЕСТНО не изменился
        // (>= originalBytes), а файл, сохранённый рядом, выглядел бы дубликатом оригинала.
        if (fallbackBytes.Length >= originalBytes)
            return new CompressResult(null, originalBytes, originalBytes, false,
                "Сжать не получилось: файл уже упакован плотнее. Попробуйте оттенки серого или разделите документ на части.");

        var outputPath = UniquePath(path);
        await File.WriteAllBytesAsync(outputPath, fallbackBytes, cancel).ConfigureAwait(false);

        // fits is false only when the last rung was reached and its document, though smaller than
        // the original, still exceeds the target. The copy is saved anyway, so the user gets the
        // best attempt.
        var fits = fallbackBytes.Length <= targetBytes;
        return new CompressResult(
            outputPath,
            originalBytes,
            fallbackBytes.Length,
            fits,
            fits
                ? "Готово."
                : "Минимальное качество, а размер всё ещё больше лимита. Включите оттенки серого или разделите документ.");
    }

    /// <summary>
    /// Растр страницы для одной ступени: рендер в PNG-поток Windows и декодирование в
    /// <see cref="BitmapSource"/>.
    /// </summary>
    private static async Task<BitmapSource> RenderAsync(PdfPage page, int dpi)
    {
        PdfPageRenderOptions options;
        {
            // Размер страницы задан в единицах 1/96 дюйма; длинная сторона ограничена 4200 px.
            var scale = dpi / 96d;
            // Example: an A4 page is about 794 × 1123 units, and 200 DPI gives a scale of 2.083,
            // or roughly 1654 × 2339 px, which is under the cap. A page with a 2400-unit long side
            // would reach 5000 px, so both axes are scaled by 0.84 and the aspect ratio is kept.
            var px = page.Size.Width * scale;
            var py = page.Size.Height * scale;
            var longSide = Math.Max(px, py);
            if (longSide > 4200)
            {
                px *= 4200 / longSide;
                py *= 4200 / longSide;
            }
            // Max(1, …) keeps a degenerate zero-size page from requesting a zero-pixel render.
            options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, Math.Round(px)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(py)),
                // Фон обязателен: без него прозрачность страницы ложится на чёрный фон JPEG.
                BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
            };
        }

        using var render = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(render, options);
        render.Seek(0);

        // The rendered image is copied out of the rewound WinRT stream into a byte array, because
        // ScanImages.Decode takes bytes.
        using var stream = render.AsStreamForRead();
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);

        return ScanImages.Decode(copy.ToArray());
    }

    /// <summary>«договор.pdf» → первый незанятый «договор_сжатый.pdf» рядом с источником.</summary>
    private static string UniquePath(string source)
    {
        // The output extension is always .pdf, whatever the source's extension. Trace: "акт.pdf"
        // gives "акт_сжатый.pdf"; if that exists, "акт_сжатый_2.pdf" follows, then "_3", so an
        // existing file name is never returned.
        var dir = Path.GetDirectoryName(source)!;
        var baseName = Path.GetFileNameWithoutExtension(source) + "_сжатый";
        var ext = ".pdf";

        var candidate = Path.Combine(dir, baseName + ext);
        var number = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{baseName}_{number}{ext}");
            number++;
        }

        return candidate;
    }

    /// <summary>Одна ступень лестницы: растровое разрешение (точек на дюйм) и качество JPEG.</summary>
    private sealed record Preset(int Dpi, int Quality);
}
