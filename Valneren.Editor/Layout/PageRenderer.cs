/*
 * Draws one layout page onto a DrawingContext at a given origin: optionally the white sheet with a
 * light edge, then cell shading and borders, then text lines. Cells come before lines so that
 * shading never covers text. Screen drawing passes drawSheet true; the print paginator passes
 * false and a negative origin.
 */
using System.Windows;
using System.Windows.Media;
using Valneren.Editor.Model;

namespace Valneren.Editor.Layout;

/// <summary>Отрисовка страницы компоновки: лист, ячейки таблиц и строки текста.</summary>
public static class PageRenderer
{
    /// <summary>
    /// Shared static frozen brush and pen for the sheet.
    /// </summary>
    private static readonly Brush PageBrush = Frozen(Colors.White);
    private static readonly Pen PageEdgePen = FrozenPen(Color.FromRgb(0xCB, 0xD5, 0xE1), 1);

    /// <summary>
    /// Рисует страницу на <paramref name="dc"/>. Точка <paramref name="origin"/> задаёт
    /// левый верхний угол листа размером <paramref name="pageSize"/>; <paramref name="drawSheet"/>
    /// включает отрисовку белого листа с рамкой (на экране), при печати лист не рисуется.
    /// </summary>
    public static void Draw(DrawingContext dc, LayoutPage page, Point origin, Size pageSize, bool drawSheet)
    {
        if (drawSheet)
        {
            dc.DrawRectangle(PageBrush, PageEdgePen,
                new Rect(origin.X, origin.Y, pageSize.Width, pageSize.Height));
        }

        // Cells are drawn first so that text stays on top.
        foreach (LayoutCell cell in page.Cells)
            DrawCell(dc, cell, origin);

        foreach (LayoutLine line in page.Lines)
        {
            // A line's page-relative position plus the page origin.
            line.Draw(dc, new Point(origin.X + line.Origin.X, origin.Y + line.Origin.Y));
        }
    }

    private static void DrawCell(DrawingContext dc, LayoutCell cell, Point origin)
    {
        // Cell bounds are page-relative and are shifted to the drawing origin.
        Rect bounds = new(origin.X + cell.Bounds.X, origin.Y + cell.Bounds.Y,
            cell.Bounds.Width, cell.Bounds.Height);

        // Without shading there is no fill; otherwise a new frozen brush is made for each cell on
        // every draw.
        if (cell.Format.Shading is { } argb)
            dc.DrawRectangle(Frozen(ToColor(argb)), null, bounds);

        // Borders come after the fill so it cannot hide them. Each side is checked separately, and
        // an edge shared by two neighbouring cells may be drawn by both.
        DrawBorder(dc, cell.Format.BorderTop, bounds.TopLeft, bounds.TopRight);
        DrawBorder(dc, cell.Format.BorderLeft, bounds.TopLeft, bounds.BottomLeft);
        DrawBorder(dc, cell.Format.BorderBottom, bounds.BottomLeft, bounds.BottomRight);
        DrawBorder(dc, cell.Format.BorderRight, bounds.TopRight, bounds.BottomRight);
    }

    private static void DrawBorder(DrawingContext dc, Border border, Point from, Point to)
    {
        if (!border.IsVisible)
            return;

        // Thickness is at least 1 DIP; 10 twips would be 0.67 and becomes 1. A WPF pen is centred
        // on the line, so half of it lies outside the cell.
        dc.DrawLine(FrozenPen(ToColor(border.Color), Math.Max(1, LayoutUnits.ToDip(border.WidthTwips))),
            from, to);
    }

    /// <summary>
    /// Same ARGB byte order as the character colors.
    /// </summary>
    private static Color ToColor(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Color color, double thickness)
    {
        var pen = new Pen(Frozen(color), thickness);
        pen.Freeze();
        return pen;
    }
}
