/*
 * Registry numbers: one plain integer sequence per calendar year of the document date, derived
 * from the stored documents, so nothing is kept besides the documents themselves. Peek and Next
 * give one more than the largest number of that year; Reserve refuses a number that another
 * document of that year already holds. It reads through the given unit of work, so inside the
 * issuer's transaction it sees the rows written there.
 */
using System.Globalization;

using Microsoft.Data.Sqlite;

using Valneren.Core.Persistence;

namespace Valneren.Core.Documents;

public sealed class RegistryNumbering
{
    private readonly IUnitOfWork _uow;

    public RegistryNumbering(IUnitOfWork uow) => _uow = uow;

    /// <summary>Следующий свободный номер за год, без побочных эффектов.</summary>
    public long Peek(int year)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT COALESCE(MAX(CAST(number AS INTEGER)), 0) + 1 FROM documents
            WHERE doc_date >= $from AND doc_date < $to
            """;
        AddYear(cmd, year);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The number becomes taken when the issuer stores the document in the same transaction.
    /// </summary>
    public long Next(int year) => Peek(year);

    /// <summary>Отказ, если номер за этот год уже у другого документа.</summary>
    public void Reserve(int year, long number, long? documentId)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT COUNT(*) FROM documents
            WHERE doc_date >= $from AND doc_date < $to
              AND CAST(number AS INTEGER) = $number AND ($id IS NULL OR id <> $id)
            """;
        AddYear(cmd, year);
        cmd.Parameters.AddWithValue("$number", number);
        cmd.Parameters.AddWithValue("$id", (object?)documentId ?? DBNull.Value);
        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
            throw new InvalidOperationException($"Номер {number} за {year} год уже занят другим документом.");
    }

    // doc_date is yyyy-MM-dd text, so a year is the string range [yyyy-01-01, yyyy+1-01-01).
    private static void AddYear(SqliteCommand cmd, int year)
    {
        cmd.Parameters.AddWithValue("$from", year.ToString("D4", CultureInfo.InvariantCulture) + "-01-01");
        cmd.Parameters.AddWithValue("$to", (year + 1).ToString("D4", CultureInfo.InvariantCulture) + "-01-01");
    }
}
