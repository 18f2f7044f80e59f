/*
 * The dashboard view model over a migrated database: a week's summary takes only the documents
 * dated Monday to Sunday of that week, and the period buttons and arrows label the range relative
 * to today.
 */
using Valneren.App.ViewModels;
using Valneren.Core.Analytics;
using Valneren.Core.Calendar;
using Valneren.Core.Clients;
using Valneren.Core.Documents;
using Valneren.Core.Licensing;
using System.Windows.Input;
using Valneren.Core.Persistence;
using Xunit;

namespace Valneren.Tests;

/// <summary>
/// Each test gets a fresh TestDb and a unit of work shared by every repository the view model is
/// built with.
/// </summary>
public sealed class DashboardViewModelTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;

    public DashboardViewModelTests() => _uow = _db.Open();

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// The dashboard takes the appointment, client and analytics repositories and a licence
    /// manager, all over the test's unit of work.
    /// </summary>
    private DashboardViewModel Create() => new(
        new AppointmentRepository(_uow),
        new ClientRepository(_uow),
        new AnalyticsRepository(_uow),
        new LicenseManager(new LicenseRepository(_uow), new Ed25519Verifier(), new FixedMachine(), new SilentServer(), new byte[32]));

    /// <summary>
    /// For the summary, only the date, type and amount matter; the number only has to differ
    /// between documents.
    /// </summary>
    private void AddDocument(string number, string date, string type, decimal amount) =>
        new DocumentRepository(_uow).Add(new Document(0, type, null, null, null, null, null, number, date, amount,
            "issued", "", null, DateTime.UtcNow, DateTime.UtcNow));

    [Fact]
    public void Week_summary_counts_only_documents_from_its_Monday_to_its_Sunday()
    {
        AddDocument("1", "2025-03-09", "Договор", 1_000_000m);      // Sunday before
        AddDocument("2", "2025-03-10", "Доверенность", 5_000m);     // Monday
        AddDocument("3", "2025-03-12", "Договор", 12_000m);
        AddDocument("4", "2025-03-16", "Доверенность", 7_000m);     // Sunday
        AddDocument("5", "2025-03-17", "Договор", 1_000_000m);      // Monday after
        var vm = Create();

        // Week mode is chosen first and the reference date is set afterwards; any date in the week
        // gives Monday 10.03 to Sunday 16.03.
        vm.ShowWeekCommand.Execute(null);
        vm.ReferenceDate = new DateTime(2025, 3, 12);

        // Documents 2, 3 and 4 fall inside the week: 5 000 + 12 000 + 7 000 = 24 000. By type, the
        // two powers of attorney sum to 12 000, and the one contract is 12 000.
        Assert.Equal(3, vm.DocumentCount);
        // The expected text is formatted with N0 in the current culture, just as the view model
        // formats it.
        Assert.Equal(24_000m.ToString("N0"), vm.AmountText);
        Assert.Equal(
            new[] { new TypeBreakdownRow("Доверенность", 2, 12_000m), new TypeBreakdownRow("Договор", 1, 12_000m) },
            vm.Breakdown);
        Assert.Equal("Неделя · 10.03.2025 — 16.03.2025", vm.RangeText);
    }

    [Fact]
    public void Period_buttons_and_arrows_label_the_range_relative_to_today()
    {
        var vm = Create();
        // Runs the commands in order and returns the title afterwards; the mode and date carry
        // over from one call to the next.
        string After(params ICommand[] commands)
        {
            foreach (var command in commands) command.Execute(null);
            return vm.PeriodTitle;
        }

        vm.ShowDayCommand.Execute(null);
        Assert.Equal($"Сегодня · {DateTime.Today:dd.MM.yyyy}", vm.RangeText);
        // Trace: the day before today gives Вчера; week mode with today gives Эта неделя, one step
        // back gives Прошлая неделя, two steps forward give Следующая неделя; month mode with
        // today gives Этот месяц, and one step back names last month.
        var titles = new[]
        {
            After(vm.PrevPeriodCommand), After(vm.ShowWeekCommand, vm.GoTodayCommand),
            After(vm.PrevPeriodCommand), After(vm.NextPeriodCommand, vm.NextPeriodCommand),
            After(vm.ShowMonthCommand, vm.GoTodayCommand), After(vm.PrevPeriodCommand),
        };

        var lastMonth = DateTime.Today.AddMonths(-1);
        // The ru-RU month name gets its first letter capitalised and is followed by the year.
        var monthName = System.Globalization.CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetMonthName(lastMonth.Month);
        Assert.Equal(
            ["Вчера", "Эта неделя", "Прошлая неделя", "Следующая неделя", "Этот месяц",
                $"{char.ToUpper(monthName[0])}{monthName[1..]} {lastMonth.Year}"],
            titles);
        // The last command leaves the dashboard in month mode.
        Assert.True(vm.IsMonth);
    }
}
