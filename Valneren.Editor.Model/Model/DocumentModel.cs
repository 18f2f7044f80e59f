/*
 * The root of an editable document: one section's page format and the body's block list, which
 * is always the same list instance so that callers can compare owner lists by reference. It walks
 * every paragraph in reading order, including those in table cells, and makes deep copies for
 * undo snapshots and for numbered copies saved to disk.
 */
namespace Valneren.Editor.Model;

/// <summary>Документ: параметры страницы и блоки тела (абзацы и таблицы).</summary>
public sealed class DocumentModel
{
    public SectionFormat Section { get; set; } = SectionFormat.Default;

    public List<Block> Blocks { get; } = new();

    /// <summary>Every paragraph in reading order, descending into table cells.</summary>
    public IEnumerable<Paragraph> EnumerateParagraphs() => Paragraphs(Blocks);

    private static IEnumerable<Paragraph> Paragraphs(List<Block> blocks)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph paragraph)
                yield return paragraph;
            else if (block is Table table)
                foreach (var row in table.Rows)
                    foreach (var cell in row.Cells)
                        foreach (var inner in Paragraphs(cell.Blocks))
                            yield return inner;
        }
    }

    /// <summary>
    /// A deep copy: new paragraphs, tables, rows, cells and lists; the immutable formats and runs
    /// are shared, so later edits of either document leave the other unchanged.
    /// </summary>
    public DocumentModel Clone()
    {
        var copy = new DocumentModel { Section = Section };
        Block.CloneInto(Blocks, copy.Blocks);
        return copy;
    }
}
