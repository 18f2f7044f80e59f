/*
 * Reads and writes the region_settings key/value table through the unit of work's connection and
 * transaction. Get returns null for a missing key, Set inserts or overwrites a key and stamps its
 * source and UTC time, Delete ignores a missing key, GetAll lists the rows by key.
 */
using Valneren.Core.Persistence;

namespace Valneren.Core.Region;

public sealed class RegionSettingsRepository : IRegionSettingsRepository
{
    private readonly IUnitOfWork _uow;

    public RegionSettingsRepository(IUnitOfWork uow) => _uow = uow;

    public IReadOnlyList<RegionSetting> GetAll()
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "SELECT key, value, source, updated_at FROM region_settings ORDER BY key";
        using var r = cmd.ExecuteReader();
        var list = new List<RegionSetting>();
        while (r.Read())
            list.Add(new RegionSetting(r.GetString(0), r.GetString(1), r.GetString(2), DateTime.Parse(r.GetString(3))));
        return list;
    }

    public string? Get(string key)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "SELECT value FROM region_settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string key, string value, string source = "local")
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            INSERT INTO region_settings (key, value, source, updated_at)
            VALUES ($key, $value, $source, $updated_at)
            ON CONFLICT(key) DO UPDATE SET
                value      = excluded.value,
                source     = excluded.source,
                updated_at = excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.Parameters.AddWithValue("$source", source);
        cmd.Parameters.AddWithValue("$updated_at", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public void Delete(string key)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "DELETE FROM region_settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.ExecuteNonQuery();
    }
}
