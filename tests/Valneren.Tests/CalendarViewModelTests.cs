/*
 * The appointment calendar's view model over a real database: an appointment saved for another
 * day is stored with its client and reminder and the calendar moves to that day (a bare number
 * in the time field is an hour); a loaded appointment fills the card and can be deleted; a reread
 * on show picks up a client added or changed since.
 */
using Valneren.App.ViewModels;
using Valneren.Core.Calendar;
using Valneren.Core.Clients;
using Valneren.Core.Persistence;
using Xunit;

namespace Valneren.Tests;

public sealed class CalendarViewModelTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;
    private readonly AppointmentRepository _appointments;
    private readonly ClientRepository _clients;

    public CalendarViewModelTests()
    {
        _uow = _db.Open();
        _appointments = new AppointmentRepository(_uow);
        _clients = new ClientRepository(_uow);
        _clients.Add(new Client(0, "900101300017", "", "Иванова", "Айгерим", "", "", "1990-01-01", "", "", "", "",
            DateTime.UtcNow, DateTime.UtcNow));
    }

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    [Fact]
    public void Appointment_saved_for_another_day_is_stored_and_the_calendar_moves_to_that_day()
    {
        var vm = new CalendarViewModel(_appointments, _clients);
        var day = DateTime.Today.AddDays(3);
        vm.EventDate = day;
        vm.StartTimeText = "10:30";
        vm.DurationText = "45";
        vm.Client = vm.ClientChoices[0];
        vm.Title = " Доверенность ";
        vm.RemindText = "none";

        vm.SaveAppointmentCommand.Execute(null);

        Assert.Equal(day, vm.SelectedDate);
        Assert.Equal("Приём сохранён.", vm.Message);
        var row = Assert.Single(vm.DayItems);
        Assert.Equal(("10:30", "Доверенность · Иванова Айгерим", "Запланирован"), (row.TimeText, row.Subject, row.StatusText));
        var stored = Assert.Single(_appointments.GetRange(day, day.AddDays(1)));
        Assert.Equal((day.AddHours(10.5), 45, (int?)null), (stored.StartAt, stored.DurationMin, stored.RemindBeforeMin));
        // The card is back to a new appointment on the shown day.
        Assert.Equal((day, "09:00", "15", (Client?)null), (vm.EventDate, vm.StartTimeText, vm.RemindText, vm.Client));

        // A bare number in the time field is an hour of that day.
        vm.StartTimeText = "16";
        vm.SaveAppointmentCommand.Execute(null);
        Assert.Equal([day.AddHours(10.5), day.AddHours(16)], _appointments.GetRange(day, day.AddDays(1)).Select(a => a.StartAt));
    }

    [Fact]
    public void Selected_appointment_fills_the_card_and_is_deleted()
    {
        var start = DateTime.Today.AddHours(14);
        _appointments.Add(new Appointment(0, null, null, start, 60, "паспорт", "done", "Наследство", null));
        var vm = new CalendarViewModel(_appointments, _clients);

        vm.Selected = Assert.Single(vm.DayItems);

        Assert.Equal(("14:00", "60", "done", "none", "Наследство"),
            (vm.StartTimeText, vm.DurationText, vm.Status, vm.RemindText, vm.Title));

        vm.DeleteAppointmentCommand.Execute(null);

        Assert.Empty(vm.DayItems);
        Assert.Null(vm.Selected);
        Assert.Empty(_appointments.GetRange(start.Date, start.Date.AddDays(1)));
    }

    [Fact]
    public void Refresh_offers_a_client_added_since_and_keeps_the_chosen_one_by_id()
    {
        var vm = new CalendarViewModel(_appointments, _clients);
        vm.Client = vm.ClientChoices[0];
        _clients.Update(vm.Client with { Phone = "+77010000000" });
        var id = _clients.Add(new Client(0, "850505400028", "", "Ахметов", "Ерлан", "", "", "1985-05-05", "", "", "", "",
            DateTime.UtcNow, DateTime.UtcNow));
        _appointments.Add(new Appointment(0, id, null, DateTime.Today.AddHours(11), 30, "", "planned", "Сделка", 15));

        vm.RefreshCommand.Execute(null);

        Assert.Equal(2, vm.ClientChoices.Count);
        Assert.Equal("Сделка · Ахметов Ерлан", Assert.Single(vm.DayItems).Subject);
        Assert.Equal("+77010000000", vm.Client?.Phone);
    }
}
