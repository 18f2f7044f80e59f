/*
 * Tests of the scan journal (App Scanning/ScanHistory, compiled in by link): the files of each save
 * go on top in their own order, Clear empties it, and a journal that cannot be parsed reads as
 * empty and is replaced by the next save. The journal lives in the local application data folder,
 * which on Linux follows XDG_DATA_HOME; each test points that variable at its own temporary
 * folder, so the class runs in a collection that nothing runs beside.
 */
using Valneren.App.Scanning;
using Xunit;

namespace Valneren.Tests;

[CollectionDefinition(nameof(LocalAppDataCollection), DisableParallelization = true)]
public sealed class LocalAppDataCollection;

[Collection(nameof(LocalAppDataCollection))]
public sealed class ScanHistoryTests : IDisposable
{
    private readonly string? _savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valneren-scans-{Guid.NewGuid():N}");

    public ScanHistoryTests()
    {
        // The folder must exist: for a missing one GetFolderPath returns "" and the journal would
        // land in the working directory.
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedXdg);
        Directory.Delete(_dir, recursive: true);
    }

    private static ScanHistoryEntry Entry(int n) =>
        new(new DateTime(2025, 3, 1, 10, 0, 0).AddMinutes(n), $"/scans/Скан_{n}.pdf", $"{n} КБ");

    [Fact]
    public void Saves_go_on_top_in_their_own_order_clear_empties_and_a_broken_journal_reads_as_empty()
    {
        ScanHistory.Add([Entry(1), Entry(2)]);
        ScanHistory.Add([Entry(3), Entry(4)]);

        Assert.Equal([Entry(3), Entry(4), Entry(1), Entry(2)], ScanHistory.Load());

        ScanHistory.Clear();
        Assert.Empty(ScanHistory.Load());

        // A journal that cannot be parsed must not stop the scanner page; the next save replaces it.
        File.WriteAllText(Path.Combine(_dir, "Valneren", "scan-history.json"), "{ не JSON");
        Assert.Empty(ScanHistory.Load());
        ScanHistory.Add([Entry(5)]);
        Assert.Equal([Entry(5)], ScanHistory.Load());
    }
}
