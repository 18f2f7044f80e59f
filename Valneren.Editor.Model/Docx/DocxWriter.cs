/*
 * Turns a DocumentModel into the bytes of a minimal DOCX package. The package is a ZIP holding
 * four parts: content types, package relationships, an empty document relationships part and
 * word/document.xml. WriteTo adds each part through AddPart. BuildDocument walks the blocks
 * through BuildBlock, which sends paragraphs to their runs and text, and tables to rows and cells;
 * cell blocks come back through BuildBlock. All helpers are static and keep no state beyond the
 * namespace and content-type constants.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Valneren.Editor.Model;

namespace Valneren.Editor.Docx;

public static class DocxWriter
{
    /// <summary>
    /// Content type that marks word/document.xml as the main part of a Word document; used only in
    /// the Override written by BuildContentTypes.
    /// </summary>
    private const string MainContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
    private const string OfficeDocumentRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
    private static readonly XNamespace W = DocxCommon.W;
    private static readonly XNamespace PackageContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// ToArray runs only after WriteTo returns, because the archive's central directory is written
    /// when the ZipArchive is disposed at the end of WriteTo; reading sooner would give an
    /// incomplete ZIP.
    /// </summary>
    public static byte[] Write(DocumentModel document)
    {
        using var output = new MemoryStream();
        WriteTo(document, output);
        return output.ToArray();
    }

    /// <summary>
    /// Replaces any existing file at path; the bytes are fully built first, so nothing is written
    /// if building throws.
    /// </summary>
    public static void Save(DocumentModel document, string path)
        => File.WriteAllBytes(path, Write(document));

    private static void WriteTo(DocumentModel document, Stream output)
    {
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The relationships
        // refer to word/document.xml by name, so part names here must match BuildContentTypes and
        // BuildRootRelationships.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        AddPart(zip, "[Content_Types].xml", BuildContentTypes());
        AddPart(zip, "_rels/.rels", BuildRootRelationships());
        AddPart(zip, "word/_rels/document.xml.rels", BuildEmptyDocumentRelationships());
        AddPart(zip, "word/document.xml", BuildDocument(document));
    }

    /// <summary>
    /// Each entry stream is disposed before the next entry is created, as Create mode allows only
    /// one open entry at a time.
    /// </summary>
    private static void AddPart(ZipArchive zip, string name, XDocument xml)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        xml.Save(stream);
    }

    /// <summary>
    /// Defaults cover every .rels and .xml part; the Override gives word/document.xml the
    /// main-document type a reader looks for.
    /// </summary>
    private static XDocument BuildContentTypes()
    {
        var types = new XElement(PackageContentTypes + "Types",
            new XElement(PackageContentTypes + "Default",
                new XAttribute("Extension", "rels"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(PackageContentTypes + "Default",
                new XAttribute("Extension", "xml"),
                new XAttribute("ContentType", "application/xml")),
            new XElement(PackageContentTypes + "Override",
                new XAttribute("PartName", "/word/document.xml"),
                new XAttribute("ContentType", MainContentType)));
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), types);
    }

    /// <summary>
    /// Relationship rId1 tells a reader that word/document.xml is the office document to open.
    /// </summary>
    private static XDocument BuildRootRelationships()
    {
        var relationships = new XElement(PackageRelationships + "Relationships",
            new XElement(PackageRelationships + "Relationship",
                new XAttribute("Id", "rId1"),
                new XAttribute("Type", OfficeDocumentRelationship),
                new XAttribute("Target", "word/document.xml")));
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), relationships);
    }

    /// <summary>
    /// The document links no images, styles or other parts, so its relationships part is an empty
    /// Relationships element.
    /// </summary>
    private static XDocument BuildEmptyDocumentRelationships()
    {
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(PackageRelationships + "Relationships"));
    }

    /// <summary>
    /// Blocks keep model order, and sectPr is added last in w:body, where WordprocessingML expects
    /// the final section properties.
    /// </summary>
    private static XDocument BuildDocument(DocumentModel document)
    {
        var body = new XElement(W + "body");
        foreach (var block in document.Blocks)
            body.Add(BuildBlock(block));
        body.Add(BuildSection(document.Section));

        var root = new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W),
            body);
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
    }

    /// <summary>
    /// BuildCell calls back here for cell contents, so nested tables recurse. A rowless table
    /// becomes an empty paragraph, which lets BuildTable rely on rows[0]. Any other Block subtype
    /// throws NotSupportedException.
    /// </summary>
    private static XElement BuildBlock(Block block)
    {
        return block switch
        {
            Paragraph paragraph => BuildParagraph(paragraph),
            Table table when table.Rows.Count > 0 => BuildTable(table),
            Table => new XElement(W + "p"),
            _ => throw new NotSupportedException($"Блок типа {block.GetType().Name} не поддерживается при записи DOCX.")
        };
    }

    /// <summary>
    /// Page size and margins are in twips; header and footer distances are fixed at 720 and gutter
    /// at 0.
    /// </summary>
    private static XElement BuildSection(SectionFormat section)
    {
        return new XElement(W + "sectPr",
            new XElement(W + "pgSz",
                new XAttribute(W + "w", section.PageWidthTwips),
                new XAttribute(W + "h", section.PageHeightTwips)),
            new XElement(W + "pgMar",
                new XAttribute(W + "top", section.MarginTopTwips),
                new XAttribute(W + "right", section.MarginRightTwips),
                new XAttribute(W + "bottom", section.MarginBottomTwips),
                new XAttribute(W + "left", section.MarginLeftTwips),
                new XAttribute(W + "header", "720"),
                new XAttribute(W + "footer", "720"),
                new XAttribute(W + "gutter", "0")));
    }

    private static XElement BuildParagraph(Paragraph paragraph)
    {
        var element = new XElement(W + "p");
        // pPr always holds at least widowControl, so in practice it is always added.
        var properties = BuildParagraphProperties(paragraph.Format);
        if (properties.HasElements)
            element.Add(properties);
        foreach (var run in paragraph.Runs)
            AddRun(element, run);
        return element;
    }

    /// <summary>
    /// Children are added in the order the WordprocessingML schema fixes for pPr (keepNext,
    /// keepLines, widowControl, tabs, spacing, ind, jc); reordering them can make the file invalid.
    /// </summary>
    private static XElement BuildParagraphProperties(ParagraphFormat format)
    {
        var properties = new XElement(W + "pPr");
        if (format.KeepWithNext)
            properties.Add(new XElement(W + "keepNext"));
        if (format.KeepTogether)
            properties.Add(new XElement(W + "keepLines"));
        // Written with val 0 or 1 either way, so widow control off is explicit, not left to the
        // default.
        properties.Add(new XElement(W + "widowControl", new XAttribute(W + "val", format.WidowControl ? "1" : "0")));

        if (format.TabStops.Count > 0)
        {
            var tabs = new XElement(W + "tabs");
            foreach (var stop in format.TabStops)
            {
                var tab = new XElement(W + "tab",
                    new XAttribute(W + "val", TabValue(stop.Alignment)),
                    new XAttribute(W + "pos", stop.PositionTwips));
                // LeaderValue is reached only for Dots or Underline.
                if (stop.Leader != TabLeader.None)
                    tab.SetAttributeValue(W + "leader", LeaderValue(stop.Leader));
                tabs.Add(tab);
            }
            properties.Add(tabs);
        }

        // Spacing and ind elements without attributes are dropped, so zero values fall back to
        // Word's defaults.
        var spacing = new XElement(W + "spacing");
        if (format.SpaceBeforeTwips != 0)
            spacing.SetAttributeValue(W + "before", format.SpaceBeforeTwips);
        if (format.SpaceAfterTwips != 0)
            spacing.SetAttributeValue(W + "after", format.SpaceAfterTwips);
        // Multiple spacing is in 240ths of a line: 0 becomes 240 (single), 360 means one and a
        // half lines, and a negative value is taken by its magnitude.
        if (format.LineSpacingMultiple)
        {
            spacing.SetAttributeValue(W + "line", format.LineSpacingTwips == 0 ? 240 : Math.Abs(format.LineSpacingTwips));
            spacing.SetAttributeValue(W + "lineRule", "auto");
        }
        else if (format.LineSpacingTwips > 0)
        {
            // A positive value is a minimum line height, e.g. 300 twips gives lines of at least 15
            // points.
            spacing.SetAttributeValue(W + "line", format.LineSpacingTwips);
            spacing.SetAttributeValue(W + "lineRule", "atLeast");
        }
        else if (format.LineSpacingTwips < 0)
        {
            spacing.SetAttributeValue(W + "line", -format.LineSpacingTwips);
            spacing.SetAttributeValue(W + "lineRule", "exact");
        }
        if (spacing.HasAttributes)
            properties.Add(spacing);

        var indentation = new XElement(W + "ind");
        if (format.IndentLeftTwips != 0)
            indentation.SetAttributeValue(W + "left", format.IndentLeftTwips);
        if (format.IndentRightTwips != 0)
            indentation.SetAttributeValue(W + "right", format.IndentRightTwips);
        // A negative first-line indent is a hanging indent written as a positive number: -360
        // becomes hanging 360.
        if (format.IndentFirstLineTwips > 0)
            indentation.SetAttributeValue(W + "firstLine", format.IndentFirstLineTwips);
        else if (format.IndentFirstLineTwips < 0)
            indentation.SetAttributeValue(W + "hanging", -format.IndentFirstLineTwips);
        if (indentation.HasAttributes)
            properties.Add(indentation);

        // Left yields null and no jc element, leaving the default left alignment.
        var justification = JustificationValue(format.Alignment);
        if (justification != null)
            properties.Add(new XElement(W + "jc", new XAttribute(W + "val", justification)));

        return properties;
    }

    /// <summary>
    /// Left and any unlisted value both map to left.
    /// </summary>
    private static string TabValue(TabAlignment alignment) => alignment switch
    {
        TabAlignment.Center => "center",
        TabAlignment.Right => "right",
        TabAlignment.Decimal => "decimal",
        _ => "left"
    };

    /// <summary>
    /// Any value other than Underline, in practice Dots, becomes dot.
    /// </summary>
    private static string LeaderValue(TabLeader leader) =>
        leader == TabLeader.Underline ? "underscore" : "dot";

    private static string? JustificationValue(ParagraphAlignment alignment) => alignment switch
    {
        ParagraphAlignment.Center => "center",
        ParagraphAlignment.Right => "right",
        ParagraphAlignment.Justify => "both",
        _ => null
    };

    private static void AddRun(XElement paragraph, TextRun run)
    {
        // Empty runs are skipped, so no w:r without content is written.
        if (run.Text.Length == 0)
            return;
        var element = new XElement(W + "r", BuildRunProperties(run.Format));
        AppendText(element, run.Text);
        paragraph.Add(element);
    }

    /// <summary>
    /// Children follow the schema order for rPr (rFonts, b, i, caps, smallCaps, strike, color, sz,
    /// szCs, u, shd). The package has no styles part, so every run carries its font and size. One
    /// family fills the ascii, hAnsi and cs slots.
    /// </summary>
    private static XElement BuildRunProperties(CharFormat format)
    {
        var properties = new XElement(W + "rPr",
            new XElement(W + "rFonts",
                new XAttribute(W + "ascii", format.FontFamily),
                new XAttribute(W + "hAnsi", format.FontFamily),
                new XAttribute(W + "cs", format.FontFamily)));
        if (format.Bold)
            properties.Add(new XElement(W + "b"));
        if (format.Italic)
            properties.Add(new XElement(W + "i"));
        if (format.AllCaps)
            properties.Add(new XElement(W + "caps"));
        if (format.SmallCaps)
            properties.Add(new XElement(W + "smallCaps"));
        if (format.Strikethrough)
            properties.Add(new XElement(W + "strike"));
        if (format.Color != 0xFF000000u)
            properties.Add(new XElement(W + "color", new XAttribute(W + "val", DocxCommon.ToHex(format.Color))));

        // Size is written in half points; Math.Round rounds halves to even, so 10.5 pt gives 21
        // and 10.25 pt gives 20.
        var halfPoints = (int)Math.Round(format.SizePt * 2);
        properties.Add(new XElement(W + "sz", new XAttribute(W + "val", halfPoints)));
        properties.Add(new XElement(W + "szCs", new XAttribute(W + "val", halfPoints)));
        if (format.Underline)
            properties.Add(new XElement(W + "u", new XAttribute(W + "val", "single")));
        // Highlight is written as run shading, not as a w:highlight element.
        if (format.Highlight is uint fill)
            properties.Add(ShadingElement(fill));
        return properties;
    }

    /// <summary>
    /// Splits text into w:t pieces around special characters. Tab becomes w:tab,
    /// DocumentChars.LineBreak a plain w:br and DocumentChars.PageBreak a page w:br, so "A\tB"
    /// yields t(A), tab, t(B). Other characters, including no-break spaces, stay in the text.
    /// </summary>
    private static void AppendText(XElement run, string text)
    {
        var pending = new System.Text.StringBuilder();
        foreach (var character in text)
        {
            switch (character)
            {
                case DocumentChars.Tab:
                    FlushText(run, pending);
                    run.Add(new XElement(W + "tab"));
                    break;
                case DocumentChars.LineBreak:
                    FlushText(run, pending);
                    run.Add(new XElement(W + "br"));
                    break;
                case DocumentChars.PageBreak:
                    FlushText(run, pending);
                    run.Add(new XElement(W + "br", new XAttribute(W + "type", "page")));
                    break;
                default:
                    pending.Append(character);
                    break;
            }
        }
        // Writes whatever text follows the last special character.
        FlushText(run, pending);
    }

    private static void FlushText(XElement run, System.Text.StringBuilder pending)
    {
        if (pending.Length == 0)
            return;
        // xml:space preserve keeps leading, trailing and repeated spaces that XML processing may
        // otherwise drop.
        run.Add(new XElement(W + "t", new XAttribute(DocxCommon.XmlSpace, "preserve"), pending.ToString()));
        pending.Clear();
    }

    /// <summary>
    /// The grid comes from the row with the most cells; OrderByDescending is stable, so ties go to
    /// the earliest row. Indent and cell padding come from the first row alone. Table width is the
    /// sum of the grid widths, and the fixed layout stops columns from resizing to content.
    /// </summary>
    private static XElement BuildTable(Table table)
    {
        var rows = table.Rows;
        var widths = CellWidths(rows.OrderByDescending(row => row.Cells.Count).First());
        var rowFormat = rows[0].Format;
        var properties = new XElement(W + "tblPr",
            new XElement(W + "tblW", new XAttribute(W + "w", widths.Sum()), new XAttribute(W + "type", "dxa")),
            new XElement(W + "tblInd", new XAttribute(W + "w", rowFormat.LeftTwips), new XAttribute(W + "type", "dxa")),
            new XElement(W + "tblLayout", new XAttribute(W + "type", "fixed")),
            new XElement(W + "tblCellMar",
                new XElement(W + "left", new XAttribute(W + "w", rowFormat.CellPaddingTwips), new XAttribute(W + "type", "dxa")),
                new XElement(W + "right", new XAttribute(W + "w", rowFormat.CellPaddingTwips), new XAttribute(W + "type", "dxa"))));

        var grid = new XElement(W + "tblGrid");
        foreach (var width in widths)
            grid.Add(new XElement(W + "gridCol", new XAttribute(W + "w", width)));

        var element = new XElement(W + "tbl", properties, grid);
        foreach (var row in rows)
            element.Add(BuildRow(row));
        return element;
    }

    /// <summary>
    /// Turns cumulative right edges into widths measured from the previous edge, starting at the
    /// row's left edge. At left 500, edges 3000, 5000 and 7500 give widths 2500, 2000 and 2500;
    /// an edge that does not advance gives 0, not a negative width.
    /// </summary>
    private static List<int> CellWidths(TableRow row)
    {
        var widths = new List<int>(row.Cells.Count);
        var previous = row.Format.LeftTwips;
        foreach (var cell in row.Cells)
        {
            widths.Add(Math.Max(0, cell.Format.RightEdgeTwips - previous));
            previous = cell.Format.RightEdgeTwips;
        }
        return widths;
    }

    private static XElement BuildRow(TableRow row)
    {
        var element = new XElement(W + "tr");
        // Rows without a positive height get no trPr, so their height follows their content.
        if (row.Format.HeightTwips > 0)
        {
            element.Add(new XElement(W + "trPr",
                new XElement(W + "trHeight",
                    new XAttribute(W + "val", row.Format.HeightTwips),
                    new XAttribute(W + "hRule", "atLeast"))));
        }
        // Widths come from this row's own edges, so a row with fewer cells or different edges can
        // differ from the table grid.
        var widths = CellWidths(row);
        for (var index = 0; index < row.Cells.Count; index++)
            element.Add(BuildCell(row.Cells[index], widths[index]));
        return element;
    }

    private static XElement BuildCell(TableCell cell, int width)
    {
        var properties = new XElement(W + "tcPr",
            new XElement(W + "tcW", new XAttribute(W + "w", width), new XAttribute(W + "type", "dxa")));

        // Only visible sides get an element; a cell with none omits tcBorders entirely.
        var borders = new XElement(W + "tcBorders");
        AddBorder(borders, "top", cell.Format.BorderTop);
        AddBorder(borders, "left", cell.Format.BorderLeft);
        AddBorder(borders, "bottom", cell.Format.BorderBottom);
        AddBorder(borders, "right", cell.Format.BorderRight);
        if (borders.HasElements)
            properties.Add(borders);

        if (cell.Format.Shading is uint fill)
            properties.Add(ShadingElement(fill));
        properties.Add(new XElement(W + "vAlign",
            new XAttribute(W + "val", VerticalValue(cell.Format.VerticalAlignment))));

        var element = new XElement(W + "tc", properties);
        foreach (var block in cell.Blocks)
            element.Add(BuildBlock(block));
        // tcPr is always the first child, so Last never fails. A cell with no blocks, or one
        // ending in a table, gets a closing empty paragraph, because a cell must end with a
        // paragraph.
        if (element.Elements().Last().Name != W + "p")
            element.Add(new XElement(W + "p"));
        return element;
    }

    private static void AddBorder(XElement parent, string side, Border border)
    {
        if (!border.IsVisible)
            return;
        // Border sz is in eighths of a point and a twip is a twentieth, hence 0.4: 15 twips gives
        // 6. The result is clamped to 2..96, so 1 twip still writes 2.
        var size = Math.Clamp((int)Math.Round(border.WidthTwips * 0.4), 2, 96);
        parent.Add(new XElement(W + side,
            new XAttribute(W + "val", "single"),
            new XAttribute(W + "sz", size),
            new XAttribute(W + "space", "0"),
            new XAttribute(W + "color", DocxCommon.ToHex(border.Color))));
    }

    /// <summary>
    /// Shared by run highlight and cell shading; the clear pattern leaves only the fill color
    /// showing.
    /// </summary>
    private static XElement ShadingElement(uint fill) => new(W + "shd",
        new XAttribute(W + "val", "clear"),
        new XAttribute(W + "color", "auto"),
        new XAttribute(W + "fill", DocxCommon.ToHex(fill)));

    /// <summary>
    /// Any value other than Center or Bottom maps to top.
    /// </summary>
    private static string VerticalValue(CellVerticalAlignment alignment) => alignment switch
    {
        CellVerticalAlignment.Center => "center",
        CellVerticalAlignment.Bottom => "bottom",
        _ => "top"
    };
}
