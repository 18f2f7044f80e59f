/*
 * Tests of the import of the old program's templates: on a folder tree made in the test it copies
 * the readable RTF files into the target folder under the same relative path with the old client
 * placeholders replaced by catalog tokens, skips a file already in the target, counts a broken
 * file as failed and a .doc as a Word binary, and lists the [[…]] tokens it does not know.
 */
using Valneren.App.Rtf;
using Valneren.Editor.Model;
using Valneren.Editor.Rtf;
using Xunit;

namespace Valneren.Tests;

public class LegacyTemplateImporterTests
{
    private static byte[] Rtf(string text)
    {
        var document = new DocumentModel();
        var paragraph = new Paragraph();
        paragraph.Append(text, CharFormat.Default);
        document.Blocks.Add(paragraph);
        return RtfWriter.Write(document);
    }

    private static string Text(byte[] rtf) =>
        string.Join("\n", RtfReader.Read(rtf).EnumerateParagraphs().Select(p => p.Text));

    [Fact]
    public void Import_copies_readable_rtf_with_catalog_tokens_and_counts_the_rest()
    {
        var root = Directory.CreateTempSubdirectory("valneren-import-").FullName;
        try
        {
            var source = Path.Combine(root, "old");
            var target = Path.Combine(root, "new");
            Directory.CreateDirectory(Path.Combine(source, "Доверенности", "Общие"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(source, "Доверенности", "Общие", "a.rtf"),
                Rtf("Я, [[ФИО1]], ИИН [[ИИН1]], доверяю [[ФИО2]] ([[АДРЕС_КЗ2]]) [[ДАТА]] [[ПОДПИСЬ]] [[___]]"));
            File.WriteAllBytes(Path.Combine(source, "b.rtf"), Rtf("[[ФИО1]] [[ПЕЧАТЬ]]"));
            File.WriteAllBytes(Path.Combine(target, "b.rtf"), Rtf("уже есть"));
            File.WriteAllBytes(Path.Combine(source, "c.doc"), [0xD0, 0xCF, 0x11, 0xE0]);
            File.WriteAllText(Path.Combine(source, "d.rtf"), "это не RTF");

            var result = LegacyTemplateImporter.Import(source, target);

            Assert.Equal((1, 4, 1, 1, 1), (result.Imported, result.Replaced, result.Skipped, result.Failed, result.WordBinary));
            Assert.Equal(["[[ПОДПИСЬ]]"], result.Unknown);
            Assert.Equal("Я, [[КЛИЕНТ1]], ИИН [[КЛИЕНТ1_ИИН]], доверяю [[КЛИЕНТ2]] ([[КЛИЕНТ2_АДРЕС_КЗ]]) [[ДАТА]] [[ПОДПИСЬ]] [[___]]",
                Text(File.ReadAllBytes(Path.Combine(target, "Доверенности", "Общие", "a.rtf"))));
            Assert.Equal("уже есть", Text(File.ReadAllBytes(Path.Combine(target, "b.rtf"))));
            Assert.False(File.Exists(Path.Combine(target, "d.rtf")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
