/*
 * Keeps a JSON list of compression outcomes in the user's local application data folder, newest
 * first. Every Add is a full read-modify-write: Load parses the whole file, the entry is inserted
 * at the front, the list is cut to MaxEntries and Save rewrites the file. Read and write errors
 * are swallowed. A history that cannot be parsed therefore reads as empty, and the next Add
 * replaces it with a list holding only the new entry.
 */
using System.IO;
using System.Text.Json;

namespace Valneren.App.PdfTools;

/// <summary>
/// Одна строка журнала сжатия: когда, какой исходник, что получилось и где лежит результат.
/// <see cref="OutputPath"/> — <c>null</c>, когда новый файл не создавался.
/// <see cref="SizeText"/> — сводка размеров для строки списка, <see cref="Message"/> — сообщение
/// об исходе сжатия.
/// </summary>
public sealed record PdfHistoryEntry(
    DateTime Time,
    string FileName,
    string Message,
    string SizeText,
    string? OutputPath = null);

/// <summary>
/// Журнал сжатия PDF. Хранится в
/// <c>%LOCALAPPDATA%\Valneren\pdf-compress-history.json</c>; число записей ограничено
/// <see cref="MaxEntries"/>, новые — сверху.
/// </summary>
public static class PdfHistory
{
    /// <summary>
    /// Example: with 300 entries stored, Add inserts the new one at index 0 and Take drops the
    /// oldest, so the count stays at 300.
    /// </summary>
    private const int MaxEntries = 300;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valneren",
        "pdf-compress-history.json");

    /// <summary>Записи журнала, последнее добавленное сверху.</summary>
    public static IReadOnlyList<PdfHistoryEntry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return Array.Empty<PdfHistoryEntry>();
            // A file containing the JSON literal null deserializes to null, which becomes an empty
            // list here.
            return JsonSerializer.Deserialize<List<PdfHistoryEntry>>(File.ReadAllText(FilePath))
                   ?? new List<PdfHistoryEntry>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Журнал не критичен: испорченный или недоступный файл просто означает «пустая история».
            return Array.Empty<PdfHistoryEntry>();
        }
    }

    /// <summary>Сверху добавляется запись; всё, что сверх <see cref="MaxEntries"/>, отсекается.</summary>
    public static void Add(PdfHistoryEntry entry)
    {
        var list = Load().ToList();
        list.Insert(0, entry);
        Save(list.Take(MaxEntries).ToList());
    }

    /// <summary>
    /// Clear writes an empty JSON array rather than deleting the file.
    /// </summary>
    public static void Clear() => Save(new List<PdfHistoryEntry>());

    private static void Save(List<PdfHistoryEntry> list)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            // CreateDirectory does nothing when the folder exists, so the first save on a new
            // machine creates it and later saves are unaffected.
            Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Не удалось записать журнал — сжатие от этого не зависит, ошибка игнорируется.
        }
    }
}
