/*
 * Opens connections to the one SQLite database file, with foreign keys switched on for each
 * connection. Every caller gets its own open connection and decides when to close it.
 */
using Microsoft.Data.Sqlite;

namespace Valneren.Core.Persistence;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            ForeignKeys = true,
        }.ToString();
    }

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }
}
