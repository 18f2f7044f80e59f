/*
 * Backs the client register screen: Refresh loads every client from the repository into an
 * unfiltered list, rebuilds the birth-place choice lists and hands off to ApplyClientFilter, which
 * fills the visible Clients collection from the search words. Selecting a client copies its record
 * into the editable form properties, and clearing the selection empties them. SaveClient trims and
 * validates the form, then adds a new record or updates the selected one through the repository,
 * reloads, and resets the form. Status carries every message shown to the user, so it is written
 * after the steps that would reset it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.Core.Clients;

namespace Valneren.App.ViewModels;

public sealed partial class ClientsViewModel : ObservableObject
{
    /// <summary>
    /// Used for both the birth date and the ID issue date when they are stored as text; 5 March
    /// 1976 becomes "1976-03-05".
    /// </summary>
    private const string DobFormat = "yyyy-MM-dd";
    private readonly IClientRepository _repository;

    public IReadOnlyList<string> IssuedByChoices { get; } = new[] { "МЮ РК", "МВД РК" };

    [ObservableProperty] private ObservableCollection<Client> _clients = new();
    [ObservableProperty] private Client? _selectedClient;
    [ObservableProperty] private string _clientSearch = string.Empty;
    /// <summary>
    /// Unfiltered copy of what the repository returned; Clients is always rebuilt from it, so
    /// searching never reads the database again.
    /// </summary>
    private List<Client> _allClients = new();
    [ObservableProperty] private string _iin = string.Empty;
    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private DateTime? _dob;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string _idNumber = string.Empty;
    [ObservableProperty] private string _idIssuedBy = string.Empty;
    [ObservableProperty] private DateTime? _idIssuedDate;
    [ObservableProperty] private string _birthPlace = string.Empty;
    [ObservableProperty] private string _birthPlaceKz = string.Empty;
    [ObservableProperty] private string _addressKz = string.Empty;

    [ObservableProperty] private string _status = string.Empty;

    /// <summary>Варианты выбора для комбобоксов «Место рождения» (уникальные значения из БД, алфавитно).</summary>
    public IReadOnlyList<string> BirthPlaceChoices { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> BirthPlaceKzChoices { get; private set; } = Array.Empty<string>();

    public ClientsViewModel(IClientRepository repository)
    {
        _repository = repository;
        // Loads the list during construction, so the screen is filled before any command runs.
        Refresh();
    }

    /// <summary>
    /// Empty or unparseable text gives null, which leaves the date picker blank instead of failing.
    /// </summary>
    private static DateTime? ParseDob(string dob) =>
        DateTime.TryParse(dob, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    [RelayCommand]
    private void Refresh()
    {
        _allClients = _repository.GetAll().ToList();
        BirthPlaceChoices = DistinctValues(_allClients.Select(c => c.BirthPlace));
        BirthPlaceKzChoices = DistinctValues(_allClients.Select(c => c.BirthPlaceKz));
        // These choice lists are plain properties, not generated ones, so bindings are told of the
        // new values by hand.
        OnPropertyChanged(nameof(BirthPlaceChoices));
        OnPropertyChanged(nameof(BirthPlaceKzChoices));
        ApplyClientFilter();
    }

    /// <summary>
    /// Blank values are dropped and the rest trimmed; values differing only in case collapse to the
    /// first one met, so "Almaty " and "almaty" give the single entry "Almaty".
    /// </summary>
    private static IReadOnlyList<string> DistinctValues(IEnumerable<string?> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v))
              .Select(v => v!.Trim())
              .Distinct(StringComparer.CurrentCultureIgnoreCase)
              .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase)
              .ToList();

    /// <summary>Фильтр списка по всем полям учётной карточки: слова поиска должны
    /// встречаться (в любом порядке) в любом из полей — правильный клиент
    /// находится даже без ИИН.</summary>
    private void ApplyClientFilter()
    {
        // A null separator array splits on any whitespace, so "ivan  1976" gives two words; an
        // empty or all-space search shows every client.
        var words = (ClientSearch ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var selected = SelectedClient;
        List<Client> list = words.Length == 0
            ? _allClients
            : _allClients.Where(c =>
            {
                // поля даты — и в ISO, и в русском формате (как в документах «1976 года»)
                string haystack = string.Join(' ',
                    c.DisplayName, c.Iin, c.Bin, c.FullNameDative,
                    string.IsNullOrEmpty(c.Dob) ? string.Empty : c.Dob + " " + DateDisplay.Ru(c.Dob),
                    c.Phone, c.Email, c.Address, c.AddressKz, c.Notes,
                    c.IdNumber, c.IdIssuedBy,
                    string.IsNullOrEmpty(c.IdIssuedDate) ? string.Empty : DateDisplay.Ru(c.IdIssuedDate),
                    c.BirthPlace, c.BirthPlaceKz);
                // Each word must occur somewhere in the joined text, in any order; a client named
                // Ivanov born 1976-03-05 matches "1976 ivan".
                return words.All(w => haystack.Contains(w, StringComparison.CurrentCultureIgnoreCase));
            })
            .ToList();
        Clients = new ObservableCollection<Client>(list);
        // The selection is looked up again by Id in the new list; if that client is filtered out,
        // SelectedClient becomes null and the form is cleared.
        if (selected is not null)
            SelectedClient = list.FirstOrDefault(c => c.Id == selected.Id);
    }

    [RelayCommand]
    private void NewClient()
    {
        // Clearing the selection already empties the fields through OnSelectedClientChanged; the
        // explicit ClearFields also covers the case where nothing was selected, since setting null
        // again raises no change.
        SelectedClient = null;
        ClearFields();
        Status = string.Empty;
    }

    [RelayCommand]
    private void SaveClient()
    {
        var now = DateTime.UtcNow;
        try
        {
            // Trimming first means the IIN change handler and the validation both see the trimmed
            // value.
            Iin = Iin.Trim();

            // Дату рождения подставляем из ИИН, если дата пустая и ИИН валиден.
            if (Dob is null && ClientValidation.IsValidIin(Iin))
                Dob = ClientValidation.BirthDateFromIin(Iin);
            // The date is formatted after the IIN fill-in, so the filled date is the one validated
            // and saved.
            string dob = Dob?.ToString(DobFormat, CultureInfo.InvariantCulture) ?? string.Empty;
            string idIssuedDate = IdIssuedDate?.ToString(DobFormat, CultureInfo.InvariantCulture) ?? string.Empty;

            var errors = ClientValidation.Validate(Iin, dob, Phone, Email, idIssuedDate, DateTime.Today);
            // Nothing is normalized or written when any check fails; the errors are listed one per
            // line.
            if (errors.Count > 0)
            {
                Status = "Не сохранено:\n" + string.Join("\n", errors);
                return;
            }

            // Phone normalization runs only after validation has accepted the raw input.
            if (!string.IsNullOrWhiteSpace(Phone))
                Phone = ClientValidation.NormalizePhone(Phone)!;
            Email = Email.Trim();

            if (SelectedClient is null)
            {
                // Id 0 with equal creation and update times marks a new record; the whole name is
                // passed as one value and the surrounding name fields are left empty.
                var client = new Client(0, Iin, string.Empty, FullName, string.Empty, string.Empty,
                    string.Empty, dob, Phone, Email, Address, Notes, now, now,
                    IdNumber.Trim(), IdIssuedBy.Trim(), idIssuedDate, BirthPlace.Trim(),
                    BirthPlaceKz.Trim(), AddressKz.Trim());
                _repository.Add(client);
                Refresh();
                ClearFields();
                Status = "Клиент добавлен.";
            }
            else
            {
                // The copy keeps fields the form does not edit, such as Bin and FullNameDative,
                // while the whole name goes into LastName and FirstName and MiddleName are
                // emptied.
                var client = SelectedClient with
                {
                    Iin = Iin,
                    LastName = FullName,
                    FirstName = string.Empty,
                    MiddleName = string.Empty,
                    Dob = dob,
                    Phone = Phone,
                    Email = Email,
                    Address = Address,
                    Notes = Notes,
                    UpdatedAt = now,
                    IdNumber = IdNumber.Trim(),
                    IdIssuedBy = IdIssuedBy.Trim(),
                    IdIssuedDate = idIssuedDate,
                    BirthPlace = BirthPlace.Trim(),
                    BirthPlaceKz = BirthPlaceKz.Trim(),
                    AddressKz = AddressKz.Trim()
                };
                _repository.Update(client);
                Refresh();
                // Clearing the selection triggers OnSelectedClientChanged, which empties Status,
                // so the success message must be set after it.
                SelectedClient = null;
                ClearFields();
                Status = "Изменения сохранены.";
            }
        }
        catch (Exception ex)
        {
            // Repository failures become a message instead of propagating; a repeated IIN gets its
            // own wording.
            Status = IsDuplicateIin(ex)
                ? "Клиент с таким ИИН уже есть в базе. Проверьте ИИН."
                : $"Не удалось сохранить: {ex.Message}";
        }
    }

    /// <summary>
    /// Recognized only by message text, which must contain both "UNIQUE" and "iin" in any case, as
    /// in a SQLite "UNIQUE constraint failed" message naming an iin column.
    /// </summary>
    private static bool IsDuplicateIin(Exception ex) =>
        ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
        && ex.Message.Contains("iin", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private void DeleteClient()
    {
        if (SelectedClient is null) return;
        try
        {
            // Only a foreign-key failure is handled, leaving the list and selection as they were;
            // any other exception propagates to the caller.
            _repository.Delete(SelectedClient.Id);
        }
        catch (Exception ex) when (ex.Message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
        {
            Status = "Нельзя удалить: клиент указан в документах или записях приёма.";
            return;
        }
        Refresh();
        NewClient();
    }

    private void ClearFields()
    {
        Iin = string.Empty;
        FullName = string.Empty;
        Dob = null;
        Phone = string.Empty;
        Email = string.Empty;
        Address = string.Empty;
        Notes = string.Empty;
        IdNumber = string.Empty;
        IdIssuedBy = string.Empty;
        IdIssuedDate = null;
        BirthPlace = string.Empty;
        BirthPlaceKz = string.Empty;
        AddressKz = string.Empty;
    }

    /// <summary>
    /// Every selection change clears Status; a null selection empties the form, otherwise each
    /// field is copied from the record, with the stored date strings parsed back into dates.
    /// </summary>
    partial void OnSelectedClientChanged(Client? value)
    {
        Status = string.Empty;
        if (value is null)
        {
            ClearFields();
            return;
        }
        Iin = value.Iin;
        // The form edits a single name taken from DisplayName, which SaveClient writes back into
        // LastName.
        FullName = value.DisplayName;
        Dob = ParseDob(value.Dob);
        Phone = value.Phone;
        Email = value.Email;
        Address = value.Address;
        Notes = value.Notes;
        IdNumber = value.IdNumber;
        IdIssuedBy = value.IdIssuedBy;
        IdIssuedDate = ParseDob(value.IdIssuedDate);
        BirthPlace = value.BirthPlace;
        BirthPlaceKz = value.BirthPlaceKz;
        AddressKz = value.AddressKz;
    }

    partial void OnClientSearchChanged(string value) => ApplyClientFilter();

    /// <summary>Для корректного ИИН подставляет дату рождения в поле «Дата рождения» —
    /// чтобы она попала в документы и сохранилась с карточкой.</summary>
    partial void OnIinChanged(string value)
    {
        // Runs on every IIN change and overwrites any date already entered whenever the trimmed
        // IIN is valid and yields a birth date.
        if (ClientValidation.BirthDateFromIin(value?.Trim()) is { } bd && ClientValidation.IsValidIin(value?.Trim()))
            Dob = bd;
    }
}
