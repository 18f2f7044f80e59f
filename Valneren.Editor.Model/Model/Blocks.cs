/*
 * The blocks a document body or a table cell holds: paragraphs of formatted text runs, and
 * tables made of rows and cells that hold blocks in turn. Paragraphs compare by reference, since
 * editing finds and removes them in their owner lists by identity. A paragraph keeps its runs
 * non-empty and merges neighbours with equal formats; only an empty paragraph holds a single
 * zero-length run, which keeps the character format for the text typed into it.
 */
namespace Valneren.Editor.Model;

/// <summary>Блок документа: абзац или таблица.</summary>
public abstract class Block
{
    internal abstract Block Clone();

    internal static void CloneInto(List<Block> source, List<Block> target)
    {
        foreach (var block in source)
            target.Add(block.Clone());
    }
}

/// <summary>Фрагмент текста с одним форматом символов.</summary>
public sealed record TextRun(string Text, CharFormat Format);

/// <summary>Абзац: формат абзаца и фрагменты текста.</summary>
public sealed class Paragraph : Block
{
    private readonly List<TextRun> _runs = new();

    public ParagraphFormat Format { get; set; } = ParagraphFormat.Default;

    public IReadOnlyList<TextRun> Runs => _runs;

    public string Text => string.Concat(_runs.Select(run => run.Text));

    public int Length => _runs.Sum(run => run.Text.Length);

    /// <summary>
    /// Adds text at the end. Empty text is kept only as the format of a paragraph that has no
    /// text yet, and the first real text replaces that empty run.
    /// </summary>
    public void Append(string text, CharFormat format)
    {
        if (text.Length == 0)
        {
            if (_runs.Count == 0) _runs.Add(new TextRun(string.Empty, format));
            return;
        }

        if (_runs.Count == 1 && _runs[0].Text.Length == 0) _runs.Clear();
        if (_runs.Count > 0 && _runs[^1].Format == format)
            _runs[^1] = _runs[^1] with { Text = _runs[^1].Text + text };
        else
            _runs.Add(new TextRun(text, format));
    }

    /// <summary>
    /// The format text typed at <paramref name="offset"/> takes: that of the character before
    /// it, or of the first character (or the kept empty run) at offset 0.
    /// </summary>
    public CharFormat FormatAt(int offset)
    {
        if (_runs.Count == 0) return CharFormat.Default;
        var runStart = 0;
        foreach (var run in _runs)
        {
            var runEnd = runStart + run.Text.Length;
            if (offset <= runEnd) return run.Format;
            runStart = runEnd;
        }
        return _runs[^1].Format;
    }

    /// <summary>
    /// Replaces <paramref name="length"/> characters at <paramref name="start"/> with
    /// <paramref name="text"/>, which takes the format of the text it lands in. Deleting all the
    /// text keeps that format in an empty run.
    /// </summary>
    public void ReplaceRange(int start, int length, string text)
    {
        var format = FormatAt(start);
        var pieces = new List<TextRun>();
        Slice(0, start, pieces);
        pieces.Add(new TextRun(text, format));
        Slice(start + length, int.MaxValue, pieces);
        SetRuns(pieces, format);
    }

    /// <summary>Transforms the character format of the given range, splitting runs at its ends.</summary>
    public void ApplyCharFormat(int start, int length, Func<CharFormat, CharFormat> transform)
    {
        if (Length == 0)
        {
            // An empty paragraph has only the format its next text will take.
            SetRuns([], transform(FormatAt(0)));
            return;
        }

        var pieces = new List<TextRun>();
        Slice(0, start, pieces);
        Slice(start, start + length, pieces, transform);
        Slice(start + length, int.MaxValue, pieces);
        SetRuns(pieces, FormatAt(0));
    }

    /// <summary>
    /// Adds the parts of the runs that fall in [<paramref name="from"/>, <paramref name="to"/>),
    /// with their formats passed through <paramref name="transform"/> when one is given.
    /// </summary>
    private void Slice(int from, int to, List<TextRun> pieces, Func<CharFormat, CharFormat>? transform = null)
    {
        var runStart = 0;
        foreach (var run in _runs)
        {
            var start = Math.Clamp(from - runStart, 0, run.Text.Length);
            var end = Math.Clamp(to - runStart, 0, run.Text.Length);
            if (end > start)
                pieces.Add(new TextRun(run.Text[start..end], transform is null ? run.Format : transform(run.Format)));
            runStart += run.Text.Length;
        }
    }

    private void SetRuns(List<TextRun> pieces, CharFormat emptyFormat)
    {
        _runs.Clear();
        foreach (var piece in pieces)
        {
            if (piece.Text.Length > 0) Append(piece.Text, piece.Format);
        }
        if (_runs.Count == 0) _runs.Add(new TextRun(string.Empty, emptyFormat));
    }

    internal override Block Clone()
    {
        var copy = new Paragraph { Format = Format };
        copy._runs.AddRange(_runs);
        return copy;
    }
}

/// <summary>Таблица: строки ячеек.</summary>
public sealed class Table : Block
{
    public List<TableRow> Rows { get; } = new();

    internal override Block Clone()
    {
        var copy = new Table();
        foreach (var row in Rows)
        {
            var rowCopy = new TableRow { Format = row.Format };
            foreach (var cell in row.Cells)
            {
                var cellCopy = new TableCell { Format = cell.Format };
                CloneInto(cell.Blocks, cellCopy.Blocks);
                rowCopy.Cells.Add(cellCopy);
            }
            copy.Rows.Add(rowCopy);
        }
        return copy;
    }
}

/// <summary>Строка таблицы.</summary>
public sealed class TableRow
{
    public RowFormat Format { get; set; } = RowFormat.Default;

    public List<TableCell> Cells { get; } = new();
}

/// <summary>Ячейка таблицы; правый край отсчитывается от левого поля страницы.</summary>
public sealed class TableCell
{
    public CellFormat Format { get; set; } = CellFormat.Default;

    public List<Block> Blocks { get; } = new();
}
