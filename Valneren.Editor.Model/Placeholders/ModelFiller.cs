/*
 * Finds and fills [[...]] placeholder tokens in a document model. Both walk every paragraph,
 * including those in table cells, and match against the paragraph's whole text, so a token split
 * over several runs is still one token. FindTokens lists the distinct tokens in the order first
 * seen; Fill replaces each token that has a value, gives the value the format of the token's first
 * character and turns line breaks in it into the document's line-break character, leaving other
 * tokens (and the [[___]] blank) as they are.
 */
using System.Text.RegularExpressions;
using Valneren.Editor.Model;

namespace Valneren.Editor.Placeholders;

/// <summary>Поиск и подстановка плейсхолдеров [[…]] в модели документа.</summary>
public static class ModelFiller
{
    /// <summary>The same token pattern as the AI template assistant's.</summary>
    private static readonly Regex Token = new(@"\[\[[^\[\]\r\n]{1,80}\]\]", RegexOptions.Compiled);

    public static IReadOnlyList<string> FindTokens(DocumentModel document)
    {
        var tokens = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var paragraph in document.EnumerateParagraphs())
        {
            foreach (Match match in Token.Matches(paragraph.Text))
            {
                if (seen.Add(match.Value)) tokens.Add(match.Value);
            }
        }
        return tokens;
    }

    /// <summary>Returns how many tokens were replaced.</summary>
    public static int Fill(DocumentModel document, IReadOnlyDictionary<string, string> values)
    {
        var count = 0;
        foreach (var paragraph in document.EnumerateParagraphs())
        {
            // From the end, so that earlier matches keep their offsets.
            var matches = Token.Matches(paragraph.Text);
            for (var index = matches.Count - 1; index >= 0; index--)
            {
                var match = matches[index];
                if (!values.TryGetValue(match.Value, out var value)) continue;

                // FormatAt gives the format of the character before the offset.
                var format = paragraph.FormatAt(match.Index + 1);
                var text = value.Replace("\r\n", "\n").Replace('\n', DocumentChars.LineBreak);
                paragraph.ReplaceRange(match.Index, match.Length, text);
                paragraph.ApplyCharFormat(match.Index, text.Length, _ => format);
                count++;
            }
        }
        return count;
    }
}
