/*
 * Answers every challenge request at once with a failed response carrying "network_error", without
 * making any network call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Valneren.Core.Licensing;

public sealed class NotConfiguredChallengeClient : IServerChallengeClient
{
    public Task<ChallengeResponse> ChallengeAsync(
        string hwId, string licenseKey, string product, string version, string nonce, CancellationToken ct) =>
        Task.FromResult(new ChallengeResponse(false, null, null, "network_error"));
}
