/*
 * Drives a scanning screen: the constructor restores the last choices from the settings repository
 * and starts listing scanners through WiaScanner, and every scan goes through ScanPageAsync, which
 * captures the current choice, scans, then decodes and builds a thumbnail on a background thread.
 * A single scan is saved at once, while pages from «Сканировать+» pile up in Pages until
 * SaveStackAsync passes a snapshot of them to SaveAsync. SaveAsync runs the static Save on a
 * worker thread and then records the written files both in ScanHistory and in the History list.
 * IsBusy is shared by the scan and save paths and disables their commands while either runs. Each
 * change of a chosen setting is written back through Remember, except while the constructor is
 * loading them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.App.Scanning;
using Valneren.App.Shell;
using Valneren.Core.Licensing;
using Valneren.Core.Pdf;
using Valneren.Core.Region;

namespace Valneren.App.ViewModels;

/// <summary>
/// Сканирование документов: выбор сканера и режима, стопка страниц с предпросмотром, сохранение
/// в PDF / JPG / PNG, запомненные последние настройки и журнал сканов.
/// </summary>
public sealed partial class ScannerViewModel : ObservableObject
{
    /// <summary>
    /// Ключи сохранённых в <see cref="IRegionSettingsRepository"/> предпочтений: по ним при следующем
    /// открытии восстанавливаются последние настройки пользователя.
    /// </summary>
    private const string KeyDevice = "scan_device";
    private const string KeyFolder = "scan_folder";
    private const string KeyColor = "scan_color";
    private const string KeyDpi = "scan_dpi";
    private const string KeyFormat = "scan_format";
    private const string KeyPrefix = "scan_prefix";

    /// <summary>Хранилище предпочтений пользователя.</summary>
    private readonly IRegionSettingsRepository _settings;
    /// <summary>
    /// Checked through LicenseGuard before every scan and before saving a stack; when it reports a
    /// block, the action stops with a status message.
    /// </summary>
    private readonly LicenseManager _license;

    /// <summary>
    /// Флаг начальной загрузки настроек: до его снятия смена выбора НЕ перезаписывает сохранённые
    /// значения, иначе только что прочитанные настройки затёрлись бы настройками по умолчанию.
    /// </summary>
    private bool _loading;

    /// <summary>Файл последнего сохранения для кнопки «Результат».</summary>
    private string? _lastSaved;

    /// <summary>
    /// Replaced as a whole by RefreshScannersAsync rather than edited in place, so the bound list
    /// always shows exactly the latest search result.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ScannerInfo> _scanners = new();

    /// <summary>
    /// Assigning a non-null scanner stores its Id under KeyDevice, which lets the next refresh pick
    /// the same device again.
    /// </summary>
    [ObservableProperty]
    private ScannerInfo? _selectedScanner;

    [ObservableProperty]
    private string _folder = DefaultFolder();

    /// <summary>
    /// Index 1 is the grey mode; the constructor falls back to the same index when nothing valid is
    /// stored.
    /// </summary>
    [ObservableProperty]
    private Option<ScanColor> _selectedColor = ColorOptions[1];

    /// <summary>
    /// Index 1 is 200 dpi, which is also the constructor's fallback.
    /// </summary>
    [ObservableProperty]
    private Option<int> _selectedDpi = DpiOptions[1];

    /// <summary>
    /// Index 0 is PDF, the only format in which «Сканировать+» is enabled, so a first launch starts
    /// with stacking available.
    /// </summary>
    [ObservableProperty]
    private Option<string> _selectedFormat = FormatOptions[0];

    [ObservableProperty]
    private string _namePrefix = "Скан";

    [ObservableProperty]
    private string _status = "Выберите сканер и нажмите «Сканировать».";

    /// <summary>Последний отсканированный лист для окна предпросмотра.</summary>
    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _preview;

    /// <summary>Стопка отсканированных страниц; при сохранении в PDF всё превращается в один файл.</summary>
    [ObservableProperty]
    private ObservableCollection<ScannedPage> _pages = new();

    /// <summary>
    /// Target of RemovePage; ScanMoreAsync selects each newly added page, so a removal right after
    /// a scan drops that page.
    /// </summary>
    [ObservableProperty]
    private ScannedPage? _selectedPage;

    /// <summary>Журнал сохранённых файлов.</summary>
    [ObservableProperty]
    private ObservableCollection<ScanHistoryRow> _history = new();

    [ObservableProperty]
    private string _historyStatus = "Нажмите на строку, чтобы открыть отсканированный файл.";

    /// <summary>
    /// Пока идёт сканирование или сохранение, команды недоступны: второе нажатие во время работы
    /// только заняло бы сканер ошибкой «устройство занято».
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanOneCommand), nameof(ScanMoreCommand), nameof(SaveStackCommand))]
    private bool _isBusy;

    /// <summary>Режим сканирования: полноцветный, оттенки серого или чёрно-белый для текста.</summary>
    public static IReadOnlyList<Option<ScanColor>> ColorOptions { get; } =
    [
        new(ScanColor.Color, "Цветной"),
        new(ScanColor.Gray, "Оттенки серого"),
        new(ScanColor.BlackWhite, "Чёрно-белый (текст)"),
    ];

    /// <summary>Разрешение: значение в dpi с пояснением для пользователя.</summary>
    public static IReadOnlyList<Option<int>> DpiOptions { get; } =
    [
        new(150, "150 dpi — быстро, маленький файл"),
        new(200, "200 dpi — для документов"),
        new(300, "300 dpi — высокое качество"),
        new(600, "600 dpi — максимум, большой файл"),
    ];

    /// <summary>Форматы сохранения.</summary>
    public static IReadOnlyList<Option<string>> FormatOptions { get; } =
    [
        new("pdf", "PDF"),
        new("jpg", "Рисунок JPG"),
        new("png", "Рисунок PNG"),
    ];

    /// <summary>Папка сохранения по умолчанию: «Документы\Сканы».</summary>
    private static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Сканы");

    /// <summary>
    /// Загружает последние настройки пользователя из хранилища (папка, цвет, dpi, формат, префикс),
    /// затем журнал и список сканеров. Запись настроек включается только ПОСЛЕ загрузки — иначе
    /// первая же запись затёрла бы сохранённые значения значениями по умолчанию.
    /// </summary>
    public ScannerViewModel(IRegionSettingsRepository settings, LicenseManager license)
    {
        _settings = settings;
        _license = license;
        // Every property set below fires its On…Changed handler, and Remember writes nothing while
        // this flag is set, so restoring a value never rewrites the store.
        _loading = true;
        var savedFolder = settings.Get(KeyFolder);
        Folder = savedFolder is { Length: > 0 } ? savedFolder : DefaultFolder();
        // Colour is stored as the enum name and dpi as its number text; a missing or unknown
        // stored text matches no option, so the default is used, e.g. a stored "1200" matches none
        // of the dpi options and 200 is chosen.
        SelectedColor = ColorOptions.FirstOrDefault(o => o.Value.ToString() == settings.Get(KeyColor))
                        ?? ColorOptions[1];
        SelectedDpi = DpiOptions.FirstOrDefault(o => o.Value.ToString() == settings.Get(KeyDpi))
                      ?? DpiOptions[1];
        SelectedFormat = FormatOptions.FirstOrDefault(o => o.Value == settings.Get(KeyFormat))
                         ?? FormatOptions[0];
        var savedPrefix = settings.Get(KeyPrefix);
        NamePrefix = savedPrefix is { Length: > 0 } ? savedPrefix : "Скан";
        // The device is not restored here; it is chosen in RefreshScannersAsync, which runs after
        // loading ends, so that choice is written to the store.
        _loading = false;
        foreach (var entry in ScanHistory.Load())
        {
            History.Add(ToRow(entry));
        }

        // The refresh runs without being awaited, because a constructor cannot await;
        // RefreshScannersAsync catches its own errors and reports them in Status.
        _ = RefreshScannersCommand.ExecuteAsync(null);
    }

    /// <summary>Сколько страниц в стопке.</summary>
    public int PagesCount => Pages.Count;

    /// <summary>Подпись счётчика стопки.</summary>
    public string StackText => Pages.Count > 0
        ? $"Страниц в стопке: {Pages.Count}"
        : "Стопка пуста";

    /// <summary>Запоминает выбор в хранилище настроек; во время начальной загрузки ничего не делает.</summary>
    private void Remember(string key, string value)
    {
        // Called by every On…Changed handler; the "local" scope is passed with each write.
        if (!_loading)
        {
            _settings.Set(key, value, "local");
        }
    }

    partial void OnSelectedScannerChanged(ScannerInfo? value)
    {
        if (value is not null)
        {
            Remember(KeyDevice, value.Id);
        }
    }

    partial void OnFolderChanged(string value)
    {
        Remember(KeyFolder, value);
    }

    partial void OnSelectedColorChanged(Option<ScanColor> value)
    {
        Remember(KeyColor, value.Value.ToString());
    }

    partial void OnSelectedDpiChanged(Option<int> value)
    {
        Remember(KeyDpi, value.Value.ToString());
    }

    partial void OnSelectedFormatChanged(Option<string> value)
    {
        Remember(KeyFormat, value.Value);
        // CanScanMore depends on the format, and only IsBusy is wired to refresh the command
        // automatically, so a format change has to refresh ScanMoreCommand here.
        ScanMoreCommand.NotifyCanExecuteChanged();
    }

    partial void OnNamePrefixChanged(string value)
    {
        Remember(KeyPrefix, value);
    }

    /// <summary>Перечитывает список сканеров и выбирает последний использованный, если он есть.</summary>
    [RelayCommand]
    private async Task RefreshScannersAsync()
    {
        Status = "Поиск сканеров…";
        IReadOnlyList<ScannerInfo> found;
        try
        {
            found = await WiaScanner.ListAsync();
            Scanners = new ObservableCollection<ScannerInfo>(found);
            var savedId = _settings.Get(KeyDevice);
            // If the stored Id is no longer among the found scanners, the first scanner is taken
            // instead, and because its selection goes through Remember, its Id replaces the stored
            // one; with no scanners the selection becomes null.
            SelectedScanner = found.FirstOrDefault(s => s.Id == savedId) ?? found.FirstOrDefault();
            Status = found.Count == 0
                ? "Сканеры не найдены. Включите сканер, проверьте кабель и драйвер, затем нажмите «Обновить»."
                : $"Найдено сканеров: {found.Count}.";
        }
        catch (ScannerException ex)
        {
            // ScannerException messages are shown as they are, while any other error is shown
            // after a generic prefix.
            Status = ex.Message;
        }
        catch (Exception ex)
        {
            Status = "Не удалось получить список сканеров: " + ex.Message;
        }
    }

    /// <summary>
    /// «Сканировать»: одна страница сразу сохраняется в выбранный формат.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task ScanOneAsync()
    {
        // ScanPageAsync returns null after it has already put the reason in Status, so a failed
        // scan saves nothing and changes nothing more.
        var page = await ScanPageAsync();
        if (page is not null)
        {
            // The page is saved directly and never enters the stack, so the stack stays untouched
            // by single scans.
            await SaveAsync([page]);
        }
    }

    /// <summary>
    /// «Сканировать+»: добавляет страницу в стопку; страницы лежат в памяти до сохранения.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScanMore))]
    private async Task ScanMoreAsync()
    {
        var page = await ScanPageAsync();
        if (page is null)
        {
            return;
        }

        // Pages live only in memory until saved; closing the view or clearing the stack loses
        // them.
        Pages.Add(page);
        SelectedPage = page;
        OnPropertyChanged(nameof(StackText));
        OnPropertyChanged(nameof(PagesCount));
        Status = $"Страница добавлена. {StackText}. Положите следующую и нажмите «Сканировать+» или сохраните стопку.";
    }

    /// <summary>
    /// «Сохранить стопку»: все страницы записываются в выбранный формат; после удачного сохранения стопка очищается.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWork))]
    private async Task SaveStackAsync()
    {
        if (LicenseGuard.IsBlocked(_license))
        {
            Status = LicenseGuard.Message("сохранение сканов");
            return;
        }
        if (Pages.Count == 0)
        {
            Status = "Стопка пуста: сначала отсканируйте страницы кнопкой «Сканировать+».";
            return;
        }

        // ToList hands a copy to the background save, so the worker thread never reads the bound
        // collection; the stack is cleared only when SaveAsync reports success, so after a failure
        // the pages stay for another attempt.
        if (await SaveAsync(Pages.ToList()))
        {
            Pages.Clear();
            SelectedPage = null;
            OnPropertyChanged(nameof(StackText));
            OnPropertyChanged(nameof(PagesCount));
        }
    }

    /// <summary>Убирает из стопки выделенную страницу.</summary>
    [RelayCommand]
    private void RemovePage()
    {
        // Nothing happens when no page is selected.
        if (SelectedPage is null)
        {
            return;
        }

        Pages.Remove(SelectedPage);
        SelectedPage = null;
        OnPropertyChanged(nameof(StackText));
        OnPropertyChanged(nameof(PagesCount));
        Status = StackText + ".";
    }

    /// <summary>Убирает всю стопку без сохранения в файл.</summary>
    [RelayCommand]
    private void ClearStack()
    {
        Pages.Clear();
        SelectedPage = null;
        OnPropertyChanged(nameof(StackText));
        OnPropertyChanged(nameof(PagesCount));
        Status = "Стопка очищена.";
    }

    /// <summary>Кнопка «Результат»: показывает в Проводнике файл, созданный последним сохранением, или папку сохранения.</summary>
    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // The last saved file is highlighted when it still exists; otherwise the save folder
            // is opened, and if that does not exist either, only a message is shown.
            if (_lastSaved is not null && File.Exists(_lastSaved))
            {
                // The path is wrapped in quotes so that Explorer gets it as one argument even when
                // it contains spaces.
                Process.Start("explorer.exe", $"/select,\"{_lastSaved}\"");
            }
            else if (Directory.Exists(Folder))
            {
                Process.Start("explorer.exe", $"\"{Folder}\"");
            }
            else
            {
                Status = "Папка ещё не создана: она появится при первом сохранении.";
            }
        }
        catch (Exception ex)
        {
            Status = "Не удалось открыть папку: " + ex.Message;
        }
    }

    /// <summary>Отображаемая строка журнала: имя файла, папка, размер и дата со временем.</summary>
    private static ScanHistoryRow ToRow(ScanHistoryEntry entry) =>
        new(entry.Path, Path.GetFileName(entry.Path), Path.GetDirectoryName(entry.Path) ?? "",
            entry.SizeText, entry.Time.ToString("dd.MM.yyyy HH:mm"));

    /// <summary>Открывает файл из журнала программой по умолчанию; пропавший файл — только сообщение в статусе.</summary>
    [RelayCommand]
    private void OpenHistoryItem(ScanHistoryRow? row)
    {
        if (row is null)
        {
            return;
        }

        // A moved or deleted file yields a specific message instead of a process start error.
        if (!File.Exists(row.Path))
        {
            HistoryStatus = "Файл не найден (удалён или перемещён): " + row.Path;
            return;
        }

        try
        {
            // UseShellExecute is needed to open a data file with its associated program, since in
            // .NET it is off by default and the file would be treated as an executable.
            Process.Start(new ProcessStartInfo(row.Path) { UseShellExecute = true });
            // A successful open puts back the hint text, replacing any earlier error message.
            HistoryStatus = "Нажмите на строку, чтобы открыть отсканированный файл.";
        }
        catch (Exception ex)
        {
            HistoryStatus = "Не удалось открыть файл: " + ex.Message;
        }
    }

    /// <summary>Очищает журнал сканов.</summary>
    [RelayCommand]
    private void ClearHistory()
    {
        // Clears both the persisted journal and the list on screen, so the two stay matching.
        ScanHistory.Clear();
        History.Clear();
    }

    /// <summary>Кнопки сканирования доступны, пока не идёт другая работа.</summary>
    private bool CanWork() => !IsBusy;

    /// <summary>
    /// «Сканировать+» доступна только при формате PDF и когда не идёт другая работа.
    /// </summary>
    private bool CanScanMore() => !IsBusy && SelectedFormat.Value == "pdf";

    /// <summary>
    /// Один цикл сканирования: страница может сканироваться десятки секунд, поэтому всё идёт
    /// асинхронно, а декодирование и превью строятся на фоновом потоке.
    /// </summary>
    private async Task<ScannedPage?> ScanPageAsync()
    {
        if (LicenseGuard.IsBlocked(_license))
        {
            Status = LicenseGuard.Message("сканирование");
            return null;
        }
        if (SelectedScanner is null)
        {
            Status = "Выберите сканер. Если списка нет, включите сканер и нажмите «Обновить».";
            return null;
        }

        // выбор захватывается до сканирования: смена в UI во время работы не должна влиять на страницу
        var scanner = SelectedScanner;
        var dpi = SelectedDpi.Value;
        var color = SelectedColor.Value;
        // Setting IsBusy disables ScanOne, ScanMore and SaveStack through
        // NotifyCanExecuteChangedFor; the finally block always clears it, even when the scan
        // fails.
        IsBusy = true;
        Status = "Сканирование… не открывайте крышку, пока сканер не закончит.";
        try
        {
            var data = await WiaScanner.ScanAsync(scanner.Id, dpi, color);
            // декодирование и превью на фоне: страница 300 dpi A4 — десятки мегапикселей
            var (page, source) = await Task.Run(() =>
            {
                var decoded = ScanImages.Decode(data);
                var thumb = ScanImages.Thumbnail(decoded, 140);
                // The page keeps the original scanned bytes together with the dpi and colour mode;
                // saving decodes again from those bytes, so the decoded bitmap only serves as the
                // preview.
                return (new ScannedPage(data, thumb, dpi, color), decoded);
            });
            // Set after the await, so the assignment happens back on the calling context rather
            // than inside the worker lambda.
            Preview = source;
            return page;
        }
        catch (ScannerException ex)
        {
            Status = ex.Message;
            return null;
        }
        catch (Exception ex)
        {
            Status = "Не удалось отсканировать: " + ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Сохраняет страницы в выбранный формат: PDF — все страницы одним файлом,
    /// рисунки — по отдельному файлу на страницу; сохранённые файлы попадают в журнал.
    /// </summary>
    private async Task<bool> SaveAsync(IReadOnlyList<ScannedPage> pages)
    {
        // Folder, format and prefix are read before the background work, so Save works only with
        // these copies and never touches bound properties from the worker thread.
        var folder = Folder;
        var format = SelectedFormat.Value;
        var prefix = SafeName(NamePrefix);
        IsBusy = true;
        Status = "Сохранение…";
        try
        {
            List<string> saved;
            try
            {
                saved = await Task.Run(() => Save(pages, folder, format, prefix));
                // Both callers pass at least one page, and Save returns one path for a PDF or one
                // per page for images, so saved always has a first element; for images it is the
                // first page's file.
                _lastSaved = saved[0];
                var now = DateTime.Now;
                // All files of one save share the same timestamp in the journal.
                var entries = saved.Select(p => new ScanHistoryEntry(now, p, FormatSize(new FileInfo(p).Length))).ToList();
                ScanHistory.Add(entries);
                // Inserting the entries from last to first at index 0 keeps their own order at the
                // top: for files A, B, C the inserts are C, then B, then A, giving A, B, C above
                // all older rows.
                for (var i = entries.Count - 1; i >= 0; i--)
                {
                    History.Insert(0, ToRow(entries[i]));
                }
                var bytes = saved.Sum(p => new FileInfo(p).Length);
                // Status shows the full path for one file and the count and folder for several,
                // with the summed size in both cases.
                Status = saved.Count == 1
                    ? $"Сохранено: {saved[0]} ({FormatSize(bytes)})"
                    : $"Сохранено файлов: {saved.Count} ({FormatSize(bytes)}) в {folder}";
                return true;
            }
            catch (Exception ex)
            {
                // Any error, including a failing CreateDirectory or a write error, ends as false,
                // so SaveStackAsync keeps the stack.
                Status = "Не удалось сохранить файл: " + ex.Message;
                return false;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Кодирует и пишет файлы (вызывается на фоновом потоке). Имена строятся из префикса и времени
    /// сохранения и уникализируются, чтобы новый скан не затёр ранее сохранённый.
    /// </summary>
    private static List<string> Save(IReadOnlyList<ScannedPage> pages, string folder, string format, string prefix)
    {
        // Creates the folder and any missing parents; if it already exists, nothing changes.
        Directory.CreateDirectory(folder);
        // The stamp is precise only to the second, so two saves within the same second get the
        // same stamp, and UniquePath tells them apart.
        var stamp = $"{prefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        var paths = new List<string>();

        if (format == "pdf")
        {
            // разрешение скана передаётся в PDF, чтобы страница получила настоящий размер
            var pdfPages = pages.Select(p => new PdfPageImage(
                ScanImages.ToJpeg(ScanImages.Normalize(ScanImages.Decode(p.Original), p.Color), 85),
                p.Dpi)).ToList();
            var path = UniquePath(folder, stamp, ".pdf");
            File.WriteAllBytes(path, ImagePdfWriter.Write(pdfPages));
            paths.Add(path);
            return paths;
        }

        for (var i = 0; i < pages.Count; i++)
        {
            var image = ScanImages.Normalize(ScanImages.Decode(pages[i].Original), pages[i].Color);
            var bytes = format == "png" ? ScanImages.ToPng(image) : ScanImages.ToJpeg(image, 85);
            // A single page uses the bare stamp; several pages get a two-digit number from 1, e.g.
            // three pages give stamp_01, stamp_02, stamp_03, and a hundredth page gives stamp_100.
            var name = pages.Count == 1 ? stamp : $"{stamp}_{i + 1:D2}";
            var path = UniquePath(folder, name, "." + format);
            File.WriteAllBytes(path, bytes);
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>Возвращает неиспользованное имя файла в папке: при наличии дубля добавляет суффикс <c>_2</c>, <c>_3</c>.</summary>
    private static string UniquePath(string folder, string name, string extension)
    {
        var path = Path.Combine(folder, name + extension);
        var n = 2;
        // For name "X" and ".pdf": if X.pdf exists, X_2.pdf is tried, then X_3.pdf, until a free
        // name is found; the check and the later write are separate steps.
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{name}_{n}{extension}");
            n++;
        }
        return path;
    }

    /// <summary>Префикс имени файла без недопустимых символов; пустой заменяется на «Скан».</summary>
    private static string SafeName(string name)
    {
        // Invalid file-name characters are removed first and the edges trimmed after, e.g. "
        // Акт/1 " becomes "Акт1"; a prefix made only of spaces or invalid characters becomes empty
        // and is replaced below.
        var cleaned = string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
        return cleaned.Length > 0 ? cleaned : "Скан";
    }

    /// <summary>Размер файла в КБ или МБ.</summary>
    internal static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} КБ" : $"{bytes / 1024.0 / 1024.0:0.0} МБ";
}
