/*
 * Issues a document by taking a register number for the draft's year, rendering the DOCX with it
 * and saving the row, all in one transaction on the shared connection. A UnitOfWork bound to that
 * transaction feeds both numbering and repository, so number, bytes and row commit together or
 * roll back and rethrow.
 */
using System.Globalization;

using Microsoft.Data.Sqlite;

using Valneren.Core.Persistence;

namespace Valneren.Core.Documents;

/// <summary>Выдача документа: номер ⇒ рендер ⇒ сохранение в одной транзакции,
/// чтобы регистровый номер никогда не оставался потерянным при сбое рендера.</summary>
public sealed record IssuedDocument(long Id, string Number);

public sealed class DocumentIssuer
{
    private readonly IUnitOfWork _uow;

    public DocumentIssuer(IUnitOfWork uow) => _uow = uow;

    /// <summary>Закрывает черновик <paramref name="draftId"/>: номер регистра +
    /// отрисовка .docx ⇒ сохранение, всё в одной транзакции — сбой рендера не оставляет
    /// потерянного номера и не плодит второй документ. <paramref name="requestedNumber"/> задан —
    /// выдача под свой №; иначе — следующий номер за год.</summary>
    public IssuedDocument Issue(DocumentDraft draft, Func<string, byte[]> renderDocx, long? draftId = null, long? requestedNumber = null)
    {
        // The year comes from DocDate, which must be exactly yyyy-MM-dd; a malformed date throws
        // before any transaction opens.
        int year = DateOnly.ParseExact(draft.DocDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).Year;

        using SqliteTransaction transaction = _uow.Connection.BeginTransaction();
        var uow = new UnitOfWork(_uow.Connection, transaction);
        try
        {
            var numbering = new RegistryNumbering(uow);
            long registryNumber;
            // A requested number is reserved for this year and draft instead of drawing the next
            // free one.
            if (requestedNumber is { } requested)
            {
                numbering.Reserve(year, requested, draftId);
                registryNumber = requested;
            }
            else
                registryNumber = numbering.Next(year);
            string number = registryNumber.ToString(CultureInfo.InvariantCulture);
            // Rendering follows numbering so the file carries the final number; a throw here rolls
            // that number back.
            byte[] docx = renderDocx(number);

            DateTime now = DateTime.UtcNow;
            var repository = new DocumentRepository(uow);
            long id;
            // With a draft id the existing row is updated and keeps its id; otherwise a row built
            // with id 0 is added and the repository's returned id is used.
            if (draftId is { } existing)
            {
                repository.Update(BuildDocument(existing, draft, number, docx, now, now));
                id = existing;
            }
            else
                id = repository.Add(BuildDocument(0, draft, number, docx, now, now));

            transaction.Commit();
            return new IssuedDocument(id, number);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Both timestamps get the same UTC moment, even on update; status is always final and RTF
    /// content is cleared.
    /// </summary>
    private static Document BuildDocument(long id, DocumentDraft draft, string number, byte[] docx, DateTime created, DateTime updated) => new(
        Id: id,
        Type: draft.Type,
        TemplateId: draft.TemplateId,
        ClientId: draft.ClientId,
        Client2Id: draft.Client2Id,
        Client3Id: draft.Client3Id,
        Client4Id: draft.Client4Id,
        Number: number,
        DocDate: draft.DocDate,
        Amount: draft.Amount,
        Status: "final",
        FilePath: draft.FilePath,
        RtfPayload: null,
        CreatedAt: created,
        UpdatedAt: updated,
        DocxPayload: docx,
        TariffCode: draft.TariffCode,
        ClientNames: draft.ClientNames);
}
