/*
 * Walks the document's blocks once, depth-first, at construction, recording every paragraph in
 * reading order, including those nested in table cells. For each paragraph it keeps the block list
 * that holds it and a reverse lookup from paragraph to index. Nothing here changes after
 * construction, so the outline is a snapshot, and Clamp maps positions from an older snapshot into
 * its range.
 */
using Valneren.Editor.Model;

namespace Valneren.Editor.Editing;

/// <summary>
/// The document's paragraphs in reading order with a position index. Each paragraph
/// records the list that directly owns it (the document body or a table cell), so
/// insertion and removal can splice the right one.
/// </summary>
public sealed class DocumentOutline
{
    private readonly List<Paragraph> _paragraphs = new();
    private readonly List<List<Block>> _owners = new();
    /// <summary>
    /// Keyed by reference, so two paragraphs that compare equal still get separate entries.
    /// </summary>
    private readonly Dictionary<Paragraph, int> _indexOf = new(ReferenceEqualityComparer.Instance);

    public DocumentOutline(DocumentModel document) => Collect(document.Blocks);

    public int Count => _paragraphs.Count;
    public Paragraph this[int index] => _paragraphs[index];
    public List<Block> OwnerOf(int index) => _owners[index];
    /// <summary>
    /// Returns -1 for a paragraph that is not in this snapshot.
    /// </summary>
    public int IndexOf(Paragraph paragraph) => _indexOf.GetValueOrDefault(paragraph, -1);

    /// <summary>
    /// An empty document gives (0, 0); otherwise the offset is the last paragraph's length.
    /// </summary>
    public DocumentPosition End =>
        _paragraphs.Count == 0
            ? new DocumentPosition(0, 0)
            : new DocumentPosition(_paragraphs.Count - 1, _paragraphs[^1].Length);

    /// <summary>Clamps <paramref name="position"/> to this snapshot (used when a view is stale).</summary>
    public DocumentPosition Clamp(DocumentPosition position)
    {
        if (_paragraphs.Count == 0) return new DocumentPosition(0, 0);
        var paragraph = Math.Clamp(position.Paragraph, 0, _paragraphs.Count - 1);
        // The offset is clamped against the clamped paragraph's length. Example: (9, 50) with
        // three paragraphs, the last of length 12, gives (2, 12).
        var offset = Math.Clamp(position.Offset, 0, _paragraphs[paragraph].Length);
        return new DocumentPosition(paragraph, offset);
    }

    private void Collect(List<Block> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph p:
                    _indexOf[p] = _paragraphs.Count;
                    _paragraphs.Add(p);
                    // Stores the list currently being walked, which for a cell paragraph is that
                    // cell's block list rather than the document body.
                    _owners.Add(blocks);
                    break;
                // Recursing through rows and then cells in their stored order keeps reading order;
                // block kinds other than paragraphs and tables are skipped.
                case Table table:
                    foreach (var row in table.Rows)
                        foreach (var cell in row.Cells)
                            Collect(cell.Blocks);
                    break;
            }
        }
    }
}
