/*
 * Tests of the editor's document model through DOCX: a document written by DocxWriter and read
 * back by DocxReader keeps its text, character and paragraph formats, tab stops, page margins
 * and table cell edges, which are measured from the page margin as layout measures them; the
 * text of content controls, inline and around paragraphs, is read.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Valneren.Editor.Docx;
using Valneren.Editor.Model;
using Xunit;

namespace Valneren.Tests;

public class EditorModelTests
{
    /// <summary>
    /// The WordprocessingML main namespace, used both to read the written document part and to
    /// build a package by hand.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    [Fact]
    public void Docx_round_trip_keeps_text_formats_margins_and_cell_edges()
    {
        var bold = CharFormat.Default with { Bold = true, SizePt = 14, FontFamily = "Arial" };
        var italic = CharFormat.Default with { Italic = true, Underline = true, Color = 0xFF1F3A5C };
        // Many fields are set away from their defaults, including a hanging first-line indent of
        // -360 and two tab stops with leaders. If either side of the round trip drops one, the
        // comparison below fails.
        var format = ParagraphFormat.Default with
        {
            Alignment = ParagraphAlignment.Justify,
            IndentLeftTwips = 720,
            IndentFirstLineTwips = -360,
            SpaceAfterTwips = 120,
            LineSpacingTwips = 360,
            LineSpacingMultiple = true,
            KeepWithNext = true,
            WidowControl = false,
            TabStops = [new TabStop(4000, TabAlignment.Right, TabLeader.Dots), new TabStop(8000, TabAlignment.Center, TabLeader.Underline)],
        };
        // The three margins differ from each other, so a swapped or lost margin shows in the
        // section comparison.
        var document = new DocumentModel
        {
            Section = SectionFormat.Default with { MarginLeftTwips = 1701, MarginRightTwips = 850, MarginTopTwips = 1000 },
        };
        var paragraph = new Paragraph { Format = format };
        // The tab character inside the run text must come back as a tab in the paragraph text.
        paragraph.Append("Договор №\t", bold);
        paragraph.Append("15 мая", italic);
        document.Blocks.Add(paragraph);

        // The row starts 500 twips in; the cell edges below are measured from the margin, not from
        // this indent.
        var row = new TableRow { Format = RowFormat.Default with { LeftTwips = 500, CellPaddingTwips = 108 } };
        var line = new Border(BorderStyle.Single, 10);
        foreach (var edge in new[] { 2500, 5500 })
        {
            var cell = new TableCell { Format = CellFormat.Default with { RightEdgeTwips = edge, BorderBottom = line } };
            var text = new Paragraph();
            text.Append($"до {edge}", CharFormat.Default);
            cell.Blocks.Add(text);
            row.Cells.Add(cell);
        }
        var table = new Table();
        table.Rows.Add(row);
        document.Blocks.Add(table);

        // The model is written to bytes and rebuilt only from those bytes, so every value checked
        // below has passed through the file.
        var bytes = DocxWriter.Write(document);
        var read = DocxReader.Read(bytes);

        Assert.Equal(document.Section, read.Section);
        var readParagraph = Assert.IsType<Paragraph>(read.Blocks[0]);
        Assert.Equal("Договор №\t15 мая", readParagraph.Text);
        Assert.Equal([bold, italic], readParagraph.Runs.Select(run => run.Format));
        Assert.Equal(format.TabStops, readParagraph.Format.TabStops);
        // Tab stops are compared element by element just above. Here the read format takes the
        // original's collection, so the record comparison covers every other field.
        Assert.Equal(format, readParagraph.Format with { TabStops = format.TabStops });

        var readRow = Assert.Single(Assert.IsType<Table>(read.Blocks[1]).Rows);
        Assert.Equal(row.Format, readRow.Format);
        Assert.Equal([2500, 5500], readRow.Cells.Select(cell => cell.Format.RightEdgeTwips));
        // The second cell's whole format, bottom border included, must survive, not just its edge.
        Assert.Equal(row.Cells[1].Format, readRow.Cells[1].Format);
        Assert.Equal("до 5500", Assert.IsType<Paragraph>(Assert.Single(readRow.Cells[1].Blocks)).Text);

        // Word measures the first column from the table's indent: 2500 − 500.
        using var zip = new ZipArchive(new MemoryStream(bytes));
        using var part = zip.GetEntry("word/document.xml")!.Open();
        // Each grid column width is the distance from the previous edge, so the second is 5500 −
        // 2500 = 3000.
        var widths = XDocument.Load(part).Descendants(W + "gridCol").Select(col => (int)col.Attribute(W + "w")!);
        Assert.Equal([2000, 3000], widths);
    }

    [Fact]
    public void Docx_content_controls_keep_their_text()
    {
        // Local builders for a plain run and for a content control with an alias property wrapping
        // the given content.
        XElement Run(string text) => new(W + "r", new XElement(W + "t", text));
        XElement Control(params object[] content) =>
            new(W + "sdt", new XElement(W + "sdtPr", new XElement(W + "alias", new XAttribute(W + "val", "Дата"))),
                new XElement(W + "sdtContent", content));
        // The first control sits inside a paragraph, around a run. The second stands at body
        // level, around a whole paragraph.
        var body = new XElement(W + "body",
            new XElement(W + "p", Run("Дата: "), Control(Run("15.05.2026"))),
            Control(new XElement(W + "p", Run("Подпись"))));
        using var stream = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, which is when
        // the archive finishes writing. The package holds only the document part.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (var part = zip.CreateEntry("word/document.xml").Open())
            new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body)).Save(part);

        var read = DocxReader.Read(stream.ToArray());

        // The inline control's text joins its paragraph, and the body-level control yields its
        // paragraph as an ordinary block.
        Assert.Equal(["Дата: 15.05.2026", "Подпись"], read.Blocks.Select(block => Assert.IsType<Paragraph>(block).Text));
    }
}
