/*
 * Backs the documents tab. It holds the editing state of one registry document (template, up to
 * four client slots, date, registry number, amount and tariff) and the filtered registry list.
 * Refresh reloads clients, documents, templates and sorted tariffs from the repositories.
 * OpenForEdit fills the form from a stored record, and BeginNewDocument resets it to a draft with
 * a suggested number. SaveNew checks the license and the typed number and turns typed names into
 * client records. It then either issues a draft through the issuer or updates an already issued
 * record at its existing file path. The private fields for the current id, path, creation time and
 * issued number carry state between these calls, and IsIssued decides whether the number is
 * suggested or kept.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valneren.App.Shell;
using Valneren.Core.Clients;
using Valneren.Core.Documents;
using Valneren.Core.Licensing;
using Valneren.Core.Region;
using Valneren.Core.Settings;
using Valneren.Core.Tariffs;
using Valneren.Core.Templates;

namespace Valneren.App.ViewModels;

public sealed partial class DocumentsViewModel : ObservableObject
{
    private readonly IDocumentRepository _documents;
    private readonly ITemplateRepository _templates;
    private readonly IClientRepository _clients;
    private readonly ISettingsRepository _settings;
    private readonly IRegionSettingsRepository _region;
    private readonly ITariffRepository _tariffs;
    private readonly LicenseManager _license;
    private readonly DocumentIssuer _issuer;
    private readonly RegistryNumbering _numbering;
    private readonly DocumentRemoval _removal;
    /// <summary>
    /// Folder under local application data that receives generated RTF files; TryDeleteFile only
    /// removes files whose full path starts with this folder's full path.
    /// </summary>
    private readonly string _docsDir;

    /// <summary>
    /// A null id means the form holds an unsaved draft. SaveNew fills these fields after issuing
    /// and BeginNewDocument clears them. The creation time is passed back unchanged whenever an
    /// issued record is updated.
    /// </summary>
    private long? _currentDocumentId;
    private string? _currentFilePath;
    private DateTime _currentCreatedAt;

    [ObservableProperty] private DocumentRow? selectedDocument;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemplateInfo), nameof(TemplatePath))]
    private Template? selectedTemplate;

    [ObservableProperty] private Client? client1;
    [ObservableProperty] private Client? client2;
    [ObservableProperty] private Client? client3;
    [ObservableProperty] private Client? client4;
    /// <summary>
    /// Items is the filtered list shown in the registry, while _allItems holds every row built by
    /// Refresh and is the source for each filter pass.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DocumentRow> items = new();
    [ObservableProperty] private string registrySearch = string.Empty;
    private List<DocumentRow> _allItems = new();
    [ObservableProperty] private ObservableCollection<TemplateNode> templateTree = new();
    [ObservableProperty] private ObservableCollection<Client> clientChoices = new();
    [ObservableProperty] private ObservableCollection<ClientField> client1Fields = new();
    [ObservableProperty] private ObservableCollection<ClientField> client2Fields = new();
    [ObservableProperty] private string number = string.Empty;
    [ObservableProperty] private DateTime docDate = DateTime.Today;
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private ObservableCollection<Tariff> tariffMatches = new();
    [ObservableProperty] private string selectedTariffName = string.Empty;
    /// <summary>
    /// Kept sorted by TariffSortKey; used both for searching and for turning a stored tariff code
    /// back into its display name.
    /// </summary>
    private IReadOnlyList<Tariff> _allTariffs = Array.Empty<Tariff>();
    [ObservableProperty] private string status = string.Empty;

    /// <summary>
    /// Set by ApplyTariff or OpenForEdit; SearchTariffs clears it, so starting a new search drops
    /// the previous choice until a result is applied.
    /// </summary>
    private string? _selectedTariffCode;
    [ObservableProperty] private bool isIssued;
    [ObservableProperty] private bool isDirty;
    /// <summary>
    /// Typed text of each client slot. Whenever it differs from the selected client's DisplayName,
    /// the text wins over the selection (see EffectiveClient and SaveOneSlot).
    /// </summary>
    [ObservableProperty] private string client1Text = string.Empty;
    [ObservableProperty] private string client2Text = string.Empty;
    [ObservableProperty] private string client3Text = string.Empty;
    [ObservableProperty] private string client4Text = string.Empty;
    /// <summary>
    /// Year the current suggestion was computed for; OnDocDateChanged compares against it so a date
    /// change within the same year does not re-query the numbering.
    /// </summary>
    private int _suggestedYear;
    /// <summary>
    /// Number the document had when opened or last saved as issued; SaveNew compares the typed
    /// number with it to decide whether a new number must be reserved.
    /// </summary>
    private string? _issuedNumber;

    public string TemplateInfo => SelectedTemplate is { } t
        ? $"Шаблон: {t.SetName} / {t.Type} / {t.FileName}"
        : string.Empty;

    // Путь к файлу выбранного шаблона
    public string TemplatePath => SelectedTemplate?.FullPath ?? string.Empty;

    public DocumentsViewModel(IDocumentRepository documents, ITemplateRepository templates,
        IClientRepository clients, ISettingsRepository settings, IRegionSettingsRepository region,
        ITariffRepository tariffs, LicenseManager license, DocumentIssuer issuer,
        RegistryNumbering numbering, DocumentRemoval removal)
    {
        _documents = documents;
        _templates = templates;
        _clients = clients;
        _settings = settings;
        _region = region;
        _tariffs = tariffs;
        _license = license;
        _issuer = issuer;
        _numbering = numbering;
        _removal = removal;
        _docsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valneren", "documents");
        // Refresh loads ClientChoices and _allTariffs, which later lookups depend on. IsDirty is
        // reset last because setting Number in SuggestNumber fires OnNumberChanged, which marks
        // the form dirty.
        Refresh();
        SuggestNumber();
        IsDirty = false;
    }

    public void MarkDirty() => IsDirty = true;

    // Следующий НОВЫЙ документ: новый черновик с предложенным номером
    public void BeginNewDocument()
    {
        // Clearing the id and path makes the next SaveNew go through the issuer and pick a fresh
        // timestamped file, instead of overwriting the previously edited document.
        _currentDocumentId = null;
        _currentFilePath = null;
        IsIssued = false;
        _issuedNumber = null;
        SuggestNumber();
        IsDirty = true;
    }

    /// <summary>
    /// Separator of the name snapshot stored in Document.ClientNames, one position per slot: slot
    /// names "Ivanov", "", "Petrov", "" are stored as "Ivanov||Petrov|".
    /// </summary>
    private const char NameSeparator = '|';

    // Отображаемые фамилии для реестра: слот из снимка имён или, для старых
    // документов, клиент по id из текущей базы. Разделитель — '; ' (в строке
    // pipe уже разбит на участников)
    private static string RegistryClientName(Document d,
        Dictionary<long, string> namesById)
    {
        // RemoveEmptyEntries drops the empty positions, so "Ivanov||Petrov|" shows as "Ivanov;
        // Petrov". Only when the snapshot holds no names does the row fall back to ClientId in the
        // current client list, and an unknown id gives an empty name.
        var slots = (d.ClientNames ?? string.Empty)
            .Split(NameSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (slots.Length > 0) return string.Join("; ", slots);
        return d.ClientId is { } id && namesById.TryGetValue(id, out var nm) ? nm : string.Empty;
    }

    private string ClientNamesForSave()
    {
        // Empty slots keep their positions so OpenForEdit can split on '|' and map index i back to
        // client slot i+1. When all four slots are empty, an empty string is stored instead of
        // "|||".
        var slots = new[]
        {
            SlotName(Client1, Client1Text), SlotName(Client2, Client2Text),
            SlotName(Client3, Client3Text), SlotName(Client4, Client4Text),
        };
        return slots.All(string.IsNullOrEmpty) ? string.Empty : string.Join(NameSeparator, slots);
    }

    // Имя слота: выбранный клиент или (если введено от руки) как есть
    internal static string SlotName(Client? selected, string typed)
        => (EffectiveClient(selected, typed)?.DisplayName ?? string.Empty).Replace("|", " ");

    public void Refresh()
    {
        var allClients = _clients.GetAll();
        ClientChoices = new ObservableCollection<Client>(allClients);
        var namesById = allClients.ToDictionary(c => c.Id, c => c.DisplayName);
        // Each row gets its display name here, and the current search text is reapplied
        // immediately so the visible list stays filtered after a reload.
        _allItems = _documents.GetAll().Select(d => new DocumentRow(d, RegistryClientName(d, namesById))).ToList();
        ApplyRegistryFilter();
        TemplateTree = TemplateNode.BuildTree(_templates.GetAll());
        // Ordinal comparison of padded keys gives natural order: "3.2.2" becomes "0003.0002.0002"
        // and sorts before "3.2.10", which becomes "0003.0002.0010".
        _allTariffs = _tariffs.GetAll().OrderBy(t => TariffSortKey(t.Code), StringComparer.Ordinal).ToList();
    }

    // Фильтрация реестра: подстрока вводится по ходу,
    // без учёта регистра — по номеру, дате, типу и фамилии
    private void ApplyRegistryFilter()
    {
        // A null separator splits on any whitespace. Every word must appear somewhere in the row,
        // so "15 Ivanov" keeps only rows that contain both words.
        var words = (RegistrySearch ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // выбор в реестре переживает перефильтрацию (пересоздание Items
        // сбрасывает SelectedDocument в WPF)
        var previous = SelectedDocument;
        var filtered = words.Length == 0
            ? _allItems
            : _allItems.Where(r =>
            {
                // Joining the fields with spaces lets each word hit any of number, date, type or
                // names, and matching is case-insensitive under the current culture.
                var haystack = $"{r.Number} {r.DocDate} {r.Type} {r.ClientName}";
                return words.All(w => haystack.Contains(w, StringComparison.CurrentCultureIgnoreCase));
            }).ToList();
        Items = new ObservableCollection<DocumentRow>(filtered);
        // Selection is restored only when the filtered list still contains the previously selected
        // row; otherwise nothing stays selected.
        if (previous != null && filtered.Contains(previous))
            SelectedDocument = previous;
    }

    // Удаление из реестра: удаляется запись и выданный файл в
    // папке приложения; ручной файл не трогается
    public string DeleteSelected()
    {
        var document = SelectedDocument?.Source;
        // The returned string is the user-facing result message, both here and in the success and
        // error cases below.
        if (document == null) return "Выберите документ в реестре.";
        try
        {
            // An InvalidOperationException from the removal is shown as the result message instead
            // of propagating. The file is deleted only after the record was removed.
            var removed = _removal.Remove(document.Id);
            TryDeleteFile(removed.FilePath);
            // When the deleted document is the one open in the form, the form restarts as a new
            // draft. Otherwise an open draft re-reads its suggested number after the removal.
            if (_currentDocumentId == document.Id)
                BeginNewDocument();
            else if (!IsIssued)
                SuggestNumber();
            Refresh();
            return $"Документ № {removed.Number} удалён.";
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    // Только файлы из папки приложения; ручной файл пользователя не трогается
    private void TryDeleteFile(string? path)
    {
        // Blank paths are ignored. A file outside _docsDir, a missing file, or an IO or access
        // error leaves the file in place without any message, and the registry entry stays
        // deleted.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var full = Path.GetFullPath(path);
            if (full.StartsWith(Path.GetFullPath(_docsDir), StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                File.Delete(full);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Builds the label and value rows shown under client slots 1 and 2. Blank values are skipped,
    /// so a client with only a name yields a single row; dates are formatted through
    /// DateDisplay.Ru.
    /// </summary>
    private static ObservableCollection<ClientField> BuildFields(Client? c)
    {
        var list = new ObservableCollection<ClientField>();
        if (c == null) return list;
        void add(string label, string val) { if (!string.IsNullOrWhiteSpace(val)) list.Add(new ClientField(label, val.Trim())); }
        add("ФИО", c.DisplayName);
        add("ИИН", c.Iin);
        add("Дата рождения", DateDisplay.Ru(c.Dob));
        add("Телефон", c.Phone);
        add("Email", c.Email);
        add("Адрес", c.Address);
        add("Место рождения", c.BirthPlace);
        add("Удостоверение №", c.IdNumber);
        add("Кем выдано", c.IdIssuedBy);
        add("Дата выдачи", DateDisplay.Ru(c.IdIssuedDate));
        return list;
    }

    public void OpenForEdit(Document document)
    {
        _currentDocumentId = document.Id;
        _currentFilePath = string.IsNullOrWhiteSpace(document.FilePath) ? null : document.FilePath;
        _currentCreatedAt = document.CreatedAt;
        // сумма берётся из самого документа, не перезаписывается тарифом
        AmountText = document.Amount > 0 ? document.Amount.ToString(CultureInfo.InvariantCulture) : string.Empty;
        NormalizeAmount();
        _selectedTariffCode = document.TariffCode;
        // An unknown stored code leaves the name blank, but the code itself is still kept in
        // _selectedTariffCode.
        var tariff = _allTariffs.FirstOrDefault(t => t.Code == document.TariffCode);
        SelectedTariffName = tariff == null ? string.Empty : $"Тариф п. {tariff.Code}: {tariff.Name}";
        TariffMatches = new ObservableCollection<Tariff>();
        // Setting the template fires OnSelectedTemplateChanged, which fills the amount from a
        // tariff only when AmountText is still empty, as it is for a stored amount of 0.
        SelectedTemplate = document.TemplateId is { } tid
            ? _templates.GetAll().FirstOrDefault(t => t.Id == tid)
            : null;
        // FindClient searches ClientChoices, so clients removed from the database come back as
        // null and are covered by the name snapshot below.
        Client1 = FindClient(document.ClientId);
        Client2 = FindClient(document.Client2Id);
        Client3 = FindClient(document.Client3Id);
        Client4 = FindClient(document.Client4Id);
        // клиенты, которых нет в базе, возвращают сохранённые имена
        // по слотам снимка имён (pipe)
        var savedNames = (document.ClientNames ?? string.Empty).Split(NameSeparator);
        string Slot(int i) => i < savedNames.Length ? savedNames[i] : string.Empty;
        Client1Text = Client1?.DisplayName ?? Slot(0);
        Client2Text = Client2?.DisplayName ?? Slot(1);
        Client3Text = Client3?.DisplayName ?? Slot(2);
        Client4Text = Client4?.DisplayName ?? Slot(3);
        // Dates are stored as yyyy-MM-dd, and an unparsable value leaves DocDate unchanged. The
        // date handler may re-suggest a number using the previous IsIssued value, but the lines
        // below settle Number.
        if (DateTime.TryParseExact(document.DocDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) DocDate = d;
        // A record counts as issued only when its status is "final" and it has a non-blank number;
        // anything else reopens as a draft with a number suggested for its date.
        IsIssued = document.Status == "final" && !string.IsNullOrWhiteSpace(document.Number);
        _issuedNumber = IsIssued ? document.Number : null;
        if (IsIssued) Number = document.Number;
        else SuggestNumber();
        // Reset last because the property assignments above fire change handlers that mark the
        // form dirty.
        IsDirty = false;
        Status = IsIssued ? $"Открыт документ № {document.Number}. Правки сохранятся под тем же номером."
            : "Открыт черновик. При сохранении он получит номер реестра.";
    }

    private Client? FindClient(long? id) =>
        id is { } v ? ClientChoices.FirstOrDefault(c => c.Id == v) : null;

    public void SuggestNumber()
    {
        // вычисление номера идёт от даты, выбранной на вкладке, а не от
        // «сегодня» — иначе смена даты на другой год не даст нового номера
        _suggestedYear = DocDate.Year;
        // Setting Number fires OnNumberChanged, so callers that must leave the form clean reset
        // IsDirty afterwards.
        Number = _numbering.Peek(DocDate.Year).ToString(CultureInfo.InvariantCulture);
    }

    // Номер вводится вручную и проверяется при сохранении:
    // только цифры; пустой или нулевой — отказ.
    // Отрицательный не вводится вовсе (без знака минус)
    private long? TypedNumber()
    {
        // NumberStyles.None rejects signs, separators and inner spaces, and the Trim handles outer
        // spaces: " 12 " gives 12, while "0", "1 2", "-5" and "" all give null.
        if (!long.TryParse((Number ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n <= 0)
            return null;
        return n;
    }

    public byte[]? ReadSelectedTemplateBytes()
    {
        // A missing template file returns null instead of throwing.
        if (SelectedTemplate is null || !File.Exists(SelectedTemplate.FullPath)) return null;
        return File.ReadAllBytes(SelectedTemplate.FullPath);
    }

    public IReadOnlyDictionary<string, string> BuildValues()
    {
        // Drafts render with an empty registry number, which appears only once the document is
        // issued. The amount is passed truncated to a whole number ("5 000.75 тг" gives 5000), and
        // missing region strings become empty.
        var ctx = new DocumentContext(
            EffectiveClient(Client1, Client1Text),
            EffectiveClient(Client2, Client2Text),
            EffectiveClient(Client3, Client3Text),
            EffectiveClient(Client4, Client4Text),
            _settings.Get(), DocDate,
            IsIssued ? Number : string.Empty, ParseAmountLong(),
            _region.Get("location_ru") ?? string.Empty, _region.Get("location_kz") ?? string.Empty,
            _region.Get("justice_ru") ?? string.Empty, _region.Get("justice_kz") ?? string.Empty);
        return DocumentValueMap.Build(ctx);
    }

    // Если набранная в поле фамилия совпадает с выбранным клиентом — берём
    // его (иначе после правки карточки документ использовал бы старый снимок)
    private static Client? EffectiveClient(Client? selected, string? typedText)
    {
        // Blank text means an empty slot even when a client is selected. Text that does not
        // exactly match the selected client's DisplayName yields a Client with id 0 whose only
        // non-empty text is the typed string.
        var text = typedText?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (selected != null && string.Equals(text, selected.DisplayName, StringComparison.Ordinal))
            return selected;
        return new Client(0, string.Empty, string.Empty, text, string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, default, default,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    // ВЫДАТЬ НОМЕР И СОХРАНИТЬ: делает черновик выданным документом;
    // правка уже выданного сохраняется по тому же пути
    public long? SaveNew(Func<string, byte[]> renderDocx, Func<string, byte[]> renderRtf)
    {
        // A blocked license stops the save before any directory, file or client record is touched.
        if (!LicenseAllows()) return null;
        try
        {
            Directory.CreateDirectory(_docsDir);
            // The path is computed before the number is validated; a new path uses the current
            // Number through SafeNumber.
            var path = FilePathForCurrent();
            var number = TypedNumber();
            if (number is null)
            {
                Status = "Укажите № реестра цифрами.";
                return null;
            }
            // Runs before both branches so the stored client ids and the name snapshot refer to
            // the resolved clients. If a later step fails, any newly created clients remain.
            SaveTypedClients();
            // выданный ранее — тот же путь, новых файлов не появляется
            if (IsIssued)
            {
                // при смене № реестра новый номер бронируется
                // на год даты документа
                if (Number.Trim() != _issuedNumber)
                    _numbering.Reserve(DocDate.Year, number.Value, _currentDocumentId);
                // Reformatting drops leading zeros, so "007" becomes "7" before rendering and
                // storing.
                Number = number.Value.ToString(CultureInfo.InvariantCulture);
                var docx = renderDocx(Number);
                var rtf = renderRtf(Number);
                // The existing path is reused, so the file is overwritten in place. The DOCX bytes
                // go only into the record, while the RTF is both written and stored.
                File.WriteAllBytes(path, rtf);
                // The original creation time is kept; the id falls back to 0 when no current id is
                // set.
                _documents.Update(BuildDocument(_currentDocumentId.GetValueOrDefault(), "final", Number,
                    path, rtf, docx, _currentCreatedAt, DateTime.UtcNow));
                Status = Number == _issuedNumber
                    ? $"Документ сохранён (№ {Number})."
                    : $"Документ сохранён под № {Number}. Проверьте номер в тексте документа.";
                _issuedNumber = Number;
            }
            else
            {
                // The issuer receives the draft, the DOCX renderer, any existing draft id and the
                // typed number. The RTF file is rendered with the number the issuer returns, and
                // that number is also shown.
                var issued = _issuer.Issue(CurrentDraft(path), renderDocx, _currentDocumentId, number);
                File.WriteAllBytes(path, renderRtf(issued.Number));
                _currentDocumentId = issued.Id;
                _currentFilePath = path;
                _currentCreatedAt = DateTime.UtcNow;
                Number = issued.Number;
                _issuedNumber = issued.Number;
                IsIssued = true;
                Status = $"Документ сохранён в реестр (№ {issued.Number}).";
            }
        }
        catch (Exception ex)
        {
            // On failure the method returns before Refresh and the IsDirty reset, so the form
            // stays dirty and the caller gets null.
            Status = $"Не удалось сохранить документ: {ex.Message}";
            return null;
        }
        // Reloads the registry so the new or updated row appears; the return value is the saved
        // record's id.
        Refresh();
        IsDirty = false;
        return _currentDocumentId;
    }

    private void SaveTypedClients()
    {
        // напечатанная от руки фамилия становится карточкой клиента: ВСЕ
        // слоты (Клиент, Клиент 2-4) получают выбранного, найденного или
        // созданного клиента — иначе документ уходил со старым id и не
        // находился потом по новой фамилии
        var changed = false;
        Client1 = SaveOneSlot(Client1, Client1Text, ref changed);
        Client2 = SaveOneSlot(Client2, Client2Text, ref changed);
        Client3 = SaveOneSlot(Client3, Client3Text, ref changed);
        Client4 = SaveOneSlot(Client4, Client4Text, ref changed);
        // Choices are reloaded only when a new client record was added, so later lookups such as
        // FindClient see it.
        if (changed) ClientChoices = new ObservableCollection<Client>(_clients.GetAll());
    }

    private Client? SaveOneSlot(Client? selected, string typed, ref bool created)
    {
        var text = typed?.Trim();
        // Blank text empties the slot even when a client was selected, as EffectiveClient renders
        // it.
        if (string.IsNullOrEmpty(text)) return null;
        if (selected != null && string.Equals(text, selected.DisplayName, StringComparison.Ordinal))
            return selected;
        // A case-insensitive name match reuses an existing card: "ivanov ivan" picks the client
        // displayed as "Ivanov Ivan".
        var existing = ClientChoices.FirstOrDefault(c =>
            string.Equals(c.DisplayName, text, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null) return existing;
        // Text is split on whitespace into the first word, the second word and the remaining words
        // joined by spaces: "Ivanov Ivan Petrovich Jr" gives "Ivanov", "Ivan" and "Petrovich Jr".
        // parts[0] always exists because the trimmed text is non-empty.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var now = DateTime.UtcNow;
        var id = _clients.Add(new Client(0, string.Empty, string.Empty, parts[0],
            parts.Length > 1 ? parts[1] : string.Empty,
            parts.Length > 2 ? string.Join(' ', parts.Skip(2)) : string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, now, now,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
        created = true;
        // The slot then holds the record as read back from the repository, with the id it was
        // given.
        return _clients.Get(id);
    }

    private bool LicenseAllows()
    {
        // When blocked, the reason goes to Status and SaveNew returns null.
        if (LicenseGuard.IsBlocked(_license))
        {
            Status = LicenseGuard.Message("сохранение документов");
            return false;
        }
        return true;
    }

    /// <summary>
    /// An existing path is always reused. A new one is stamped with local time to the second plus
    /// the sanitized number, so Number "15" gives a name ending in "_15.rtf".
    /// </summary>
    private string FilePathForCurrent() => _currentFilePath
        ?? Path.Combine(_docsDir, $"{DateTime.Now:yyyyMMdd_HHmmss}_{SafeNumber()}.rtf");

    /// <summary>
    /// The draft, like BuildDocument below, takes ids from the selected clients and names from the
    /// typed texts. The date is written as yyyy-MM-dd, the format OpenForEdit parses.
    /// </summary>
    private DocumentDraft CurrentDraft(string filePath) => new(
        SelectedTemplate?.Type ?? string.Empty, SelectedTemplate?.Id,
        Client1?.Id, Client2?.Id, Client3?.Id, Client4?.Id,
        DocDate.ToString("yyyy-MM-dd"), ParseAmountDecimal(), filePath, _selectedTariffCode, ClientNamesForSave());

    private Document BuildDocument(long id, string status, string number,
        string filePath, byte[] rtf, byte[] docx, DateTime created, DateTime updated) => new(
            id, SelectedTemplate?.Type ?? string.Empty, SelectedTemplate?.Id,
            Client1?.Id, Client2?.Id, Client3?.Id, Client4?.Id,
            number, DocDate.ToString("yyyy-MM-dd"), ParseAmountDecimal(), status, filePath,
            rtf, created, updated, docx, _selectedTariffCode, ClientNamesForSave());

    // Встроенный поиск тарифа по любой части названия или по сумме
    public void SearchTariffs(string? text)
    {
        // Every search, even an empty one, drops the previously chosen tariff.
        _selectedTariffCode = null;
        SelectedTariffName = string.Empty;
        var query = (text ?? string.Empty).Trim();
        if (query.Length == 0)
        {
            TariffMatches = new ObservableCollection<Tariff>();
            return;
        }
        // A query made only of digits, whitespace, commas and dots counts as numeric. Its digits
        // are matched as a substring of the whole base amount, so "500" matches 5000 and 1500, or
        // the query must equal a code exactly, as "3.2" does.
        var digits = new string(query.Where(char.IsDigit).ToArray());
        var isNumber = digits.Length > 0 && query.All(c => char.IsDigit(c) || char.IsWhiteSpace(c) || c is ',' or '.');
        // Text queries split on spaces only, and every word must occur in the name, ignoring case.
        // Results keep the sorted code order and stop at 20.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var matches = _allTariffs.Where(t =>
            isNumber
                ? ((long)t.BaseAmount).ToString(CultureInfo.InvariantCulture).Contains(digits, StringComparison.Ordinal)
                  || t.Code == query
                : words.All(w => t.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .Take(20);
        TariffMatches = new ObservableCollection<Tariff>(matches);
    }

    public void ApplyTariff(Tariff tariff)
    {
        // The tariff's base amount replaces whatever amount was typed before.
        AmountText = tariff.BaseAmount.ToString(CultureInfo.InvariantCulture);
        NormalizeAmount();
        _selectedTariffCode = tariff.Code;
        SelectedTariffName = $"Тариф п. {tariff.Code}: {tariff.Name}";
        TariffMatches = new ObservableCollection<Tariff>();
        IsDirty = true;
    }

    // Естественный порядок кодов: 3.2.2 ставится перед 3.2.10/3.2.20 —
    // каждый числовой сегмент дополняется нулями до четырёх цифр
    private static string TariffSortKey(string code)
        => string.Join('.', code.Split('.').Select(p => int.TryParse(p, out var n) ? n.ToString("D4", CultureInfo.InvariantCulture) : p));

    /// <summary>
    /// A space groups thousands and a dot marks decimals, so the text parses back through
    /// ParseAmountDecimal: 1234.5 becomes "1 234.50 тг", which reads back as 1234.50.
    /// </summary>
    private static readonly NumberFormatInfo AmountFormat =
        new() { NumberGroupSeparator = " ", NumberDecimalSeparator = "." };

    public void NormalizeAmount()
    {
        var amount = ParseAmountDecimal();
        // A zero or unparsable amount clears the field instead of showing "0.00 тг".
        AmountText = amount > 0 ? amount.ToString("#,##0.00", AmountFormat) + " тг" : string.Empty;
    }

    // Из текста остаются цифры, точки и запятые; запятая считается точкой.
    // Десятичной считается последняя точка, остальные — разделители групп
    private decimal ParseAmountDecimal()
    {
        // "1.234,56" becomes "1.234.56", and with only the last dot kept, "1234.56". "1,5" reads
        // as 1.5, while a lone comma after thousands, as in "1,234", also reads as a decimal
        // point, giving 1.234.
        var cleaned = new string((AmountText ?? string.Empty).Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray())
            .Replace(',', '.');
        var dot = cleaned.LastIndexOf('.');
        if (dot >= 0)
            cleaned = cleaned[..dot].Replace(".", string.Empty) + cleaned[dot..];
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    private long ParseAmountLong()
    {
        var d = ParseAmountDecimal();
        // The cast truncates toward zero: 1234.99 becomes 1234.
        return (long)d;
    }

    private string SafeNumber()
    {
        // A blank number gives "doc", and every invalid file-name character is replaced with '_'.
        var n = string.IsNullOrWhiteSpace(Number) ? "doc" : Number;
        foreach (var ch in Path.GetInvalidFileNameChars()) n = n.Replace(ch, '_');
        return n;
    }

    /// <summary>
    /// Refilters on every change of the search text, so results narrow while typing.
    /// </summary>
    partial void OnRegistrySearchChanged(string value) => ApplyRegistryFilter();

    // Сумма по тарифу шаблона подставляется, только пока поле суммы пустое
    partial void OnSelectedTemplateChanged(Template? value)
    {
        // The amount is filled only into an empty field. The first tariff in repository order is
        // used whose code equals the template type, ignoring case, and whose region is empty or
        // matches the settings region.
        if (value == null || !string.IsNullOrWhiteSpace(AmountText)) return;
        var region = _settings.Get().Region;
        var tariff = _tariffs.GetAll().FirstOrDefault(t =>
            string.Equals(t.Code, value.Type, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(t.Region) || string.Equals(t.Region, region, StringComparison.OrdinalIgnoreCase)));
        if (tariff != null)
        {
            AmountText = tariff.BaseAmount.ToString(CultureInfo.InvariantCulture);
            NormalizeAmount();
        }
    }

    /// <summary>
    /// Only slots 1 and 2 have field lists to rebuild.
    /// </summary>
    partial void OnClient1Changed(Client? value) => Client1Fields = BuildFields(value);

    partial void OnClient2Changed(Client? value) => Client2Fields = BuildFields(value);

    /// <summary>
    /// Any change marks the form dirty, including changes made by code; callers that load data
    /// reset IsDirty afterwards.
    /// </summary>
    partial void OnNumberChanged(string value) => IsDirty = true;

    partial void OnDocDateChanged(DateTime value)
    {
        IsDirty = true;
        // Only drafts follow the date: moving it from December to January of the next year
        // re-suggests the number for the new year, while issued documents keep theirs.
        if (!IsIssued && _numbering != null && _suggestedYear != value.Year)
            SuggestNumber();
    }
}
