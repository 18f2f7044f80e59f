/*
 * Test helper: a fresh SQLite file in the temp folder with the program's schema made by
 * MigrationRunner. Open gives an autocommit unit of work on its own connection, as the program's
 * container does; Dispose removes the file.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Tests;

public sealed class TestDb : IDisposable
{
    public TestDb()
    {
        Connections = new SqliteConnectionFactory(FilePath);
        new MigrationRunner(Connections).Run();
    }

    public string FilePath { get; } = Path.Combine(Path.GetTempPath(), $"valneren-test-{Guid.NewGuid():N}.db");
    public SqliteConnectionFactory Connections { get; }

    public UnitOfWork Open() => new(Connections.Open());

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(FilePath);
    }
}
