/*
 * Lays out a document model into a LayoutResult. It walks the blocks, has the WPF TextFormatter
 * break paragraphs into lines, and places those lines on pages. Tables are placed row by row, and
 * each cell's blocks go back through the same block walk. All methods share the current result,
 * the page index and the vertical cursor _y; each Layout call resets them. GoToPage creates pages
 * on demand, and BreakPage moves to a fresh page only when the current one already holds
 * something. The TextLines placed on pages become owned by the returned result.
 */
using System.Windows;
using System.Windows.Media.TextFormatting;
using Valneren.Editor.Model;

namespace Valneren.Editor.Layout;

/// <summary>
/// Компоновка документа. Блоки (абзацы и таблицы) разбиваются на строки, строки
/// распределяются по страницам с учётом правил удержания и висячих строк, а ячейки
/// таблиц раскладываются по строкам таблицы. Все размеры задаются в DIP.
/// </summary>
public sealed class DocumentLayoutEngine
{
    /// <summary>
    /// One formatter serves both placed lines and throwaway measurements.
    /// </summary>
    private readonly TextFormatter _formatter = TextFormatter.Create();

    /// <summary>
    /// Valid only during a Layout call; every private method depends on Layout having set it.
    /// </summary>
    private LayoutResult _result = null!;
    private int _pageIndex;
    /// <summary>
    /// _contentTop and _contentBottom bound the content area vertically in DIP; _y is the top of
    /// the next line on the current page.
    /// </summary>
    private double _contentTop;
    private double _contentBottom;
    private double _y;

    /// <summary>Раскладывает документ по страницам.</summary>
    public LayoutResult Layout(DocumentModel document)
    {
        var section = document.Section;
        var result = new LayoutResult(section);

        _result = result;
        _contentTop = LayoutUnits.ToDip(section.MarginTopTwips);
        _contentBottom = result.PageHeight - LayoutUnits.ToDip(section.MarginBottomTwips);
        // Page 0 is created before anything is placed, so Page is always valid.
        GoToPage(0);
        _y = _contentTop;

        double left = LayoutUnits.ToDip(section.MarginLeftTwips);
        double width = LayoutUnits.ToDip(section.ContentWidthTwips);
        LayoutBlocks(document.Blocks, left, width);

        return result;
    }

    private LayoutPage Page => _result.Pages[_pageIndex];

    private double PageContentHeight => _contentBottom - _contentTop;

    private void GoToPage(int index)
    {
        // Fills any gap. Asking for index 3 with one page present adds pages 1 to 3. Going back to
        // an earlier page (table cells do this) adds nothing.
        while (_result.Pages.Count <= index)
            _result.Pages.Add(new LayoutPage());
        _pageIndex = index;
    }

    private void BreakPage()
    {
        // A page with no lines and no cells counts as empty. Consecutive breaks therefore never
        // produce blank pages; they only reset the cursor to the content top.
        if (Page.Lines.Count != 0 || Page.Cells.Count != 0)
        {
            GoToPage(_pageIndex + 1);
            _y = _contentTop;
        }
        else
        {
            // Страница пуста, поэтому новую не заводим.
            _y = _contentTop;
        }
    }

