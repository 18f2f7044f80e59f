/*
 * Asks a remote endpoint for the newest version of a product and returns its details only when
 * that version is newer than the running one. A single shared HTTP client sends one GET request
 * and reads the JSON reply into UpdateInfo. Network, timeout and parse errors all end as null.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Valneren.App.Updates;

/// <summary>Актуальная версия программы, как её отдаёт сервер лицензий.</summary>
public sealed record UpdateInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("url")] string Url);

/// <summary>
/// Проверка обновлений: спрашивает сервер лицензий — отдельный сервер обновлений не нужен.
/// Сеть и сбои не страшны: при любой ошибке просто не показываем уведомление.
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// One static client is reused for every check, and its ten-second timeout caps how long a
    /// check can take.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Shell.AppHost.ServerUrl),
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>Возвращает информацию об обновлении, только если сервер знает версию новее нашей.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string product, Version current, CancellationToken ct = default)
    {
        try
        {
            // The product name is escaped for the query string, and the current version is sent as
            // three parts, for example 2.1.0.
            var info = await Http
                .GetFromJsonAsync<UpdateInfo>(
                    $"/v1/latest?product={Uri.EscapeDataString(product)}&version={current.ToString(3)}", ct)
                .ConfigureAwait(false);
            // The notes are used only when the server's version string parses and is higher, so
            // server "2.2.0" against 2.1.0 returns the notes, while an unreadable version string
            // returns null.
            return info is not null && Version.TryParse(info.Version, out var latest) && latest > current
                ? info
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or NotSupportedException or OperationCanceledException)
        {
            return null; // офлайн, таймаут — обновления просто не будет
        }
    }
}
