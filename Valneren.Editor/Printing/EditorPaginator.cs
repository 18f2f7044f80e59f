/*
 * Turns a finished layout into WPF print pages, one page of output for each layout page, each
 * drawn into a DrawingVisual without the white sheet. PrintOffset must be set before the print
 * system starts calling GetPage. Each page is drawn shifted up and left by that offset, so content
 * lands at its laid-out position on paper whose printable area begins inside the sheet edge.
 */
using Valneren.Editor.Layout;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Valneren.Editor.Printing;

/// <summary>
/// Постраничная печать: каждая страница компоновки становится отдельной страницей
/// печати. Лист не заливается, потому что бумага и так белая. Печатается только
/// содержимое раскладки.
/// </summary>
public sealed class EditorPaginator : DocumentPaginator
{
    private readonly LayoutResult _layout;

    public EditorPaginator(LayoutResult layout)
    {
        _layout = layout;
        // PageSize is fixed from the layout here; GetPage builds its own size from the layout and
        // does not read this property.
        PageSize = new Size(layout.PageWidth, layout.PageHeight);
    }

    public override bool IsPageCountValid => true;

    public override int PageCount => _layout.Pages.Count;

    public override Size PageSize { get; set; }

    public override IDocumentPaginatorSource? Source => null;

    /// <summary>
    /// Смещение печатаемой области устройства от края листа (в dip). Страница рисуется
    /// сдвинутой на эту величину назад. Задаётся <see cref="PrintHelper"/> перед печатью.
    /// </summary>
    public Vector PrintOffset { get; set; }

    public override DocumentPage GetPage(int pageNumber)
    {
        // Page numbers outside the layout return DocumentPage.Missing instead of throwing.
        if (pageNumber < 0 || pageNumber >= _layout.Pages.Count)
            return DocumentPage.Missing;

        var pageSize = new Size(_layout.PageWidth, _layout.PageHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The page origin is the negated offset. For example, an offset of (10, 12) draws the
            // sheet corner at (-10, -12), so a line laid out at x = 96 appears 86 DIP from the
            // printable-area edge.
            PageRenderer.Draw(dc, _layout.Pages[pageNumber], new Point(-PrintOffset.X, -PrintOffset.Y),
                pageSize, drawSheet: false);
        }

        // The bleed box and the content box both cover the whole page.
        return new DocumentPage(visual, pageSize, new Rect(pageSize), new Rect(pageSize));
    }
}
