/*
 * Reads and writes the tariffs table through the unit of work's connection and transaction, so
 * each command joins whatever transaction is open there. Each method builds its own parameterised
 * command. Rows map back to Tariff through the shared Read helper, whose column order must match
 * every SELECT.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Tariffs;

public sealed class TariffRepository : ITariffRepository
{
    private readonly IUnitOfWork _uow;

    public TariffRepository(IUnitOfWork uow) => _uow = uow;

    public Tariff Get(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's active transaction,
        // hence this line in every method.
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT id, code, region, name, base_amount, updated_at, is_custom
            FROM tariffs WHERE id = $id
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // An unknown id throws rather than returning null.
        if (!r.Read()) throw new InvalidOperationException($"Tariff not found: {id}");
        return Read(r);
    }

    public IReadOnlyList<Tariff> GetAll()
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // Rows come back grouped by region, then by code; an empty table gives an empty list.
        cmd.CommandText = """
            SELECT id, code, region, name, base_amount, updated_at, is_custom
            FROM tariffs
            ORDER BY region, code
            """;
        using var r = cmd.ExecuteReader();
        var result = new List<Tariff>();
        while (r.Read()) result.Add(Read(r));
        return result;
    }

    public long Upsert(Tariff t)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // The conflict target implies a unique key on code and region, so upserting an existing
        // pair updates that row and RETURNING gives its existing id; t.Id is never read.
        cmd.CommandText = """
            INSERT INTO tariffs (code, region, name, base_amount, updated_at, is_custom)
            VALUES ($code, $region, $name, $base_amount, $updated_at, $is_custom)
            ON CONFLICT(code, region) DO UPDATE SET
                name        = excluded.name,
                base_amount = excluded.base_amount,
                updated_at  = excluded.updated_at,
                is_custom   = excluded.is_custom
            RETURNING id
            """;
        cmd.Parameters.AddWithValue("$code", t.Code);
        cmd.Parameters.AddWithValue("$region", t.Region);
        cmd.Parameters.AddWithValue("$name", t.Name);
        cmd.Parameters.AddWithValue("$base_amount", t.BaseAmount);
        // The stored time is always the current UTC clock; t.UpdatedAt is ignored.
        cmd.Parameters.AddWithValue("$updated_at", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$is_custom", t.IsCustom ? 1 : 0);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void Delete(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "DELETE FROM tariffs WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        // Deleting an absent id affects no rows and raises no error.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps by ordinal. The "o" text written by Upsert carries a UTC marker, so DateTime.Parse
    /// returns it converted to local time.
    /// </summary>
    private static Tariff Read(System.Data.Common.DbDataReader r) => new(
        Id: r.GetInt64(0),
        Code: r.GetString(1),
        Region: r.GetString(2),
        Name: r.GetString(3),
        BaseAmount: r.GetDecimal(4),
        UpdatedAt: DateTime.Parse(r.GetString(5)),
        IsCustom: r.GetInt64(6) != 0);
}
