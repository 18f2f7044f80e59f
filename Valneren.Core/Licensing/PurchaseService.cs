/*
 * Runs a licence purchase by bank QR for the licence page: lists plans, creates an order for this
 * machine, polls it, renews its QR and fetches the last paid order for a receipt. The pending and
 * the last paid order ids are kept in the region settings store, so a purchase left open and the
 * receipt survive a restart. A paid order is done only once its licence key has been activated
 * through LicenseManager; a failed, cancelled or missing order drops the pending id.
 */
using Valneren.Core.Region;

namespace Valneren.Core.Licensing;

/// <summary>
/// One purchase step: the order as the server reports it, or an error code with the server's
/// message; Activated is true only when a paid order's key has been activated.
/// </summary>
public sealed record PurchaseStep(OrderDto? Order, string? Error, string? Message, bool Activated = false);

public sealed class PurchaseService
{
    private const string Product = "Valneren";
    private const string PendingKey = "purchase.pending_order_id";
    private const string LastPaidKey = "purchase.last_paid_order_id";

    private readonly IPurchaseClient _client;
    private readonly IMachineIdProvider _machine;
    private readonly LicenseManager _license;
    private readonly IRegionSettingsRepository _store;
    private readonly string _version;

    public PurchaseService(IPurchaseClient client, IMachineIdProvider machine, LicenseManager license,
                           IRegionSettingsRepository store, string version)
    {
        _client = client;
        _machine = machine;
        _license = license;
        _store = store;
        _version = version;
    }

    /// <summary>Заказ, который создан, но ещё не оплачен и не закрыт.</summary>
    public string? PendingOrderId => _store.Get(PendingKey);

    /// <summary>Последний оплаченный заказ — по нему строится квитанция.</summary>
    public string? LastPaidOrderId => _store.Get(LastPaidKey);

    /// <summary>Null or empty when the server cannot be reached.</summary>
    public Task<IReadOnlyList<PlanDto>?> GetPlansAsync(CancellationToken ct = default) => _client.GetPlansAsync(ct);

    public async Task<PurchaseStep> StartAsync(int months, string method, CancellationToken ct = default)
    {
        var r = await _client.CreateOrderAsync(_machine.GetHwId(), months, method, "", Product, _version, ct)
            .ConfigureAwait(false);
        if (r.Ok) _store.Set(PendingKey, r.Order!.OrderId);
        return new PurchaseStep(r.Order, r.Error, r.Message);
    }

    public async Task<PurchaseStep> PollAsync(CancellationToken ct = default)
    {
        var id = PendingOrderId;
        if (id == null) return new PurchaseStep(null, "no_order", null);

        var r = await _client.GetOrderAsync(id, _machine.GetHwId(), ct).ConfigureAwait(false);
        if (r.Error == "not_found") _store.Delete(PendingKey);
        if (!r.Ok) return new PurchaseStep(null, r.Error, r.Message);

        var order = r.Order!;
        if (order.Status == "paid" && !string.IsNullOrEmpty(order.LicenseKey))
        {
            var a = await _license.RequestActivationAsync(order.LicenseKey, Product, _version, ct).ConfigureAwait(false);
            // A failed activation keeps the pending order, so the next poll tries again.
            if (!a.Success) return new PurchaseStep(order, "activation_failed", a.Error);
            _store.Set(LastPaidKey, id);
            _store.Delete(PendingKey);
            return new PurchaseStep(order, null, null, true);
        }
        if (order.Status is "failed" or "cancelled") _store.Delete(PendingKey);
        return new PurchaseStep(order, null, null);
    }

    /// <summary>Новый QR и срок для того же заказа.</summary>
    public async Task<PurchaseStep> RenewAsync(CancellationToken ct = default)
    {
        var id = PendingOrderId;
        if (id == null) return new PurchaseStep(null, "no_order", null);
        var r = await _client.RenewAsync(id, _machine.GetHwId(), ct).ConfigureAwait(false);
        return new PurchaseStep(r.Order, r.Error, r.Message);
    }

    /// <summary>Forgets the pending order here; the server has no cancel call.</summary>
    public void Cancel() => _store.Delete(PendingKey);

    public async Task<OrderDto?> GetLastPaidAsync(CancellationToken ct = default)
    {
        var id = LastPaidOrderId;
        if (id == null) return null;
        var r = await _client.GetOrderAsync(id, _machine.GetHwId(), ct).ConfigureAwait(false);
        return r.Order;
    }

    /// <summary>Текст ошибки покупки; сообщение сервера, если оно есть, важнее кода.</summary>
    public static string Describe(string? error, string? message) => error switch
    {
        "activation_failed" => "Оплата получена, но лицензию пока не удалось активировать"
                               + (string.IsNullOrWhiteSpace(message) ? "." : ": " + message)
                               + " Повторяем попытку…",
        _ when !string.IsNullOrWhiteSpace(message) => message!,
        "network_error" => "Нет связи с сервером оплаты. Проверьте интернет и повторите.",
        "not_found" => "Заказ не найден. Оформите покупку заново.",
        "unavailable" => "Оплата сейчас недоступна. Попробуйте позже.",
        "no_order" => "Нет начатой покупки. Выберите срок и нажмите «Купить».",
        _ => "Не удалось оформить оплату. Попробуйте позже.",
    };
}
