/*
 * Drives the start screen: Refresh reloads today's appointments, the document count, amount and
 * per-type breakdown for a half-open date range, and the licence status. That range comes from
 * Period and ReferenceDate. The commands change only those two properties, and their generated
 * change hooks call Refresh, so each navigation step recomputes everything, licence included.
 * DescribePeriod and RangeText turn the range into a label relative to today.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valneren.Core.Analytics;
using Valneren.Core.Calendar;
using Valneren.Core.Clients;
using Valneren.Core.Licensing;

namespace Valneren.App.ViewModels;

/// <summary>Стартовый экран: сегодняшние записи, быстрые действия и сводка по нотариальным документам за выбранный период (день / неделя / месяц).</summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly IAppointmentRepository _appointments;
    private readonly IClientRepository _clients;
    private readonly IAnalyticsRepository _analytics;
    private readonly LicenseManager _license;

    [ObservableProperty] private ObservableCollection<AppointmentRow> _todayAppointments = new();
    [ObservableProperty] private int _documentCount;
    [ObservableProperty] private ObservableCollection<TypeBreakdownRow> _breakdown = new();
    [ObservableProperty] private string _periodTitle = string.Empty;

    /// <summary>
    /// IsDay, IsWeek and IsMonth are computed from Period, so this notification is what makes
    /// bindings re-read them when Period changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsDay), nameof(IsWeek), nameof(IsMonth))]
    [ObservableProperty] private AnalyticsPeriod _period;

    /// <summary>
    /// Any day inside the wanted period; GetRange snaps it to the start of the day, ISO week or
    /// month.
    /// </summary>
    [ObservableProperty] private DateTime _referenceDate = DateTime.Today;
    [ObservableProperty] private string _rangeText = string.Empty;
    [ObservableProperty] private string _amountText = "0";
    [ObservableProperty] private string _licenseStatusText = "—";
    [ObservableProperty] private string _licenseStatusColor = "#6B7280";

    public bool IsDay => Period == AnalyticsPeriod.Day;
    public bool IsWeek => Period == AnalyticsPeriod.Week;
    public bool IsMonth => Period == AnalyticsPeriod.Month;

    public DashboardViewModel(IAppointmentRepository appointments, IClientRepository clients, IAnalyticsRepository analytics, LicenseManager license)
    {
        _appointments = appointments;
        _clients = clients;
        _analytics = analytics;
        _license = license;
        // Loads once at construction; later loads come from the change hooks or the Refresh
        // command.
        Refresh();
    }

    /// <summary>
    /// The generated setter calls this only when the value differs, so choosing the already active
    /// period does not reload.
    /// </summary>
    partial void OnPeriodChanged(AnalyticsPeriod value) => Refresh();

    partial void OnReferenceDateChanged(DateTime value) => Refresh();

    [RelayCommand]
    private void Refresh()
    {
        var clients = _clients.GetAll();

        // --- Записи: всегда на сегодня, независимо от выбранного периода аналитики ---
        var today = DateTime.Today;
        // Range is [today, tomorrow). Clients are matched by Id with a linear search, and an
        // appointment with no matching client gets an empty name.
        TodayAppointments = new ObservableCollection<AppointmentRow>(_appointments.GetRange(today, today.AddDays(1))
            .Select(a => new AppointmentRow(a, clients.FirstOrDefault(c => c.Id == a.ClientId)?.DisplayName ?? string.Empty)));

        // --- Сводка: выбранный период (день / неделя / месяц), полуоткрытый [from, to) ---
        var (from, to) = GetRange();
        var summary = _analytics.GetSummary(from, to);
        DocumentCount = summary.DocumentCount;
        // N0 rounds to whole units with group separators of the current culture, e.g. 12345.6
        // becomes "12,346" under en-US.
        AmountText = $"{summary.TotalAmount:N0}";
        Breakdown = new ObservableCollection<TypeBreakdownRow>(_analytics.GetBreakdownByType(from, to));
        // Must be set before RangeText, which reads PeriodTitle.
        PeriodTitle = DescribePeriod(from);

        // A one-day range prints a single date. Otherwise `to` is exclusive, so the last shown day
        // is to minus one; for a week from Monday to next Monday it prints Monday — Sunday.
        RangeText = $"{PeriodTitle} · {(to == from.AddDays(1) ? from.ToString("dd.MM.yyyy") : $"{from:dd.MM.yyyy} — {to.AddDays(-1):dd.MM.yyyy}")}";

        // --- Статус лицензии на дашборде ---
        (LicenseStatusText, LicenseStatusColor) = LicenseBadge(_license.EvaluateOnStartup().Status);
    }

    /// <summary>Надпись и цвет статуса лицензии; шапка главного окна показывает их так же.</summary>
    internal static (string Text, string Color) LicenseBadge(LicenseStatus status) => status switch
        {
            LicenseStatus.Active => ("Активна", "#16A34A"),
            LicenseStatus.Trial => ("Пробный период", "#F59E0B"),
            LicenseStatus.Locked => ("Заблокирована", "#DC2626"),
            LicenseStatus.Expired => ("Истекла", "#DC2626"),
            _ => ("—", "#6B7280"),
        };

    private string DescribePeriod(DateTime from)
    {
        var today = DateTime.Today;
        switch (Period)
        {
            case AnalyticsPeriod.Day:
                // Whole-day difference from today; a start one day earlier gives -1 and "Вчера",
                // and anything beyond ±1 gets the generic label.
                return (from.Date - today).Days switch
                {
                    0 => "Сегодня",
                    -1 => "Вчера",
                    1 => "Завтра",
                    _ => "День",
                };
            case AnalyticsPeriod.Week:
                // Both sides are Mondays, so the difference divides by 7 exactly; the Monday two
                // weeks back gives -14 / 7 = -2 and the generic label.
                return ((from.Date - WeekRange(today).Item1).Days / 7) switch
                {
                    0 => "Эта неделя",
                    -1 => "Прошлая неделя",
                    1 => "Следующая неделя",
                    _ => "Неделя",
                };
            default:
                // Only the current calendar month gets the relative label; every other month, last
                // month included, shows its name and year.
                if (from.Year == today.Year && from.Month == today.Month)
                    return "Этот месяц";
                var month = CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetMonthName(from.Month);
                // The first letter of the ru-RU month name is forced to upper case, whatever case
                // the culture data uses, then the year is appended.
                return $"{char.ToUpper(month[0])}{month[1..]} {from.Year}";
        }
    }

    [RelayCommand] private void ShowDay() => Period = AnalyticsPeriod.Day;
    [RelayCommand] private void ShowWeek() => Period = AnalyticsPeriod.Week;
    [RelayCommand] private void ShowMonth() => Period = AnalyticsPeriod.Month;

    /// <summary>
    /// A month step uses AddMonths, which clamps the day, e.g. the 31st into a 30-day month lands
    /// on the 30th; GetRange reads only year and month.
    /// </summary>
    [RelayCommand] private void PrevPeriod() => ReferenceDate = Shift(-1);
    [RelayCommand] private void NextPeriod() => ReferenceDate = Shift(1);
    [RelayCommand] private void GoToday() => ReferenceDate = DateTime.Today;

    /// <summary>Смещает опорную дату на один шаг текущего периода — "назад"/"вперёд".</summary>
    private DateTime Shift(int direction) => Period switch
    {
        AnalyticsPeriod.Day => ReferenceDate.AddDays(direction),
        AnalyticsPeriod.Week => ReferenceDate.AddDays(7 * direction),
        AnalyticsPeriod.Month => ReferenceDate.AddMonths(direction),
        _ => ReferenceDate,
    };

    /// <summary>Возвращает полуоткрытый диапазон [from, to) для выбранного периода: день / неделя (ISO, пн–вс) / месяц.</summary>
    private (DateTime from, DateTime to) GetRange() => Period switch
    {
        AnalyticsPeriod.Day => (ReferenceDate.Date, ReferenceDate.Date.AddDays(1)),
        AnalyticsPeriod.Week => WeekRange(ReferenceDate),
        AnalyticsPeriod.Month => (new DateTime(ReferenceDate.Year, ReferenceDate.Month, 1),
            new DateTime(ReferenceDate.Year, ReferenceDate.Month, 1).AddMonths(1)),
        _ => (ReferenceDate.Date, ReferenceDate.Date.AddDays(1)),
    };

    private static (DateTime from, DateTime to) WeekRange(DateTime reference)
    {
        // DayOfWeek counts Sunday as 0, so Sunday gives (0 - 1 + 7) % 7 = 6 days back to Monday,
        // and Wednesday gives 2.
        var offset = ((int)reference.DayOfWeek - 1 + 7) % 7; // ISO: неделя с понедельника, не с воскресенья
        var monday = reference.Date.AddDays(-offset);
        return (monday, monday.AddDays(7));
    }
}

/// <summary>Форматирует ISO-дату (yyyy-MM-dd) в русский формат dd.MM.yyyy; пусто/невалидно → исходная строка.</summary>
internal static class DateDisplay
{
    /// <summary>
    /// Parses with the invariant culture and keeps only the date. Input that fails to parse comes
    /// back unchanged, and null becomes an empty string.
    /// </summary>
    public static string Ru(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : iso ?? string.Empty;
}
