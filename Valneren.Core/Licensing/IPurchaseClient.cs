/*
 * Contract for buying licenses: list plans, create an order for a machine id, then fetch or renew
 * it by order id.
 */
namespace Valneren.Core.Licensing;

public interface IPurchaseClient
{
    Task<IReadOnlyList<PlanDto>?> GetPlansAsync(CancellationToken ct);
    Task<OrderResult> CreateOrderAsync(string hwId, int months, string method, string phone, string product, string version, CancellationToken ct);
    Task<OrderResult> GetOrderAsync(string orderId, string hwId, CancellationToken ct);
    Task<OrderResult> RenewAsync(string orderId, string hwId, CancellationToken ct);
}
