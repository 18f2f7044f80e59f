/*
 * Reads and writes rows of the documents table through the connection and transaction of a shared
 * IUnitOfWork. Get, GetAll, Add, Update and Delete each build their own SqliteCommand. Reads map
 * columns to a Document by position through Read. Writes bind values through Bind, plus timestamps
 * in round-trip text. Delete reads created_at first and compares its local day with the injected
 * clock before it removes the row. Nothing here commits or rolls back, so the caller decides when
 * changes become permanent.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Documents;

/// <summary>
/// CRUD-доступ к журналу документов.
/// <para>
/// Метод <see cref="Delete"/> отдельно проверяет, что удаляется только <b>сегодняшний</b>
/// документ. Бросает <see cref="InvalidOperationException"/>, если запись создана не сегодня.
/// </para>
/// <para>
/// Каждая операция идёт через соединение и транзакцию <see cref="IUnitOfWork"/>.
/// </para>
/// </summary>
public sealed class DocumentRepository : IDocumentRepository
{
    /// <summary>Порядок столбцов должен совпадать с <see cref="Read"/> ниже — там доступ по индексу.</summary>
    private const string Columns =
        "id, type, template_id, client_id, client2_id, client3_id, client4_id, number, doc_date, amount, " +
        "status, file_path, rtf_payload, created_at, updated_at, docx_payload, tariff_code, client_names";

    /// <summary>
    /// Owned by the caller and shared by every command, so all statements run on one connection
    /// inside the same transaction.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly Func<DateTime> _now;

    /// <param name="now">
    /// Источник «текущего» локального времени, по колбэку, а не чтение
    /// <see cref="DateTime.Now"/> внутри метода, — чтобы тест мог зафиксировать дату и проверить,
    /// что вчера созданный документ не удаляется. По умолчанию <see cref="DateTime.Now"/>.
    /// </param>
    public DocumentRepository(IUnitOfWork uow, Func<DateTime>? now = null)
    {
        _uow = uow;
        // The clock is called once per Delete, so a test can pass a fixed value and decide which
        // day counts as today.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>Кидает, если документа нет.</summary>
    public Document Get(long id)
    {
        using var cmd = _uow.Connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command whose Transaction does not match the
        // connection's open transaction, so every method sets it before executing.
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = $"SELECT {Columns} FROM documents WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var rd = cmd.ExecuteReader();
        // A missing row throws instead of returning null, so callers of Get can rely on a non-null
        // Document.
        if (!rd.Read()) throw new InvalidOperationException($"Document not found: {id}");
        return Read(rd);
    }

    /// <summary>Все документы, новые сверху (сначала по дате документа, потом по Id).</summary>
    public IReadOnlyList<Document> GetAll()
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        // id DESC breaks ties between documents with equal doc_date text, so among those the most
        // recently inserted row comes first.
        cmd.CommandText = $"SELECT {Columns} FROM documents ORDER BY doc_date DESC, id DESC";
        using var rd = cmd.ExecuteReader();
        var rows = new List<Document>();
        while (rd.Read()) rows.Add(Read(rd));
        return rows;
    }

    /// <summary>Создаёт запись и возвращает её Id.</summary>
    public long Add(Document d)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = @"
            INSERT INTO documents (type, template_id, client_id, client2_id, client3_id, client4_id, number, doc_date,
                                   amount, status, file_path, rtf_payload, created_at, updated_at, docx_payload, tariff_code, client_names)
            VALUES ($type, $template_id, $client_id, $client2_id, $client3_id, $client4_id, $number, $doc_date,
                    $amount, $status, $file_path, $rtf_payload, $created_at, $updated_at, $docx_payload, $tariff_code, $client_names)
            RETURNING id";
        // Bind sets the shared columns. The two timestamps are added separately because Update
        // must leave created_at untouched.
        Bind(cmd, d);
        // The round-trip text is what Delete parses back with DateTimeStyles.RoundtripKind, so the
        // format here and the parse there must stay in step.
        cmd.Parameters.AddWithValue("$created_at", d.CreatedAt.ToString("o")); // "o" = roundtrip ISO 8601
        cmd.Parameters.AddWithValue("$updated_at", d.UpdatedAt.ToString("o"));
        // RETURNING makes the insert yield the new id as a scalar, and Convert.ToInt64 unboxes it
        // whatever integer type the provider returns.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>Обновляет все поля, кроме created_at; кидает, если документа нет.</summary>
    public void Update(Document d)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = @"
            UPDATE documents SET
                type         = $type,
                template_id  = $template_id,
                client_id    = $client_id,
                client2_id   = $client2_id,
                client3_id   = $client3_id,
                client4_id   = $client4_id,
                number       = $number,
                doc_date     = $doc_date,
                amount       = $amount,
                status       = $status,
                file_path    = $file_path,
                rtf_payload  = $rtf_payload,
                docx_payload = $docx_payload,
                tariff_code  = $tariff_code,
                client_names = $client_names,
                updated_at   = $updated_at
            WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", d.Id);
        Bind(cmd, d);
        cmd.Parameters.AddWithValue("$updated_at", d.UpdatedAt.ToString("o"));
        // Zero affected rows means no such id. Unlike Delete, Update treats this as an error.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Document not found: {d.Id}");
    }

    /// <summary>
    /// Удаляет документ — только если он создан сегодня (по локальному дню). Документ старше — запрет.
    /// Если записи с таким Id нет — ничего не делает (уже удалён/несуществующий).
    /// Бросает <see cref="InvalidOperationException"/> при попытке удалить не сегодняшний документ.
    /// </summary>
    public void Delete(long id)
    {
        // Сначала отдельной командой читаем created_at (и проверяем наличие записи), затем удаляем.
        string? createdRaw;
        // The read command lives in its own block and is disposed before the delete command is
        // created, but both use the same transaction.
        using (var readCmd = _uow.Connection.CreateCommand())
        {
            readCmd.Transaction = _uow.Transaction;
            readCmd.CommandText = "SELECT created_at FROM documents WHERE id = $id";
            readCmd.Parameters.AddWithValue("$id", id);
            // A missing row makes ExecuteScalar return null, and a NULL column gives DBNull, which
            // the as-cast also turns into null. Either way Delete returns early and leaves any
            // such row in place.
            createdRaw = readCmd.ExecuteScalar() as string;
        }

        if (createdRaw == null) return; // уже удалён (или никогда не существовал) — нечего делать, не кидаем

        // created_at хранится в ISO 8601 roundtrip (см. Add); сравниваем локальный день.
        var created = DateTime.Parse(createdRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
        // Only calendar days are compared. For example, a document created yesterday at 23:50 and
        // deleted today at 00:10 has different dates and throws, while one created today at 00:05
        // passes.
        if (created.Date != _now().Date)
            throw new InvalidOperationException("Удалять можно только документы, созданные сегодня.");

        // The check and the delete run in the same unit of work, so a rollback by the caller
        // restores the row.
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = "DELETE FROM documents WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        // The affected-row count is ignored because the earlier read already showed the row
        // exists.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Привязывает все колонки, кроме id/created_at/updated_at (их выставляет <see cref="Add"/>/<see cref="Update"/>).
    /// null везде явно <see cref="DBNull.Value"/> — иначе параметр исчезнет из команды и BLOB-колонки не сбросятся.
    /// </summary>
    private static void Bind(SqliteCommand cmd, Document d)
    {
        cmd.Parameters.AddWithValue("$type", d.Type);
        // The cast to object? is needed so ?? can pick between a nullable value and DBNull.Value,
        // which share no common type otherwise.
        cmd.Parameters.AddWithValue("$template_id", (object?)d.TemplateId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$client_id", (object?)d.ClientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$client2_id", (object?)d.Client2Id ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$client3_id", (object?)d.Client3Id ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$client4_id", (object?)d.Client4Id ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$number", d.Number);
        cmd.Parameters.AddWithValue("$doc_date", d.DocDate);
        cmd.Parameters.AddWithValue("$amount", d.Amount);
        cmd.Parameters.AddWithValue("$status", d.Status);
        cmd.Parameters.AddWithValue("$file_path", d.FilePath);
        cmd.Parameters.AddWithValue("$rtf_payload", (object?)d.RtfPayload ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$docx_payload", (object?)d.DocxPayload ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tariff_code", (object?)d.TariffCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$client_names", (object?)d.ClientNames ?? DBNull.Value);
    }

    /// <summary>
    /// Ordinals 0 to 17 follow the order of Columns. Nullable columns are checked with IsDBNull
    /// before reading, and BLOB columns come back from GetValue as byte[].
    /// </summary>
    private static Document Read(System.Data.Common.DbDataReader r) => new(
        Id: r.GetInt64(0),
        Type: r.GetString(1),
        TemplateId: r.IsDBNull(2) ? null : r.GetInt64(2),
        ClientId: r.IsDBNull(3) ? null : r.GetInt64(3),
        Client2Id: r.IsDBNull(4) ? null : r.GetInt64(4),
        Client3Id: r.IsDBNull(5) ? null : r.GetInt64(5),
        Client4Id: r.IsDBNull(6) ? null : r.GetInt64(6),
        Number: r.GetString(7),
        DocDate: r.GetString(8),
        Amount: r.GetDecimal(9),
        Status: r.GetString(10),
        FilePath: r.GetString(11),
        RtfPayload: r.IsDBNull(12) ? null : (byte[])r.GetValue(12),
        CreatedAt: DateTime.Parse(r.GetString(13)),
        UpdatedAt: DateTime.Parse(r.GetString(14)),
        DocxPayload: r.IsDBNull(15) ? null : (byte[])r.GetValue(15),
        TariffCode: r.IsDBNull(16) ? null : r.GetString(16),
        ClientNames: r.IsDBNull(17) ? null : r.GetString(17));
}
