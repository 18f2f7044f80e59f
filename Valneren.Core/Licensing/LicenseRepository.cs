/*
 * Stores the app's single license record as row id 1 of the license table, reading it into a
 * LicenseState and updating individual columns. Every command uses the unit of work's shared
 * connection and joins its current transaction, so these writes commit or roll back with whatever
 * else that unit of work does. Timestamps are stored as round-trip ISO 8601 text and parsed back
 * with their DateTimeKind kept. The row must already exist: the updates change nothing without it,
 * while Get throws.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Licensing;

public sealed class LicenseRepository : ILicenseRepository
{
    private readonly IUnitOfWork _uow;

    public LicenseRepository(IUnitOfWork uow) => _uow = uow;

    public LicenseState Get() => Read();

    public void SetTrial(DateTime graceStartedAt)
    {
        // The enum name lowercased gives "trial", the same text ParseStatus maps back to Trial.
        WriteStatus(LicenseStatus.Trial.ToString().ToLowerInvariant(), graceStartedAt);
    }

    public void SetLastSeen(DateTime at)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "UPDATE license SET last_seen_at = $at WHERE id = 1";
        cmd.Parameters.AddWithValue("$at", at.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public void SetActive(string hwId, string serverPayload, byte[] signature, DateTime activatedAt, DateTime expiresAt, string licenseKey = "")
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = @"
            UPDATE license SET
                status = 'active',
                hw_id = $hw_id,
                server_payload = $payload,
                server_signature = $sig,
                license_key = $key,
                activated_at = $activated,
                expires_at = $expires,
                last_challenge_at = $now
            WHERE id = 1";
        cmd.Parameters.AddWithValue("$hw_id", hwId);
        cmd.Parameters.AddWithValue("$payload", serverPayload);
        cmd.Parameters.AddWithValue("$sig", signature);
        cmd.Parameters.AddWithValue("$key", licenseKey);
        cmd.Parameters.AddWithValue("$activated", activatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("$expires", expiresAt.ToString("o"));
        // last_challenge_at is stamped with the current UTC time here rather than a
        // caller-supplied value, unlike UpdateLastChallenge.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only status changes; the grace start, activation data and key keep their stored values.
    /// </summary>
    public void SetLocked() => WriteStatus("locked");

    public void UpdateLastChallenge(DateTime at)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "UPDATE license SET last_challenge_at = $now WHERE id = 1";
        cmd.Parameters.AddWithValue("$now", at.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    private LicenseState Read()
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = @"
            SELECT status, grace_started_at, activated_at, expires_at, hw_id,
                   license_key, server_payload, server_signature, last_seen_at
            FROM license WHERE id = 1";
        using var r = cmd.ExecuteReader();
        // A missing row is treated as an error rather than as a default state.
        if (!r.Read()) throw new InvalidOperationException("license row missing");

        // Columns 4 and 5 are read with GetString and no null check, so hw_id and license_key must
        // hold text; the payload and signature columns may be NULL.
        return new LicenseState(
            ParseStatus(r.GetString(0)),
            ParseDt(r, 1),
            ParseDt(r, 2),
            ParseDt(r, 3),
            r.GetString(4),
            r.GetString(5),
            r.IsDBNull(6) ? null : r.GetString(6),
            r.IsDBNull(7) ? null : (byte[])r.GetValue(7),
            ParseDt(r, 8));
    }

    /// <summary>
    /// The match is case-sensitive, so any other text, including "Active" with a capital letter,
    /// maps to Locked.
    /// </summary>
    private static LicenseStatus ParseStatus(string s) => s switch
    {
        "active" => LicenseStatus.Active,
        "trial" => LicenseStatus.Trial,
        "expired" => LicenseStatus.Expired,
        _ => LicenseStatus.Locked
    };

    private static DateTime? ParseDt(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : DateTime.Parse(r.GetString(i), null, DateTimeStyles.RoundtripKind);

    private void WriteStatus(string status, DateTime? graceStartedAt = null)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        var sql = "UPDATE license SET status = $status";
        // When no grace time is given, the column is left out of the SET clause, so its stored
        // value is kept rather than cleared.
        if (graceStartedAt.HasValue) sql += ", grace_started_at = $gs";
        sql += " WHERE id = 1";
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$status", status);
        if (graceStartedAt.HasValue) cmd.Parameters.AddWithValue("$gs", graceStartedAt.Value.ToString("o"));
        cmd.ExecuteNonQuery();
    }
}
