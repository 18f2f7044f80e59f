/*
 * A stand-in for the vendor's licence server, for trying the program on one machine; it is not
 * the vendor's server. It answers the same JSON (snake_case) that the program's clients send and
 * read, but its licence part always refuses: key activation and trial sync are refused, and the
 * AI template helper treats every key as unknown. Its billing part lists plans, creates QR orders,
 * reports them still pending and renews their QR, but never reports an order paid. Bug reports are
 * appended to the file named at start (setting BugReportFile). The update check gets the version
 * in the setting LatestVersion and the download link in DownloadUrl (default: this stand-in's own
 * address, whose root page answers with a short text).
 *
 *   dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080 [--LatestVersion 1.2.0] [--DownloadUrl https://…]
 */
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var bugFile = Path.GetFullPath(app.Configuration["BugReportFile"] ?? "bugreports.txt");
var bugLock = new Lock();
var latest = app.Configuration["LatestVersion"] ?? "1.0.0";
Console.WriteLine($"Стенд сервера лицензий. Отчёты об ошибках: {bugFile}. Последняя версия: {latest}.");

Plan[] plans = [new("1 месяц", 1, 5_000), new("6 месяцев", 6, 27_000), new("1 год", 12, 48_000)];
var orders = new ConcurrentDictionary<string, (string Hwid, Order Order)>();

// A new QR link and a 15-minute expiry, for a new order and for each renewal.
Order WithNewQr(Order o, HttpRequest req) => o with
{
    QrUrl = $"{req.Scheme}://{req.Host}/pay/{o.OrderId}?qr={Guid.NewGuid():N}",
    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15).ToString("o"),
};

app.MapPost("/v1/challenge", () =>
    new ChallengeReply(false, null, null, "unknown_key"));

app.MapPost("/v1/trial", () =>
    new ChallengeReply(false, null, null, "unavailable"));

app.MapPost("/v1/ai/template", () =>
    new AiReply(false, null, "unknown_key", 0, 0));

app.MapGet("/v1/plans", () => plans);

app.MapPost("/v1/order", (OrderRequest r, HttpRequest req) =>
{
    if (plans.FirstOrDefault(p => p.Months == r.Months) is not { } plan)
        return new OrderReply(false, null, "unknown_plan", "Такого срока лицензии нет.");
    var order = WithNewQr(new Order(Guid.NewGuid().ToString("N"), plan.Months, plan.Price, "pending", r.Method, "", ""), req);
    orders[order.OrderId] = (r.Hwid, order);
    return new OrderReply(true, order, null, null);
});

app.MapGet("/v1/order/{id}", (string id, string hwid) =>
    orders.TryGetValue(id, out var o) && o.Hwid == hwid ? Results.Ok(o.Order) : Results.NotFound());

app.MapPost("/v1/order/{id}/renew", (string id, string hwid, HttpRequest req) =>
{
    if (!orders.TryGetValue(id, out var o) || o.Hwid != hwid) return Results.NotFound();
    var order = WithNewQr(o.Order, req);
    orders[id] = (hwid, order);
    return Results.Ok(new OrderReply(true, order, null, null));
});

app.MapPost("/v1/bugreport", (BugReportRequest r) =>
{
    lock (bugLock)
    {
        File.AppendAllText(bugFile,
            $"=== {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\n" +
            $"version: {r.Version}\nwindows: {r.Windows}\nhwid: {r.Hwid}\nlicense: {r.License}\n" +
            $"description:\n{r.Description}\nlog:\n{r.Log}\n\n");
    }
    return Results.Ok(new { ok = true });
});

app.MapGet("/v1/latest", (HttpRequest req) =>
    new LatestReply(latest, "", app.Configuration["DownloadUrl"] ?? $"{req.Scheme}://{req.Host}/"));
app.MapGet("/", () => $"Стенд сервера лицензий. Последняя версия: {latest}.");

app.Run();

record ChallengeReply(bool Ok, string? Payload, byte[]? Signature, string? Reason);
record AiReply(bool Ok, string? Text, string? Error, int Used, int Limit);
record Plan(string Title, int Months, long Price);
record OrderRequest(string Hwid, int Months, string Method);
record Order(string OrderId, int Months, long Amount, string Status, string Method, string QrUrl, string ExpiresAt);
record OrderReply(bool Ok, Order? Order, string? Error, string? Message);
record BugReportRequest(string? Description, string Version, string Windows, string Hwid, string? License, string? Log);
record LatestReply(string Version, string Notes, string Url);
