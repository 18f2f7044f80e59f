/*
 * Builds a DocumentModel from RTF bytes on top of RtfLexer. Group state (character and paragraph
 * format, font, table depth, \uc count, the current row definition and the destination) is pushed
 * at every '{' and restored at '}'. The font and colour tables are read first; plain bytes and
 * \'xx escapes are decoded with the code page of the current font, where charsets 0 and 1 take the
 * document's \ansicpg; \uN characters skip their \uc fallback. Paragraphs end at \par, \cell and
 * \nestcell and go to the body or to the open cell at their depth (\intbl, \itapN); \cell and
 * \nestcell close a cell, \row and \nestrow close a row with the cell edges of the row definition
 * in force, measured from the left margin as \cellx gives them. Ignorable (\*) and other unused
 * destinations are skipped; fields keep only their result.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Valneren.Editor.Model;

namespace Valneren.Editor.Rtf;

/// <summary>Чтение формата RTF в модель документа.</summary>
public static class RtfReader
{
    public static DocumentModel Read(byte[] rtf)
    {
        // Only the first five bytes are checked, so input that starts with a byte-order mark or
        // with whitespace is rejected before any parsing.
        if (!rtf.AsSpan().StartsWith("{\\rtf"u8))
            throw new InvalidDataException("Файл не начинается с {\\rtf: это не документ RTF.");
        // Each call gets its own Parser, so the parse state lives only for that call.
        return new Parser(rtf).Parse();
    }

    /// <summary>
    /// The destination of the current group. Skip drops text, words and symbols until the group
    /// that set it closes, because the state is restored at '}'.
    /// </summary>
    private enum Destination { Normal, FontTable, ColorTable, Skip }

    /// <summary>
    /// The cell side that the following \brdr* words change. None makes them change nothing.
    /// </summary>
    private enum BorderSide { None, Top, Left, Bottom, Right }

    /// <summary>Destinations that hold no body text, skipped even without \*.</summary>
    private static readonly HashSet<string> SkippedDestinations = new(StringComparer.Ordinal)
    {
        "stylesheet", "info", "pict", "shp", "nonshppict", "object", "objdata", "header", "headerl",
        "headerr", "headerf", "footer", "footerl", "footerr", "footerf", "footnote", "annotation",
        "fldinst", "nonesttables", "listtable", "listoverridetable", "revtbl", "rsidtbl", "filetbl",
        "themedata", "colorschememapping", "latentstyles", "datastore", "xmlnstbl", "generator",
    };

    /// <summary>Control words that stand for one character of text.</summary>
    private static readonly Dictionary<string, char> CharacterWords = new(StringComparer.Ordinal)
    {
        ["tab"] = DocumentChars.Tab, ["line"] = DocumentChars.LineBreak, ["page"] = DocumentChars.PageBreak,
        ["emdash"] = '\u2014', ["endash"] = '\u2013', ["lquote"] = '\u2018', ["rquote"] = '\u2019',
        ["ldblquote"] = '\u201C', ["rdblquote"] = '\u201D', ["bullet"] = '\u2022',
        ["emspace"] = '\u2003', ["enspace"] = '\u2002', ["qmspace"] = '\u2005',
    };

    private sealed class FontEntry
    {
        public string Name = string.Empty;
        /// <summary>
        /// -1 means the entry has no \fcharset, which CodePage treats like charsets 0 and 1.
        /// </summary>
        public int Charset = -1;
    }

    /// <summary>Row properties from \trowd up to \row: the row format and one format per \cellx.</summary>
    private sealed class RowDefinition
    {
        /// <summary>
        /// Read by EndRow as the format of the finished row.
        /// </summary>
        public RowFormat Row = RowFormat.Default;
        /// <summary>
        /// One entry per \cellx, in order, with RightEdgeTwips set from that word's parameter.
        /// </summary>
        public readonly List<CellFormat> Cells = new();
        /// <summary>
        /// Collects \clvertal*, \clcbpat and border words until the next \cellx takes it.
        /// </summary>
        public CellFormat Pending = CellFormat.Default;
        /// <summary>
        /// Chosen by \clbrdrt/l/b/r and cleared by row or paragraph border words and by \cellx.
        /// </summary>
        public BorderSide Side;
    }

    /// <summary>
    /// The format state that '{' saves and '}' restores.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Defaults to Normal, so text in the outermost group goes to the body.
        /// </summary>
        public Destination Destination;
        public CharFormat Char = CharFormat.Default;
        /// <summary>
        /// -1 means no \f in force, so CurrentFont falls back to \deff.
        /// </summary>
        public int Font = -1;
        public ParagraphFormat Paragraph = ParagraphFormat.Default;
        public bool InTable;
        public int Itap;
        public TabAlignment TabAlignment;
        public TabLeader TabLeader;
        public int Uc = 1;
        /// <summary>
        /// Replaced, never edited in place, by \trowd. Other row words change this object itself.
        /// </summary>
        public RowDefinition Row = new();

        /// <summary>
        /// The copy is shallow, so it shares the RowDefinition object with the saved state. A
        /// \trleft or \cellx inside a nested group therefore changes the outer definition too,
        /// while a \trowd inside the group is undone at '}'.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();

        /// <summary>Nesting depth of the paragraph: 0 in the body, 1 in a table, 2 in a nested one.</summary>
        public int Depth => InTable ? Math.Max(1, Itap) : Itap;
    }

    /// <summary>A table being filled at one depth, with its finished cells and the open cell.</summary>
    private sealed class TableLevel(Table table)
    {
        /// <summary>
        /// The table object that was already added to its parent's block list when the level was
        /// opened.
        /// </summary>
        public readonly Table Table = table;
        /// <summary>
        /// Cells closed by \cell or \nestcell and not yet placed in a row.
        /// </summary>
        public List<TableCell> Cells = new();
        /// <summary>
        /// The cell whose block list receives paragraphs at this depth until the cell is closed.
        /// </summary>
        public TableCell Cell = new();
    }

    /// <summary>
    /// A new Parser holds one document and one pass over data.
    /// </summary>
    private sealed class Parser(byte[] data)
    {
        private readonly DocumentModel _document = new();
        private readonly Stack<State> _stack = new();
        private readonly Dictionary<int, FontEntry> _fonts = new();
        /// <summary>
        /// Entries in table order, so \cfN indexes this list directly. A null entry stands for an
        /// "auto" colour.
        /// </summary>
        private readonly List<uint?> _colors = new();
        /// <summary>
        /// Index i holds the table being filled at depth i + 1. Container trims and extends this
        /// list.
        /// </summary>
        private readonly List<TableLevel> _levels = new();
        /// <summary>
        /// Bytes gathered until a flush decodes them all together, so a double-byte character
        /// written as two \'xx escapes still decodes as one character.
        /// </summary>
        private readonly List<byte> _bytes = new();
        /// <summary>
        /// Decoded characters that are not yet in a run.
        /// </summary>
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Bytes of the font name being read, decoded at ';' with that font's own charset.
        /// </summary>
        private readonly List<byte> _fontName = new();
        private State _state = new();
        private Paragraph _paragraph = new();
        private FontEntry? _fontDefinition;
        /// <summary>
        /// Stays 1252 unless \ansicpg sets it. It applies to fonts with charset 0, 1 or none.
        /// </summary>
        private int _ansiCodePage = 1252;
        private int _defaultFont;
        /// <summary>
        /// Components of the colour-table entry being read, reset at each ';'.
        /// </summary>
        private int _red, _green, _blue;
        private bool _hasColor;
        private int _skip;
        /// <summary>
        /// Set by \* and consumed by the very next control word.
        /// </summary>
        private bool _ignorable;

        public DocumentModel Parse()
        {
            var lexer = new RtfLexer(data);
            while (lexer.Read(out var token))
            {
                switch (token.Type)
                {
                    case RtfTokenType.GroupStart:
                        // Flushing first gives the gathered text the format from before the group
                        // changes it.
                        FlushRun();
                        // Fallback skipping never crosses a group boundary, so an unfinished count
                        // is dropped here and at '}'.
                        _skip = 0;
                        _stack.Push(_state);
                        _state = _state.Copy();
                        break;
                    case RtfTokenType.GroupEnd:
                        FlushRun();
                        _skip = 0;
                        _ignorable = false;
                        // The closing brace of the outermost group ends the document.
                        if (_stack.Count <= 1) return Finish();
                        // Brings back the outer group's format and destination, which ends any
                        // Skip destination set inside the group.
                        _state = _stack.Pop();
                        break;
                    case RtfTokenType.ControlWord:
                        // A skipped control word, control symbol or hex byte each counts as one
                        // fallback character.
                        if (_skip > 0) _skip--;
                        else Word(token.Word!, token.HasParam, token.Param);
                        break;
                    case RtfTokenType.ControlSymbol:
                        if (_skip > 0) _skip--;
                        else Symbol((char)token.Value);
                        break;
                    case RtfTokenType.HexByte:
                        if (_skip > 0) _skip--;
                        else Bytes([token.Value]);
                        break;
                    case RtfTokenType.Text:
                        var skipped = Math.Min(_skip, token.Length);
                        _skip -= skipped;
                        Bytes(data.AsSpan(token.Start + skipped, token.Length - skipped));
                        break;
                }
            }
            return Finish();
        }

        /// <summary>
        /// Runs at the outermost '}' or at the end of the data.
        /// </summary>
        private DocumentModel Finish()
        {
            FlushRun();
            // A trailing \par has already added its paragraph, so no empty paragraph is added
            // here.
            if (_paragraph.Length > 0) EndParagraph(_state.Depth);
            // Depth 0 closes any tables that are still open, so the body is the last container.
            Container(0);
            return _document;
        }

        /// <summary>
        /// Plain bytes and decoded escapes land here. In the Skip destination they are dropped.
        /// </summary>
        private void Bytes(ReadOnlySpan<byte> bytes)
        {
            switch (_state.Destination)
            {
                case Destination.Normal:
                    _bytes.AddRange(bytes);
                    break;
                case Destination.FontTable:
                    foreach (var b in bytes)
                    {
                        // Everything up to ';' is the font name. A ';' with no open entry is
                        // ignored.
                        if (b != (byte)';') _fontName.Add(b);
                        else if (_fontDefinition is not null)
                        {
                            var encoding = RtfCodePages.FromCodePage(CodePage(_fontDefinition));
                            _fontDefinition.Name = encoding.GetString(CollectionsMarshal.AsSpan(_fontName)).Trim();
                            _fontName.Clear();
                        }
                    }
                    break;
                case Destination.ColorTable:
                    foreach (var b in bytes)
                    {
                        // Component words set the channels, and only ';' finishes an entry.
                        if (b != (byte)';') continue;
                        // An entry without components is "auto", the default colour.
                        _colors.Add(_hasColor ? 0xFF000000u | (uint)(_red << 16 | _green << 8 | _blue) : null);
                        _red = _green = _blue = 0;
                        _hasColor = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Escaped backslashes and braces go through Bytes, so they are decoded and flushed in
        /// order with the plain text around them. Symbols not listed are ignored.
        /// </summary>
        private void Symbol(char symbol)
        {
            if (_state.Destination == Destination.Skip) return;
            switch (symbol)
            {
                // A backslash followed by a line break acts as \par.
                case '\\' or '{' or '}': Bytes([(byte)symbol]); break;
                case '~': AddChar(DocumentChars.NoBreakSpace); break;
                case '_': AddChar('-'); break;
                // Marks only the next control word as ignorable.
                case '*': _ignorable = true; break;
                case '\r' or '\n': Word("par", false, 0); break;
            }
        }

        private void Word(string word, bool hasParam, int param)
        {
            if (_state.Destination == Destination.Skip) return;
            if (_ignorable)
            {
                // Cleared here so that the words after the first one are handled normally.
                _ignorable = false;
                // Nested-table row properties are the one ignorable destination this reader knows.
                if (word != "nesttableprops") { FlushRun(); _state.Destination = Destination.Skip; return; }
            }
            if (_state.Destination == Destination.Normal)
            {
                if (word == "u")
                {
                    AddChar((char)(param & 0xFFFF));
                    _skip = _state.Uc;
                    return;
                }
                if (CharacterWords.TryGetValue(word, out var character)) { AddChar(character); return; }
            }
            FlushRun();
            // Listed destinations hold no body text, so they are skipped even without \*.
            if (SkippedDestinations.Contains(word)) { _state.Destination = Destination.Skip; return; }

            // A bare word or a non-zero parameter turns a toggle on, so \b and \b1 turn bold on
            // and \b0 turns it off.
            var on = !hasParam || param != 0;
            // state is the current group's State object, so the assignments below change that
            // group only. row is read before the switch, so \trowd's new definition is not the one
            // edited here.
            var state = _state;
            var row = state.Row;
            switch (word)
            {
                // Header and tables.
                case "ansicpg": _ansiCodePage = param; break;
                // Used whenever no \f is in force in the group.
                case "deff": _defaultFont = param; break;
                case "uc": state.Uc = param; break;
                case "fonttbl": state.Destination = Destination.FontTable; break;
                case "colortbl": state.Destination = Destination.ColorTable; break;
                // This case comes before the plain "f" case. Inside the font table it starts a new
                // entry, and a repeated number replaces the earlier entry.
                case "f" when state.Destination == Destination.FontTable:
                    _fontDefinition = _fonts[param] = new FontEntry();
                    _fontName.Clear();
                    break;
                // Applies to the entry most recently opened by \f.
                case "fcharset" when _fontDefinition is not null: _fontDefinition.Charset = param; break;
                case "red": _red = param; _hasColor = true; break;
                case "green": _green = param; _hasColor = true; break;
                case "blue": _blue = param; _hasColor = true; break;

                // Page.
                case "paperw" or "pgwsxn": SetSection(_document.Section with { PageWidthTwips = param }); break;
                case "paperh" or "pghsxn": SetSection(_document.Section with { PageHeightTwips = param }); break;
                case "margl" or "marglsxn": SetSection(_document.Section with { MarginLeftTwips = param }); break;
                case "margr" or "margrsxn": SetSection(_document.Section with { MarginRightTwips = param }); break;
                case "margt" or "margtsxn": SetSection(_document.Section with { MarginTopTwips = param }); break;
                case "margb" or "margbsxn": SetSection(_document.Section with { MarginBottomTwips = param }); break;

                // Characters.
                case "plain": state.Char = CharFormat.Default; state.Font = -1; break;
                case "f": state.Font = param; break;
                // The parameter is in half-points, so \fs24 gives 12 pt. A bare \fs also gives 12.
                case "fs": state.Char = state.Char with { SizePt = hasParam ? param / 2.0 : 12 }; break;
                case "b": state.Char = state.Char with { Bold = on }; break;
                case "i": state.Char = state.Char with { Italic = on }; break;
                case "strike" or "striked": state.Char = state.Char with { Strikethrough = on }; break;
                case "caps": state.Char = state.Char with { AllCaps = on }; break;
                case "scaps": state.Char = state.Char with { SmallCaps = on }; break;
                case "ulnone": state.Char = state.Char with { Underline = false }; break;
                case "ul" or "uld" or "uldb" or "ulw" or "ulth" or "uldash" or "uldashd" or "uldashdd"
                    or "ulwave" or "ulhwave" or "ululdbwave" or "ulldash" or "ulthd" or "ulthdash":
                    state.Char = state.Char with { Underline = on };
                    break;
                // Index 0, an "auto" entry or an index beyond the table gives the default colour.
                case "cf": state.Char = state.Char with { Color = Color(param) ?? CharFormat.Default.Color }; break;
                case "highlight" or "chcbpat" or "cb": state.Char = state.Char with { Highlight = Color(param) }; break;

                // Paragraphs.
                case "par": EndParagraph(state.Depth); break;
                // A \sect that follows \par adds no empty paragraph.
                case "sect": if (_paragraph.Length > 0) EndParagraph(state.Depth); break;
                // Also resets table membership, so the next paragraph goes to the body unless
                // \intbl or \itap follows.
                case "pard":
                    state.Paragraph = ParagraphFormat.Default;
                    state.InTable = false;
                    state.Itap = 0;
                    state.TabAlignment = TabAlignment.Left;
                    state.TabLeader = TabLeader.None;
                    break;
                case "intbl": state.InTable = true; break;
                case "itap": state.Itap = param; break;
                case "ql": SetParagraph(state.Paragraph with { Alignment = ParagraphAlignment.Left }); break;
                case "qc": SetParagraph(state.Paragraph with { Alignment = ParagraphAlignment.Center }); break;
                case "qr": SetParagraph(state.Paragraph with { Alignment = ParagraphAlignment.Right }); break;
                case "qj": SetParagraph(state.Paragraph with { Alignment = ParagraphAlignment.Justify }); break;
                case "li" or "lin": SetParagraph(state.Paragraph with { IndentLeftTwips = param }); break;
                case "ri" or "rin": SetParagraph(state.Paragraph with { IndentRightTwips = param }); break;
                case "fi": SetParagraph(state.Paragraph with { IndentFirstLineTwips = param }); break;
                case "sb": SetParagraph(state.Paragraph with { SpaceBeforeTwips = param }); break;
                case "sa": SetParagraph(state.Paragraph with { SpaceAfterTwips = param }); break;
                case "sl": SetParagraph(state.Paragraph with { LineSpacingTwips = param }); break;
                // \slmult1 marks the \sl value as a multiple; any other value clears the mark.
                case "slmult": SetParagraph(state.Paragraph with { LineSpacingMultiple = param == 1 }); break;
                case "keepn": SetParagraph(state.Paragraph with { KeepWithNext = true }); break;
                case "keep": SetParagraph(state.Paragraph with { KeepTogether = true }); break;
                case "widctlpar": SetParagraph(state.Paragraph with { WidowControl = true }); break;
                case "nowidctlpar": SetParagraph(state.Paragraph with { WidowControl = false }); break;
                // Alignment and leader wait for the next \tx or \tb, which uses them and resets
                // them.
                case "tqc": state.TabAlignment = TabAlignment.Center; break;
                case "tqr": state.TabAlignment = TabAlignment.Right; break;
                case "tqdec": state.TabAlignment = TabAlignment.Decimal; break;
                case "tldot": state.TabLeader = TabLeader.Dots; break;
                case "tlul" or "tlth": state.TabLeader = TabLeader.Underline; break;
                case "tx" or "tb":
                    SetParagraph(state.Paragraph with
                    {
                        TabStops = [.. state.Paragraph.TabStops, new TabStop(param, state.TabAlignment, state.TabLeader)]
                    });
                    state.TabAlignment = TabAlignment.Left;
                    state.TabLeader = TabLeader.None;
                    break;

                // Table rows and cells.
                case "trowd": state.Row = new RowDefinition(); break;
                case "trleft": row.Row = row.Row with { LeftTwips = param }; break;
                case "trgaph": row.Row = row.Row with { CellPaddingTwips = param }; break;
                // The sign is dropped, so \trrh-300 gives 300.
                case "trrh": row.Row = row.Row with { HeightTwips = Math.Abs(param) }; break;
                // Pending properties belong to the cell that the next \cellx defines.
                case "clvertalt": row.Pending = row.Pending with { VerticalAlignment = CellVerticalAlignment.Top }; break;
                case "clvertalc": row.Pending = row.Pending with { VerticalAlignment = CellVerticalAlignment.Center }; break;
                case "clvertalb": row.Pending = row.Pending with { VerticalAlignment = CellVerticalAlignment.Bottom }; break;
                case "clcbpat": row.Pending = row.Pending with { Shading = Color(param) }; break;
                case "clbrdrt": row.Side = BorderSide.Top; break;
                case "clbrdrl": row.Side = BorderSide.Left; break;
                case "clbrdrb": row.Side = BorderSide.Bottom; break;
                case "clbrdrr": row.Side = BorderSide.Right; break;
                // Row and paragraph borders have no place in the model.
                case "trbrdrt" or "trbrdrl" or "trbrdrb" or "trbrdrr" or "trbrdrh" or "trbrdrv"
                    or "brdrt" or "brdrl" or "brdrb" or "brdrr" or "brdrbtw" or "brdrbar" or "box":
                    row.Side = BorderSide.None;
                    break;
                case "brdrw": SetBorder(row, border => border with { WidthTwips = param }); break;
                case "brdrcf": SetBorder(row, border => border with { Color = Color(param) ?? 0xFF000000 }); break;
                case "brdrnone" or "brdrnil" or "brdrtbl": SetBorder(row, border => border with { Style = BorderStyle.None }); break;
                // Cases are tried in order, so this only catches \brdr* words not matched above,
                // such as \brdrs or \brdrdb, and sets them to Single.
                case var style when style.StartsWith("brdr", StringComparison.Ordinal):
                    SetBorder(row, border => border with { Style = BorderStyle.Single });
                    break;
                // The right edge is the \cellx value as written, measured from the left margin.
                case "cellx":
                    row.Cells.Add(row.Pending with { RightEdgeTwips = param });
                    row.Pending = CellFormat.Default;
                    row.Side = BorderSide.None;
                    break;
                // The depth is at least 1, so \cell in a paragraph without \intbl still ends a
                // table cell. The paragraph is added before the cell closes.
                case "cell": EndParagraph(Math.Max(1, state.Depth)); EndCell(Math.Max(1, state.Depth)); break;
                case "nestcell": EndParagraph(Math.Max(2, state.Depth)); EndCell(Math.Max(2, state.Depth)); break;
                // Always depth 1, so Container closes any nested tables still open before the
                // top-level row ends.
                case "row": EndRow(1); break;
                // At least depth 2, matching \nestcell.
                case "nestrow": EndRow(Math.Max(2, state.Depth)); break;
            }
        }

        private void SetSection(SectionFormat section) => _document.Section = section;

        private void SetParagraph(ParagraphFormat format) => _state.Paragraph = format;

        /// <summary>
        /// Changes only the side chosen by Side. With None the pending cell stays as it was.
        /// </summary>
        private static void SetBorder(RowDefinition row, Func<Border, Border> change)
        {
            var cell = row.Pending;
            row.Pending = row.Side switch
            {
                BorderSide.Top => cell with { BorderTop = change(cell.BorderTop) },
                BorderSide.Left => cell with { BorderLeft = change(cell.BorderLeft) },
                BorderSide.Bottom => cell with { BorderBottom = change(cell.BorderBottom) },
                BorderSide.Right => cell with { BorderRight = change(cell.BorderRight) },
                _ => cell,
            };
        }

        /// <summary>Colour table entry; index 0, "auto" entries and missing ones give null.</summary>
        private uint? Color(int index) => index >= 0 && index < _colors.Count ? _colors[index] : null;

        /// <summary>Charsets 0 (ANSI) and 1 (default), and fonts without one, use \ansicpg.</summary>
        private int CodePage(FontEntry? font) =>
            font is null || font.Charset is < 0 or 0 or 1 ? _ansiCodePage : RtfCodePages.CharsetToCodePage(font.Charset);

        /// <summary>
        /// Falls back to \deff when Font is -1. An unknown font number gives null, and then
        /// \ansicpg applies.
        /// </summary>
        private FontEntry? CurrentFont() => _fonts.GetValueOrDefault(_state.Font >= 0 ? _state.Font : _defaultFont);

        /// <summary>
        /// Outside the Normal destination the character is dropped. Pending bytes are decoded
        /// first, so the text keeps its order.
        /// </summary>
        private void AddChar(char character)
        {
            if (_state.Destination != Destination.Normal) return;
            FlushBytes();
            _text.Append(character);
        }

        private void FlushBytes()
        {
            if (_bytes.Count == 0) return;
            // Decodes with the current font's charset. For example, a font with \fcharset204
            // decodes through code page 1251.
            _text.Append(RtfCodePages.FromCodePage(CodePage(CurrentFont())).GetString(CollectionsMarshal.AsSpan(_bytes)));
            _bytes.Clear();
        }

        /// <summary>Adds the text gathered so far to the paragraph in the current format.</summary>
        private void FlushRun()
        {
            FlushBytes();
            if (_text.Length == 0) return;
            // Paragraph.Append merges this text with the last run when the formats are equal.
            _paragraph.Append(_text.ToString(), CurrentFormat());
            _text.Clear();
        }

        /// <summary>
        /// A font with a non-empty name sets FontFamily; otherwise the group's format is used
        /// unchanged.
        /// </summary>
        private CharFormat CurrentFormat() => CurrentFont() is { Name.Length: > 0 } font
            ? _state.Char with { FontFamily = font.Name }
            : _state.Char;

        private void EndParagraph(int depth)
        {
            FlushRun();
            // An empty paragraph keeps the format its text would take.
            if (_paragraph.Length == 0) _paragraph.Append(string.Empty, CurrentFormat());
            // Taken when the paragraph ends, so a \qc that comes after the text still sets the
            // whole paragraph.
            _paragraph.Format = _state.Paragraph;
            // Container may open the tables the depth needs, or close deeper ones, before the
            // paragraph is added.
            Container(depth).Add(_paragraph);
            _paragraph = new Paragraph();
        }

        /// <summary>
        /// The cell's paragraphs are already in its block list. Here the cell joins the finished
        /// list, and a new open cell takes its place.
        /// </summary>
        private void EndCell(int depth)
        {
            Container(depth);
            var level = _levels[depth - 1];
            level.Cells.Add(level.Cell);
            level.Cell = new TableCell();
        }

        /// <summary>
        /// Pairs the finished cells with the row definition in force. Extra \cellx entries without
        /// a cell are ignored.
        /// </summary>
        private void EndRow(int depth)
        {
            Container(depth);
            var level = _levels[depth - 1];
            var definition = _state.Row;
            var row = new TableRow { Format = definition.Row };
            // Starts at \trleft. With \trleft0, \cellx3000, \cellx6000 and three cells, the third
            // cell gets 6000 + 1440 = 7440.
            var edge = definition.Row.LeftTwips;
            for (var index = 0; index < level.Cells.Count; index++)
            {
                // A cell without its own \cellx gets an inch past the previous edge.
                var format = index < definition.Cells.Count
                    ? definition.Cells[index]
                    : CellFormat.Default with { RightEdgeTwips = edge + 1440 };
                edge = format.RightEdgeTwips;
                level.Cells[index].Format = format;
                row.Cells.Add(level.Cells[index]);
            }
            // The row is added to the table that was already placed in its container. The list is
            // replaced rather than cleared, because the row keeps those cell objects.
            level.Table.Rows.Add(row);
            level.Cells = new List<TableCell>();
        }

        /// <summary>
        /// The block list at a depth: the body at 0, otherwise the open cell of the table at that
        /// depth. Tables deeper than that are closed; missing ones are opened in their parent.
        /// </summary>
        private List<Block> Container(int depth)
        {
            while (_levels.Count > depth) _levels.RemoveAt(_levels.Count - 1);
            // For example, an \itap2 paragraph with no table open creates one table in the body
            // and a second in that table's open cell.
            while (_levels.Count < depth)
            {
                var table = new Table();
                (_levels.Count == 0 ? _document.Blocks : _levels[^1].Cell.Blocks).Add(table);
                _levels.Add(new TableLevel(table));
            }
            return depth == 0 ? _document.Blocks : _levels[depth - 1].Cell.Blocks;
        }
    }
}
