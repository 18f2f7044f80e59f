/*
 * Turns a DocumentModel into ASCII RTF that Word and RtfReader open. The body is written first,
 * and the font and colour tables are gathered on the way and put in front of it with the page
 * size and margins. Every paragraph opens with \pard and its format, every run with \plain and its
 * format; characters outside ASCII are written as \uN with a '?' fallback (\uc1), since Kazakh
 * letters are not in cp1251. Tables give each row \trowd, \trleft and cell edges (\cellx, from the
 * left margin) before its cells; nested tables end their cells with \nestcell and carry their row
 * properties in \*\nesttableprops, as Word writes them.
 */
using System.Globalization;
using System.Text;
using Valneren.Editor.Model;

namespace Valneren.Editor.Rtf;

/// <summary>Запись модели документа в формат RTF.</summary>
public static class RtfWriter
{
    private const uint Black = 0xFF000000;

    public static byte[] Write(DocumentModel document)
    {
        var body = new Output();
        body.Blocks(document.Blocks);
        return Encoding.ASCII.GetBytes(body.Document(document.Section));
    }

    private sealed class Output
    {
        private readonly StringBuilder _rtf = new();
        private readonly List<string> _fonts = [CharFormat.Default.FontFamily];
        private readonly List<uint> _colors = [];

        public string Document(SectionFormat section)
        {
            var header = new StringBuilder(@"{\rtf1\ansi\ansicpg1251\deff0\uc1{\fonttbl");
            for (var index = 0; index < _fonts.Count; index++)
            {
                header.Append(@"{\f").Append(index.ToString(CultureInfo.InvariantCulture))
                    .Append(@"\fnil\fcharset204 ").Append(FontName(_fonts[index])).Append(";}");
            }
            header.Append(@"}{\colortbl;");
            foreach (var color in _colors)
            {
                Word(header, "red", (int)(color >> 16 & 0xFF));
                Word(header, "green", (int)(color >> 8 & 0xFF));
                Word(header, "blue", (int)(color & 0xFF));
                header.Append(';');
            }
            header.Append('}');
            Word(header, "paperw", section.PageWidthTwips);
            Word(header, "paperh", section.PageHeightTwips);
            Word(header, "margl", section.MarginLeftTwips);
            Word(header, "margr", section.MarginRightTwips);
            Word(header, "margt", section.MarginTopTwips);
            Word(header, "margb", section.MarginBottomTwips);
            return header.Append("\r\n").Append(_rtf).Append('}').ToString();
        }

        public void Blocks(List<Block> blocks)
        {
            foreach (var block in blocks)
            {
                if (block is Paragraph paragraph) WriteParagraph(paragraph, 0, "par");
                else if (block is Table table) WriteTable(table, 1);
            }
        }

        private void WriteTable(Table table, int depth)
        {
            foreach (var row in table.Rows)
            {
                if (depth == 1) RowDefinition(row);
                foreach (var cell in row.Cells) WriteCell(cell, depth);
                if (depth == 1)
                {
                    _rtf.Append(@"\row").Append("\r\n");
                    continue;
                }
                _rtf.Append(@"{\*\nesttableprops");
                RowDefinition(row);
                _rtf.Append(@"\nestrow}{\nonesttables\par}").Append("\r\n");
            }
        }

        private void RowDefinition(TableRow row)
        {
            _rtf.Append(@"\trowd");
            Word(_rtf, "trgaph", row.Format.CellPaddingTwips);
            Word(_rtf, "trleft", row.Format.LeftTwips);
            if (row.Format.HeightTwips > 0) Word(_rtf, "trrh", row.Format.HeightTwips);
            foreach (var cell in row.Cells)
            {
                var format = cell.Format;
                if (format.VerticalAlignment == CellVerticalAlignment.Center) _rtf.Append(@"\clvertalc");
                else if (format.VerticalAlignment == CellVerticalAlignment.Bottom) _rtf.Append(@"\clvertalb");
                Border("clbrdrt", format.BorderTop);
                Border("clbrdrl", format.BorderLeft);
                Border("clbrdrb", format.BorderBottom);
                Border("clbrdrr", format.BorderRight);
                if (format.Shading is uint shading) Word(_rtf, "clcbpat", ColorIndex(shading));
                Word(_rtf, "cellx", format.RightEdgeTwips);
            }
            _rtf.Append("\r\n");
        }

        private void Border(string side, Border border)
        {
            if (!border.IsVisible) return;
            _rtf.Append('\\').Append(side).Append(@"\brdrs");
            Word(_rtf, "brdrw", border.WidthTwips);
            if (border.Color != Black) Word(_rtf, "brdrcf", ColorIndex(border.Color));
        }

        /// <summary>A cell's last paragraph ends it; a cell that ends in a table gets an empty one.</summary>
        private void WriteCell(TableCell cell, int depth)
        {
            var end = depth == 1 ? "cell" : "nestcell";
            for (var index = 0; index < cell.Blocks.Count; index++)
            {
                if (cell.Blocks[index] is Paragraph paragraph)
                    WriteParagraph(paragraph, depth, index == cell.Blocks.Count - 1 ? end : "par");
                else if (cell.Blocks[index] is Table table)
                    WriteTable(table, depth + 1);
            }
            if (cell.Blocks.Count == 0 || cell.Blocks[^1] is not Paragraph)
                WriteParagraph(new Paragraph(), depth, end);
        }

