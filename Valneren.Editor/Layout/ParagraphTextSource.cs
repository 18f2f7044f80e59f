/*
 * Builds a display copy of one paragraph's text, upper-casing runs marked all-caps or small-caps,
 * and records where each run starts and what formatting it uses. The line formatter then calls
 * GetTextRun at successive offsets. Each call returns one of three things: characters up to the
 * end of the containing run or the next page or line break, a one-character end-of-line run for a
 * break, or the end of the paragraph once past the text. Runs are only upper-cased when that keeps
 * their length, so offsets in the display copy match offsets in Text.
 */
using System.Globalization;
using System.Windows.Media.TextFormatting;
using Valneren.Editor.Model;
using TextRun = System.Windows.Media.TextFormatting.TextRun;

namespace Valneren.Editor.Layout;

/// <summary>
/// Feeds WPF's line formatter one paragraph: its raw text, split into format runs
/// (case transformations applied), with page and line breaks surfaced as the
/// "end of line" markers and the text's end as the "end of paragraph" marker the formatter expects.
/// </summary>
internal sealed class ParagraphTextSource : TextSource
{
    private readonly Paragraph _paragraph;
    private readonly string _display; // the text the user sees (case transforms applied)
    private readonly int[] _starts; // display offset where each run begins
    /// <summary>
    /// Formatting for each run, parallel to _starts and indexed by the same run number.
    /// </summary>
    private readonly TextRunProperties[] _properties;

    public ParagraphTextSource(Paragraph paragraph)
    {
        _paragraph = paragraph;
        Text = paragraph.Text;

        _starts = new int[paragraph.Runs.Count];
        _properties = new TextRunProperties[paragraph.Runs.Count];
        var display = Text.ToCharArray();
        var start = 0;
        for (var i = 0; i < paragraph.Runs.Count; i++)
        {
            var run = paragraph.Runs[i];
            _starts[i] = start;
            _properties[i] = EditorTextRunProperties.Get(run.Format);
            if (run.Format.AllCaps || run.Format.SmallCaps)
            {
                var upper = run.Text.ToUpper(CultureInfo.CurrentUICulture);
                // Upper-casing in some cultures changes the length. Such a run keeps its original
                // case so that later run starts and all offsets stay aligned with Text.
                if (upper.Length == run.Text.Length)
                    upper.CopyTo(0, display, start, upper.Length);
            }
            start += run.Text.Length;
        }
        _display = new string(display);
    }

    public string Text { get; }

    public Paragraph Paragraph => _paragraph;

    /// <summary>Formatting applied to the next text typed into an empty paragraph.</summary>
    public CharFormat DefaultFormat =>
        _paragraph.Runs.Count > 0 ? _paragraph.Runs[0].Format : CharFormat.Default;

    /// <summary>True when text up to <paramref name="end"/> ends with a page break.</summary>
    public bool EndsWithPageBreak(int end) =>
        end > 0 && end <= Text.Length && Text[end - 1] == DocumentChars.PageBreak;

    public override TextRun GetTextRun(int textSourceCharacterIndex)
    {
        // Any index at or past the end gives the paragraph end, which also covers an empty
        // paragraph.
        if (textSourceCharacterIndex >= _display.Length)
            return new TextEndOfParagraph(1);

        var ch = _display[textSourceCharacterIndex];
        // A break is consumed as its own one-character end-of-line run, so the formatter's next
        // call starts just after it.
        if (ch == DocumentChars.PageBreak || ch == DocumentChars.LineBreak)
            return new TextEndOfLine(1);

        var run = RunIndexAt(textSourceCharacterIndex);
        var runEnd = run + 1 < _starts.Length ? _starts[run + 1] : _display.Length;
        var end = runEnd;
        // Stops the text run before the first break inside this run, so the break is reported by
        // the next call. Example: a run covering 0–9 with a line break at 4, called at 0, returns
        // characters 0–3, and the call at 4 returns the end-of-line.
        for (var i = textSourceCharacterIndex; i < runEnd; i++)
        {
            var c = _display[i];
            if (c == DocumentChars.PageBreak || c == DocumentChars.LineBreak)
            {
                end = i;
                break;
            }
        }
        // Guards against an empty span, which would otherwise be handed back as a zero-length
        // character run.
        if (end <= textSourceCharacterIndex)
            return new TextEndOfLine(1);

        return new TextCharacters(_display, textSourceCharacterIndex,
            end - textSourceCharacterIndex, _properties[run]);
    }

    /// <summary>
    /// Scans backward and returns the last run whose start is at or before index, so zero-length
    /// runs sharing a start give way to the later one. Example: starts [0, 3, 3, 7] at index 3 give
    /// run 2. Returns 0 if nothing matches.
    /// </summary>
    private int RunIndexAt(int index)
    {
        for (var i = _starts.Length - 1; i >= 0; i--)
        {
            if (index >= _starts[i])
                return i;
        }
        return 0;
    }

    /// <summary>
    /// Reports no preceding text, so the formatter gets no context from before the requested limit.
    /// </summary>
    public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit) =>
        new(0, new CultureSpecificCharacterBufferRange(
            CultureInfo.CurrentUICulture, CharacterBufferRange.Empty));

    /// <summary>
    /// Text-effect indices equal source indices because the display copy keeps Text's offsets.
    /// </summary>
    public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex) =>
        textSourceCharacterIndex;
}
