/*
 * Orders document positions by paragraph index first and by offset within that paragraph second,
 * and the relational operators all go through that one comparison.
 */
namespace Valneren.Editor.Editing;

/// <summary>A position in the document: a (paragraph, offset) pair, unique for a legal snapshot.</summary>
public readonly record struct DocumentPosition(int Paragraph, int Offset) : IComparable<DocumentPosition>
{
    public int CompareTo(DocumentPosition other)
    {
        var byParagraph = Paragraph.CompareTo(other.Paragraph);
        // Example: (2, 0) sorts after (1, 40), because the paragraph decides before the offset is
        // looked at.
        return byParagraph != 0 ? byParagraph : Offset.CompareTo(other.Offset);
    }

    public static bool operator <(DocumentPosition a, DocumentPosition b) => a.CompareTo(b) < 0;
    public static bool operator >(DocumentPosition a, DocumentPosition b) => a.CompareTo(b) > 0;
    public static bool operator <=(DocumentPosition a, DocumentPosition b) => a.CompareTo(b) <= 0;
    public static bool operator >=(DocumentPosition a, DocumentPosition b) => a.CompareTo(b) >= 0;
}
