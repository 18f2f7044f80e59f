/*
 * Reads and writes rows of the clients table through the connection and transaction held by an
 * injected unit of work, and never commits anything itself. Get and GetAll map the same twenty
 * selected columns by position into Client, turning NULL into empty strings and parsing the text
 * timestamps. Add and Update bind one shared parameter set: Iin, Bin and Dob go through
 * DbValueOrNull, and the six identity fields go through BindIdentity. Delete clears references in
 * documents and appointments before it removes the row.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Clients;

public sealed class ClientRepository : IClientRepository
{
    /// <summary>
    /// Supplies the open connection and the current transaction; this class never opens, commits or
    /// disposes either one.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public ClientRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Client Get(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses a command on a connection with a pending transaction
        // unless the command is enlisted in it, so every method sets this before executing.
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT id, iin, bin, last_name, first_name, middle_name, full_name_dative,
                   dob, phone, email, address, notes, created_at, updated_at,
                   id_number, id_issued_by, id_issued_date, birth_place, birth_place_kz, address_kz
            FROM clients WHERE id = $id
            """;
        cmd.Parameters.AddWithValue("$id", id);

        using var reader = cmd.ExecuteReader();
        // A missing row raises an exception rather than returning null, so callers must already
        // know the id exists.
        if (!reader.Read())
        {
            throw new InvalidOperationException($"Client not found: {id}");
        }

        // Ordinals follow the SELECT list, which follows the record's parameter order, and GetAll
        // repeats this mapping, so adding or moving a column means changing all of them together.
        // The timestamps are the round-trip "o" text that Add writes.
        return new Client(
            reader.GetInt64(0),
            GetStringOrEmpty(reader, 1), GetStringOrEmpty(reader, 2),
            GetStringOrEmpty(reader, 3), GetStringOrEmpty(reader, 4), GetStringOrEmpty(reader, 5),
            GetStringOrEmpty(reader, 6), GetStringOrEmpty(reader, 7),
            GetStringOrEmpty(reader, 8), GetStringOrEmpty(reader, 9), GetStringOrEmpty(reader, 10), GetStringOrEmpty(reader, 11),
            DateTime.Parse(GetStringOrEmpty(reader, 12)), DateTime.Parse(GetStringOrEmpty(reader, 13)),
            GetStringOrEmpty(reader, 14), GetStringOrEmpty(reader, 15), GetStringOrEmpty(reader, 16),
            GetStringOrEmpty(reader, 17), GetStringOrEmpty(reader, 18), GetStringOrEmpty(reader, 19));
    }

    public IReadOnlyList<Client> GetAll()
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // Rows come back sorted by last name, then first name; an empty table yields an empty
        // list, not an error.
        cmd.CommandText = """
            SELECT id, iin, bin, last_name, first_name, middle_name, full_name_dative,
                   dob, phone, email, address, notes, created_at, updated_at,
                   id_number, id_issued_by, id_issued_date, birth_place, birth_place_kz, address_kz
            FROM clients
            ORDER BY last_name, first_name
            """;

        using var reader = cmd.ExecuteReader();
        var result = new List<Client>();
        while (reader.Read())
        {
            result.Add(new Client(
                reader.GetInt64(0),
                GetStringOrEmpty(reader, 1), GetStringOrEmpty(reader, 2),
                GetStringOrEmpty(reader, 3), GetStringOrEmpty(reader, 4), GetStringOrEmpty(reader, 5),
                GetStringOrEmpty(reader, 6), GetStringOrEmpty(reader, 7),
                GetStringOrEmpty(reader, 8), GetStringOrEmpty(reader, 9), GetStringOrEmpty(reader, 10), GetStringOrEmpty(reader, 11),
                DateTime.Parse(GetStringOrEmpty(reader, 12)), DateTime.Parse(GetStringOrEmpty(reader, 13)),
                GetStringOrEmpty(reader, 14), GetStringOrEmpty(reader, 15), GetStringOrEmpty(reader, 16),
                GetStringOrEmpty(reader, 17), GetStringOrEmpty(reader, 18), GetStringOrEmpty(reader, 19)));
        }

        return result;
    }

    /// <summary>
    /// A NULL column reads back as an empty string, so a value that DbValueOrNull stored as NULL
    /// returns as "" and never as null.
    /// </summary>
    private static string GetStringOrEmpty(DbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    // Blank values are stored as NULL.
    private static object DbValueOrNull(string value)
        => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;

    /// <summary>
    /// Inserts the row and returns the new id. client.Id is ignored, and created_at comes from the
    /// caller, not from the database clock.
    /// </summary>
    public long Add(Client client)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // The command holds two statements. ExecuteScalar returns the first column of the first
        // row produced, which is the rowid from last_insert_rowid() on this same connection.
        cmd.CommandText = """
            INSERT INTO clients (iin, bin, last_name, first_name, middle_name, full_name_dative,
                                  dob, phone, email, address, notes, created_at, updated_at,
                                  id_number, id_issued_by, id_issued_date, birth_place, birth_place_kz, address_kz)
            VALUES ($iin, $bin, $last_name, $first_name, $middle_name, $full_name_dative,
                    $dob, $phone, $email, $address, $notes, $created_at, $updated_at,
                    $id_number, $id_issued_by, $id_issued_date, $birth_place, $birth_place_kz, $address_kz);
            SELECT last_insert_rowid();
            """;
        // Only Iin, Bin and Dob turn blank or whitespace into NULL; the other text columns are
        // stored exactly as given, including empty strings.
        cmd.Parameters.AddWithValue("$iin", DbValueOrNull(client.Iin));
        cmd.Parameters.AddWithValue("$bin", DbValueOrNull(client.Bin));
        cmd.Parameters.AddWithValue("$last_name", client.LastName);
        cmd.Parameters.AddWithValue("$first_name", client.FirstName);
        cmd.Parameters.AddWithValue("$middle_name", client.MiddleName);
        cmd.Parameters.AddWithValue("$full_name_dative", client.FullNameDative);
        cmd.Parameters.AddWithValue("$dob", DbValueOrNull(client.Dob));
        cmd.Parameters.AddWithValue("$phone", client.Phone);
        cmd.Parameters.AddWithValue("$email", client.Email);
        cmd.Parameters.AddWithValue("$address", client.Address);
        cmd.Parameters.AddWithValue("$notes", client.Notes);
        cmd.Parameters.AddWithValue("$created_at", client.CreatedAt.ToString("o")); // ISO 8601
        cmd.Parameters.AddWithValue("$updated_at", client.UpdatedAt.ToString("o"));
        BindIdentity(cmd, client);

        // The provider returns SQLite integers as Int64, so the unboxing cast to long holds.
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Overwrites every column except created_at, so the original creation time survives an edit.
    /// updated_at is whatever value the caller put in the record.
    /// </summary>
    public void Update(Client client)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            UPDATE clients
            SET iin = $iin,
                bin = $bin,
                last_name = $last_name,
                first_name = $first_name,
                middle_name = $middle_name,
                full_name_dative = $full_name_dative,
                dob = $dob,
                phone = $phone,
                email = $email,
                address = $address,
                notes = $notes,
                updated_at = $updated_at,
                id_number = $id_number,
                id_issued_by = $id_issued_by,
                id_issued_date = $id_issued_date,
                birth_place = $birth_place,
                birth_place_kz = $birth_place_kz,
                address_kz = $address_kz
            WHERE id = $id
            """;
        cmd.Parameters.AddWithValue("$id", client.Id);
        cmd.Parameters.AddWithValue("$iin", DbValueOrNull(client.Iin));
        cmd.Parameters.AddWithValue("$bin", DbValueOrNull(client.Bin));
        cmd.Parameters.AddWithValue("$last_name", client.LastName);
        cmd.Parameters.AddWithValue("$first_name", client.FirstName);
        cmd.Parameters.AddWithValue("$middle_name", client.MiddleName);
        cmd.Parameters.AddWithValue("$full_name_dative", client.FullNameDative);
        cmd.Parameters.AddWithValue("$dob", DbValueOrNull(client.Dob));
        cmd.Parameters.AddWithValue("$phone", client.Phone);
        cmd.Parameters.AddWithValue("$email", client.Email);
        cmd.Parameters.AddWithValue("$address", client.Address);
        cmd.Parameters.AddWithValue("$notes", client.Notes);
        cmd.Parameters.AddWithValue("$updated_at", client.UpdatedAt.ToString("o")); // ISO 8601
        BindIdentity(cmd, client);

        // ExecuteNonQuery reports the number of rows changed. Zero means no client has this id,
        // and that case is raised instead of being ignored.
        if (cmd.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Client not found: {client.Id}");
        }
    }

    /// <summary>
    /// Binds the identity and Kazakh-language parameters used by both Add and Update, so these
    /// names must match both SQL texts. A null becomes an empty string, so unlike Iin or Bin these
    /// columns never hold NULL.
    /// </summary>
    private static void BindIdentity(SqliteCommand cmd, Client client)
    {
        cmd.Parameters.AddWithValue("$id_number", client.IdNumber ?? string.Empty);
        cmd.Parameters.AddWithValue("$id_issued_by", client.IdIssuedBy ?? string.Empty);
        cmd.Parameters.AddWithValue("$id_issued_date", client.IdIssuedDate ?? string.Empty);
        cmd.Parameters.AddWithValue("$birth_place", client.BirthPlace ?? string.Empty);
        cmd.Parameters.AddWithValue("$birth_place_kz", client.BirthPlaceKz ?? string.Empty);
        cmd.Parameters.AddWithValue("$address_kz", client.AddressKz ?? string.Empty);
    }

    /// <summary>
    /// Deleting an id that does not exist changes nothing and raises no error, unlike Update.
    /// </summary>
    public void Delete(long id)
    {
        // Ссылки на клиента в documents (client_id / client2_id / client3_id / client4_id)
        // и appointments.client_id обнуляются перед удалением.
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // All six statements share the single $id parameter and run in order in one
        // ExecuteNonQuery call. References are cleared first, so no documents or appointments row
        // keeps the removed id.
        cmd.CommandText = """
            UPDATE documents SET client_id  = NULL WHERE client_id  = $id;
            UPDATE documents SET client2_id = NULL WHERE client2_id = $id;
            UPDATE documents SET client3_id = NULL WHERE client3_id = $id;
            UPDATE documents SET client4_id = NULL WHERE client4_id = $id;
            UPDATE appointments SET client_id = NULL WHERE client_id = $id;
            DELETE FROM clients WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
