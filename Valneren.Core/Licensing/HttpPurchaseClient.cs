/*
 * Talks to the purchase server over JSON HTTP to list plans, create an order, look one up and
 * renew it. Every transport, timeout, cancellation and JSON-parse failure becomes a null or the
 * shared network_error result, so callers never see those exceptions. Names go out in snake_case
 * and are read back case-insensitively. Create and renew replies come wrapped in an ok/order/error
 * envelope, while a lookup returns the order bare; both end up as an OrderResult, with not-found
 * kept apart from network failure for lookup and renew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Valneren.Core.Licensing;

namespace Valneren.Core.Licensing;

public sealed class PlanDto
{
    public string Title { get; set; } = "";
    public int Months { get; set; }
    public long Price { get; set; }
}

public sealed class OrderDto
{
    public string OrderId { get; set; } = "";
    public int Months { get; set; }
    public long Amount { get; set; }
    public string Status { get; set; } = "";
    public string Method { get; set; } = "";
    public string? PhoneMasked { get; set; }
    public string? QrUrl { get; set; }
    public string? PayUrl { get; set; }
    public string? ExpiresAt { get; set; }
    public string? PaidAt { get; set; }
    public string? ReceiptUrl { get; set; }
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Null when the server sent no date, or text that DateTimeOffset can't parse under the
    /// invariant culture.
    /// </summary>
    public DateTimeOffset? ExpiresAtValue => ParseDate(ExpiresAt);
    public DateTimeOffset? PaidAtValue => ParseDate(PaidAt);

    private static DateTimeOffset? ParseDate(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
}

/// <summary>
/// Ok is true only with a non-null Order; on failure Error holds a code such as network_error,
/// not_found or unavailable.
/// </summary>
public sealed record OrderResult(bool Ok, OrderDto? Order, string? Error, string? Message);

/// <summary>
/// HTTP client for the remote purchase server.
/// </summary>
public sealed class HttpPurchaseClient : IPurchaseClient
{
    private readonly HttpClient _http;

    public HttpPurchaseClient(string baseUrl = "https://license.example")
    {
        // One client serves the instance's whole lifetime; the 60-second timeout surfaces as a
        // TaskCanceledException, which each call catches.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(60)
        };
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Shared immutable result returned for every transport failure and non-success status.
    /// </summary>
    private static readonly OrderResult NoNetwork =
        new(false, null, "network_error", null);

    private sealed class Envelope
    {
        public bool Ok { get; set; }
        public OrderDto? Order { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    public async Task<IReadOnlyList<PlanDto>?> GetPlansAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync("/v1/plans", ct).ConfigureAwait(false);
            // Null covers both server errors and network failures here, so callers can't tell them
            // apart.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<List<PlanDto>>(Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public async Task<OrderResult> CreateOrderAsync(
        string hwId, int months, string method, string phone, string product, string version, CancellationToken ct)
    {
        try
        {
            // This is an anonymous type, so under the snake_case policy the keys are hwid, months,
            // method, phone, product and version.
            var payload = new { hwid = hwId, months, method, phone, product, version };
            using var resp = await _http.PostAsJsonAsync("/v1/order", payload, Json, ct).ConfigureAwait(false);
            return await ReadEnvelopeAsync(resp, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return NoNetwork;
        }
    }

    public async Task<OrderResult> GetOrderAsync(string orderId, string hwId, CancellationToken ct)
    {
        try
        {
            // Both values are escaped so that IDs with reserved characters stay within one path
            // segment and one query value.
            var path = $"/v1/order/{Uri.EscapeDataString(orderId)}?hwid={Uri.EscapeDataString(hwId)}";
            using var resp = await _http.GetAsync(path, ct).ConfigureAwait(false);
            // The 404 check comes before the general success test so that a missing order isn't
            // reported as a network error.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return new OrderResult(false, null, "not_found", null);
            if (!resp.IsSuccessStatusCode) return NoNetwork;
            var order = await resp.Content.ReadFromJsonAsync<OrderDto>(Json, ct).ConfigureAwait(false);
            return order != null ? new OrderResult(true, order, null, null) : NoNetwork;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return NoNetwork;
        }
    }

    public async Task<OrderResult> RenewAsync(string orderId, string hwId, CancellationToken ct)
    {
        try
        {
            var path = $"/v1/order/{Uri.EscapeDataString(orderId)}/renew?hwid={Uri.EscapeDataString(hwId)}";
            // The renew POST has no body; the order and device travel in the URL.
            using var resp = await _http.PostAsync(path, null, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return new OrderResult(false, null, "not_found", null);
            return await ReadEnvelopeAsync(resp, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return NoNetwork;
        }
    }

    private static async Task<OrderResult> ReadEnvelopeAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (!resp.IsSuccessStatusCode) return NoNetwork;
        var env = await resp.Content.ReadFromJsonAsync<Envelope>(Json, ct).ConfigureAwait(false);
        if (env == null) return NoNetwork;
        // An ok flag without an order counts as failure, and a missing error code becomes
        // "unavailable".
        return env.Ok && env.Order != null
            ? new OrderResult(true, env.Order, null, null)
            : new OrderResult(false, null, env.Error ?? "unavailable", env.Message);
    }
}
