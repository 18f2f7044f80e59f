/*
 * Tests of the licence purchase: PurchaseService over a test-only purchase client, the real
 * region settings store on a temporary database, and a LicenseManager whose server fake signs its
 * replies with an Ed25519 key pair made in the test.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Valneren.Core.Licensing;
using Valneren.Core.Persistence;
using Valneren.Core.Region;
using Xunit;

namespace Valneren.Tests;

public sealed class PurchaseServiceTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly UnitOfWork _uow;
    private readonly FakePurchaseClient _client = new();
    /// <summary>
    /// A fresh Ed25519 key pair for each test instance. Every manager built here trusts its public
    /// half.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _serverKey = new(new SecureRandom());

    public PurchaseServiceTests() => _uow = _db.Open();

    public void Dispose()
    {
        _uow.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// The manager trusts the public key of _serverKey, while the fake server signs with signer, so
    /// any other signer makes every signed reply fail verification. Service and manager share one
    /// FixedMachine, and the region settings store uses the test's unit of work.
    /// </summary>
    private (PurchaseService Service, LicenseManager License) Make(Ed25519PrivateKeyParameters signer)
    {
        var machine = new FixedMachine();
        var license = new LicenseManager(new LicenseRepository(_uow), new Ed25519Verifier(), machine,
            new SigningServer(signer), _serverKey.GeneratePublicKey().GetEncoded());
        return (new PurchaseService(_client, machine, license, new RegionSettingsRepository(_uow), "1.0.0"), license);
    }

    [Fact]
    public async Task Purchase_is_activated_when_the_order_is_paid()
    {
        var (service, license) = Make(_serverKey);

        // The fake creates every order as "pending" with id "ord-1", whatever the months and
        // method.
        var start = await service.StartAsync(6, "qr");
        Assert.Equal("pending", start.Order!.Status);
        // Kept in the database, so a later session (another unit of work) still sees it.
        using (var other = _db.Open())
            Assert.Equal("ord-1", new RegionSettingsRepository(other).Get("purchase.pending_order_id"));

        // A still-pending reply changes nothing: there is no activation and the order id is kept.
        _client.Reply = Order("pending");
        var waiting = await service.PollAsync();
        Assert.False(waiting.Activated);
        Assert.Equal("ord-1", service.PendingOrderId);

        // The paid order carries the key in lower case. The manager normalises it before the
        // challenge, and the properly signed reply activates the licence.
        _client.Reply = Order("paid", "ab-12");
        var paid = await service.PollAsync();
        Assert.True(paid.Activated);
        // Once activated, the pending order is cleared and recorded as the last paid one. A fresh
        // evaluation of the stored licence then reports it active.
        Assert.Null(service.PendingOrderId);
        Assert.Equal("ord-1", service.LastPaidOrderId);
        Assert.Equal(LicenseStatus.Active, license.EvaluateOnStartup().Status);
    }

    [Fact]
    public async Task Paid_order_whose_activation_fails_stays_pending()
    {
        // The reply is signed by a key other than the one the manager trusts.
        var (service, license) = Make(new Ed25519PrivateKeyParameters(new SecureRandom()));
        await service.StartAsync(6, "qr");

        _client.Reply = Order("paid", "AB-12");
        // The signature check fails, so the poll reports "activation_failed". The order stays
        // pending and is not recorded as paid.
        var step = await service.PollAsync();

        Assert.False(step.Activated);
        Assert.Equal("activation_failed", step.Error);
        Assert.Equal("ord-1", service.PendingOrderId);
        Assert.Null(service.LastPaidOrderId);
        Assert.NotEqual(LicenseStatus.Active, license.EvaluateOnStartup().Status);
    }

    [Theory]
    [InlineData("failed")]
    [InlineData("not_found")]
    public async Task Ended_or_missing_order_clears_the_pending_one(string status)
    {
        var (service, _) = Make(_serverKey);
        await service.StartAsync(1, "qr");

        // A missing order is an unsuccessful reply with the "not_found" error, while "failed"
        // comes back as an order in that status.
        _client.Reply = status == "not_found" ? new OrderResult(false, null, "not_found", null) : Order(status);
        var step = await service.PollAsync();

        Assert.False(step.Activated);
        Assert.Null(service.PendingOrderId);
        // With nothing pending, a further poll reports "no_order".
        Assert.Equal("no_order", (await service.PollAsync()).Error);
    }

    [Fact]
    public void Describe_network_error_prefers_server_message()
    {
        // For "network_error" with no server message, the text speaks of a lost connection. For
        // "unavailable", the server's message is returned unchanged.
        Assert.Contains("Нет связи", PurchaseService.Describe("network_error", null));
        Assert.Equal("Оплата на обслуживании.", PurchaseService.Describe("unavailable", "Оплата на обслуживании."));
    }

    /// <summary>
    /// A successful reply for the fixed order "ord-1": six months, an amount of 27 000 and the QR
    /// method. It carries the licence key only when one is given.
    /// </summary>
    private static OrderResult Order(string status, string? key = null) => new(true, new OrderDto
    {
        OrderId = "ord-1", Months = 6, Amount = 27_000, Status = status, Method = "qr",
        QrUrl = "https://bank.example/qr/1", LicenseKey = key,
    }, null, null);

    /// <summary>
    /// Plans come back null, and creating an order always yields a pending "ord-1". Looking up or
    /// renewing an order returns whatever Reply the test has set.
    /// </summary>
    private sealed class FakePurchaseClient : IPurchaseClient
    {
        public OrderResult Reply { get; set; } = Order("pending");

        public Task<IReadOnlyList<PlanDto>?> GetPlansAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<PlanDto>?>(null);
        public Task<OrderResult> CreateOrderAsync(string hwId, int months, string method, string phone,
            string product, string version, CancellationToken ct) => Task.FromResult(Order("pending"));
        public Task<OrderResult> GetOrderAsync(string orderId, string hwId, CancellationToken ct) => Task.FromResult(Reply);
        public Task<OrderResult> RenewAsync(string orderId, string hwId, CancellationToken ct) => Task.FromResult(Reply);
    }

    /// <summary>Answers a key challenge with a six-month licence signed by the given key.</summary>
    private sealed class SigningServer(Ed25519PrivateKeyParameters key) : IServerChallengeClient
    {
        public Task<ChallengeResponse> ChallengeAsync(string hwId, string licenseKey, string product,
            string version, string nonce, CancellationToken ct)
        {
            // The payload echoes the hardware ID, nonce and key from the challenge and grants six
            // months from now.
            var payload = JsonSerializer.Serialize(new
            {
                hwid = hwId, nonce, license_key = licenseKey,
                issued_at = DateTime.UtcNow, expires_at = DateTime.UtcNow.AddMonths(6),
            });
            // The signature covers the exact UTF-8 bytes of the payload string, which is returned
            // unchanged beside it. The verifier must therefore check those bytes as sent.
            var bytes = Encoding.UTF8.GetBytes(payload);
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return Task.FromResult(new ChallengeResponse(true, payload, signer.GenerateSignature(), null));
        }
    }
}
