/*
 * Contract for the stored license state: read it, move it to trial, active or locked, and record
 * last-seen and challenge times.
 */
namespace Valneren.Core.Licensing;

public interface ILicenseRepository
{
    LicenseState Get();
    void SetTrial(DateTime graceStartedAt);
    void SetActive(string hwId, string serverPayload, byte[] signature, DateTime activatedAt, DateTime expiresAt, string licenseKey = "");
    void SetLastSeen(DateTime at);
    void SetLocked();
    /// <summary>Моментальная анти-clock-trick: продвигаем last_challenge_utc.</summary>
    void UpdateLastChallenge(DateTime at);
}
