/*
 * Tests of the built-in templates that the App embeds (Valneren.App/Templates/Builtin, read here from the
 * files on disk): each one reads with RtfReader, lies in a document-type folder, carries the
 * registry number and uses no [[…]] token outside PlaceholderCatalog apart from the blank [[___]].
 */
using System.Runtime.CompilerServices;
using Valneren.Core.Documents;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Rtf;
using Xunit;

namespace Valneren.Tests;

public class BuiltinTemplatesTests
{
    /// <summary>The templates folder of the App, found from this source file's place in the tree.</summary>
    internal static string Folder([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "Valneren.App", "Templates", "Builtin"));

    [Fact]
    public void EveryBuiltinTemplate_Reads_AndUsesOnlyCatalogTokens()
    {
        var known = PlaceholderCatalog.Everything.Select(e => e.Token).Append("[[___]]").ToHashSet(StringComparer.Ordinal);
        var files = Directory.GetFiles(Folder(), "*.rtf", SearchOption.AllDirectories);

        Assert.True(files.Length >= 3);
        Assert.All(files, file =>
        {
            // BuiltinTemplates.TypeOf takes the type from the folders: none at the root gives «Без типа».
            Assert.True(Path.GetRelativePath(Folder(), file).Split(Path.DirectorySeparatorChar).Length >= 2, file);
            var tokens = ModelFiller.FindTokens(RtfReader.Read(File.ReadAllBytes(file)));
            Assert.Contains("[[РЕЕСТР]]", tokens);
            Assert.Subset(known, tokens.ToHashSet(StringComparer.Ordinal));
        });
    }
}
