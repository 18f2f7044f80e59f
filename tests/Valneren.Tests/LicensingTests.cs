/*
 * LicenseManager on the licence row seeded by MigrationRunner: the first start begins the trial,
 * the trial ends after 15 days, a clock set back locks, and a key the server refuses is not
 * activated.
 */
using Valneren.Core.Licensing;
using Valneren.Core.Persistence;
using Xunit;

namespace Valneren.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;
    private readonly LicenseRepository _repo;
    private readonly RefusingServer _server = new();

    public LicensingTests()
    {
        // The repository shares the test's unit of work, so what a manager stores the test reads
        // back through _repo.
        _uow = _db.Open();
        _repo = new LicenseRepository(_uow);
    }

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Each call builds a fresh manager over the same repository, standing in for a new program
    /// start that sees only what was stored.
    /// </summary>
    private LicenseManager Manager() =>
        new(_repo, new Ed25519Verifier(), new FixedMachine(), _server, new byte[32]);

    [Fact]
    public void First_evaluation_starts_the_trial_and_later_ones_keep_its_start()
    {
        var first = Manager().EvaluateOnStartup();

        Assert.Equal(LicenseStatus.Trial, first.Status);
        Assert.NotNull(first.GraceStartedAt);
        // The first evaluation writes the trial start to the stored licence row.
        Assert.Equal(first.GraceStartedAt, _repo.Get().GraceStartedAt);
        // A second manager reads that stored start instead of starting the trial again.
        var second = Manager().EvaluateOnStartup();
        Assert.Equal((LicenseStatus.Trial, first.GraceStartedAt), (second.Status, second.GraceStartedAt));
    }

    [Theory]
    [InlineData(14.9, LicenseStatus.Trial)]
    [InlineData(15.1, LicenseStatus.Locked)]
    public void Trial_is_locked_once_it_is_15_days_old(double ageDays, LicenseStatus expected)
    {
        // Ages of 14.9 and 15.1 days put the trial start just inside and just past the 15-day
        // limit.
        _repo.SetTrial(DateTime.UtcNow.AddDays(-ageDays));

        Assert.Equal(expected, Manager().EvaluateOnStartup().Status);
    }

    [Fact]
    public void Clock_set_back_more_than_a_day_locks()
    {
        _repo.SetTrial(DateTime.UtcNow.AddDays(-1));
        // A last-seen time two days in the future makes the clock look set back by two days, more
        // than the one-day allowance.
        _repo.SetLastSeen(DateTime.UtcNow.AddDays(2));

        Assert.Equal(LicenseStatus.Locked, Manager().EvaluateOnStartup().Status);
    }

    [Theory]
    [InlineData("unknown_key", true, "Такого ключа нет. Проверьте, что он введён без ошибок.")]
    [InlineData("network_error", false, "Нет связи с сервером лицензий. Проверьте интернет и повторите.")]
    public async Task Key_the_server_refuses_is_not_activated(string reason, bool denied, string message)
    {
        _server.Reason = reason;

        // The key is sent trimmed and upper-cased, as the LastKey check below shows.
        var result = await Manager().RequestActivationAsync(" ab-12 ", "Valneren", "1.0.0");

        // Denied is true for a key the server refuses and false when the server could not be
        // reached; each reason has its own message.
        Assert.Equal((false, denied, message), (result.Success, result.Denied, result.Error));
        Assert.Equal("AB-12", _server.LastKey);
        // A refusal leaves the licence in trial and stores no key.
        Assert.Equal(LicenseStatus.Trial, result.State.Status);
        Assert.Equal("", _repo.Get().LicenseKey);
    }

    [Fact]
    public async Task Empty_key_is_refused_without_asking_the_server()
    {
        // A blank key is rejected before any challenge is made, so the server never records a key.
        var result = await Manager().RequestActivationAsync("  ", "Valneren", "1.0.0");

        Assert.Equal((false, "Введите ключ лицензии."), (result.Success, result.Error));
        Assert.Null(_server.LastKey);
    }

    /// <summary>A licence server that answers every challenge with a refusal.</summary>
    private sealed class RefusingServer : IServerChallengeClient
    {
        public string Reason { get; set; } = "unknown_key";
        public string? LastKey { get; private set; }

        public Task<ChallengeResponse> ChallengeAsync(string hwId, string licenseKey, string product, string version,
            string nonce, CancellationToken ct)
        {
            // Keeps the key as received, so tests can check how it was normalised.
            LastKey = licenseKey;
            // Fails with no payload and no signature, and gives Reason as the error.
            return Task.FromResult(new ChallengeResponse(false, null, null, Reason));
        }
    }
}
