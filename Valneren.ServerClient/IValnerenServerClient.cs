/*
 * Declares the server calls for a licence challenge and for a region's tariffs and settings, with
 * one implementation that completes every call at once without contacting anything.
 */
using Valneren.Core.Licensing;

namespace Valneren.ServerClient;

/// <summary>
/// BaseAmount is decimal, so fee amounts avoid binary rounding.
/// </summary>
public sealed record TariffDto(string Code, string Region, string Name, decimal BaseAmount, DateTime UpdatedAt);

public interface IValnerenServerClient
{
    Task<ChallengeResponse> ChallengeAsync(string hwId, string product, string version, CancellationToken ct);
    Task<IReadOnlyList<TariffDto>> GetTariffsAsync(string region, CancellationToken ct);
    Task<IReadOnlyDictionary<string, string>> GetRegionSettingsAsync(string region, CancellationToken ct);
}

/// <summary>
/// Ignores every argument, including the cancellation token, so callers always get an already
/// completed task.
/// </summary>
public sealed class NotImplementedServerClient : IValnerenServerClient
{
    public Task<ChallengeResponse> ChallengeAsync(string hwId, string product, string version, CancellationToken ct)
        => Task.FromResult(new ChallengeResponse(false, null, null, "server client not implemented in v0.1"));
    public Task<IReadOnlyList<TariffDto>> GetTariffsAsync(string region, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<TariffDto>>(Array.Empty<TariffDto>());
    public Task<IReadOnlyDictionary<string, string>> GetRegionSettingsAsync(string region, CancellationToken ct)
        => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
}
