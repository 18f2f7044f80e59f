/*
 * The help page's bug report: a description of at least five characters goes to the report client
 * with the hardware ID and licence text, and the outcome shows in BugStatus; a shorter one is not
 * sent.
 */
using Valneren.App.ViewModels;
using Valneren.Core.Licensing;
using Valneren.Core.Persistence;
using Xunit;

namespace Valneren.Tests;

/// <summary>
/// Each test gets its own database and unit of work. Dispose closes the unit of work before the
/// database.
/// </summary>
public sealed class HelpViewModelTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;
    private readonly RecordingClient _client = new();

    public HelpViewModelTests() => _uow = _db.Open();

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// The licence manager runs on the fresh test database with the fixed-machine and silent-server
    /// fakes. So the report carries the trial licence text and the hardware ID that the assertion
    /// expects.
    /// </summary>
    private HelpViewModel Create() => new(
        new LicenseManager(new LicenseRepository(_uow), new Ed25519Verifier(), new FixedMachine(), new SilentServer(), new byte[32]),
        _client);

    /// <summary>
    /// On success the description is cleared; on failure it stays exactly as typed, spaces
    /// included.
    /// </summary>
    [Theory]
    [InlineData(true, "", "Спасибо, сообщение отправлено.")]
    [InlineData(false, "  Не печатает договор ", "Не удалось отправить: проверьте интернет и повторите.")]
    public async Task Report_is_sent_with_the_trimmed_description_and_the_outcome_is_shown(bool accepted, string left, string status)
    {
        _client.Accept = accepted;
        var vm = Create();
        vm.Description = "  Не печатает договор ";

        await vm.SendBugCommand.ExecuteAsync(null);

        var report = Assert.Single(_client.Sent);
        // The description is sent trimmed, together with the hardware ID, the licence text and the
        // app version.
        Assert.Equal(("Не печатает договор", "HW-TEST", "Пробный период", HelpViewModel.Version),
            (report.Description, report.HwId, report.License, report.Version));
        Assert.Equal((left, status, false), (vm.Description, vm.BugStatus, vm.IsSending));
    }

    [Fact]
    public async Task Description_shorter_than_five_characters_is_not_sent()
    {
        var vm = Create();
        // Trimmed, this is "ошиб", four characters, one short of the minimum, so nothing reaches
        // the client.
        vm.Description = "  ошиб  ";

        await vm.SendBugCommand.ExecuteAsync(null);

        Assert.Empty(_client.Sent);
        Assert.Equal("Опишите, что произошло: хотя бы пару слов.", vm.BugStatus);
    }

    /// <summary>
    /// Records every report it receives and answers with Accept, so a test can choose success or
    /// failure.
    /// </summary>
    private sealed class RecordingClient : IBugReportClient
    {
        public bool Accept { get; set; } = true;
        public List<BugReport> Sent { get; } = [];

        public Task<bool> SendAsync(BugReport report, CancellationToken ct = default)
        {
            Sent.Add(report);
            return Task.FromResult(Accept);
        }
    }
}
