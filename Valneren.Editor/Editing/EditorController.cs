/*
 * Holds a document model, a flat numbered outline of its paragraphs, and a caret and anchor pair,
 * and turns editing commands into changes to the model. Each change first saves a cloned snapshot
 * through PushUndo. It then edits paragraphs by their outline index and calls Rebuild whenever
 * paragraphs are added or removed. Finally it places the caret by clamping it to the new outline
 * and raises Changed. Positions are a paragraph index plus an offset, so they are only valid
 * against the outline they were taken from. Paragraphs with different owners, such as the body
 * list and a table cell's block list, are never merged. A run of single typed characters shares
 * one snapshot.
 */
using Valneren.Editor.Model;

namespace Valneren.Editor.Editing;

/// <summary>
/// The edit engine behind the surface: caret, selection, typing, deletion and
/// formatting.
/// <para>
/// Undo is snapshot based: before each change a deep copy of the document is
/// stashed, and redo keeps a second stack of such copies.
/// </para>
/// </summary>
public sealed class EditorController
{
    /// <summary>
    /// Maximum number of undo snapshots kept; PushUndo drops the oldest ones beyond it.
    /// </summary>
    private const int UndoLimit = 100;

    /// <summary>
    /// Each snapshot records the state before a change, with the newest on top. Undo fills _redo,
    /// and PushUndo clears it on every new edit.
    /// </summary>
    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();
    private DocumentModel _document;
    /// <summary>
    /// Replaced by Rebuild or Restore after structural changes; paragraph indices taken from an
    /// older outline must not be reused.
    /// </summary>
    private DocumentOutline _outline;

    public EditorController(DocumentModel document)
    {
        _document = document;
        // Runs before the outline is built, so position (0, 0) always names a real paragraph.
        EnsureNotEmpty(document);
        _outline = new DocumentOutline(document);
    }

    private static void EnsureNotEmpty(DocumentModel document)
    {
        if (!document.EnumerateParagraphs().Any())
        {
            document.Blocks.Add(new Paragraph());
        }
    }

    public event EventHandler? Changed;

    public DocumentModel Document => _document;

    public DocumentOutline Outline => _outline;

    public DocumentPosition Caret { get; private set; }

    public DocumentPosition Anchor { get; private set; }

    public bool HasSelection => Anchor != Caret;

    /// <summary>
    /// The anchor may sit after the caret when selecting backwards; these two return the pair in
    /// document order.
    /// </summary>
    public DocumentPosition SelectionStart => Anchor <= Caret ? Anchor : Caret;

    public DocumentPosition SelectionEnd => Anchor <= Caret ? Caret : Anchor;

    public void MoveTo(DocumentPosition position, bool extend = false)
    {
        // The clamp keeps a position past the end of a paragraph or document inside the outline.
        // Without extend, the selection collapses onto the caret.
        Caret = _outline.Clamp(position);
        if (!extend)
        {
            Anchor = Caret;
        }

        // Any caret move ends the typing run, so the next character starts a fresh undo step, and
        // drops the pending format, so the next character takes the format of the text it lands
        // in.
        _typingRun = false;
        PendingCharFormat = null;
    }

    private const string ManualField = "[[___]]"; // the canonical filler, three underscores

    /// <summary>
    /// A click inside a manual operator filler selects the whole filler, not the
    /// single character that was hit, so it is deleted or restyled as one piece.
    /// A click elsewhere leaves the selection alone. Returns whether a filler was
    /// under the click.
    /// </summary>
    public bool SelectManualFieldAt(DocumentPosition position)
    {
        position = _outline.Clamp(position);
        var text = _outline[position.Paragraph].Text;
        // Checks every filler in the paragraph. The test includes both ends, so a click just after
        // the closing brackets also counts. For example, with the text "ab[[___]]" the filler
        // starts at 2, and offsets 2 through 9 all select 2 to 9.
        var start = text.IndexOf(ManualField, StringComparison.Ordinal);
        while (start >= 0)
        {
            if (position.Offset >= start && position.Offset <= start + ManualField.Length)
            {
                Anchor = new DocumentPosition(position.Paragraph, start);
                Caret = new DocumentPosition(position.Paragraph, start + ManualField.Length);
                _typingRun = false;
                PendingCharFormat = null;
                return true;
            }

            // The search resumes after the whole filler, so overlapping matches are not
            // considered.
            start = text.IndexOf(ManualField, start + ManualField.Length, StringComparison.Ordinal);
        }

        return false;
    }

