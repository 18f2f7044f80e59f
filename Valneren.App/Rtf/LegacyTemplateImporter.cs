/*
 * Imports the RTF templates of the old program into the program's templates folder. Every .rtf
 * under the source folder is copied to the same relative path under the target; a file already
 * there is skipped, a file RtfReader cannot read is counted as failed, and a Word binary .doc is
 * only counted (it cannot be read). Other files are ignored.
 *
 * The old placeholder form. Nothing in the program spells the old program's syntax out; what it
 * does say is that placeholders are [[…]] tokens (AiTemplateAssistant, ModelFiller), that the
 * import reports how many placeholders it replaced and lists the "old placeholders" it left as
 * they are, and that the page rescans the imported files, which lists any leftover [[…]] token as
 * unknown. So the old templates are taken to use the same [[…]] brackets with the old names of the
 * client fields: the client's name as [[ФИОn]] and each field as its catalog name followed by the
 * client's slot number n (1-4), without the КЛИЕНТ prefix: [[ИИН1]], [[ДАТА_РОЖДЕНИЯ2]],
 * [[АДРЕС_КЗ1]]. The common keys ([[ДАТА]], [[СУММА]], [[НОТАРИУС_КТО]], …) kept their names.
 * The old names are derived from PlaceholderCatalog, and ModelFiller replaces them with the
 * catalog tokens on the document model, each keeping the format of the old token; the model is
 * written back with RtfWriter, and a file with nothing to replace is copied byte for byte. After
 * the replacement, any [[…]] token that is neither in the catalog nor the blank [[___]] is listed
 * in Unknown, once, in the order first met.
 */
using Valneren.Core.Documents;
using Valneren.Editor.Model;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Rtf;

namespace Valneren.App.Rtf;

/// <summary>Итог импорта: сколько шаблонов перенесено, сколько плейсхолдеров заменено и что осталось.</summary>
public sealed record LegacyImportResult(
    int Imported, int Replaced, int Skipped, int Failed, int WordBinary, IReadOnlyList<string> Unknown);

/// <summary>Импорт шаблонов старой программы в папку шаблонов программы.</summary>
public static class LegacyTemplateImporter
{
    /// <summary>Old name → catalog token, e.g. [[ФИО2]] → [[КЛИЕНТ2]], [[ИИН1]] → [[КЛИЕНТ1_ИИН]].</summary>
    private static readonly Dictionary<string, string> OldTokens = PlaceholderCatalog.Everything
        .Select(e => e.Token)
        .Where(t => t.StartsWith("[[КЛИЕНТ", StringComparison.Ordinal))
        .ToDictionary(OldName, t => t, StringComparer.Ordinal);

    private static readonly HashSet<string> Known = PlaceholderCatalog.Everything.Select(e => e.Token)
        .Append("[[___]]").ToHashSet(StringComparer.Ordinal);

    /// <summary>"[[КЛИЕНТ2]]" gives "[[ФИО2]]", "[[КЛИЕНТ1_АДРЕС_КЗ]]" gives "[[АДРЕС_КЗ1]]".</summary>
    private static string OldName(string token)
    {
        var slot = token["[[КЛИЕНТ".Length];
        var field = token.Length > "[[КЛИЕНТ1]]".Length ? token["[[КЛИЕНТ1_".Length..^2] : "ФИО";
        return $"[[{field}{slot}]]";
    }

    public static LegacyImportResult Import(string sourceFolder, string targetFolder)
    {
        int imported = 0, replaced = 0, skipped = 0, failed = 0, wordBinary = 0;
        var unknown = new List<string>();
        foreach (var file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            var extension = Path.GetExtension(file);
            if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase))
            {
                wordBinary++;
                continue;
            }
            if (!extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase))
                continue;

            // The folder levels are kept: they give each template its set and type on the next scan.
            var target = Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, file));
            if (File.Exists(target))
            {
                skipped++;
                continue;
            }

            var bytes = File.ReadAllBytes(file);
            DocumentModel document;
            try
            {
                document = RtfReader.Read(bytes);
            }
            catch (Exception)
            {
                failed++;
                continue;
            }

            var count = ModelFiller.Fill(document, OldTokens);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, count > 0 ? RtfWriter.Write(document) : bytes);
            imported++;
            replaced += count;
            foreach (var token in ModelFiller.FindTokens(document))
            {
                if (!Known.Contains(token) && !unknown.Contains(token))
                    unknown.Add(token);
            }
        }
        return new LegacyImportResult(imported, replaced, skipped, failed, wordBinary, unknown);
    }
}
