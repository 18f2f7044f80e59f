/*
 * Stores and reads appointments on the shared unit of work's connection and transaction. Times are
 * written as round-trip "o" strings, and range queries compare those strings in SQL, so ordering
 * holds only while all values share one format and DateTimeKind. Read turns a row back into an
 * Appointment, and Bind fills the parameter names that Add and Update share. GetDueReminders and
 * MarkReminded work as a pair: an appointment keeps coming back as due until its reminded_at is
 * set.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Calendar;

public sealed class AppointmentRepository : IAppointmentRepository
{
    /// <summary>
    /// Column order is fixed because Read takes values by these indexes, so reordering here means
    /// changing Read too.
    /// </summary>
    private const string Columns =
        "id, client_id, document_id, start_at, duration_min, notes, status, title, remind_before_min, reminded_at";
    private readonly IUnitOfWork _uow;
    public AppointmentRepository(IUnitOfWork uow) => _uow = uow;

    public Appointment Get(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // that transaction is assigned, so every method sets it.
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = $"SELECT {Columns} FROM appointments WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // A missing id is an error here, unlike Delete, which ignores it.
        if (!r.Read()) throw new InvalidOperationException($"Appointment not found: {id}");
        return Read(r);
    }

    public IReadOnlyList<Appointment> GetRange(DateTime fromInclusive, DateTime toExclusive)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = $"""
            SELECT {Columns} FROM appointments
            WHERE start_at >= $from AND start_at < $to
            ORDER BY start_at
            """;
        // Bounds use the same "o" format as stored values so that string comparison matches time
        // order; the upper bound is excluded.
        cmd.Parameters.AddWithValue("$from", fromInclusive.ToString("o"));
        cmd.Parameters.AddWithValue("$to", toExclusive.ToString("o"));
        using var r = cmd.ExecuteReader();
        var list = new List<Appointment>();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public IReadOnlyList<Appointment> GetDueReminders(DateTime now)
    {
        // Грубый отбор в SQL + точная фильтрация в C# (DateTime.Add вместо sqlite datetime()).
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = $"""
            SELECT {Columns} FROM appointments
            WHERE status = 'planned' AND remind_before_min IS NOT NULL AND reminded_at IS NULL
              AND start_at >= $from AND start_at <= $to
            ORDER BY start_at
            """;
        // This window, one day back and two days ahead, only narrows the rows, and appointments
        // starting outside it are never returned, whatever their reminder offset.
        cmd.Parameters.AddWithValue("$from", now.AddDays(-1).ToString("o"));
        cmd.Parameters.AddWithValue("$to", now.AddDays(2).ToString("o"));
        using var r = cmd.ExecuteReader();
        var list = new List<Appointment>();
        while (r.Read())
        {
            var a = Read(r);
            // The SQL filter guarantees remind_before_min is not null here. A row is due from
            // fireAt until the appointment ends. Example: start 10:00, remind 30, duration 60 and
            // now 09:45 give fireAt 09:30 and endsAt 11:00, so it is due; from 11:00 on it is
            // dropped.
            var fireAt = a.StartAt.AddMinutes(-a.RemindBeforeMin!.Value);
            var endsAt = a.StartAt.AddMinutes(a.DurationMin);
            if (fireAt <= now && endsAt > now) list.Add(a);
        }
        return list;
    }

    public void MarkReminded(long id, DateTime at)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "UPDATE appointments SET reminded_at = $at WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$at", at.ToString("o"));
        // The row count is not checked, so an unknown id changes nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    public long Add(Appointment a)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            INSERT INTO appointments (client_id, document_id, start_at, duration_min, notes, status,
                                      title, remind_before_min, reminded_at)
            VALUES ($client_id, $document_id, $start_at, $duration_min, $notes, $status,
                    $title, $remind_before_min, $reminded_at)
            RETURNING id
            """;
        Bind(cmd, a);
        // RETURNING id yields the new row id as the single scalar.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void Update(Appointment a)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            UPDATE appointments SET
                client_id    = $client_id,
                document_id  = $document_id,
                start_at     = $start_at,
                duration_min = $duration_min,
                notes        = $notes,
                status       = $status,
                title        = $title,
                remind_before_min = $remind_before_min,
                reminded_at  = $reminded_at
            WHERE id = $id
            """;
        // $id is added only here; Bind covers every other placeholder shared with Add.
        cmd.Parameters.AddWithValue("$id", a.Id);
        Bind(cmd, a);
        if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException($"Appointment not found: {a.Id}");
    }

    public void Delete(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "DELETE FROM appointments WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand cmd, Appointment a)
    {
        // Null values become DBNull so the columns store SQL NULL.
        cmd.Parameters.AddWithValue("$client_id", (object?)a.ClientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$document_id", (object?)a.DocumentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$start_at", a.StartAt.ToString("o"));
        cmd.Parameters.AddWithValue("$duration_min", a.DurationMin);
        cmd.Parameters.AddWithValue("$notes", a.Notes);
        cmd.Parameters.AddWithValue("$status", a.Status);
        cmd.Parameters.AddWithValue("$title", a.Title);
        cmd.Parameters.AddWithValue("$remind_before_min", (object?)a.RemindBeforeMin ?? DBNull.Value);
        // RemindedAt is stored in the same round-trip string format as StartAt, or as NULL while
        // no reminder has been sent.
        cmd.Parameters.AddWithValue("$reminded_at", (object?)a.RemindedAt?.ToString("o") ?? DBNull.Value);
    }

    /// <summary>
    /// RoundtripKind restores the DateTimeKind encoded by the "o" string, matching what Bind wrote.
    /// </summary>
    private static Appointment Read(SqliteDataReader r) => new(
        r.GetInt64(0),
        r.IsDBNull(1) ? null : r.GetInt64(1),
        r.IsDBNull(2) ? null : r.GetInt64(2),
        DateTime.Parse(r.GetString(3), null, DateTimeStyles.RoundtripKind),
        r.GetInt32(4),
        r.GetString(5),
        r.GetString(6),
        r.GetString(7),
        r.IsDBNull(8) ? null : r.GetInt32(8),
        r.IsDBNull(9) ? null : DateTime.Parse(r.GetString(9), null, DateTimeStyles.RoundtripKind));
}
