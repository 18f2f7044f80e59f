/*
 * Sends a bug report to the licensing server as JSON and reduces the result to one flag: true for
 * a success status, false for an error status, a failed request or a timeout.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Valneren.Core.Licensing;

public sealed class HttpBugReportClient : IBugReportClient
{
    private readonly HttpClient _http;

    public HttpBugReportClient(string baseUrl = "https://license.example")
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public async Task<bool> SendAsync(BugReport report, CancellationToken ct = default)
    {
        try
        {
            // The anonymous object fixes the wire field names, so hwid stays as written rather
            // than becoming hw_id as HwId would under the snake-case policy.
            var payload = new {
                description = report.Description,
                version = report.Version,
                windows = report.Windows,
                hwid = report.HwId,
                license = report.License,
                log = report.Log
            };
            using var resp = await _http.PostAsJsonAsync("/v1/bugreport", payload, Json, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