        private void WriteParagraph(Paragraph paragraph, int depth, string end)
        {
            var format = paragraph.Format;
            _rtf.Append(@"\pard");
            if (depth > 0)
            {
                _rtf.Append(@"\intbl");
                Word(_rtf, "itap", depth);
            }
            _rtf.Append(format.Alignment switch
            {
                ParagraphAlignment.Center => @"\qc",
                ParagraphAlignment.Right => @"\qr",
                ParagraphAlignment.Justify => @"\qj",
                _ => @"\ql",
            });
            Word(_rtf, "li", format.IndentLeftTwips);
            Word(_rtf, "ri", format.IndentRightTwips);
            Word(_rtf, "fi", format.IndentFirstLineTwips);
            Word(_rtf, "sb", format.SpaceBeforeTwips);
            Word(_rtf, "sa", format.SpaceAfterTwips);
            if (format.LineSpacingTwips != 0 || format.LineSpacingMultiple)
            {
                Word(_rtf, "sl", format.LineSpacingTwips);
                Word(_rtf, "slmult", format.LineSpacingMultiple ? 1 : 0);
            }
            if (format.KeepWithNext) _rtf.Append(@"\keepn");
            if (format.KeepTogether) _rtf.Append(@"\keep");
            _rtf.Append(format.WidowControl ? @"\widctlpar" : @"\nowidctlpar");
            foreach (var stop in format.TabStops)
            {
                _rtf.Append(stop.Alignment switch
                {
                    TabAlignment.Center => @"\tqc",
                    TabAlignment.Right => @"\tqr",
                    TabAlignment.Decimal => @"\tqdec",
                    _ => string.Empty,
                });
                _rtf.Append(stop.Leader switch
                {
                    TabLeader.Dots => @"\tldot",
                    TabLeader.Underline => @"\tlul",
                    _ => string.Empty,
                });
                Word(_rtf, "tx", stop.PositionTwips);
            }
            // The empty run of an empty paragraph writes only its format, which the mark keeps.
            foreach (var run in paragraph.Runs) WriteRun(run);
            _rtf.Append('\\').Append(end).Append("\r\n");
        }

        private void WriteRun(TextRun run)
        {
            var format = run.Format;
            _rtf.Append(@"\plain");
            Word(_rtf, "f", FontIndex(format.FontFamily));
            Word(_rtf, "fs", (int)Math.Round(format.SizePt * 2));
            if (format.Bold) _rtf.Append(@"\b");
            if (format.Italic) _rtf.Append(@"\i");
            if (format.Underline) _rtf.Append(@"\ul");
            if (format.Strikethrough) _rtf.Append(@"\strike");
            if (format.AllCaps) _rtf.Append(@"\caps");
            if (format.SmallCaps) _rtf.Append(@"\scaps");
            if (format.Color != Black) Word(_rtf, "cf", ColorIndex(format.Color));
            if (format.Highlight is uint highlight) Word(_rtf, "chcbpat", ColorIndex(highlight));
            _rtf.Append(' ');
            foreach (var character in run.Text)
            {
                switch (character)
                {
                    case '\\' or '{' or '}': _rtf.Append('\\').Append(character); break;
                    case DocumentChars.Tab: _rtf.Append(@"\tab "); break;
                    case DocumentChars.LineBreak: _rtf.Append(@"\line "); break;
                    case DocumentChars.PageBreak: _rtf.Append(@"\page "); break;
                    case DocumentChars.NoBreakSpace: _rtf.Append(@"\~"); break;
                    case < ' ': break;
                    case > '~': Word(_rtf, "u", (short)character); _rtf.Append('?'); break;
                    default: _rtf.Append(character); break;
                }
            }
        }

        private int FontIndex(string family)
        {
            var index = _fonts.IndexOf(family);
            if (index >= 0) return index;
            _fonts.Add(family);
            return _fonts.Count - 1;
        }

        /// <summary>Index in the colour table; entry 0 is "auto".</summary>
        private int ColorIndex(uint color)
        {
            var index = _colors.IndexOf(color);
            if (index < 0)
            {
                _colors.Add(color);
                index = _colors.Count - 1;
            }
            return index + 1;
        }

        /// <summary>Font names outside ASCII go as cp1251 bytes, the charset of every font here.</summary>
        private static string FontName(string name)
        {
            var text = new StringBuilder();
            foreach (var character in name)
            {
                if (character is >= ' ' and <= '~' and not ('\\' or '{' or '}' or ';')) text.Append(character);
                else foreach (var b in RtfCodePages.FromCodePage(1251).GetBytes(character.ToString()))
                    text.Append(@"\'").Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        private static void Word(StringBuilder rtf, string word, int value) =>
            rtf.Append('\\').Append(word).Append(value.ToString(CultureInfo.InvariantCulture));
    }
}