    public void MoveByCharacter(int direction, bool extend)
    {
        var target = Caret;
        if (direction < 0)
        {
            // Backward movement steps within the paragraph, or to the end of the previous
            // paragraph; at (0, 0) the target stays put.
            if (target.Offset > 0)
            {
                target = target with { Offset = target.Offset - 1 };
            }
            else if (target.Paragraph > 0)
            {
                target = new DocumentPosition(target.Paragraph - 1, _outline[target.Paragraph - 1].Length);
            }
        }
        else if (target.Offset < _outline[target.Paragraph].Length)
        {
            target = target with { Offset = target.Offset + 1 };
        }
        else if (target.Paragraph < _outline.Count - 1)
        {
            target = new DocumentPosition(target.Paragraph + 1, 0);
        }

        MoveTo(target, extend);
    }

    /// <summary>
    /// Moves to the first position of the next table cell, or past the cell's
    /// structure. Returns false outside a table, so the caller can let Tab fall
    /// through to its ordinary behaviour.
    /// </summary>
    public bool MoveToCell(bool backward)
    {
        var current = Caret.Paragraph;
        var owner = _outline.OwnerOf(current);
        // A paragraph whose owner is the body block list is outside any table.
        if (ReferenceEquals(owner, _document.Blocks))
        {
            return false;
        }

        var step = backward ? -1 : 1;
        var target = current + step;
        // Skips the remaining paragraphs of the current cell, which share its owner list. The
        // first paragraph with a different owner is either a neighbouring cell or the body
        // paragraph beyond the table.
        while (target >= 0 && target < _outline.Count && ReferenceEquals(_outline.OwnerOf(target), owner))
        {
            target += step;
        }

        // At the edge of the outline the caret is not moved and the caller gets false.
        if (target < 0 || target >= _outline.Count)
        {
            return false;
        }

        if (backward && !ReferenceEquals(_outline.OwnerOf(target), _document.Blocks))
        {
            // Walking backward lands on the cell's last paragraph; go on to its
            // first paragraph. The body paragraph before the table is kept as is.
            var cell = _outline.OwnerOf(target);
            while (target > 0 && ReferenceEquals(_outline.OwnerOf(target - 1), cell))
            {
                target--;
            }
        }

        MoveTo(new DocumentPosition(target, 0));
        return true;
    }

    public void MoveToLineEdge(bool toStart, bool extend)
    {
        // Moves to offset 0 or to the paragraph's length; the paragraph index is kept.
        var position = Caret with { Offset = toStart ? 0 : _outline[Caret.Paragraph].Length };
        MoveTo(position, extend);
    }

    public void SelectAll()
    {
        Anchor = new DocumentPosition(0, 0);
        Caret = _outline.End;
        _typingRun = false;
        PendingCharFormat = null;
    }

    /// <summary>
    /// A caret-side character formatting that has no text to attach to yet. It lasts
    /// until the caret is moved, so a reader can switch to italic, type, and switch back.
    /// </summary>
    public CharFormat? PendingCharFormat { get; private set; }

    /// <summary>The formatting a new character would get at the caret.</summary>
    public CharFormat CurrentCharFormat => PendingCharFormat ?? _outline[SelectionStart.Paragraph].FormatAt(SelectionStart.Offset);

