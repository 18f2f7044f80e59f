/*
 * Unpacks the RTF templates embedded in the assembly into a per-user folder and registers each one
 * in the template repository. Sync runs Extract first, so the folder mirrors the embedded set:
 * changed files are rewritten and files no longer embedded are deleted. It then parses every file,
 * collects its placeholder tokens and upserts a row under the fixed set name, with a type taken
 * from its subfolders. Last, rows that point inside the folder but whose file is gone are deleted.
 * The folder path is the shared reference that IsBuiltin, TypeOf and Files all measure against.
 */
using Valneren.App.Rtf;
using Valneren.Core.Templates;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Rtf;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Valneren.App.Templates;

/// <summary>
/// Шаблоны, поставляющиеся с программой.
/// </summary>
/// <remarks>
/// Они вшиты в сборку как ресурсы, потому что исполняемый файл распространяется один: рядом
/// никакой папки с шаблонами нет. При запуске файлы выкладываются в
/// <c>%LocalAppData%\Valneren\BuiltinTemplates</c> и поднимаются обычной синхронизацией.
/// </remarks>
public static class BuiltinTemplates
{
    /// <summary>
    /// Set name written into every built-in template row.
    /// </summary>
    public const string SetName = "БАЗОВЫЕ ШАБЛОНЫ";
    /// <summary>
    /// Only manifest resources whose names start with this prefix count as templates; the rest of
    /// the name becomes the path under Folder.
    /// </summary>
    private const string ResourcePrefix = "BuiltinTemplates.";

    /// <summary>Куда выкладываются базовые шаблоны внутри пользовательских данных.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valneren",
        "BuiltinTemplates");

    /// <summary>Лежит ли файл внутри папки базового набора.</summary>
    public static bool IsBuiltin(string path) =>
        Path.GetFullPath(path).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Вид документа — папки внутри набора через « / », например «Нотариальные действия /
    /// Удостоверение содержания электронного документа». Файл в корне набора — «Без типа».</summary>
    public static string TypeOf(string path)
    {
        // Path relative to Folder, split on both separator kinds; for example "A\B\x.rtf" gives
        // ["A", "B", "x.rtf"].
        string[] segments = Path.GetRelativePath(Folder, path)
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        // The last segment is the file name and is dropped, so the example becomes "A / B", while
        // a file directly in Folder has one segment and gets "Без типа".
        return segments.Length < 2 ? "Без типа" : string.Join(" / ", segments[..^1]);
    }

    /// <summary>Файлы базового набора в рабочей папке, включая подпапки.</summary>
    public static IReadOnlyList<string> Files() =>
        Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder, "*.rtf", SearchOption.AllDirectories).ToList() : [];

    /// <summary>Выкладывает базовый набор из ресурсов сборки в рабочую папку.</summary>
    /// <remarks>Переписывает только изменившиеся файлы и убирает те, что больше не поставляются.
    /// Разделители в имени ресурса становятся подпапками.</remarks>
    public static void Extract()
    {
        var assembly = typeof(BuiltinTemplates).Assembly;
        // Prefix matching is ordinal and case-sensitive.
        List<string> resources = [.. assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))];
        // An empty set throws, and the message lists up to eight of the resource names the
        // assembly does carry.
        if (resources.Count == 0)
            throw new InvalidOperationException(
                "В сборке нет базовых шаблонов. Ресурсы сборки: " + string.Join(" | ", assembly.GetManifestResourceNames().Take(8)));

        // Full paths of every file the current resources map to, compared case-insensitively; the
        // stale-file pass below deletes everything else.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string resource in resources)
        {
            // The prefix is cut off and the rest is split on either slash, so
            // "BuiltinTemplates.Акты/x.rtf" becomes Folder\Акты\x.rtf.
            string[] segments = resource[ResourcePrefix.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            string path = Path.Combine([Folder, .. segments]);
            wanted.Add(Path.GetFullPath(path));

            using Stream stream = assembly.GetManifestResourceStream(resource)!;
            // The resource is buffered whole so that it can be compared byte for byte with the
            // file on disk.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            byte[] bytes = ms.ToArray();

            // Creates any subfolders the resource name implies.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes only when the file is missing or its bytes differ, so unchanged files are not
            // rewritten on every start.
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
                File.WriteAllBytes(path, bytes);
        }

        // Что перестали поставлять — убираем, иначе папка набирает хвосты от прежних версий.
        // Пользовательский шаблон сюда не попадёт: базовый набор — под своим именем-корнем.
        foreach (string stale in Files().Where(f => !wanted.Contains(Path.GetFullPath(f))))
        {
            // A locked or read-only file is left in place and skipped; it stays until a later run
            // manages to delete it.
            try { File.Delete(stale); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Разворачивает набор и заводит его шаблонами. Идемпотентно; безопасно звать
    /// при каждом запуске.</summary>
    public static void Sync(ITemplateRepository templates)
    {
        // Must run before Files so that the list below holds exactly the shipped set.
        Extract();

        // One snapshot serves both registration and the set of present paths used for cleanup.
        IReadOnlyList<string> files = Files();
        List<string> unreadable = [];
        foreach (string path in files)
        {
            try
            {
                var doc = RtfReader.Read(File.ReadAllBytes(path));
                // Placeholder tokens found in the parsed document; they are stored as a JSON array
                // string in the row.
                string[] tokens = [.. ModelFiller.FindTokens(doc)];
                // Each row carries the set name, the subfolder type, the file name, the full path,
                // the token JSON and the current UTC time.
                templates.Upsert(new Template(
                    0, SetName, TypeOf(path), Path.GetFileName(path), path,
                    JsonSerializer.Serialize(tokens), DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                // Один битый файл не должен оставить без регистрации остальные.
                unreadable.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        // Every file is tried before this point; if any failed, the method throws with the count
        // and the first three messages, and the stale-row cleanup below does not run.
        if (unreadable.Count > 0)
            throw new InvalidOperationException($"Базовых шаблонов не прочитано: {unreadable.Count} из {files.Count}. "
                + string.Join("; ", unreadable.Take(3)));

        // Шаблон, который мы больше не поставляем, — в папке его уже нет (Extract убрал),
        // а строка в БД осталась: убираем и её, иначе она ведёт на несуществующий файл.
        HashSet<string> present = new(files, StringComparer.OrdinalIgnoreCase);
        // ToList takes the rows before any Delete runs. A row counts as stale when its path lies
        // under Folder and is not among the files listed; the paths are compared as strings,
        // ignoring case, without normalising.
        foreach (var stale in templates.GetAll().Where(t => IsBuiltin(t.FullPath) && !present.Contains(t.FullPath)).ToList())
            templates.Delete(stale.Id);
    }
}
