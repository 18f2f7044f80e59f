/*
 * Loads and saves the one settings record, stored as the row with id 1, using the unit of work's
 * connection and transaction. Get maps all sixteen columns positionally into AppSettings and
 * throws if the row is absent. Save only updates that row and never inserts it, so with no row it
 * changes nothing. It keeps created_at as stored and stamps updated_at from the clock.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Settings;

public sealed class SettingsRepository : ISettingsRepository
{
    private readonly IUnitOfWork _uow;

    public SettingsRepository(IUnitOfWork uow) => _uow = uow;

    public AppSettings Get()
    {
        using var cmd = _uow.Connection.CreateCommand();
        // Microsoft.Data.Sqlite requires commands to carry the connection's active transaction
        // when one is open.
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT full_name, region, full_name_dative, full_name_instrumental,
                   full_name_kz, full_name_kz_instrumental, full_name_kz_dative,
                   license_text_ru, license_text_kz,
                   templates_path, license_path, hw_id, language, backup_path, created_at, updated_at
            FROM settings WHERE id = 1
            """;
        using var r = cmd.ExecuteReader();
        // A missing row is treated as a setup error rather than defaulted.
        if (!r.Read()) throw new InvalidOperationException("settings row not initialized");
        // Arguments follow the SELECT column order, which must match the record's parameter order.
        // Reordering either silently swaps fields, since all but the last two are strings. The two
        // timestamps are stored as text and parsed back with DateTime.Parse.
        return new AppSettings(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            r.GetString(4), r.GetString(5), r.GetString(6),
            r.GetString(7), r.GetString(8),
            r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12), r.GetString(13),
            DateTime.Parse(r.GetString(14)), DateTime.Parse(r.GetString(15))
        );
    }

    /// <summary>
    /// When no row has id 1, the update matches nothing and Save returns normally.
    /// </summary>
    public void Save(AppSettings s)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            UPDATE settings SET
                full_name = $full_name,
                region = $region,
                full_name_dative = $full_name_dative,
                full_name_instrumental = $full_name_instrumental,
                full_name_kz = $full_name_kz,
                full_name_kz_instrumental = $full_name_kz_instrumental,
                full_name_kz_dative = $full_name_kz_dative,
                license_text_ru = $license_text_ru,
                license_text_kz = $license_text_kz,
                templates_path = $templates_path,
                license_path = $license_path,
                hw_id = $hw_id,
                language = $language,
                backup_path = $backup_path,
                updated_at = $updated_at
            WHERE id = 1
            """;
        cmd.Parameters.AddWithValue("$full_name", s.FullName);
        cmd.Parameters.AddWithValue("$region", s.Region);
        cmd.Parameters.AddWithValue("$full_name_dative", s.FullNameDative);
        cmd.Parameters.AddWithValue("$full_name_instrumental", s.FullNameInstrumental);
        cmd.Parameters.AddWithValue("$full_name_kz", s.FullNameKz);
        cmd.Parameters.AddWithValue("$full_name_kz_instrumental", s.FullNameKzInstrumental);
        cmd.Parameters.AddWithValue("$full_name_kz_dative", s.FullNameKzDative);
        cmd.Parameters.AddWithValue("$license_text_ru", s.LicenseTextRu);
        cmd.Parameters.AddWithValue("$license_text_kz", s.LicenseTextKz);
        cmd.Parameters.AddWithValue("$templates_path", s.TemplatesPath);
        cmd.Parameters.AddWithValue("$license_path", s.LicensePath);
        cmd.Parameters.AddWithValue("$hw_id", s.HwId);
        cmd.Parameters.AddWithValue("$language", s.Language);
        cmd.Parameters.AddWithValue("$backup_path", s.BackupPath);
        // updated_at always takes the current UTC time; s.UpdatedAt and s.CreatedAt are not
        // written.
        cmd.Parameters.AddWithValue("$updated_at", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }
}
