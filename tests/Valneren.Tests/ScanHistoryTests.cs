/*
 * Tests of the scan journal (App Scanning/ScanHistory, compiled in by link): the files of each save
 * go on top in their own order, the list is cut to its limit, Clear empties it, and a journal that
 * cannot be parsed reads as empty and is replaced by the next save. The journal lives in the local
 * application data folder, which on Linux follows XDG_DATA_HOME; each test points that variable at
 * its own temporary folder, so the class runs in a collection that nothing runs beside.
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
    public void Saves_go_on_top_in_their_own_order_and_clear_empties_the_journal()
    {
        ScanHistory.Add([Entry(1), Entry(2)]);
        ScanHistory.Add(new List<ScanHistoryEntry> { Entry(3), Entry(4) });

        Assert.Equal([Entry(3), Entry(4), Entry(1), Entry(2)], ScanHistory.Load());

        ScanHistory.Clear();
        Assert.Empty(ScanHistory.Load());
    }

    [Fact]
    public void Journal_keeps_the_newest_300_entries()
    {
        ScanHistory.Add(Enumerable.Range(1, 300).Select(Entry));
        ScanHistory.Add([Entry(0)]);

        var loaded = ScanHistory.Load();
        Assert.Equal(300, loaded.Count);
        Assert.Equal(Entry(0), loaded[0]);
        Assert.Equal(Entry(299), loaded[^1]);
    }

    [Fact]
    public void Unreadable_journal_reads_as_empty_and_the_next_save_replaces_it()
    {
        ScanHistory.Add([Entry(1)]);
        File.WriteAllText(Path.Combine(_dir, "Valneren", "scan-history.json"), "{ не JSON");

        Assert.Empty(ScanHistory.Load());

        ScanHistory.Add([Entry(2)]);
        Assert.Equal([Entry(2)], ScanHistory.Load());
    }
}