    public ParagraphFormat CurrentParagraphFormat => _outline[Caret.Paragraph].Format;

    public void ApplyCharFormat(Func<CharFormat, CharFormat> transform)
    {
        if (!HasSelection)
        {
            // With nothing selected, the transform is applied to the format a new character would
            // get and stored as pending. No undo step is taken.
            PendingCharFormat = transform(CurrentCharFormat);
            return;
        }

        PushUndo(coalesce: false);
        _typingRun = false;
        var start = SelectionStart;
        var end = SelectionEnd;
        // Each covered paragraph gets its own range. The first paragraph starts at the selection
        // offset, the last ends at it, and the ones between are covered in full.
        for (var index = start.Paragraph; index <= end.Paragraph; index++)
        {
            var from = index == start.Paragraph ? start.Offset : 0;
            var to = index == end.Paragraph ? end.Offset : _outline[index].Length;
            _outline[index].ApplyCharFormat(from, to - from, transform);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyParagraphFormat(Func<ParagraphFormat, ParagraphFormat> transform)
    {
        // An undo step is always taken, even without a selection; the caret's paragraph is then
        // the single paragraph in the range.
        PushUndo(coalesce: false);
        _typingRun = false;
        for (var index = SelectionStart.Paragraph; index <= SelectionEnd.Paragraph; index++)
        {
            _outline[index].Format = transform(_outline[index].Format);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies a structural edit (tables) and keeps the editor consistent with the
    /// restructured document afterwards.
    /// </summary>
    public void Edit(Action<DocumentModel> mutate)
    {
        PushUndo(coalesce: false);
        _typingRun = false;
        mutate(_document);
        // The mutation may have removed every paragraph. Restoring one and rebuilding lets the
        // following clamps bring the old caret and anchor back into range.
        EnsureNotEmpty(_document);
        Rebuild();
        Caret = _outline.Clamp(Caret);
        Anchor = _outline.Clamp(Anchor);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ApplySectionFormat(Func<SectionFormat, SectionFormat> transform)
    {
        PushUndo(coalesce: false);
        _typingRun = false;
        var before = _document.Section;
        var after = transform(before);
        // Tables are rescaled from the old content width to the new one before the new section is
        // stored, so both widths are still available.
        TableFitting.Rescale(_document, before.ContentWidthTwips, after.ContentWidthTwips);
        _document.Section = after;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A typed character replaces any selection, formats like the text it lands
    /// in (or like the pending overlay), and a run of them lands as one undo step
    /// rather than one per character.
    /// </summary>
    public void InsertText(string text)
    {
        if (text.Length == 0)
        {
            return;
        }

        // Only single characters typed without a selection join a run. Pasted text or a replaced
        // selection always takes its own snapshot and ends the run.
        var singleKeystroke = text.Length == 1 && !HasSelection;
        PushUndo(coalesce: singleKeystroke && _typingRun);
        _typingRun = singleKeystroke;
        DeleteSelectionCore();

        var paragraph = _outline[Caret.Paragraph];
        var offsetBefore = Caret.Offset;
        paragraph.ReplaceRange(offsetBefore, 0, text);
        // Text is reformatted only when a pending format exists; otherwise it keeps whatever
        // formatting ReplaceRange gives it.
        var format = PendingCharFormat;
        if (format is not null)
        {
            paragraph.ApplyCharFormat(offsetBefore, text.Length, _ => format);
        }

        MoveToAfterEdit(Caret with { Offset = offsetBefore + text.Length });
        // The pending format is kept, so further typing continues in the same format until the
        // caret moves.
        PendingCharFormat = format;
    }

    public void SplitParagraph()
    {
        PushUndo(coalesce: false);
        DeleteSelectionCore();

        var paragraphIndex = Caret.Paragraph;
        var paragraph = _outline[paragraphIndex];
        var owner = _outline.OwnerOf(paragraphIndex);

        var tail = new Paragraph { Format = paragraph.Format };
        var offset = Caret.Offset;
        var text = paragraph.Text;
        // Splitting at the end of a paragraph skips the copy, and the new paragraph starts empty
        // with the same paragraph format and, in an empty run, the character format at the caret.
        tail.Append(string.Empty, paragraph.FormatAt(offset));
        if (offset < text.Length)
        {
            // Move the text after the caret into the new paragraph as runs.
            var runStart = 0;
            foreach (var run in paragraph.Runs)
            {
                var runEnd = runStart + run.Text.Length;
                if (runEnd > offset)
                {
                    // Runs that end at or before the caret are skipped. The run that straddles it
                    // contributes only the part after the caret, and later runs are copied whole.
                    // For example, runs "ab" and "cde" with the caret at 3 give a tail of "de".
                    var from = Math.Max(0, offset - runStart);
                    tail.Append(run.Text[from..], run.Format);
                }

                runStart = runEnd;
            }

            // The copied text is removed from the original, which now ends at the caret.
            paragraph.ReplaceRange(offset, text.Length - offset, string.Empty);
        }

        // The tail goes right after the original in the same owner, so a split inside a table cell
        // stays in that cell.
        owner.Insert(owner.IndexOf(paragraph) + 1, tail);
        Rebuild();
        MoveToAfterEdit(new DocumentPosition(_outline.IndexOf(tail), 0));
    }

    /// <summary>
    /// Inserts a two-column table below the caret's block-level paragraph and
    /// leaves the caret in its first cell. Refused inside a table so the edit
    /// stays one level deep.
    /// </summary>
    public bool InsertTwoColumns()
    {
        var paragraphIndex = Caret.Paragraph;
        var owner = _outline.OwnerOf(paragraphIndex);
        // Only body-level paragraphs may receive a table.
        if (!ReferenceEquals(owner, _document.Blocks))
        {
            return false;
        }

        PushUndo(coalesce: false);
        _typingRun = false;

        // Holds the full content width. Each cell's right edge is width * column / 2: half the
        // width for column 1 and the full width for column 2.
        var contentWidth = _document.Section.ContentWidthTwips;
        var row = new TableRow { Format = RowFormat.Default with { CellPaddingTwips = 108 } };
        for (var column = 1; column <= 2; column++)
        {
            // Explicit edge positions: column 2 ends exactly at the right margin,
            // column 1 at half the content width.
            var cell = new TableCell { Format = CellFormat.Default with { RightEdgeTwips = contentWidth * column / 2 } };
            cell.Blocks.Add(new Paragraph());
            row.Cells.Add(cell);
        }

        var table = new Table();
        table.Rows.Add(row);
        var index = owner.IndexOf(_outline[paragraphIndex]) + 1;
        owner.Insert(index, table);
        // Guarantees a paragraph right after the new table, so the caret can still reach text
        // below it when the table would otherwise end the document or touch another table.
        if (index + 1 >= owner.Count || owner[index + 1] is Table)
        {
            owner.Insert(index + 1, new Paragraph());
        }

        Rebuild();
        // Places the caret in the first paragraph of the first cell, found by reference in the
        // rebuilt outline.
        MoveToAfterEdit(new DocumentPosition(_outline.IndexOf(row.Cells[0].Blocks.OfType<Paragraph>().First()), 0));
        return true;
    }

    public void DeleteBackward()
    {
        if (HasSelection)
        {
            DeleteSelection();
            return;
        }

        var position = Caret;
        // Nothing precedes (0, 0), so no undo step is taken there.
        if (position.Paragraph == 0 && position.Offset == 0)
        {
            return;
        }

        PushUndo(coalesce: false);
        if (Caret.Offset > 0)
        {
            _outline[Caret.Paragraph].ReplaceRange(Caret.Offset - 1, 1, string.Empty);
            MoveToAfterEdit(Caret with { Offset = Caret.Offset - 1 });
        }
        else
        {
            // At offset 0 the paragraph joins the previous one, or the caret only crosses into it
            // when the two have different owners.
            MergeWithPrevious();
        }
    }

    public void DeleteForward()
    {
        if (HasSelection)
        {
            DeleteSelection();
            return;
        }

        var paragraph = _outline[Caret.Paragraph];
        if (Caret.Offset < paragraph.Length)
        {
            PushUndo(coalesce: false);
            paragraph.ReplaceRange(Caret.Offset, 1, string.Empty);
            MoveToAfterEdit(Caret);
            return;
        }

        // At the end of the last paragraph there is nothing to delete.
        if (Caret.Paragraph >= _outline.Count - 1)
        {
            return;
        }

        PushUndo(coalesce: false);
        var joinPoint = Caret;
        // The caret is moved into the next paragraph so MergeWithPrevious can pull that paragraph
        // onto the current one. The caret is then returned to the old join point, which is still
        // the same index and offset after the merge.
        Caret = new DocumentPosition(Caret.Paragraph + 1, 0);
        MergeWithPrevious();
        MoveToAfterEdit(joinPoint);
    }

    public void DeleteSelection()
    {
        if (!HasSelection)
        {
            return;
        }

        PushUndo(coalesce: false);
        DeleteSelectionCore();
        MoveToAfterEdit(Caret);
    }

    /// <summary>The selected text with line breaks: for the clipboard.</summary>
    public string SelectedText()
    {
        if (!HasSelection)
        {
            return string.Empty;
        }

        var start = SelectionStart;
        var end = SelectionEnd;
        // Within one paragraph the result is a plain substring. Across paragraphs it has the
        // head's tail, the whole middle paragraphs and the last paragraph's head, joined with
        // Environment.NewLine.
        if (start.Paragraph == end.Paragraph)
        {
            var single = _outline[start.Paragraph].Text;
            return single[start.Offset..end.Offset];
        }

        var lines = new List<string> { _outline[start.Paragraph].Text[start.Offset..] };
        for (var index = start.Paragraph + 1; index < end.Paragraph; index++)
        {
            lines.Add(_outline[index].Text);
        }

        lines.Add(_outline[end.Paragraph].Text[..end.Offset]);
        return string.Join(Environment.NewLine, lines);
    }

    private void DeleteSelectionCore()
    {
        if (!HasSelection)
        {
            return;
        }

        var start = SelectionStart;
        var end = SelectionEnd;
        // Leaves the caret collapsed at the selection start. The caller is responsible for the
        // undo step and for raising Changed.
        if (start.Paragraph == end.Paragraph)
        {
            _outline[start.Paragraph].ReplaceRange(start.Offset, end.Offset - start.Offset, string.Empty);
        }
        else
        {
            var first = _outline[start.Paragraph];
            var last = _outline[end.Paragraph];
            // The first paragraph loses everything after the start, the last loses everything
            // before the end, and the paragraphs between are removed from their owners by
            // reference.
            first.ReplaceRange(start.Offset, first.Length - start.Offset, string.Empty);
            last.ReplaceRange(0, end.Offset, string.Empty);
            for (var index = end.Paragraph - 1; index > start.Paragraph; index--)
            {
                _outline.OwnerOf(index).Remove(_outline[index]);
            }

            Caret = start;
            Anchor = start;
            // After rebuilding, the trimmed last paragraph sits at start.Paragraph + 1. MergeAt
            // joins the two only if they share an owner.
            Rebuild();
            MergeAt(start.Paragraph);
            return;
        }

        Caret = start;
        Anchor = start;
    }

    private void MergeWithPrevious()
    {
        var index = Caret.Paragraph;
        if (index == 0)
        {
            return;
        }

        var previous = _outline[index - 1];
        var current = _outline[index];
        // With different owners, such as a cell boundary or a table edge, the text is left as is
        // and the caret only moves to the end of the previous paragraph.
        if (!ReferenceEquals(_outline.OwnerOf(index - 1), _outline.OwnerOf(index)))
        {
            // Never merge across a structure boundary.
            MoveToAfterEdit(new DocumentPosition(index - 1, previous.Length));
            return;
        }

        // The caret lands at the join point, for example at 5 when "World" is appended to "Hello".
        var joinOffset = previous.Length;
        foreach (var run in current.Runs)
        {
            previous.Append(run.Text, run.Format);
        }

        _outline.OwnerOf(index).Remove(current);
        Rebuild();
        MoveToAfterEdit(new DocumentPosition(index - 1, joinOffset));
    }

    private void MergeAt(int index)
    {
        // MergeAt works like MergeWithPrevious but leaves the caret alone, and silently does
        // nothing at the last paragraph or across owners.
        if (index + 1 >= _outline.Count)
        {
            return;
        }

        if (!ReferenceEquals(_outline.OwnerOf(index), _outline.OwnerOf(index + 1)))
        {
            return;
        }

        var first = _outline[index];
        var second = _outline[index + 1];
        foreach (var run in second.Runs)
        {
            first.Append(run.Text, run.Format);
        }

        _outline.OwnerOf(index + 1).Remove(second);
        Rebuild();
    }

    /// <summary>
    /// Called after paragraphs are added or removed, so indices reflect the new block structure.
    /// </summary>
    private void Rebuild() => _outline = new DocumentOutline(_document);

    private void MoveToAfterEdit(DocumentPosition position)
    {
        // Collapses the selection onto the clamped position and notifies listeners. Unlike MoveTo,
        // it leaves the typing run and the pending format unchanged.
        Caret = _outline.Clamp(position);
        Anchor = Caret;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // --- Undo / redo ------------------------------------------------------

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        // The current state, cloned, becomes the redo entry before the popped snapshot replaces
        // the live document.
        _redo.Push(new Snapshot(_document.Clone(), Caret, Anchor));
        Restore(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }

        _undo.Push(new Snapshot(_document.Clone(), Caret, Anchor));
        Restore(_redo.Pop());
    }

    private void Restore(Snapshot snapshot)
    {
        // The snapshot's document becomes the live document as is, since it was already cloned
        // when the snapshot was taken.
        _document = snapshot.Document;
        _outline = new DocumentOutline(_document);
        Caret = _outline.Clamp(snapshot.Caret);
        Anchor = _outline.Clamp(snapshot.Anchor);
        _typingRun = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void PushUndo(bool coalesce)
    {
        // Any new edit makes the redo history unreachable, even one coalesced into the previous
        // undo step, and ends the typing run; InsertText starts a new one after this call.
        _redo.Clear();
        _typingRun = false;
        // A coalesced keystroke reuses the snapshot taken before the run's first character, so one
        // Undo removes the whole run.
        if (coalesce && _undo.Count > 0)
        {
            return;
        }

        _undo.Push(new Snapshot(_document.Clone(), Caret, Anchor));
        // ToArray lists the stack from newest to oldest, so the first UndoLimit entries are the
        // newest. Pushing them back oldest first restores their order. For example, 101 snapshots
        // become 100 with the oldest dropped.
        while (_undo.Count > UndoLimit)
        {
            var kept = _undo.ToArray()[..UndoLimit];
            _undo.Clear();
            for (var i = kept.Length - 1; i >= 0; i--)
            {
                _undo.Push(kept[i]);
            }
        }
    }

    /// <summary>
    /// True while a run of single typed characters is in progress, so the next one
    /// can join the same undo step. Moves, formatting and structural edits reset it.
    /// </summary>
    private bool _typingRun;

    /// <summary>
    /// Pairs a document copy with the caret and anchor at the moment it was taken; Restore clamps
    /// both against the restored outline.
    /// </summary>
    private readonly record struct Snapshot(DocumentModel Document, DocumentPosition Caret, DocumentPosition Anchor);
}
