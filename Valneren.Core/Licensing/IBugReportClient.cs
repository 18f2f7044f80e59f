/*
 * Contract for sending a bug report; the result reports success.
 */
namespace Valneren.Core.Licensing;

public interface IBugReportClient
{
    Task<bool> SendAsync(BugReport report, CancellationToken ct = default);
}
