/*
 * Keeps a JSON list of saved scan files in the user's local application data folder, newest first,
 * in the same way as PdfTools/PdfHistory: every Add reads the whole file, puts the new entries at
 * the front in their own order, cuts the list to MaxEntries and rewrites the file. Read and write
 * errors are swallowed, so a history that cannot be read counts as empty.
 */
using System.IO;
using System.Text.Json;

namespace Valneren.App.Scanning;

/// <summary>Один сохранённый файл скана: когда сохранён, полный путь и размер для строки списка.</summary>
public sealed record ScanHistoryEntry(DateTime Time, string Path, string SizeText);

/// <summary>
/// Журнал сканов. Хранится в <c>%LOCALAPPDATA%\Valneren\scan-history.json</c>; новые — сверху.
/// </summary>
public static class ScanHistory
{
    private const int MaxEntries = 300;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valneren",
        "scan-history.json");

    /// <summary>Записи журнала, последние сверху.</summary>
    public static IReadOnlyList<ScanHistoryEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return Array.Empty<ScanHistoryEntry>();
            return JsonSerializer.Deserialize<List<ScanHistoryEntry>>(File.ReadAllText(FilePath))
                   ?? new List<ScanHistoryEntry>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Журнал не критичен: испорченный или недоступный файл — пустая история.
            return Array.Empty<ScanHistoryEntry>();
        }
    }

    /// <summary>Файлы одного сохранения встают сверху в своём порядке; лишнее сверх <see cref="MaxEntries"/> отсекается.</summary>
    public static void Add(IEnumerable<ScanHistoryEntry> entries)
    {
        var list = Load().ToList();
        list.InsertRange(0, entries);
        Save(list.Take(MaxEntries).ToList());
    }

    public static void Clear() => Save(new List<ScanHistoryEntry>());

    private static void Save(List<ScanHistoryEntry> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Не удалось записать журнал — сохранённые сканы от этого не зависят.
        }
    }
}
