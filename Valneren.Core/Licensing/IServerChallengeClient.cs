/*
 * Defines the licence server contract and its reply record. The caller verifies Signature over
 * Payload and reads Reason when a call fails.
 */
namespace Valneren.Core.Licensing;

/// <summary>
/// Payload and Signature are used only when Ok is true and both are non-null; otherwise Reason
/// carries a code such as network_error.
/// </summary>
public sealed record ChallengeResponse(bool Ok, string? Payload, byte[]? Signature, string? Reason);

/// <summary>
/// Clients that do not implement TrialAsync get its default body, which always fails with
/// network_error, so the trial stays under local rules.
/// </summary>
public interface IServerChallengeClient
{
    Task<ChallengeResponse> ChallengeAsync(string hwId, string licenseKey,
                                           string product, string version,
                                           string nonce, CancellationToken ct);

    /// <summary>Trial-challenge: сервер возвращает trial_started_at до покупки ключа.
    /// Реализация должна вести себя консервативно: при любой сетевой ошибке вернуть
    /// network_error, не угадывая время локально.</summary>
    Task<ChallengeResponse> TrialAsync(string hwId,
                                      string product, string version,
                                      string nonce, CancellationToken ct)
        => Task.FromResult(new ChallengeResponse(false, null, null, "network_error"));
}
