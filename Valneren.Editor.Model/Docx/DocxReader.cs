/*
 * Builds a DocumentModel from DOCX bytes, a file or a stream by opening the ZIP, loading
 * word/document.xml and walking its body. The body-level sectPr becomes the page format, and then
 * paragraphs and tables are read in document order. Table cells call back into the same block
 * reader, so tables can nest to any depth. Runs are collected through inline wrappers, and each
 * run's text parts are joined under one CharFormat. Numeric attributes go through Int with a
 * fallback, toggles through IsOn and colours through ReadColor, so missing or malformed values
 * turn into defaults instead of exceptions.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Valneren.Editor.Model;

namespace Valneren.Editor.Docx;

/// <summary>Чтение формата DOCX (OOXML, WordprocessingML).</summary>
/// <remarks>
/// Документ - архив ZIP со структурой OPC; текст берётся из части `word/document.xml`.
/// </remarks>
public static class DocxReader
{
	private static readonly XNamespace W = DocxCommon.W;

	public static DocumentModel Read(byte[] docx)
	{
		using MemoryStream stream = new(docx);
		return Read(stream);
	}

	public static DocumentModel Read(string path) => Read(File.ReadAllBytes(path));

	public static DocumentModel Read(Stream input)
	{
		using ZipArchive archive = new(input, ZipArchiveMode.Read, leaveOpen: true);
		// If the main part is missing, the ZIP is not treated as a Word document, and the caller
		// gets InvalidDataException instead of a null dereference later on.
		ZipArchiveEntry? entry = archive.GetEntry("word/document.xml")
			?? throw new InvalidDataException("В файле нет word/document.xml: это не документ DOCX.");

		using Stream part = entry.Open();
		// PreserveWhitespace keeps text nodes that contain only whitespace, so a w:t holding only
		// spaces still passes those spaces on to AppendRun.
		XDocument xml = XDocument.Load(part, LoadOptions.PreserveWhitespace);
		XElement body = xml.Root?.Element(W + "body")
			?? throw new InvalidDataException("В word/document.xml нет элемента body.");

		// Only the sectPr that is a direct child of body is read, and sectPr elements inside
		// paragraph properties are never visited, so every document gets the page format of its
		// final section.
		DocumentModel document = new() { Section = ReadSection(body.Element(W + "sectPr")) };
		ReadBlocks(body, document.Blocks);
		return document;
	}

	/// <summary>
	/// Only w:p and w:tbl children become blocks, appended to target in order, with those inside a
	/// content control's w:sdtContent; other block-level elements, such as sectPr or bookmarks, are
	/// skipped.
	/// </summary>
	private static void ReadBlocks(XElement container, List<Block> target)
	{
		foreach (XElement element in container.Elements())
		{
			if (element.Name == W + "p") target.Add(ReadParagraph(element));
			else if (element.Name == W + "tbl") target.Add(ReadTable(element));
			else if (element.Name == W + "sdt" && element.Element(W + "sdtContent") is { } content) ReadBlocks(content, target);
		}
	}

	private static Paragraph ReadParagraph(XElement element)
	{
		Paragraph paragraph = new() { Format = ReadParagraphFormat(element.Element(W + "pPr")) };
		foreach (XElement run in EnumerateRuns(element)) AppendRun(paragraph, run);
		return paragraph;
	}

	/// <summary>Прогоны текста с учётом обёрток(гиперссылки, изменения), без сносок и полей.</summary>
	private static IEnumerable<XElement> EnumerateRuns(XElement container)
	{
		// Recursion handles wrappers inside wrappers, such as a run inside w:hyperlink inside
		// w:ins; w:del is not in the list, so deleted text never reaches the model.
		foreach (XElement element in container.Elements())
		{
			if (element.Name == W + "r") yield return element;
			else if (element.Name == W + "hyperlink" || element.Name == W + "fldSimple"
				|| element.Name == W + "ins" || element.Name == W + "smartTag"
				|| element.Name == W + "sdt" || element.Name == W + "sdtContent")
			{
				foreach (XElement run in EnumerateRuns(element)) yield return run;
			}
		}
	}

	/// <summary>
	/// All text children of one run share that run's formatting and are added to the paragraph as
	/// one piece.
	/// </summary>
	private static void AppendRun(Paragraph paragraph, XElement run)
	{
		CharFormat format = ReadCharFormat(run.Element(W + "rPr"));
		StringBuilder text = new();
		foreach (XElement part in run.Elements())
		{
			// A br of type page becomes a form feed; other br types and every cr become U+2028
			// line separators; other children such as rPr add no text.
			if (part.Name == W + "t") text.Append(part.Value);
			else if (part.Name == W + "tab") text.Append(DocumentChars.Tab);
			else if (part.Name == W + "br" || part.Name == W + "cr")
				text.Append(part.Attribute(W + "type")?.Value == "page" ? DocumentChars.PageBreak : DocumentChars.LineBreak);
			else if (part.Name == W + "noBreakHyphen") text.Append('-');
		}
		paragraph.Append(text.ToString(), format);
	}

	private static ParagraphFormat ReadParagraphFormat(XElement? pPr)
	{
		// A paragraph without pPr gets the shared Default instance.
		if (pPr is null) return ParagraphFormat.Default;

		XElement? spacing = pPr.Element(W + "spacing");
		int line = Int(spacing, W + "line");
		string? lineRule = spacing?.Attribute(W + "lineRule")?.Value;
		int lineSpacing = 0;
		bool multiple = false;
		// When the line attribute is missing or zero, the spacing stays 0 and multiple stays
		// false, whatever lineRule says.
		if (line > 0)
		{
			lineSpacing = lineRule switch
			{
				"exact" => -line,
				"atLeast" => line,
				_ => line,
			};
			multiple = lineRule is not ("exact" or "atLeast");
		}

		XElement? indent = pPr.Element(W + "ind");
		int hanging = Int(indent, W + "hanging");
		// hanging takes precedence over firstLine and is stored as a negative first-line indent:
		// hanging 360 gives −360 even if firstLine is also set.
		int firstLine = hanging > 0 ? -hanging : Int(indent, W + "firstLine");

		// Indents read left and right first, then start and end, and otherwise 0; widowControl is
		// on when the element is absent, but an explicit val of 0, false or off turns it off.
		return new ParagraphFormat
		{
			Alignment = ReadAlignment(pPr.Element(W + "jc")?.Attribute(W + "val")?.Value),
			IndentLeftTwips = Int(indent, W + "left", Int(indent, W + "start")),
			IndentRightTwips = Int(indent, W + "right", Int(indent, W + "end")),
			IndentFirstLineTwips = firstLine,
			SpaceBeforeTwips = Int(spacing, W + "before"),
			SpaceAfterTwips = Int(spacing, W + "after"),
			LineSpacingTwips = lineSpacing,
			LineSpacingMultiple = multiple,
			KeepWithNext = IsOn(pPr.Element(W + "keepNext")),
			KeepTogether = IsOn(pPr.Element(W + "keepLines")),
			WidowControl = pPr.Element(W + "widowControl") is not { } widow || IsOn(widow),
			TabStops = ReadTabStops(pPr.Element(W + "tabs")),
		};
	}

	/// <summary>
	/// end maps to Right and distribute maps to Justify; start, left, unknown values and null all
	/// fall back to Left.
	/// </summary>
	private static ParagraphAlignment ReadAlignment(string? value) => value switch
	{
		"center" => ParagraphAlignment.Center,
		"right" or "end" => ParagraphAlignment.Right,
		"both" or "distribute" => ParagraphAlignment.Justify,
		_ => ParagraphAlignment.Left,
	};

	private static List<TabStop> ReadTabStops(XElement? tabs)
	{
		// The method always returns a list, which is empty when the paragraph has no w:tabs.
		List<TabStop> stops = [];
		if (tabs is null) return stops;

		foreach (XElement tab in tabs.Elements(W + "tab"))
		{
			string? kind = tab.Attribute(W + "val")?.Value;
			if (kind == "clear") continue;          // снятие стандартного шага, не остановка
			// A stop whose pos is not a valid integer is dropped rather than placed at 0.
			if (!int.TryParse(tab.Attribute(W + "pos")?.Value,
				System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out int position)) continue;

			// bar, num and any other value not listed here map to Left.
			TabAlignment alignment = kind switch
			{
				"center" => TabAlignment.Center,
				"right" or "end" => TabAlignment.Right,
				"decimal" => TabAlignment.Decimal,
				_ => TabAlignment.Left,
			};
			// heavy is treated as Underline; other leaders, such as hyphen or middleDot, become
			// None.
			TabLeader leader = tab.Attribute(W + "leader")?.Value switch
			{
				"dot" => TabLeader.Dots,
				"underscore" or "heavy" => TabLeader.Underline,
				_ => TabLeader.None,
			};
			stops.Add(new TabStop(position, alignment, leader));
		}
		return stops;
	}

	private static CharFormat ReadCharFormat(XElement? rPr)
	{
		// Any property missing from rPr keeps its value from CharFormat.Default.
		CharFormat defaults = CharFormat.Default;
		if (rPr is null) return defaults;

		XElement? fonts = rPr.Element(W + "rFonts");
		// The family comes from ascii first, then hAnsi, then the default family.
		string family = fonts?.Attribute(W + "ascii")?.Value
			?? fonts?.Attribute(W + "hAnsi")?.Value
			?? defaults.FontFamily;

		// sz is measured in half-points, so 21 gives 10.5 pt; if an sz element has an unreadable
		// val, the fallback of 24 gives 12 pt.
		double size = rPr.Element(W + "sz") is null
			? defaults.SizePt
			: Int(rPr.Element(W + "sz"), W + "val", 24) / 2.0;

		// A colour of auto or a malformed colour keeps the default; Highlight is taken from the
		// run's shading fill and stays null when there is none.
		return new CharFormat
		{
			FontFamily = family,
			SizePt = size,
			Bold = IsOn(rPr.Element(W + "b")),
			Italic = IsOn(rPr.Element(W + "i")),
			Underline = IsUnderlined(rPr.Element(W + "u")),
			Strikethrough = IsOn(rPr.Element(W + "strike")),
			AllCaps = IsOn(rPr.Element(W + "caps")),
			SmallCaps = IsOn(rPr.Element(W + "smallCaps")),
			Color = ReadColor(rPr.Element(W + "color")?.Attribute(W + "val")?.Value)
				?? defaults.Color,
			Highlight = ReadColor(rPr.Element(W + "shd")?.Attribute(W + "fill")?.Value),
		};
	}

	/// <summary>
	/// The table-level indent, padding and grid are read once and copied into the RowFormat of
	/// every row.
	/// </summary>
	private static Table ReadTable(XElement element)
	{
		Table table = new();
		XElement? tblPr = element.Element(W + "tblPr");
		XElement? margins = tblPr?.Element(W + "tblCellMar");
		XElement? indent = tblPr?.Element(W + "tblInd");

		// Поле ячейки в модели одно: берётся большее из левого и правого полей таблицы.
		int left = Int(indent, W + "w");
		// Without tblCellMar, the padding is a fixed 108 twips; with it, a missing left or right
		// side counts as 0.
		int padding = margins is null ? 108
			: Math.Max(Int(margins.Element(W + "left"), W + "w"),
				Int(margins.Element(W + "right"), W + "w"));

		// Grid column widths are listed in document order, and the list is empty when tblGrid is
		// absent.
		List<int> grid = element.Element(W + "tblGrid")?.Elements(W + "gridCol")
			.Select(col => Int(col, W + "w")).ToList() ?? [];

		foreach (XElement rowElement in element.Elements(W + "tr"))
		{
			// Row height is 0 when trHeight is missing.
			int height = Int(rowElement.Element(W + "trPr")?.Element(W + "trHeight"), W + "val");
			RowFormat rowFormat = new() { LeftTwips = left, CellPaddingTwips = padding, HeightTwips = height };
			TableRow row = new() { Format = rowFormat };

			// boundary is a running sum of cell widths that starts at the row's left edge, as
			// layout measures edges from the margin: left 500, widths 2000 and 3000 give 2500, 5500.
			int boundary = left;
			int index = 0;
			foreach (XElement cellElement in rowElement.Elements(W + "tc"))
			{
				XElement? tcPr = cellElement.Element(W + "tcPr");
				int width = Int(tcPr?.Element(W + "tcW"), W + "w");
				// A cell without a positive tcW takes the grid column at the same position; past
				// the end of the grid its width is 0, so its edge equals the previous cell's edge.
				if (width <= 0 && index < grid.Count) width = grid[index];
				boundary += width;

				TableCell cell = new() { Format = ReadCellFormat(tcPr, boundary) };
				// Cell content goes through the same block reader, so nested tables come back as
				// Table blocks inside the cell.
				ReadBlocks(cellElement, cell.Blocks);
				row.Cells.Add(cell);
				index++;
			}
			table.Rows.Add(row);
		}
		return table;
	}

	/// <summary>
	/// left falls back to start and right falls back to end; if tcBorders is missing, all four
	/// sides are Border.None.
	/// </summary>
	private static CellFormat ReadCellFormat(XElement? tcPr, int rightEdge)
	{
		XElement? borders = tcPr?.Element(W + "tcBorders");
		return new CellFormat
		{
			RightEdgeTwips = rightEdge,
			BorderTop = ReadBorder(borders?.Element(W + "top")),
			BorderLeft = ReadBorder(borders?.Element(W + "left") ?? borders?.Element(W + "start")),
			BorderBottom = ReadBorder(borders?.Element(W + "bottom")),
			BorderRight = ReadBorder(borders?.Element(W + "right") ?? borders?.Element(W + "end")),
			VerticalAlignment = ReadVerticalAlignment(tcPr?.Element(W + "vAlign")?.Attribute(W + "val")?.Value),
			Shading = ReadColor(tcPr?.Element(W + "shd")?.Attribute(W + "fill")?.Value),
		};
	}

	private static Border ReadBorder(XElement? side)
	{
		string? value = side?.Attribute(W + "val")?.Value;
		// A missing side, a missing val, nil and none all mean no border; every other border style
		// is read as Single.
		if (side is null || value is null or "nil" or "none") return Border.None;

		// `w:sz` граней ячейки измеряется в восьмых доли пункта.
		int width = (int)Math.Round(Int(side, W + "sz") * 2.5);
		// The conversion above turns sz 4 (half a point) into 10 twips; a colour that is missing
		// or set to auto becomes opaque black.
		uint color = ReadColor(side.Attribute(W + "color")?.Value) ?? 0xFF000000;
		return new Border(BorderStyle.Single, width, color);
	}

	private static CellVerticalAlignment ReadVerticalAlignment(string? value) => value switch
	{
		"center" => CellVerticalAlignment.Center,
		"bottom" => CellVerticalAlignment.Bottom,
		_ => CellVerticalAlignment.Top,
	};

	private static SectionFormat ReadSection(XElement? sectPr)
	{
		// Without sectPr, the section uses the default A4 page.
		if (sectPr is null) return SectionFormat.Default;

		XElement? size = sectPr.Element(W + "pgSz");
		XElement? margins = sectPr.Element(W + "pgMar");

		// Each attribute falls back on its own, so a pgSz that sets only w keeps the default
		// height.
		return new SectionFormat
		{
			PageWidthTwips = Int(size, W + "w", SectionFormat.Default.PageWidthTwips),
			PageHeightTwips = Int(size, W + "h", SectionFormat.Default.PageHeightTwips),
			MarginLeftTwips = Int(margins, W + "left", SectionFormat.Default.MarginLeftTwips),
			MarginRightTwips = Int(margins, W + "right", SectionFormat.Default.MarginRightTwips),
			MarginTopTwips = Int(margins, W + "top", SectionFormat.Default.MarginTopTwips),
			MarginBottomTwips = Int(margins, W + "bottom", SectionFormat.Default.MarginBottomTwips),
		};
	}

	/// <summary>
	/// Parsing uses the invariant culture and integer style, so "1440" and "-360" parse, while
	/// "12.5", an empty value or a missing attribute give the fallback.
	/// </summary>
	private static int Int(XElement? element, XName attribute, int fallback = 0) =>
		int.TryParse(element?.Attribute(attribute)?.Value,
			System.Globalization.NumberStyles.Integer,
			System.Globalization.CultureInfo.InvariantCulture, out int value)
			? value
			: fallback;

	/// <summary>Переключатели OOXML(`w:b`, `w:i`): значение по умолчанию - «вкл».</summary>
	private static bool IsOn(XElement? element)
	{
		// A missing element means off, a present element without val means on, and only the values
		// 0, false and off turn it off.
		if (element is null) return false;
		string? value = element.Attribute(W + "val")?.Value;
		return value is not ("0" or "false" or "off");
	}

	/// <summary>Подчёркивание: любое значение, кроме `none`, включает эффект(`single`, `double`, `wave` и т. д.).</summary>
	private static bool IsUnderlined(XElement? element) =>
		element is not null && element.Attribute(W + "val")?.Value != "none";

	/// <summary>Переводит шестнадцатеричный цвет OOXML(`RRGGBB`, без альфы) в 0xFFRRGGBB.</summary>
	private static uint? ReadColor(string? hex)
	{
		// Only strings of exactly six characters are accepted, so auto and eight-digit values give
		// null; a successful parse gets alpha FF added, so FF0000 becomes 0xFFFF0000.
		if (hex is null || hex.Length != 6) return null;
		return uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
			System.Globalization.CultureInfo.InvariantCulture, out uint value)
			? 0xFF000000 | value
			: null;
	}
}
