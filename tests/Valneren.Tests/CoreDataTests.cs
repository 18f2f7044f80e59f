/*
 * Core's storage through its own repositories and services on a database made by MigrationRunner:
 * clients, document issue and removal with registry numbers, appointment reminders, tariffs,
 * settings and region settings.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Calendar;
using Valneren.Core.Clients;
using Valneren.Core.Documents;
using Valneren.Core.Persistence;
using Valneren.Core.Region;
using Valneren.Core.Settings;
using Valneren.Core.Tariffs;
using Xunit;

namespace Valneren.Tests;

/// <summary>
/// Each test gets a fresh TestDb and one UnitOfWork that all of its repositories and services
/// share, so what one of them writes the others read within the same test.
/// </summary>
public sealed class CoreDataTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;

    public CoreDataTests() => _uow = _db.Open();

    public void Dispose()
    {
        // The unit of work opened from the database is disposed before the database itself.
        _uow.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Only the IIN and last name vary; the id passed is 0, and tests use the id that Add returns.
    /// </summary>
    private static Client NewClient(string iin, string lastName) => new(0, iin, "", lastName, "Айгерим", "", "",
        "1990-01-01", "+7 701 234 56 78", "", "Алматы", "", DateTime.UtcNow, DateTime.UtcNow);

    /// <summary>
    /// Stores a document directly with its number and status "final" and without DocumentIssuer, so
    /// a test can place numbers, dates and creation times as it needs, e.g. a document created two
    /// days ago.
    /// </summary>
    private static Document NewDocument(string number, string docDate, DateTime createdUtc, long? clientId = null) => new(
        0, "Доверенность", null, clientId, null, null, null, number, docDate, 5000m, "final", "doc.rtf", null,
        createdUtc, createdUtc);

    /// <summary>
    /// Only the document date varies; the draft carries no number, and the tests below show the
    /// issuer numbering within the year of this date.
    /// </summary>
    private static DocumentDraft Draft(string docDate) =>
        new("Доверенность", null, null, null, null, null, docDate, 5000m, "doc.rtf", null);

    [Fact]
    public void Client_is_added_and_found_and_a_second_client_with_the_same_iin_is_refused()
    {
        var clients = new ClientRepository(_uow);
        long id = clients.Add(NewClient("900101300017", "Иванова"));
        // Clients typed into a document have no IIN; blank IINs are stored as NULL and never clash.
        clients.Add(NewClient("", "Петров"));
        clients.Add(NewClient("", "Сидоров"));

        Assert.Equal("Иванова", clients.Get(id).LastName);
        Assert.Equal(["Иванова", "Петров", "Сидоров"], clients.GetAll().Select(c => c.LastName));

        // The repeated IIN reaches the caller as the database's own SqliteException, not a domain
        // exception.
        var ex = Assert.Throws<SqliteException>(() => clients.Add(NewClient("900101300017", "Другая")));
        // ClientsViewModel recognises a repeated IIN by these two words in the message.
        Assert.Contains("UNIQUE", ex.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("iin", ex.Message, StringComparison.OrdinalIgnoreCase);
        // The refused insert leaves the three earlier clients and adds nothing.
        Assert.Equal(3, clients.GetAll().Count);
    }

    [Fact]
    public void Client_deleted_while_a_document_and_an_appointment_refer_to_it_leaves_them_without_the_link()
    {
        var clients = new ClientRepository(_uow);
        var documents = new DocumentRepository(_uow);
        var appointments = new AppointmentRepository(_uow);
        long clientId = clients.Add(NewClient("900101300017", "Иванова"));
        long docId = documents.Add(NewDocument("1", "2026-03-10", DateTime.UtcNow, clientId));
        long apptId = appointments.Add(new Appointment(0, clientId, null, DateTime.Now, 30, "", "planned"));

        // Deleting the client neither refuses nor removes the rows that refer to it; their client
        // links become null.
        clients.Delete(clientId);

        Assert.Empty(clients.GetAll());
        Assert.Null(documents.Get(docId).ClientId);
        Assert.Null(appointments.Get(apptId).ClientId);
    }

    [Fact]
    public void Issued_document_takes_the_next_number_of_its_own_year()
    {
        var documents = new DocumentRepository(_uow);
        // Numbers are text: 10 must beat 9 as a number, and last year's 12 must not count.
        documents.Add(NewDocument("9", "2026-02-01", DateTime.UtcNow));
        documents.Add(NewDocument("10", "2026-02-02", DateTime.UtcNow));
        documents.Add(NewDocument("12", "2025-12-31", DateTime.UtcNow));
        string? rendered = null;

        // The callback receives the chosen number as text and returns the file's bytes. Trace: the
        // 2026 numbers are 9 and 10, so the highest is 10 and the next is 11; "12" is dated 2025
        // and is ignored.
        var issued = new DocumentIssuer(_uow).Issue(Draft("2026-03-10"), n => { rendered = n; return [1, 2]; });

        Assert.Equal(("11", "11"), (issued.Number, rendered));
        var stored = documents.Get(issued.Id);
        Assert.Equal(("11", "final", "2026-03-10"), (stored.Number, stored.Status, stored.DocDate));
        Assert.Equal([1, 2], stored.DocxPayload);
        var numbering = new RegistryNumbering(_uow);
        // Peek reports the next free number without taking it: 2026 continues at 12 after 11 is
        // issued, and 2027 has nothing yet, so it starts at 1.
        Assert.Equal(12, numbering.Peek(2026));
        Assert.Equal(1, numbering.Peek(2027));
    }

    [Fact]
    public void Number_another_document_of_that_year_holds_is_refused_and_nothing_is_stored()
    {
        var documents = new DocumentRepository(_uow);
        long holder = documents.Add(NewDocument("5", "2026-01-15", DateTime.UtcNow));
        var issuer = new DocumentIssuer(_uow);

        // The requested number replaces the suggested one, and 5 is already held by a document
        // dated 2026.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            issuer.Issue(Draft("2026-06-01"), _ => [], requestedNumber: 5));

        Assert.Equal("Номер 5 за 2026 год уже занят другим документом.", ex.Message);
        // Only the holder remains, so the refused issue stored nothing.
        Assert.Single(documents.GetAll());
        // The holder itself may keep its number, and the same number is free in another year.
        var numbering = new RegistryNumbering(_uow);
        numbering.Reserve(2026, 5, holder);
        // 2027 is a different year, so 5 is free there and is issued as asked.
        Assert.Equal("5", issuer.Issue(Draft("2027-01-05"), _ => [], requestedNumber: 5).Number);
    }

    [Fact]
    public void Failed_rendering_rolls_the_issue_back()
    {
        var issuer = new DocumentIssuer(_uow);

        // The renderer's exception reaches the caller unchanged.
        Assert.Throws<IOException>(() => issuer.Issue(Draft("2026-03-10"), _ => throw new IOException()));

        Assert.Empty(new DocumentRepository(_uow).GetAll());
        // Nothing was stored and 2026 still starts at 1, so the failed issue did not use up a
        // number.
        Assert.Equal(1, new RegistryNumbering(_uow).Peek(2026));
    }

    [Fact]
    public void Only_a_document_made_today_is_removed_and_its_appointment_keeps_going_without_it()
    {
        var documents = new DocumentRepository(_uow);
        var appointments = new AppointmentRepository(_uow);
        var removal = new DocumentRemoval(_uow);
        // Both documents carry the same document date and differ only in creation time, so removal
        // is judged by when a document was created, not by its date.
        long older = documents.Add(NewDocument("2", "2026-03-10", DateTime.UtcNow.AddDays(-2)));
        long docId = documents.Add(NewDocument("3", "2026-03-10", DateTime.UtcNow));
        long apptId = appointments.Add(new Appointment(0, null, docId, DateTime.Now, 30, "", "planned"));

        var ex = Assert.Throws<InvalidOperationException>(() => removal.Remove(older));
        Assert.Equal("Удалять можно только документы, созданные сегодня.", ex.Message);
        // Remove returns the document it removed.
        Assert.Equal("3", removal.Remove(docId).Number);

        Assert.Equal([older], documents.GetAll().Select(d => d.Id));
        // The appointment survives with its document link cleared.
        Assert.Null(appointments.Get(apptId).DocumentId);
    }

    [Fact]
    public void Appointments_due_for_a_reminder_are_returned_until_marked()
    {
        var appointments = new AppointmentRepository(_uow);
        // Trace at 9:45: the 10:00 appointment with a 30-minute reminder falls due at 9:30 and is
        // returned; 12:00 falls due at 11:30; 8:00 has already started; the cancelled one and the
        // one without a reminder are left out.
        var now = new DateTime(2026, 3, 10, 9, 45, 0, DateTimeKind.Local);
        long due = appointments.Add(new Appointment(0, null, null, now.Date.AddHours(10), 60, "", "planned", "Подпись", 30));
        appointments.Add(new Appointment(0, null, null, now.Date.AddHours(12), 60, "", "planned", "Позже", 30));
        appointments.Add(new Appointment(0, null, null, now.Date.AddHours(8), 60, "", "planned", "Прошла", 30));
        appointments.Add(new Appointment(0, null, null, now.Date.AddHours(10), 60, "", "cancelled", "Отменена", 30));
        appointments.Add(new Appointment(0, null, null, now.Date.AddHours(10), 60, "", "planned", "Без напоминания"));

        Assert.Equal([due], appointments.GetDueReminders(now).Select(a => a.Id));

        // Once the reminder time is stored, the same appointment is not returned again.
        appointments.MarkReminded(due, now);

        Assert.Empty(appointments.GetDueReminders(now));
        Assert.Equal(now, appointments.Get(due).RemindedAt);
    }

    [Fact]
    public void Tariff_is_upserted_by_code_and_region()
    {
        var tariffs = new TariffRepository(_uow);
        // Upsert matches on code plus region, and the empty region counts as a region of its own.
        long id = tariffs.Upsert(new Tariff(0, "3.2.1", "", "Доверенность", 1000m, DateTime.UtcNow, false));

        // Same code and same region, so the existing row is updated and its id returned, with
        // name, amount and the custom flag replaced.
        long again = tariffs.Upsert(new Tariff(0, "3.2.1", "", "Доверенность на авто", 1250.50m, DateTime.UtcNow, true));
        long otherRegion = tariffs.Upsert(new Tariff(0, "3.2.1", "Алматы", "Доверенность", 900m, DateTime.UtcNow, false));

        Assert.Equal(id, again);
        Assert.NotEqual(id, otherRegion);
        var stored = tariffs.Get(id);
        Assert.Equal(("Доверенность на авто", 1250.50m, true), (stored.Name, stored.BaseAmount, stored.IsCustom));
        // Two rows result: code 3.2.1 with the empty region and code 3.2.1 with Алматы.
        Assert.Equal(2, tariffs.GetAll().Count);
    }

    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        var settings = new SettingsRepository(_uow);
        // A fresh database already holds a settings row, with an empty name and language "ru".
        var seeded = settings.Get();
        Assert.Equal(("", "ru"), (seeded.FullName, seeded.Language));

        settings.Save(seeded with { FullName = "Ахметова А. Б.", Region = "Алматы", Language = "kz", TemplatesPath = @"C:\Шаблоны" });

        // A second repository reads the values back, so the check does not rest on the instance
        // that saved them.
        var read = new SettingsRepository(_uow).Get();
        Assert.Equal(("Ахметова А. Б.", "Алматы", "kz", @"C:\Шаблоны"), (read.FullName, read.Region, read.Language, read.TemplatesPath));
    }

    [Fact]
    public void Region_settings_are_set_overwritten_read_and_deleted()
    {
        var region = new RegionSettingsRepository(_uow);
        // A key that has never been set gives null, not an empty string.
        Assert.Null(region.Get("location_ru"));

        region.Set("location_ru", "г. Алматы");
        region.Set("justice_ru", "Управление юстиции", "server");
        // Set without a source overwrites both the value and the "server" source, which the
        // assertion below expects to read "local".
        region.Set("justice_ru", "Департамент юстиции");

        Assert.Equal("г. Алматы", region.Get("location_ru"));
        // The expected list is in key order: justice_ru before location_ru.
        Assert.Equal([("justice_ru", "Департамент юстиции", "local"), ("location_ru", "г. Алматы", "local")],
            region.GetAll().Select(s => (s.Key, s.Value, s.Source)));

        region.Delete("location_ru");
        Assert.Null(region.Get("location_ru"));
    }

    [Fact]
    public void Migration_run_again_keeps_the_data()
    {
        new ClientRepository(_uow).Add(NewClient("900101300017", "Иванова"));

        // Running the migrations again on a database that has already been migrated keeps the
        // existing client.
        new MigrationRunner(_db.Connections).Run();

        Assert.Single(new ClientRepository(_uow).GetAll());
    }
}
