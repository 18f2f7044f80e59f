/*
 * Exposes the one SQLite connection and transaction that repositories share; each repository
 * assigns this Transaction to every command it creates.
 */
using Microsoft.Data.Sqlite;

namespace Valneren.Core.Persistence;

/// <summary>
/// Единица работы: одно соединение и одна транзакция, через которые ходят все репозитории.
/// Так атомарность мутаций обеспечивается в одном месте, а не раскладывается по репозиториям.
/// </summary>
public interface IUnitOfWork : IDisposable
{
    SqliteConnection Connection { get; }
    SqliteTransaction? Transaction { get; }
}
