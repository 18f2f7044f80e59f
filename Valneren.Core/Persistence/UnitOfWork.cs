/*
 * The unit of work the repositories share. Built from a connection alone it runs in autocommit
 * (Transaction is null) and owns the connection, closing it on Dispose. Built from a connection and
 * a transaction it only wraps that pair for the caller, who commits and closes them.
 */
using Microsoft.Data.Sqlite;

namespace Valneren.Core.Persistence;

public sealed class UnitOfWork : IUnitOfWork
{
    private readonly bool _ownsConnection;

    public UnitOfWork(SqliteConnection connection)
    {
        Connection = connection;
        _ownsConnection = true;
    }

    public UnitOfWork(SqliteConnection connection, SqliteTransaction transaction)
    {
        Connection = connection;
        Transaction = transaction;
    }

    public SqliteConnection Connection { get; }
    public SqliteTransaction? Transaction { get; }

    public void Dispose()
    {
        if (_ownsConnection) Connection.Dispose();
    }
}
