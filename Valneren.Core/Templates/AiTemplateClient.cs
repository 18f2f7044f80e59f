/*
 * Sends the pasted text, the license key and the hardware id as a JSON POST to the template
 * endpoint, and turns every outcome into one AiTemplateResult instead of throwing. HTTP 429, other
 * non-success statuses, empty bodies, timeouts and transport or parsing exceptions each become a
 * failed result with a code that Describe understands. Local failures also get a readable Detail.
 * Server refusals carry the server's own code and usage counters. One HttpClient per instance is
 * reused across calls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valneren.Core.Templates;

/// Полное содержимое print-шаблона из ответа ИИ. Error — тот же набор кодов, что в API.
public sealed record AiTemplateResult(
    bool Ok, string Text, string Error, int Used, int Limit, string Detail = "");

/// Транспорт: вся крипто- и лимитная логика — в AI-API сервера, не здесь.
public sealed class HttpAiTemplateClient(string baseUrl = "https://license.valneren.example")
    : IAiTemplateClient
{
    // Сборка + проверка + две модели могут занять время; при 5 RPM образуется очередь.
    // Этот таймаут заведомо больше серверного фолбэка (160 с): так разные причины отказа
    // остаются различимыми, а не сливаются в «Нет ответа».
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(baseUrl),
        Timeout = TimeSpan.FromSeconds(180),
    };

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public async Task<AiTemplateResult> ConvertAsync(
        string licenseKey, string hwId, string text, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync("/v1/ai/template",
                new { license_key = licenseKey, hwid = hwId, text }, Json, ct).ConfigureAwait(false);

            // 429 is checked before the general success test so that it keeps its own code instead
            // of becoming network_error.
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return Fail("too_many_requests");
            if (!resp.IsSuccessStatusCode)
                return Fail("network_error", "ответ сервера HTTP " + (int)resp.StatusCode);

            // A malformed body throws JsonException, which is caught below. Null comes back only
            // for a literal JSON null body.
            var reply = await resp.Content.ReadFromJsonAsync<Reply>(Json, ct).ConfigureAwait(false);
            if (reply is null) return Fail("network_error", "пустой ответ сервера");

            // Used and Limit are passed through even on refusal, so limit_reached can show "12 of
            // 12". A missing server code falls back to network_error.
            return reply.Ok
                ? new AiTemplateResult(true, reply.Text ?? "", "", reply.Used, reply.Limit)
                : new AiTemplateResult(false, "", reply.Error ?? "network_error",
                    reply.Used, reply.Limit);
        }
        catch (OperationCanceledException)
        {
            // The 180-second HttpClient timeout surfaces as a TaskCanceledException, which derives
            // from OperationCanceledException. Cancellation through ct also lands here.
            return Fail("network_error", "нет ответа за 3 минуты");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                        or NotSupportedException)
        {
            // Тип + краткий текст inner-исключения: TLS-, DNS- и прокси-ошибки на разных ПК
            // различаются только так; иначе поддержка видит лишь обобщённое сообщение.
            var inner = ex.InnerException is { } e
                ? " / " + e.GetType().Name + ": " + e.Message : "";
            // Detail reads, for example, "HttpRequestException: … / SocketException: …".
            return Fail("network_error", ex.GetType().Name + ": " + ex.Message + inner);
        }
    }

    /// <summary>
    /// No server counters exist for local failures, so Used and Limit are zero.
    /// </summary>
    private static AiTemplateResult Fail(string error, string detail = "")
        => new(false, "", error, 0, 0, detail);

    private sealed record Reply(bool Ok, string? Text, string? Error, int Used, int Limit);
}