    private void LayoutBlocks(IReadOnlyList<Block> blocks, double left, double width)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            // Blocks that are neither paragraphs nor tables are skipped. Keep rules run before a
            // paragraph because they may move it to a new page; tables get no keep rules.
            switch (blocks[i])
            {
                case Paragraph paragraph:
                    ApplyKeepRules(blocks, i, width);
                    LayoutParagraph(paragraph, left, width);
                    break;
                case Table table:
                    LayoutTable(table, left);
                    break;
            }
        }
    }

    /// <summary>
    /// Компоновка абзаца. <see cref="TextFormatter"/> разбивает абзац на строки, и строки
    /// ставятся на страницы. При контроле висячих строк последняя строка не остаётся одна
    /// на новой странице, а первая строка не остаётся одна внизу предыдущей.
    /// </summary>
    private void LayoutParagraph(Paragraph paragraph, double left, double width)
    {
        ParagraphFormat format = paragraph.Format;

        double indentLeft = LayoutUnits.ToDip(format.IndentLeftTwips);
        double indentRight = LayoutUnits.ToDip(format.IndentRightTwips);
        double lineWidth = Math.Max(1, width - indentLeft - indentRight);
        double lineLeft = left + indentLeft;

        var source = new ParagraphTextSource(paragraph);
        // Each entry holds the line, its start offset in the paragraph, its advance including
        // spacing, and whether a page break follows it.
        var lines = new List<(TextLine Line, int Start, double Advance, bool BreakAfter)>();
        int lineStart = 0;
        while (true)
        {
            // The first-line flag decides whether the first-line indent applies.
            var properties = new EditorParagraphProperties(format, source.DefaultFormat, lines.Count == 0);
            TextLine line = _formatter.FormatLine(source, lineStart, lineWidth, properties, null);

            int start = lineStart;
            // A zero-length line is still recorded so that its height counts. Formatting stops
            // here so the loop does not repeat the same position.
            if (line.Length <= 0)
            {
                lines.Add((line, start, LineAdvance(line, format), false));
                break;
            }
            lineStart += line.Length;
            // The flag comes from source.EndsWithPageBreak at the new position; the placement loop
            // below breaks the page after such a line.
            lines.Add((line, start, LineAdvance(line, format), source.EndsWithPageBreak(lineStart)));

            if (lineStart >= source.Text.Length)
                break;
        }

        // If the first line then overflows, BreakPage resets _y to the content top, so this space
        // is dropped on the new page.
        _y += LayoutUnits.ToDip(format.SpaceBeforeTwips);

        // pendingStart is the index of this paragraph's first line on the current page; pendingTop
        // is where that run began.
        int pendingStart = 0;
        double pendingTop = _y;
        int i = 0;
        while (i < lines.Count)
        {
            if (_y + lines[i].Advance > _contentBottom)
            {
                int breakAt = i;

                if (format.WidowControl && lines.Count > 1)
                {
                    // Висячая последняя строка: переносим вместе с ней предыдущую,
                    // если на текущей странице останется хотя бы одна строка абзаца.
                    if (lines.Count - i == 1 && i - pendingStart >= 2)
                        breakAt = i - 1;

                    // Одинокая первая строка внизу страницы: переносим абзац целиком.
                    if (pendingStart == 0 && breakAt == 1 && pendingTop > _contentTop + 0.5)
                        breakAt = 0;
                }

                // The last lines added to the page belong to this paragraph, so they are removed
                // from the end of the list. They are not disposed: the same TextLines are placed
                // again from index breakAt on the new page.
                int straggler = i - breakAt;
                if (straggler > 0)
                    Page.Lines.RemoveRange(Page.Lines.Count - straggler, straggler);

                BreakPage();
                pendingStart = breakAt;
                i = breakAt;
            }

            // pendingTop is taken at the first line of each run, that is, at paragraph start or
            // after a break.
            if (i == pendingStart)
                pendingTop = _y;

            var (line, start, advance, breakAfter) = lines[i];
            Page.Lines.Add(new LayoutLine(line, new Point(lineLeft, _y), paragraph, start, line.Length));
            _y += advance;
            i++;

            // After an explicit break, pendingStart restarts so that widow and orphan checks count
            // only lines after the break.
            if (breakAfter)
            {
                BreakPage();
                pendingStart = i;
            }
        }

        // If the last line carried a page break, this space is added at the top of the new page.
        _y += LayoutUnits.ToDip(format.SpaceAfterTwips);
    }

    /// <summary>
    /// Правила удержания: группа абзацев «не отрывать от следующего» и «не разрывать абзац»
    /// переносится на новую страницу целиком, если не помещается на текущей.
    /// Абзац, идущий за абзацем «не отрывать от следующего», уже учтён в его группе.
    /// </summary>
    private void ApplyKeepRules(IReadOnlyList<Block> blocks, int index, double width)
    {
        // At the top of a page a break would gain nothing.
        if (_y <= _contentTop + 0.5)
            return;

        // A paragraph after a keep-with-next paragraph was already measured in that paragraph's
        // group, so it is not checked again.
        if (index > 0 && blocks[index - 1] is Paragraph { Format.KeepWithNext: true })
            return;

        var paragraph = (Paragraph)blocks[index];
        if (!paragraph.Format.KeepWithNext && !paragraph.Format.KeepTogether)
            return;

        // Высота группы: абзацы, связанные «не отрывать от следующего», целиком,
        // а от последнего абзаца группы, если его можно разрывать, только первая строка.
        double group = 0;
        // The group ends at the first non-paragraph or the first paragraph without KeepWithNext.
        // For A (keep with next), B (keep with next), C (plain), the height is A and B in full
        // plus C's space before and first line.
        for (int i = index; i < blocks.Count && blocks[i] is Paragraph p; i++)
        {
            bool join = p.Format.KeepWithNext;
            bool whole = join || p.Format.KeepTogether;
            // Linked or keep-together paragraphs are measured whole; the closing breakable
            // paragraph counts only its first line.
            group += MeasureParagraph(p, width, whole ? int.MaxValue : 1);
            if (!join)
                break;
        }

        // Группу выше страницы не переносим: она всё равно не поместится.
        if (_y + group > _contentBottom && group <= PageContentHeight)
            BreakPage();
    }

    /// <summary>Высота абзаца в DIP при ширине <paramref name="width"/>, не более <paramref name="maxLines"/> строк.</summary>
    private double MeasureParagraph(Paragraph paragraph, double width, int maxLines)
    {
        // Formats lines the same way LayoutParagraph does, but disposes each one and ignores page
        // breaks, widow rules and placement.
        ParagraphFormat format = paragraph.Format;
        double lineWidth = Math.Max(1,
            width - LayoutUnits.ToDip(format.IndentLeftTwips) - LayoutUnits.ToDip(format.IndentRightTwips));
        var source = new ParagraphTextSource(paragraph);
        double height = LayoutUnits.ToDip(format.SpaceBeforeTwips);

        int start = 0;
        int lines = 0;
        // The do-while measures at least one line, even when the text is empty.
        do
        {
            var properties = new EditorParagraphProperties(format, source.DefaultFormat, lines == 0);
            using (TextLine line = _formatter.FormatLine(source, start, lineWidth, properties, null))
            {
                height += LineAdvance(line, format);
                if (line.Length <= 0)
                    break;

                start += line.Length;
                lines++;
            }
        }
        while (start < source.Text.Length && lines < maxLines);

        // Space after counts only when the whole text was measured. With maxLines 1 on a 3-line
        // paragraph, the result is space before plus the first line's advance.
        if (start >= source.Text.Length)
            height += LayoutUnits.ToDip(format.SpaceAfterTwips);
        return height;
    }

    /// <summary>Шаг до следующей строки с учётом межстрочного интервала.</summary>
    private static double LineAdvance(TextLine line, ParagraphFormat format)
    {
        double height = line.Height;
        // Zero means the line's natural height.
        if (format.LineSpacingTwips == 0)
            return height;
        // Multiple spacing treats 240 as single. For example, 360 gives 1.5 times the line height.
        // The sign of the value is ignored.
        if (format.LineSpacingMultiple)
            return height * (Math.Abs(format.LineSpacingTwips) / 240.0);

        // For example, 300 twips is 20 DIP. A 16 DIP line advances 20 in both modes; a 24 DIP line
        // advances 24 with at-least and 20 with exact.
        double spacing = LayoutUnits.ToDip(Math.Abs(format.LineSpacingTwips));
        return format.LineSpacingAtLeast ? Math.Max(height, spacing) : spacing;
    }

    private void LayoutTable(Table table, double left)
    {
        // Rows follow one another with no keep rules between them.
        foreach (TableRow row in table.Rows)
            LayoutRow(row, left);
    }

    private void LayoutRow(TableRow row, double left)
    {
        // An empty row takes no height.
        if (row.Cells.Count == 0)
            return;

        double padding = LayoutUnits.ToDip(row.Format.CellPaddingTwips);
        // Row left and cell edges are offsets from the left margin.
        double rowLeft = LayoutUnits.ToDip(row.Format.LeftTwips);

        // Правые границы ячеек относительно левого поля.
        double[] edges = new double[row.Cells.Count];
        // Each cell spans from the previous edge (or the row left) to its own edge. With row left
        // 0 and edges 100 and 250, cells run 0 to 100 and 100 to 250, and text width is the span
        // minus twice the padding.
        for (int i = 0; i < row.Cells.Count; i++)
            edges[i] = LayoutUnits.ToDip(row.Cells[i].Format.RightEdgeTwips);

        double[] contentHeights = new double[row.Cells.Count];
        double start = rowLeft;
        for (int i = 0; i < row.Cells.Count; i++)
        {
            // Width is kept at least 1 DIP even when edges do not increase.
            contentHeights[i] = MeasureCell(row.Cells[i], Math.Max(1, edges[i] - start - padding * 2));
            start = edges[i];
        }

        // The row is as tall as its tallest cell content or its set height, whichever is larger.
        // Max is safe here because the row has cells.
        double naturalHeight = Math.Max(contentHeights.Max(), LayoutUnits.ToDip(row.Format.HeightTwips));

        // Строка, помещающаяся на страницу, не разрывается. Строка выше страницы
        // раскладывается с текущего места и продолжается на следующих страницах.
        bool fits = naturalHeight <= PageContentHeight;

        // A row that fits on a page but not in the space left moves whole to a new page.
        if (fits && _y + naturalHeight > _contentBottom)
            BreakPage();

        // Every cell starts from this page and y; the last page and bottom track the furthest
        // point any cell reaches.
        int startPage = _pageIndex;
        double startY = _y;
        int lastPage = startPage;
        double lastBottom = startY;

        start = rowLeft;
        for (int i = 0; i < row.Cells.Count; i++)
        {
            double cellLeft = left + start;
            double cellWidth = Math.Max(1, edges[i] - start - padding * 2);

            // Needed because the previous cell may have advanced onto later pages.
            GoToPage(startPage);
            // The alignment offset applies only to rows that fit. For example, natural height 60,
            // content 20 and centered give an offset of 20.
            _y = startY + (fits
                ? VerticalOffset(row.Cells[i].Format.VerticalAlignment, naturalHeight, contentHeights[i])
                : 0);

            // Cell content goes through LayoutBlocks, so cell paragraphs get keep rules and page
            // breaks, and nested tables use this cell's padded left as their origin.
            LayoutBlocks(row.Cells[i].Blocks, cellLeft + padding, cellWidth);

            if (_pageIndex > lastPage || (_pageIndex == lastPage && _y > lastBottom))
            {
                lastPage = _pageIndex;
                lastBottom = _y;
            }

            start = edges[i];
        }

        // A fitting row ends at its natural height; a taller row ends at the lowest cell end.
        AddCellRectangles(row, left, rowLeft, edges, startPage, startY, lastPage,
            fits ? startY + naturalHeight : lastBottom);

        // Layout continues below the row on its last page.
        GoToPage(lastPage);
        _y = fits ? startY + naturalHeight : lastBottom;
    }

    /// <summary>
    /// Прямоугольники ячеек строки на каждой странице, которую она занимает. На промежуточных
    /// страницах ячейка занимает всю высоту области содержимого.
    /// </summary>
    private void AddCellRectangles(TableRow row, double left, double rowStart, double[] edges,
        int startPage, double rowTop, int lastPage, double lastBottom)
    {
        // The rectangle width here includes padding, unlike the text width used for layout.
        double start = rowStart;
        for (int i = 0; i < row.Cells.Count; i++)
        {
            double cellLeft = left + start;
            double cellWidth = edges[i] - start;
            for (int p = startPage; p <= lastPage; p++)
            {
                // A row spanning pages gets one rectangle per cell per page. For pages 2 to 4:
                // page 2 runs from the row top to the content bottom, page 3 is full height, and
                // page 4 runs from the content top to the row end.
                double top = p == startPage ? rowTop : _contentTop;
                double bottom = p == lastPage ? lastBottom : _contentBottom;
                // Zero-height pieces are skipped, for example when a row ends exactly at the
                // content top.
                if (bottom <= top)
                    continue;
                _result.Pages[p].Cells.Add(new LayoutCell(new Rect(cellLeft, top, cellWidth, bottom - top),
                    row.Cells[i].Format));
            }
            start = edges[i];
        }
    }

    private static double VerticalOffset(CellVerticalAlignment alignment, double rowHeight, double contentHeight)
    {
        // Content taller than the row gets no offset instead of a negative one.
        return alignment switch
        {
            CellVerticalAlignment.Center => Math.Max(0, (rowHeight - contentHeight) / 2),
            CellVerticalAlignment.Bottom => Math.Max(0, rowHeight - contentHeight),
            _ => 0,
        };
    }

    /// <summary>Высота содержимого ячейки в DIP: абзацы и вложенные таблицы.</summary>
    private double MeasureCell(TableCell cell, double width)
    {
        // A nested table adds each row's height as LayoutRow sets it: its tallest cell or its set
        // height, with cell widths from the row's edges; a row without cells adds nothing.
        double height = 0;
        foreach (Block block in cell.Blocks)
        {
            if (block is Paragraph paragraph)
                height += MeasureParagraph(paragraph, width, int.MaxValue);
            else if (block is Table table)
                foreach (TableRow row in table.Rows.Where(row => row.Cells.Count > 0))
                {
                    double padding = LayoutUnits.ToDip(row.Format.CellPaddingTwips);
                    double start = LayoutUnits.ToDip(row.Format.LeftTwips);
                    double rowHeight = LayoutUnits.ToDip(row.Format.HeightTwips);
                    foreach (TableCell nested in row.Cells)
                    {
                        double edge = LayoutUnits.ToDip(nested.Format.RightEdgeTwips);
                        rowHeight = Math.Max(rowHeight, MeasureCell(nested, Math.Max(1, edge - start - padding * 2)));
                        start = edge;
                    }
                    height += rowHeight;
                }
        }

        return height;
    }
}
