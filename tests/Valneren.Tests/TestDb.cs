/*
 * Test helper: a fresh SQLite file in the temp folder with the program's schema made by
 * MigrationRunner. Open gives an autocommit unit of work on its own connection, as the program's
 * container does; Dispose removes the file. Below it, the two licensing fakes several tests share:
 * a fixed machine id and a licence server that must never be asked.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Licensing;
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

internal sealed class FixedMachine : IMachineIdProvider
{
    public string GetHwId() => "HW-TEST";
}

internal sealed class SilentServer : IServerChallengeClient
{
    public Task<ChallengeResponse> ChallengeAsync(string hwId, string licenseKey, string product, string version,
        string nonce, CancellationToken ct) => throw new InvalidOperationException();
}
