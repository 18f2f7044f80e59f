/*
 * Characters that document text holds inline for tabs, line and page breaks, and non-breaking
 * spaces.
 */
namespace Valneren.Editor.Model;

/// <summary>Управляющие символы текста документа.</summary>
public static class DocumentChars
{
    public const char Tab = '\t';
    public const char LineBreak = '\u2028';
    public const char PageBreak = '\x0C';
    public const char NoBreakSpace = '\u00A0';
}
