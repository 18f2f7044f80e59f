/*
 * Keeps the template library screen in sync with a folder of .rtf files and a template repository,
 * and drives the built-in editor that saves typed text back into that folder. Scan walks the
 * folder, pulls fill-in tokens out of every file, upserts one record per file and deletes records
 * whose files are gone. Refresh then rebuilds the flat list and the tree from the repository while
 * keeping expanded nodes open. The editor state (_opened, EditFolder, EditFileName) is set by
 * OpenSelected or BeginNew and read by SaveTemplate, which writes the file, may move the existing
 * record, rescans that one file and refreshes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Rtf;
using Valneren.App.Templates;
using Valneren.Core.Documents;
using Valneren.Core.Settings;
using Valneren.Core.Templates;
using Valneren.Editor.Placeholders;
using Valneren.Editor.Rtf;

namespace Valneren.App.ViewModels;

public sealed partial class TemplatesViewModel : ObservableObject
{
    private readonly ITemplateRepository _templates;
    private readonly ISettingsRepository _settings;

    /// <summary>
    /// Replaced as a whole by Refresh, never edited in place, so the bound list always mirrors the
    /// repository.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Template> _items = [];
    [ObservableProperty] private ObservableCollection<TemplateNode> _tree = [];
    [ObservableProperty] private Template? _selected;
    [ObservableProperty] private string _folderPath = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _editFolder = string.Empty;
    [ObservableProperty] private string _editFileName = string.Empty;
    [ObservableProperty] private string _editorStatus = string.Empty;

    public TemplatesViewModel(ITemplateRepository templates, ISettingsRepository settings)
    {
        _templates = templates;
        _settings = settings;
        // Only the stored path is loaded here, and Refresh reads existing records without touching
        // the disk; files are read only by Scan.
        ReloadFolderPath();
        Refresh();
    }

    /// <summary>Перечитать папку библиотеки из настроек: её могли сменить на вкладке «Нотариус».</summary>
    public void ReloadFolderPath() => FolderPath = _settings.Get().TemplatesPath;

    /// <summary>Выбранный шаблон как байты .rtf — для быстрого перехода к созданию документа.</summary>
    public byte[]? ReadSelectedTemplateBytes() =>
        Selected is null || !File.Exists(Selected.FullPath) ? null : File.ReadAllBytes(Selected.FullPath);

    public void OpenSelected()
    {
        if (Selected is null)
            return;
        // Remembering the opened record lets SaveTemplate tell an ordinary save from a move or
        // copy to a new path.
        _opened = Selected;
        EditFileName = Path.GetFileNameWithoutExtension(Selected.FileName);
        if (BuiltinTemplates.IsBuiltin(Selected.FullPath))
        {
            // A built-in template is aimed at a copy under МОИ ШАБЛОНЫ, in a subfolder named after
            // its type, so that saving never writes over the built-in file.
            EditFolder = Path.Combine("МОИ ШАБЛОНЫ", Selected.Type);
            EditorStatus =
                "Это базовый шаблон программы: он не изменяется. Правьте текст и нажмите «Сохранить» — копия ляжет в ваши шаблоны.";
        }
        else
        {
            // RelativeFolder gives null for a file outside the template root, and the editor then
            // shows the root itself.
            EditFolder = RelativeFolder(Path.GetDirectoryName(Selected.FullPath) ?? FolderPath) ?? string.Empty;
            EditorStatus = "Правьте текст и нажмите «Сохранить». Другая папка или имя — перенос или копия.";
        }
    }

    /// <summary>Удалить выбранные шаблоны: и записи в БД, и файлы на диске. Возвращает, удалён ли открытый в редакторе шаблон.</summary>
    public bool DeleteTemplates(IReadOnlyList<Template> templates)
    {
        var removed = 0;
        var builtin = 0;
        var failed = 0;
        var openedRemoved = false;
        foreach (var template in templates)
        {
            // Built-in templates are only counted, so the status can say how many were refused.
            if (BuiltinTemplates.IsBuiltin(template.FullPath))
            {
                builtin++;
                continue;
            }

            try
            {
                if (File.Exists(template.FullPath))
                    File.Delete(template.FullPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                continue; // запись не удаляем, чтобы она не исчезла из списка, а файл остался
            }

            // The record is deleted only once the file is gone or was already missing, so a record
            // is never dropped while its file remains.
            _templates.Delete(template.Id);
            // If the template open in the editor was removed, the link is cleared and true is
            // returned so the caller can reset the editor.
            if (_opened?.Id == template.Id)
            {
                _opened = null;
                openedRemoved = true;
            }

            removed++;
        }

        Refresh();
        Status = $"Удалено шаблонов: {removed}.";
        if (builtin > 0)
            Status += $" Базовые шаблоны программы не удаляются: {builtin}.";
        if (failed > 0)
            Status += $" Не удалось удалить файлов: {failed}.";
        return openedRemoved;
    }

    // ---------- редактор шаблона: набрать или поправить текст, расставить плейсхолдеры, сохранить ----------

    /// <summary>Все поддерживаемые плейсхолдеры — для панели вставки.</summary>
    public IReadOnlyList<PlaceholderEntry> Placeholders => PlaceholderCatalog.Everything;

    /// <summary>Какой шаблон сейчас открыт в редакторе, если «сохранить как → перенести» меняет его положение.</summary>
    private Template? _opened;

    public void BeginNew()
    {
        // With no opened template, SaveTemplate skips the move-or-copy question and treats the
        // save as a new file.
        _opened = null;
        // Новый шаблон по умолчанию — в «МОИ ШАБЛОНЫ»: она уже в дереве со сканом, и туда же
        // ложатся копии базовых — одним сканом всё находится и заполняется. Папку всегда можно сменить.
        EditFolder = "МОИ ШАБЛОНЫ";
        EditFileName = string.Empty;
        EditorStatus =
            "Новый шаблон. Наберите текст, вставьте плейсхолдеры, укажите имя и сохраните. Папка по умолчанию «МОИ ШАБЛОНЫ», её можно сменить или создать новую.";
    }

    /// <summary>
    /// Returns the path below the template root, an empty string for the root itself, or null when
    /// outside it. With root C:\T, C:\T\A\B gives "A\B", C:\T gives "", and C:\X gives "..\X",
    /// which is null; a path on another drive comes back rooted and is also null.
    /// </summary>
    public string? RelativeFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(FolderPath))
            return null;
        var rel = Path.GetRelativePath(Path.GetFullPath(FolderPath), Path.GetFullPath(folder));
        if (rel == ".")
            return string.Empty;
        if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
            return null;
        return rel;
    }

    public enum RelocateChoice
    {
        Move,
        Copy,
        Cancel,
    }

    /// <summary>Сохранить набранное как .rtf в выбранную папку и с выбранным именем; писать поверх
    /// другого, уже существующего шаблона — только с подтверждения. Открытый шаблон, сохранённый в другое место, — спрашиваем:
    /// перенести или тоже сохранить копию.</summary>
    public bool SaveTemplate(
        byte[] rtf,
        Func<string, bool> confirmOverwrite,
        Func<RelocateChoice> askRelocate)
    {
        // Checks run before any prompt or write, and each failure is reported only through
        // EditorStatus.
        if (string.IsNullOrWhiteSpace(FolderPath) || !Directory.Exists(FolderPath))
        {
            EditorStatus = "Не задана папка шаблонов — щёлкните по полю с папкой вверху и выберите её.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(EditFileName))
        {
            EditorStatus = "Укажите имя файла шаблона.";
            return false;
        }

        var (folder, fileName, fullPath) = Target();
        // Paths are compared in full and ignoring case, so changing only the letter case of the
        // name still counts as the same place.
        var samePlace = _opened is not null && SamePath(_opened.FullPath, fullPath);
        var relocate = false;
        if (_opened is not null && !samePlace)
        {
            // Copy falls through with relocate left false: the new file is written and the
            // original file and record stay as they are.
            switch (askRelocate())
            {
                case RelocateChoice.Move:
                    // Базовый шаблон программы переносить нельзя — это копия, просто сохранённая в другое место.
                    relocate = !BuiltinTemplates.IsBuiltin(_opened.FullPath);
                    break;
                case RelocateChoice.Cancel:
                    EditorStatus = "Не сохранено.";
                    return false;
            }
        }

        // Saving onto the opened template's own path never asks, and neither does writing to a
        // path where no file exists yet.
        if (!samePlace && File.Exists(fullPath) && !confirmOverwrite(fileName))
        {
            EditorStatus = "Не сохранено. Укажите другое имя файла или папку.";
            return false;
        }

        // Creates every nested level that Target built from EditFolder.
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(fullPath, rtf);

        if (relocate && _opened is { } origin)
        {
            var (setName, type) = ClassifyByFolder(fullPath);
            // Upsert по пути не сведёт запись к исходной: это новый путь, будет вторая запись.
            // Переносим саму запись — её id (и «последнее использование») сохраняются.
            _templates.Relocate(origin.Id, fullPath, setName, type, fileName);
            try
            {
                File.Delete(origin.FullPath);
            }
            catch (IOException)
            {
                // старый файл остаётся, но в БД уже переехала запись; лишний файл не страшен
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // ScanOne records the tokens of the new file, Refresh reloads the list, and _opened is
        // pointed at the saved record so the next save counts as the same place.
        ScanOne(fullPath);
        Refresh();
        _opened = Items.FirstOrDefault(t => SamePath(t.FullPath, fullPath));
        EditorStatus = relocate ? "Шаблон перенесён: " + fileName : "Шаблон сохранён: " + fileName;
        return true;
    }

    /// <summary>Папка+имя+полный путь с учётом того, что в EditFolder могут быть и дополнительные уровни.</summary>
    private (string Folder, string FileName, string FullPath) Target()
    {
        // Each segment of EditFolder is cleaned on its own, and empty, "." and ".." segments are
        // dropped so the result stays under the root. With root C:\T, EditFolder "Set/../Wills"
        // and name "Deed", the result is C:\T\Set\Wills\Deed.rtf.
        var folder = FolderPath;
        foreach (var part in (EditFolder ?? string.Empty).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            var name = Sanitize(part);
            if (name.Length == 0 || name is "." or "..")
                continue;
            folder = Path.Combine(folder, name);
        }

        var file = Sanitize(EditFileName ?? string.Empty);
        if (!file.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase))
            file += ".rtf";
        return (folder, file, Path.Combine(folder, file));
    }

    /// <summary>
    /// Ignoring case matches the file name rules of the Windows file system this WPF app runs on.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Будет ли перенос: открыт шаблон, а заданные папка и имя указывают в другое место.</summary>
    public bool WillRelocate() =>
        _opened is not null && !string.IsNullOrWhiteSpace(FolderPath) && !string.IsNullOrWhiteSpace(EditFileName) &&
        !SamePath(_opened.FullPath, Target().FullPath);

    /// <summary>
    /// Each character that is not allowed in a file name becomes an underscore, and surrounding
    /// spaces are trimmed afterwards, so a name made only of spaces ends up empty.
    /// </summary>
    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>Обновляет плоский список и дерево, перенося развёрнутость узлов (иначе каждый «Просканировать» схлопывал бы всё).</summary>
    [RelayCommand]
    private void Refresh()
    {
        // Expanded nodes are collected from the old tree before it is replaced, because the new
        // tree is built from fresh node objects.
        var expanded = new HashSet<string>();
        CollectExpanded(Tree, string.Empty, expanded);

        Items = new ObservableCollection<Template>(_templates.GetAll());
        var tree = TemplateNode.BuildTree(Items);
        RestoreExpanded(tree, string.Empty, expanded);
        Tree = tree;
    }

    private static void CollectExpanded(IEnumerable<TemplateNode> nodes, string parent, HashSet<string> into)
    {
        foreach (var node in nodes)
        {
            // The key path, such as "/Set/Sale", finds a node by its place in the hierarchy, so
            // the state survives rebuilding.
            var path = parent + '/' + node.Key;
            if (node.IsExpanded)
                into.Add(path);
            CollectExpanded(node.Children, path, into);
        }
    }

    private static void RestoreExpanded(IEnumerable<TemplateNode> nodes, string parent, HashSet<string> expanded)
    {
        foreach (var node in nodes)
        {
            var path = parent + '/' + node.Key;
            node.IsExpanded = expanded.Contains(path);
            RestoreExpanded(node.Children, path, expanded);
        }
    }

    [RelayCommand]
    private void Scan()
    {
        if (string.IsNullOrWhiteSpace(FolderPath) || !Directory.Exists(FolderPath))
        {
            Status = "Укажите существующую папку с .rtf шаблонами.";
            return;
        }

        // Searches subfolders too, because the folder levels give each template its set and type.
        var files = Directory.EnumerateFiles(FolderPath, "*.rtf", SearchOption.AllDirectories).ToList();
        var scanned = 0;
        var failed = 0;
        // The catalog tokens plus one literal token form the known set; any other token found is
        // reported as unknown.
        var known = PlaceholderCatalog.Everything.Select(e => e.Token)
            .Append("[[___]]").ToHashSet(StringComparer.Ordinal);
        var unknownTokens = new SortedSet<string>(StringComparer.Ordinal);
        var filesWithUnknown = 0;
        foreach (var file in files)
        {
            try
            {
                // A file that cannot be read or parsed only raises the failed count, and the scan
                // goes on with the next file.
                var tokens = ModelFiller.FindTokens(RtfReader.Read(File.ReadAllBytes(file))).ToArray();
                var unknown = tokens.Where(t => !known.Contains(t)).ToArray();
                if (unknown.Length > 0)
                {
                    filesWithUnknown++;
                    unknownTokens.UnionWith(unknown);
                }

                var (setName, type) = ClassifyByFolder(file);
                // The record is passed with id 0, the tokens as a JSON array and the current UTC
                // time.
                _templates.Upsert(new Template(
                    0, setName, type,
                    Path.GetFileName(file), file,
                    JsonSerializer.Serialize(tokens), DateTime.UtcNow));
                scanned++;
            }
            catch
            {
                failed++;
            }
        }

        // Встроенные шаблоны сюда не входят — записи о них не убираем.
        var inFolder = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        foreach (var builtin in BuiltinTemplates.Files())
            inFolder.Add(builtin);
        var removed = 0;
        // Records are removed when their path, compared ignoring case, was neither found in the
        // folder nor among the built-in files.
        foreach (var orphan in _templates.GetAll().Where(t => !inFolder.Contains(t.FullPath)).ToList())
        {
            _templates.Delete(orphan.Id);
            removed++;
        }

        // The folder path is saved only after a scan of an existing folder, not while it is being
        // typed.
        PersistFolderPath();
        Refresh();
        Status = failed == 0
            ? $"Просканировано шаблонов: {scanned}." : $"Просканировано: {scanned}, с ошибками: {failed}.";
        if (removed > 0)
            Status += $" Убрано устаревших записей: {removed}.";
        // Unknown tokens are listed in ordinal order and cut to ten, with an ellipsis when there
        // are more.
        if (filesWithUnknown > 0)
            Status += $" Неизвестные плейсхолдеры в {filesWithUnknown} шаблонах (не будут заполнены): " +
                string.Join(", ", unknownTokens.Take(10)) + (unknownTokens.Count > 10 ? " …" : string.Empty);
    }

    /// <summary>После явного «Сохранить в шаблоны» — только этот файл, остальное не трогаем.</summary>
    private void ScanOne(string path)
    {
        // Errors are swallowed, so a saved file whose tokens cannot be read still counts as saved;
        // the later Refresh shows whatever record exists.
        try
        {
            var tokens = ModelFiller.FindTokens(RtfReader.Read(File.ReadAllBytes(path))).ToArray();
            var (setName, type) = ClassifyByFolder(path);
            _templates.Upsert(new Template(
                0, setName, type, Path.GetFileName(path), path,
                JsonSerializer.Serialize(tokens), DateTime.UtcNow));
        }
        catch
        {
        }
    }

    /// <summary>Папка верхнего уровня задаёт набор шаблонов, вложенные — тип документа (через « / »).</summary>
    private (string SetName, string Type) ClassifyByFolder(string path)
    {
        // With root C:\T, C:\T\Set\Sale\Flat\a.rtf gives ("Set", "Sale / Flat"), C:\T\Set\a.rtf
        // gives ("Set", "Без типа"), and C:\T\a.rtf gives ("Без набора", "Без типа").
        var parts = Path.GetRelativePath(FolderPath, path)
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
            return (parts[0], string.Join(" / ", parts[1..^1]));
        if (parts.Length == 2)
            return (parts[0], "Без типа");
        return ("Без набора", "Без типа");
    }

    private void PersistFolderPath()
    {
        // Writes settings only when the path has changed, and copies every other setting
        // unchanged.
        var settings = _settings.Get();
        if (settings.TemplatesPath != FolderPath)
            _settings.Save(settings with { TemplatesPath = FolderPath });
    }
}
