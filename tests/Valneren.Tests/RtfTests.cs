/*
 * Tests of the RTF reader and writer and of placeholder scan and fill: a hand-written cp1251 RTF
 * read into the model, a model written and read back, a token split over runs filled, and input
 * that is not RTF refused.
 */
using System.IO;
using System.Text;
using Valneren.Editor.Model;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Rtf;
using Xunit;

namespace Valneren.Tests;

/// <summary>
/// Each test builds a model with the Text, Cell and Row helpers below, and compares lists through
/// Dump or through collection assertions, not through record equality.
/// </summary>
public class RtfTests
{
    [Fact]
    public void Reader_ReadsHandWrittenCp1251Rtf()
    {
        // Font 1 has charset 0, so its \'xx bytes take the document's cp1251.
        const string rtf = @"{\rtf1\ansi\ansicpg1251\deff0\uc1
{\fonttbl{\f0\froman\fcharset204 Times New Roman;}{\f1\fswiss\fcharset0 Arial{\*\falt Helvetica};}}
{\colortbl;\red255\green0\blue0;}{\*\generator Hand 1.0;}{\info{\title \'cf\'ee\'eb\'e5}}
\paperw11906\paperh16838\margl1701\margr850\margt1134\margb567
\pard\qc\f0\fs28\b \'c4\'ee\'e2\'e5\'f0\'e5\'ed\'ed\'ee\'f1\'f2\'fc\b0\par
\pard\tx4536\f1\fs24\i \u1178?\'e0\'e7\'e0\u1179?\i0\tab{\field{\*\fldinst HYPERLINK ""x""}{\fldrslt\cf1 \'e3. \'c0\'eb\'ec\'e0\'f2\'fb}}\par
\trowd\trgaph108\trleft-108\clbrdrt\brdrs\brdrw10\cellx3000\clvertalc\cellx6000
\pard\intbl\f0 A\cell B\cell\row
\pard\par}";

        var document = RtfReader.Read(Encoding.ASCII.GetBytes(rtf));

        // Only three margins are overridden, so the parsed page size and top margin must equal
        // those of SectionFormat.Default.
        Assert.Equal(SectionFormat.Default with { MarginLeftTwips = 1701, MarginRightTwips = 850, MarginBottomTwips = 567 },
            document.Section);
        // The font table, colour table, generator and info groups add no blocks: the two
        // paragraphs, the table and the final \pard\par make four.
        Assert.Equal(4, document.Blocks.Count);
        var title = Assert.IsType<Paragraph>(document.Blocks[0]);
        Assert.Equal(ParagraphAlignment.Center, title.Format.Alignment);
        // \fs28 is in half-points, so it gives 14 pt; \b0 comes before \par, so the title is one
        // bold run; the f0 font must come out as the default family.
        Assert.Equal([new TextRun("Доверенность", CharFormat.Default with { SizePt = 14, Bold = true })], title.Runs);
        var line = Assert.IsType<Paragraph>(document.Blocks[1]);
        // A bare \tx4536 becomes a left tab with no leader.
        Assert.Equal([new TabStop(4536, TabAlignment.Left, TabLeader.None)], line.Format.TabStops);
        var arial = CharFormat.Default with { FontFamily = "Arial" };
        Assert.Equal([
            new TextRun("Қазақ", arial with { Italic = true }),
            new TextRun("\t", arial),
            new TextRun("г. Алматы", arial with { Color = 0xFFFF0000 })], line.Runs);
        // \trowd through \row makes one row.
        var row = Assert.Single(Assert.IsType<Table>(document.Blocks[2]).Rows);
        // \trleft-108 sets LeftTwips and \trgaph108 sets CellPaddingTwips.
        Assert.Equal(RowFormat.Default with { LeftTwips = -108, CellPaddingTwips = 108 }, row.Format);
        // Cell properties belong to the cell whose \cellx follows them, so the top border goes to
        // the first cell and \clvertalc to the second.
        Assert.Equal(CellFormat.Default with { RightEdgeTwips = 3000, BorderTop = new Border(BorderStyle.Single, 10) },
            row.Cells[0].Format);
        Assert.Equal(CellFormat.Default with { RightEdgeTwips = 6000, VerticalAlignment = CellVerticalAlignment.Center },
            row.Cells[1].Format);
        // Each \cell closes one paragraph, so each cell holds exactly one.
        Assert.Equal(["A", "B"], row.Cells.Select(cell => Assert.IsType<Paragraph>(Assert.Single(cell.Blocks)).Text));
        Assert.Equal(string.Empty, Assert.IsType<Paragraph>(document.Blocks[3]).Text);
    }

    [Fact]
    public void Writer_OutputReadsBackEqual()
    {
        // Width and height are swapped from the A4 defaults, which gives a landscape page.
        var document = new DocumentModel
        {
            Section = SectionFormat.Default with { PageWidthTwips = 16838, PageHeightTwips = 11906, MarginLeftTwips = 1701 }
        };
        var first = new Paragraph
        {
            Format = ParagraphFormat.Default with
            {
                Alignment = ParagraphAlignment.Justify, IndentLeftTwips = 360, IndentFirstLineTwips = -360,
                SpaceAfterTwips = 120, LineSpacingTwips = 360, LineSpacingMultiple = true, KeepWithNext = true,
                WidowControl = false,
                TabStops = [new TabStop(1000, TabAlignment.Right, TabLeader.Dots), new TabStop(5000, TabAlignment.Center, TabLeader.Underline)],
            }
        };
        // This run and the next two carry text the writer must escape: non-ASCII letters,
        // guillemets, a tab, braces, a backslash, U+2028, a no-break space and a form feed; 10.5
        // pt checks half-point sizes.
        first.Append("«Нотариус» ", CharFormat.Default with { FontFamily = "Arial", SizePt = 14, Bold = true });
        first.Append("Қазақстан\t{x}\\", CharFormat.Default with { Italic = true, Color = 0xFFFF0000, Highlight = 0xFFFFFF00 });
        first.Append("a\u2028b\u00A0c\f", CharFormat.Default with { Underline = true, Strikethrough = true, SizePt = 10.5 });
        document.Blocks.Add(first);
        var empty = new Paragraph();
        // Whatever Append keeps for empty text must come back identical after the round trip.
        empty.Append(string.Empty, CharFormat.Default with { Bold = true });
        document.Blocks.Add(empty);

        var nested = new Table();
        nested.Rows.Add(Row(RowFormat.Default, Cell(2000, "в1"), Cell(5000, "в2")));
        var outer = Cell(9000, "после");
        // Inserting twice at index 0 gives the order "до", nested table, "после": a table nested
        // between paragraphs.
        outer.Blocks.Insert(0, nested);
        outer.Blocks.Insert(0, Text("до"));
        var border = new Border(BorderStyle.Single, 15, 0xFF0000FF);
        var shaded = Cell(4000, "ячейка");
        shaded.Format = shaded.Format with { BorderTop = border, BorderLeft = border, BorderBottom = border, BorderRight = border, Shading = 0xFFEEEEEE };
        var table = new Table();
        table.Rows.Add(Row(new RowFormat { LeftTwips = -108, CellPaddingTwips = 108, HeightTwips = 400 }, shaded, outer));
        document.Blocks.Add(table);
        document.Blocks.Add(Text("конец"));

        var bytes = RtfWriter.Write(document);

        // Every output byte must be 7-bit, so all non-ASCII characters are escaped.
        Assert.All(bytes, b => Assert.True(b < 0x80));
        Assert.Equal(document.Section, RtfReader.Read(bytes).Section);
        // Block lists are compared through Dump because record equality compares list members such
        // as TabStops by reference.
        Assert.Equal(Dump(document.Blocks), Dump(RtfReader.Read(bytes).Blocks));
    }

    [Fact]
    public void Fill_ReplacesTokensAcrossRunsKeepingFormat()
    {
        var bold = CharFormat.Default with { Bold = true };
        var italic = CharFormat.Default with { Italic = true };
        var paragraph = new Paragraph();
        paragraph.Append("Дата: ", CharFormat.Default);
        paragraph.Append("[[ДА", bold);
        // The token [[ДАТА]] is split across the bold and italic runs.
        paragraph.Append("ТА]] [[___]] [[НЕТ]] [[ДАТА]]", italic);
        var cell = Cell(3000, "[[АДРЕС]]");
        var table = new Table();
        table.Rows.Add(Row(RowFormat.Default, cell));
        var document = new DocumentModel();
        document.Blocks.Add(paragraph);
        document.Blocks.Add(table);

        // Tokens are listed once each, in order of first appearance; the repeated [[ДАТА]] is not
        // listed again, and the table cell comes after the paragraph.
        Assert.Equal(["[[ДАТА]]", "[[___]]", "[[НЕТ]]", "[[АДРЕС]]"], ModelFiller.FindTokens(document));
        var count = ModelFiller.Fill(document, new Dictionary<string, string>
        {
            ["[[ДАТА]]"] = "01.02.2025", ["[[АДРЕС]]"] = "ул. Абая\r\nд. 1",
        });

        // Three replacements are counted: two [[ДАТА]] and one [[АДРЕС]]; tokens without a value
        // stay in the text and are not counted.
        Assert.Equal(3, count);
        // The value takes the format of the run where the token starts, and the token's tail is
        // cut from the italic run.
        Assert.Equal([
            new TextRun("Дата: ", CharFormat.Default),
            new TextRun("01.02.2025", bold),
            new TextRun(" [[___]] [[НЕТ]] 01.02.2025", italic)], paragraph.Runs);
        // CRLF in a value becomes U+2028, so the cell keeps a single paragraph.
        Assert.Equal("ул. Абая\u2028д. 1", ((Paragraph)cell.Blocks[0]).Text);
    }

    [Fact]
    public void Reader_RefusesInputThatIsNotRtf()
    {
        // Bytes that begin with the ZIP signature, as a docx package does, must be refused.
        Assert.Throws<InvalidDataException>(() => RtfReader.Read(Encoding.ASCII.GetBytes("PK\u0003\u0004word/document.xml")));
    }

    private static Paragraph Text(string text)
    {
        var paragraph = new Paragraph();
        paragraph.Append(text, CharFormat.Default);
        return paragraph;
    }

    private static TableCell Cell(int rightEdge, string text)
    {
        // The cell's right edge is its \cellx position in twips.
        var cell = new TableCell { Format = CellFormat.Default with { RightEdgeTwips = rightEdge } };
        cell.Blocks.Add(Text(text));
        return cell;
    }

    private static TableRow Row(RowFormat format, params TableCell[] cells)
    {
        var row = new TableRow { Format = format };
        row.Cells.AddRange(cells);
        return row;
    }

    /// <summary>Blocks, formats and runs as text, tab stops listed by value.</summary>
    private static string Dump(List<Block> blocks) => string.Join("\n", blocks.Select(block => block switch
    {
        Paragraph p => $"P {p.Format with { TabStops = [] }} [{string.Join(";", p.Format.TabStops)}] {string.Join("|", p.Runs)}",
        Table t => string.Join("\n", t.Rows.Select(row =>
            $"R {row.Format}\n" + string.Join("\n", row.Cells.Select(cell => $"C {cell.Format}\n{Dump(cell.Blocks)}")))) + "\nT-end",
        _ => "?",
    }));
}
