/*
 * Deletes one document in its own transaction on the shared connection and returns the row read
 * just before deletion.
 */
using Valneren.Core.Persistence;

namespace Valneren.Core.Documents;

/// <summary>Удаляет документ в отдельной транзакции.</summary>
public sealed class DocumentRemoval
{
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional clock, handed unchanged to DocumentRepository.
    /// </summary>
    private readonly Func<DateTime>? _now;

    public DocumentRemoval(IUnitOfWork uow, Func<DateTime>? now = null)
    {
        _uow = uow;
        _now = now;
    }

    /// <summary>Удаляет документ и возвращает его состояние до удаления.</summary>
    public Document Remove(long id)
    {
        using var transaction = _uow.Connection.BeginTransaction();
        var uow = new UnitOfWork(_uow.Connection, transaction);
        try
        {
            var repository = new DocumentRepository(uow, _now);
            // Read and delete share the transaction, so the returned copy is what was removed; any
            // failure rolls both back.
            Document removed = repository.Get(id);
            repository.Delete(id);
            transaction.Commit();
            return removed;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }
}
