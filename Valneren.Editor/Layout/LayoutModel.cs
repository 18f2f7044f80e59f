/*
 * Holds what layout produces: page size and ordered pages, each page holding positioned text lines
 * and table cell rectangles. Lines wrap disposable TextLines. Disposing the result disposes every
 * page and line and leaves Pages empty, so nothing may be drawn afterwards. Cells hold no
 * resources. All positions are relative to the page's top-left corner, and the renderer adds the
 * drawing origin.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Valneren.Editor.Model;

namespace Valneren.Editor.Layout;

/// <summary>
/// Результат компоновки: страницы с размещёнными строками и ячейками таблиц.
/// Владеет строками <see cref="TextLine"/> и освобождает их при <see cref="Dispose"/>.
/// </summary>
public sealed class LayoutResult : IDisposable
{
    internal LayoutResult(SectionFormat section)
    {
        // Twips convert to DIP at 15 to 1; 12240 twips becomes 816 DIP.
        PageWidth = LayoutUnits.ToDip(section.PageWidthTwips);
        PageHeight = LayoutUnits.ToDip(section.PageHeightTwips);
    }

    /// <summary>Страницы в порядке следования.</summary>
    public List<LayoutPage> Pages { get; } = [];

    /// <summary>Ширина страницы, DIP.</summary>
    public double PageWidth { get; }

    /// <summary>Высота страницы, DIP.</summary>
    public double PageHeight { get; }

    public void Dispose()
    {
        // Disposal cascades from the result through its pages to each TextLine.
        foreach (LayoutPage page in Pages)
            page.Dispose();
        Pages.Clear();
    }
}

/// <summary>Страница компоновки.</summary>
public sealed class LayoutPage : IDisposable
{
    /// <summary>Строки страницы.</summary>
    public List<LayoutLine> Lines { get; } = [];

    /// <summary>Ячейки таблиц на странице.</summary>
    public List<LayoutCell> Cells { get; } = [];

    public void Dispose()
    {
        foreach (LayoutLine line in Lines)
            line.Dispose();
        Lines.Clear();
        // Cells are only cleared, since they own nothing disposable.
        Cells.Clear();
    }
}

/// <summary>Строка страницы: <see cref="TextLine"/>, её положение <see cref="Origin"/> относительно левого верхнего угла страницы и абзац документа.</summary>
public sealed class LayoutLine : IDisposable
{
    /// <summary>
    /// The constructor is internal, so only layout code inside the assembly creates lines.
    /// </summary>
    internal LayoutLine(TextLine line, Point origin, Paragraph paragraph, int start, int length)
    {
        Line = line;
        Origin = origin;
        Paragraph = paragraph;
        Start = start;
        Length = length;
    }

    internal TextLine Line { get; }

    /// <summary>Положение строки на странице, DIP.</summary>
    public Point Origin { get; }

    /// <summary>Абзац документа, которому принадлежит строка.</summary>
    public Paragraph Paragraph { get; }

    /// <summary>Начало строки в абзаце, в символах.</summary>
    public int Start { get; }

    /// <summary>Длина строки в абзаце, в символах.</summary>
    public int Length { get; }

    /// <summary>Высота строки, DIP.</summary>
    public double Height => Line.Height;

    /// <summary>Ширина строки, DIP.</summary>
    public double Width => Line.Width;

    internal void Draw(DrawingContext dc, Point at)
    {
        // The caller supplies the absolute point, which is the page origin plus Origin.
        Line.Draw(dc, at, InvertAxes.None);
    }

    /// <summary>Позиция символа на расстоянии <paramref name="x"/> от начала строки, DIP.</summary>
    public int OffsetFromDistance(double x)
    {
        // The formatter indices start from the paragraph's beginning, so the result is a paragraph
        // offset. A hit on a character's trailing half gives the position after it.
        CharacterHit hit = Line.GetCharacterHitFromDistance(x);
        return hit.FirstCharacterIndex + hit.TrailingLength;
    }

    /// <summary>Расстояние от начала строки до позиции <paramref name="offset"/>, DIP.</summary>
    public double DistanceFromOffset(int offset)
    {
        // Takes a paragraph offset and measures to its leading edge.
        return Line.GetDistanceFromCharacterHit(new CharacterHit(offset, 0));
    }

    public void Dispose() => Line.Dispose();
}

/// <summary>Ячейка таблицы на странице компоновки; координаты относительно левого верхнего угла страницы.</summary>
public sealed class LayoutCell
{
    internal LayoutCell(Rect bounds, CellFormat format)
    {
        Bounds = bounds;
        Format = format;
    }

    /// <summary>Прямоугольник ячейки, DIP.</summary>
    public Rect Bounds { get; }

    /// <summary>Формат ячейки: заливка и границы.</summary>
    public CellFormat Format { get; }
}
