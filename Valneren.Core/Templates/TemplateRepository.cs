/*
 * Reads and writes template rows in SQLite through a shared unit of work. Every command uses that
 * unit's connection and current transaction, so its writes commit or roll back together with the
 * caller's other work. Upsert is keyed on full_path and returns the row id whether it inserted or
 * updated. Delete first clears document references. Timestamps are stored as round-trip ISO
 * strings and parsed back in Read.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Templates;

public sealed class TemplateRepository : ITemplateRepository
{
    private readonly IUnitOfWork _uow;

    public TemplateRepository(IUnitOfWork uow) => _uow = uow;

    public Template Get(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless that transaction is set on the command, so every method assigns it.
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = @"
            SELECT id, set_name, type, file_name, full_path, placeholders_json, last_scanned_at
            FROM templates WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        // A missing id throws instead of returning null, so callers must pass ids that exist.
        if (!reader.Read()) throw new InvalidOperationException($"Template not found: {id}");
        return Read(reader);
    }

    public IReadOnlyList<Template> GetAll()
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // Rows come back grouped by set name and then by file name.
        cmd.CommandText = @"
            SELECT id, set_name, type, file_name, full_path, placeholders_json, last_scanned_at
            FROM templates
            ORDER BY set_name, file_name";
        using var reader = cmd.ExecuteReader();
        var list = new List<Template>();
        while (reader.Read()) list.Add(Read(reader));
        return list;
    }

    public long Upsert(Template template)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // ON CONFLICT needs a unique constraint on full_path, and Template.Id is ignored.
        // Rescanning the same path keeps its id, refreshes placeholders_json and last_scanned_at,
        // and RETURNING yields that id in both cases.
        cmd.CommandText = @"
            INSERT INTO templates (set_name, type, file_name, full_path, placeholders_json, last_scanned_at)
            VALUES ($set_name, $type, $file_name, $full_path, $placeholders_json, $last_scanned_at)
            ON CONFLICT(full_path) DO UPDATE SET
                set_name          = excluded.set_name,
                type              = excluded.type,
                file_name         = excluded.file_name,
                placeholders_json = excluded.placeholders_json,
                last_scanned_at   = excluded.last_scanned_at
            RETURNING id";

        cmd.Parameters.AddWithValue("$set_name", template.SetName);
        cmd.Parameters.AddWithValue("$type", template.Type);
        cmd.Parameters.AddWithValue("$file_name", template.FileName);
        cmd.Parameters.AddWithValue("$full_path", template.FullPath);
        cmd.Parameters.AddWithValue("$placeholders_json", template.PlaceholdersJson);
        // The "o" format keeps full precision and the UTC or offset marker for Read to parse back.
        cmd.Parameters.AddWithValue("$last_scanned_at", template.LastScannedAt.ToString("o"));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
    /// <summary>
    /// Only the path and naming columns change; placeholders and scan time stay as they were. An
    /// unknown id updates nothing without error.
    /// </summary>
    public void Relocate(long id, string fullPath, string setName, string type, string fileName)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = @"
            UPDATE templates SET full_path = $full_path, set_name = $set_name, type = $type, file_name = $file_name
            WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$full_path", fullPath);
        cmd.Parameters.AddWithValue("$set_name", setName);
        cmd.Parameters.AddWithValue("$type", type);
        cmd.Parameters.AddWithValue("$file_name", fileName);
        cmd.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        // Detaching documents first keeps them from pointing at a removed id. Inside a
        // transaction, both statements succeed or fail together.
        using var detach = _uow.Connection.CreateCommand();
        detach.Transaction = _uow.Transaction;
        detach.CommandText = "UPDATE documents SET template_id = NULL WHERE template_id = $id";
        detach.Parameters.AddWithValue("$id", id);
        detach.ExecuteNonQuery();

        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "DELETE FROM templates WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ordinals must match the SELECT column order in Get and GetAll. GetString throws on NULL.
    /// DateTime.Parse turns a value ending in Z into local time with Kind Local.
    /// </summary>
    private static Template Read(SqliteDataReader r) => new(
        r.GetInt64(0),
        r.GetString(1),
        r.GetString(2),
        r.GetString(3),
        r.GetString(4),
        r.GetString(5),
        DateTime.Parse(r.GetString(6)));
}
