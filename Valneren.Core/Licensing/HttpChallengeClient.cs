/*
 * Sends license activation challenges and trial requests to the licensing server and returns the
 * server's ChallengeResponse as read from JSON. Both methods share one HttpClient with a 15-second
 * timeout and the same snake-case options. Every failure (an error status, an empty body, an
 * exception or a cancellation) turns into the same unsuccessful response with the error code
 * network_error, so callers cannot tell these causes apart.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Valneren.Core.Licensing;

public sealed class HttpChallengeClient : IServerChallengeClient
{
    private readonly HttpClient _http;

    public HttpChallengeClient(string baseUrl = "https://license.example")
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public async Task<ChallengeResponse> ChallengeAsync(
        string hwId, string licenseKey, string product, string version, string nonce, CancellationToken ct)
    {
        try
        {
            // Field names come from this object: license_key is written out, and product, version
            // and nonce take the parameter names, which the snake-case policy leaves unchanged.
            var req = new
            {
                hwid = hwId, license_key = licenseKey,
                product, version, nonce
            };
            using var resp = await _http.PostAsJsonAsync("/v1/challenge", req, Json, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new ChallengeResponse(false, null, null, "network_error");
            var body = await resp.Content.ReadFromJsonAsync<ChallengeResponse>(Json, ct).ConfigureAwait(false);
            // A JSON null body deserializes to null, which maps to the same network_error
            // response.
            return body ?? new ChallengeResponse(false, null, null, "network_error");
        }
        catch
        {
            return new ChallengeResponse(false, null, null, "network_error");
        }
    }

    public async Task<ChallengeResponse> TrialAsync(
        string hwId, string product, string version, string nonce, CancellationToken ct)
    {
        try
        {
            var req = new
            {
                hwid = hwId,
                product, version, nonce
            };
            using var resp = await _http.PostAsJsonAsync("/v1/trial", req, Json, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new ChallengeResponse(false, null, null, "network_error");
            var body = await resp.Content.ReadFromJsonAsync<ChallengeResponse>(Json, ct).ConfigureAwait(false);
            return body ?? new ChallengeResponse(false, null, null, "network_error");
        }
        catch
        {
            return new ChallengeResponse(false, null, null, "network_error");
        }
    }
}
