/*
 * Rereads every client, then the selected day's appointments into rows whose client name is looked
 * up in that list. Selecting a row copies its fields into the card, and clearing
 * the selection resets the card to defaults on the selected day. Saving parses the card's text
 * fields with fallbacks, adds or updates the record, moves to the saved date, rereads the list and
 * clears the card. Changing the date always rereads the list, and the card's date follows it only
 * while no row is selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.Core.Calendar;
using Valneren.Core.Clients;

namespace Valneren.App.ViewModels;

/// <summary>Строка списка приёмов на выбранный день. Имя клиента передаётся готовым при создании строки.</summary>
public sealed class AppointmentRow(Appointment source, string clientName)
{
    public Appointment Source { get; } = source;
    /// <summary>
    /// Selecting a row copies this text back into StartTimeText, so saving a loaded appointment
    /// keeps hours and minutes but drops any seconds.
    /// </summary>
    public string TimeText => Source.StartAt.ToString("HH:mm");
    public string ClientName { get; } = clientName;
    public string Title => Source.Title;
    public string Notes => Source.Notes;
    /// <summary>Что записано: название и, если есть, клиент.</summary>
    public string Subject => string.Join(" · ",
        new[] { Source.Title, ClientName }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public string Status => Source.Status;
    /// <summary>
    /// Any status code outside the three known ones is shown as it is.
    /// </summary>
    public string StatusText => Source.Status switch
    {
        "planned" => "Запланирован",
        "done" => "Выполнен",
        "cancelled" => "Отменён",
        _ => Source.Status
    };
}

/// <summary>
/// Календарь приёмов: список приёмов на выбранный день и карточка приёма с полями даты, времени,
/// длительности, клиента, темы, статуса, напоминания и примечания.
/// </summary>
public sealed partial class CalendarViewModel : ObservableObject
{
    private readonly IAppointmentRepository _appointments;
    private readonly IClientRepository _clients;

    /// <summary>Значение напоминания по умолчанию — за 15 минут.</summary>
    private const string DefaultRemind = "15";

    [ObservableProperty] private DateTime _selectedDate = DateTime.Today;
    [ObservableProperty] private ObservableCollection<AppointmentRow> _dayItems = [];
    [ObservableProperty] private AppointmentRow? _selected;
    /// <summary>Варианты привязки — клиенты из базы.</summary>
    [ObservableProperty] private ObservableCollection<Client> _clientChoices = [];
    [ObservableProperty] private Client? _client;
    [ObservableProperty] private DateTime? _eventDate = DateTime.Today;
    [ObservableProperty] private string _startTimeText = "09:00";
    [ObservableProperty] private string _durationText = "30";
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string _status = "planned";
    [ObservableProperty] private string _title = string.Empty;
    /// <summary>За сколько минут напомнить; по умолчанию «За 15 минут».</summary>
    [ObservableProperty] private string _remindText = DefaultRemind;
    [ObservableProperty] private string _message = string.Empty;

    public CalendarViewModel(IAppointmentRepository appointments, IClientRepository clients)
    {
        _appointments = appointments;
        _clients = clients;
        Refresh();
    }

    /// <summary>Перечитать приёмы выбранного дня из базы.</summary>
    [RelayCommand]
    private void Refresh()
    {
        // The day is read from its midnight up to the next midnight.
        var from = SelectedDate.Date;
        var to = from.AddDays(1);
        // Clients are reread first, because ClientNameOf looks names up in them; a client added
        // since is offered, and the chosen one is kept by its id.
        var chosenId = Client?.Id;
        ClientChoices = new ObservableCollection<Client>(_clients.GetAll());
        Client = ClientChoices.FirstOrDefault(c => c.Id == chosenId);
        DayItems = new ObservableCollection<AppointmentRow>(
            _appointments.GetRange(from, to).Select(a => new AppointmentRow(a, ClientNameOf(a.ClientId))));
    }

    private string ClientNameOf(long? clientId)
    {
        if (clientId is null) return string.Empty;
        // A client id that is not in ClientChoices gives an empty name, just like an appointment
        // with no client.
        return ClientChoices.FirstOrDefault(c => c.Id == clientId)?.DisplayName ?? string.Empty;
    }

    /// <summary>На день раньше.</summary>
    [RelayCommand]
    private void PrevDay() => SelectedDate = SelectedDate.AddDays(-1);

    [RelayCommand]
    private void NextDay() => SelectedDate = SelectedDate.AddDays(1);

    [RelayCommand]
    private void GoToday() => SelectedDate = DateTime.Today;

    [RelayCommand]
    private void NewAppointment()
    {
        Selected = null;
        ClearFields();
    }

    [RelayCommand]
    private void SaveAppointment()
    {
        // Text such as "abc", "0" or "-5" becomes 30 minutes, while "45" stays 45.
        int duration = int.TryParse(DurationText, out var d) && d > 0 ? d : 30;
        // "9:30" parses to 9 h 30 min, a bare number such as "16" is an hour ("16:00"; TryParse alone
        // reads it as days), and text that cannot be parsed falls back to 09:00.
        var startText = int.TryParse(StartTimeText, out _) ? StartTimeText.Trim() + ":00" : StartTimeText;
        TimeSpan start = TimeSpan.TryParse(startText, out var t) ? t : new TimeSpan(9, 0, 0);
        var eventDate = (EventDate ?? SelectedDate).Date;
        var startAt = eventDate.Add(start);

        if (Selected is null)
        {
            // A new record is passed with id 0 and null for its last field.
            _appointments.Add(new Appointment(0, Client?.Id, null, startAt, duration,
                Notes, Status, Title.Trim(), RemindMinutes(), null));
        }
        else
        {
            // The with-expression copies the stored record and replaces only the listed fields,
            // and every save clears RemindedAt.
            _appointments.Update(Selected.Source with
            {
                ClientId = Client?.Id, StartAt = startAt, DurationMin = duration,
                Notes = Notes, Status = Status, Title = Title.Trim(),
                RemindBeforeMin = RemindMinutes(), RemindedAt = null
            });
        }

        // Сохранённый приём теперь в дне указанной даты; переключаем на неё список.
        if (eventDate != SelectedDate.Date) SelectedDate = eventDate;
        // When the date changed, OnSelectedDateChanged has already reread the list, so this call
        // mainly covers a save on the same day.
        Refresh();
        // This clears the selection and the card after the list is rebuilt, so the card never
        // keeps pointing at a row from the old list.
        NewAppointment();
        Message = "Приём сохранён.";
    }

    /// <summary>За сколько минут напомнить, из выпадающего списка. "none" = без напоминания.</summary>
    private int? RemindMinutes()
    {
        // "none", any non-number and negative values give null, so there is no reminder, while "0"
        // gives 0.
        return int.TryParse(RemindText, out var n) && n >= 0 ? n : null;
    }

    [RelayCommand]
    private void DeleteAppointment()
    {
        // With no row selected, nothing is deleted and no message is set.
        if (Selected is null) return;
        _appointments.Delete(Selected.Source.Id);
        Refresh();
        NewAppointment();
    }

    /// <summary>Очистить карточку к виду «новый приём».</summary>
    private void ClearFields()
    {
        Title = string.Empty;
        RemindText = DefaultRemind;
        Client = null;
        EventDate = SelectedDate;
        StartTimeText = "09:00";
        DurationText = "30";
        Notes = string.Empty;
        Status = "planned";
    }

    partial void OnSelectedDateChanged(DateTime value)
    {
        Refresh();
        // A loaded appointment keeps its own date on the card while the user browses other days.
        if (Selected is null) EventDate = value;
    }

    partial void OnSelectedChanged(AppointmentRow? value)
    {
        // Reached from NewAppointment when a row was selected, which runs ClearFields a second
        // time right after.
        if (value is null) { ClearFields(); return; }
        // If the linked id is missing from ClientChoices, Client becomes null.
        Client = ClientChoices.FirstOrDefault(c => c.Id == value.Source.ClientId);
        EventDate = value.Source.StartAt.Date;
        StartTimeText = value.TimeText;
        DurationText = value.Source.DurationMin.ToString();
        Notes = value.Source.Notes;
        Status = value.Source.Status;
        Title = value.Source.Title;
        // A null reminder maps to "none", which RemindMinutes turns back into null on save.
        RemindText = value.Source.RemindBeforeMin?.ToString() ?? "none";
    }
}
