/*
 * Decides this computer's licence state and drives key activation and trial sync with a licence
 * server. EvaluateOnStartup reads the stored state, stamps the current machine id, checks for a
 * clock set back, then picks Active, Expired, Locked or Trial, and starts a trial on first run.
 * RequestActivationAsync and SyncTrialAsync send a fresh random nonce. They accept a reply only
 * when its Ed25519 signature verifies against the configured public key and its hwid and nonce
 * match the request, and only then write to the repository. TryRefreshAsync repeats activation for
 * a stored active key and otherwise syncs the trial.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valneren.Core.Licensing;

/// <summary>
/// Менеджер лицензий Valneren.
///
/// Защитный принцип: при неопределённости (нет/порча/невалидная подпись
/// сохранённой лицензии) программа работает как trial. Ответ сервера
/// принимается только после проверки подписи и привязки к ЭТОМУ компьютеру.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Compared with the fractional days since GraceStartedAt: a trial 14.9 days old is Trial, and
    /// one 15.0 days old is Locked.
    /// </summary>
    public const int GraceDays = 15;     // длительность trial в днях
    /// <summary>
    /// Added to the payload's issued_at. A licence issued on day 0 counts as Expired after day 30,
    /// even if expires_at is later, until a refresh stores a newer payload.
    /// </summary>
    public const int OfflineDays = 30;   // active без проверки, дней

    private readonly ILicenseRepository _repo;
    private readonly IEd25519Verifier _verifier;
    private readonly IMachineIdProvider _machine;
    private readonly IServerChallengeClient _server;
    /// <summary>
    /// Used for every signature check, both on live server replies and on the stored payload.
    /// </summary>
    private readonly byte[] _serverPublicKey;

    public LicenseManager(ILicenseRepository repo, IEd25519Verifier verifier,
                          IMachineIdProvider machine, IServerChallengeClient server,
                          byte[] serverPublicKey)
    {
        _repo = repo;
        _verifier = verifier;
        _machine = machine;
        _server = server;
        _serverPublicKey = serverPublicKey;
    }

    /// <summary>Решить текущее состояние при старте / по таймеру. Не меняет состояние без явной причины.</summary>
    public LicenseState EvaluateOnStartup()
    {
        var now = DateTime.UtcNow;
        var hwId = _machine.GetHwId();
        // Only the returned copy gets the current machine id; the stored record is not changed
        // here.
        var state = _repo.Get() with { HwId = hwId };

        // Детект отката часов.
        if (state.LastSeenAt is { } prevSeen && now < prevSeen.AddHours(-24))
            return state with { Status = LicenseStatus.Locked };
        // Only a later time is written, so LastSeenAt only moves forward. A clock up to 24 hours
        // behind it passes the check above without lowering the mark.
        if (state.LastSeenAt == null || now > state.LastSeenAt)
            _repo.SetLastSeen(now);

        // An Invalid stored payload falls past the key check below, which matches only Expired or
        // Locked, and reaches the trial rules.
        if (state.Status == LicenseStatus.Active)
        {
            var active = CheckStored(state, hwId, now);
            if (active == StoredCheck.Valid) return state;
            if (active == StoredCheck.Expired) return state with { Status = LicenseStatus.Expired };
            // Невалидная сохранённая лицензия не даёт lockout без подтверждения
            // сервера. Следующий успешный refresh включает полный challenge.
        }

        // Ключ ранее был введён, но лицензия истекла или заблокирована.
        if (state.LicenseKey.Length > 0 && state.Status is LicenseStatus.Expired or LicenseStatus.Locked)
        {
            // Once a key was entered, Expired and Locked both come back as Locked, so only a new
            // activation leaves this state.
            return state with { Status = LicenseStatus.Locked };
        }

        // Trial с grace 15 дней.
        if (state.GraceStartedAt is { } graceStart)
        {
            // Example: a trial started 10 days ago gives age 10, which is below 15, so the state
            // is Trial.
            var age = now - graceStart;
            return age.TotalDays < GraceDays
                ? state with { Status = LicenseStatus.Trial }
                : state with { Status = LicenseStatus.Locked };
        }

        // Reached only when no grace start is stored, so the first evaluation starts the trial
        // clock and persists it before returning.
        _repo.SetTrial(now);
        return state with { Status = LicenseStatus.Trial, GraceStartedAt = now };
    }

    /// <summary>Ручная активация по ключу: challenge → verify → сохранить Active.</summary>
    public async Task<ActivationResult> RequestActivationAsync(string licenseKey,
                                                              string product, string version,
                                                              CancellationToken ct = default)
    {
        // Normalises the key, so "  ab-12 " becomes "AB-12". The same form is compared with the
        // key echoed in the payload and is the form that gets stored.
        var key = (licenseKey ?? "").Trim().ToUpperInvariant();
        if (key.Length == 0)
            return Fail("Введите ключ лицензии.");

        var hwId = _machine.GetHwId();
        // The reply must echo these 16 random bytes, so a signed reply made for an earlier request
        // does not match this one.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // Recorded before the server call, so the attempt time is stored even when the call fails.
        _repo.UpdateLastChallenge(DateTime.UtcNow);

        var r = await _server.ChallengeAsync(hwId, key, product, version, nonce, ct).ConfigureAwait(false);
        // Only reason codes listed in IsDenial mark the result as denied. TryRefreshAsync
        // therefore leaves the licence alone on network_error or bad_request.
        if (!r.Ok || r.Payload == null || r.Signature == null)
            return Fail(Describe(r.Reason), IsDenial(r.Reason));

        // The signature covers the exact UTF-8 bytes of the payload string, so it is checked
        // before any parsing.
        if (!_verifier.Verify(_serverPublicKey, Encoding.UTF8.GetBytes(r.Payload), r.Signature))
            return Fail("Ответ сервера не прошёл проверку подписи.");

        // The parsed payload must name this machine, echo this nonce and carry the same normalised
        // key.
        if (!TryParse(r.Payload, out var p) || p.Hwid != hwId || p.Nonce != nonce || p.Key != key)
            return Fail("Ответ сервера не соответствует запросу.");

        // Не сохраняем уже истёкшую лицензию.
        if (p.ExpiresAt <= DateTime.UtcNow) return Fail(Describe("expired"), true);

        // Keeps the raw payload and signature so CheckStored can verify them again offline at each
        // startup.
        _repo.SetActive(hwId, r.Payload, r.Signature, p.IssuedAt, p.ExpiresAt, key);
        return new ActivationResult(true, null, false, EvaluateOnStartup());
    }

    /// <summary>Тихое обновление подтверждения при запуске/таймере.</summary>
    public async Task<bool> TryRefreshAsync(string product, string version, CancellationToken ct = default)
    {
        var state = _repo.Get();
        // Without an active stored key, a refresh only syncs the trial and always reports false.
        if (state.Status != LicenseStatus.Active || state.LicenseKey.Length == 0)
        {
            await SyncTrialAsync(product, version, ct).ConfigureAwait(false);
            return false;
        }
        var res = await RequestActivationAsync(state.LicenseKey, product, version, ct).ConfigureAwait(false);
        // Only a denial locks the licence; a transport failure leaves the stored state as it is.
        if (res.Denied) _repo.SetLocked();
        return res.Success;
    }

    /// <summary>
    /// Повторить trial от сервера и записать серверное время только если оно
    /// раньше локального. Это не ослабляет защиту: после успешного ответа время
    /// всё равно сравнивается с локальным временем перед записью.
    /// </summary>
    public async Task<bool> SyncTrialAsync(string product, string version, CancellationToken ct = default)
    {
        var state = _repo.Get();
        if (state.Status != LicenseStatus.Trial || state.LicenseKey.Length > 0)
            return false;

        var hwId = _machine.GetHwId();
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var r = await _server.TrialAsync(hwId, product, version, nonce, ct).ConfigureAwait(false);
        if (!r.Ok || r.Payload == null || r.Signature == null)
            return false;

        if (!_verifier.Verify(_serverPublicKey, Encoding.UTF8.GetBytes(r.Payload), r.Signature))
            return false;

        if (!TryParseTrial(r.Payload, out var p) || p.Hwid != hwId || p.Nonce != nonce)
            return false;

        // A start more than one day ahead of local time is refused.
        if (p.StartedAt > DateTime.UtcNow.AddDays(1))
            return false;

        // Keeps the earlier start. If the stored start is day 3 and the server says day 5, nothing
        // is written. If the stored start is day 5 and the server says day 3, day 3 is written.
        if (state.GraceStartedAt is { } stored && stored <= p.StartedAt)
            return true; // не перезаписываем более раннее время

        _repo.SetTrial(p.StartedAt);
        return true;
    }

    private static bool TryParseTrial(string json, out TrialPayload payload)
    {
        payload = null!;
        try
        {
            // A missing property or a wrong type throws and is caught below as false, leaving
            // payload null.
            var root = JsonDocument.Parse(json).RootElement;
            payload = new TrialPayload(
                root.GetProperty("hwid").GetString() ?? "",
                root.GetProperty("nonce").GetString() ?? "",
                root.GetProperty("trial_started_at").GetDateTime().ToUniversalTime());
            return true;
        }
        catch { return false; }
    }

    private enum StoredCheck { Valid, Expired, Invalid }

    private StoredCheck CheckStored(LicenseState state, string hwId, DateTime now)
    {
        if (state.ServerPayload == null || state.ServerSignature == null) return StoredCheck.Invalid;
        if (!_verifier.Verify(_serverPublicKey, Encoding.UTF8.GetBytes(state.ServerPayload), state.ServerSignature))
            return StoredCheck.Invalid;
        // The payload must name the current machine id, so a licence record copied from another
        // computer is Invalid.
        if (!TryParse(state.ServerPayload, out var p) || p.Hwid != hwId) return StoredCheck.Invalid;
        if (p.ExpiresAt <= now) return StoredCheck.Expired;
        // офлайн-лимит активной лицензии: 30 дней без проверки
        if (p.IssuedAt.AddDays(OfflineDays) < now) return StoredCheck.Expired;
        return StoredCheck.Valid;
    }

    private static bool TryParse(string json, out Payload payload)
    {
        payload = null!;
        try
        {
            var root = JsonDocument.Parse(json).RootElement;
            payload = new Payload(
                root.GetProperty("hwid").GetString() ?? "",
                root.TryGetProperty("nonce", out var n) ? n.GetString() ?? "" : "",
                root.TryGetProperty("license_key", out var k) ? k.GetString() ?? "" : "",
                root.GetProperty("issued_at").GetDateTime().ToUniversalTime(),
                root.GetProperty("expires_at").GetDateTime().ToUniversalTime());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Every failure runs a fresh evaluation, which can write LastSeen or start a trial, so the
    /// result always carries the current state.
    /// </summary>
    private ActivationResult Fail(string error, bool denied = false)
        => new(false, error, denied, EvaluateOnStartup());

    /// <summary>
    /// Server codes that refuse the key itself, as distinct from transport or input errors.
    /// </summary>
    private static bool IsDenial(string? reason) => reason is
        "unknown_key" or "revoked" or "bound_to_other_computer" or "expired";

    /// <summary>
    /// A null or unlisted reason falls back to the generic message.
    /// </summary>
    private static string Describe(string? reason) => reason switch
    {
        "unknown_key" => "Такого ключа нет. Проверьте, что он введён без ошибок.",
        "revoked" => "Лицензия отозвана. Обратитесь к поставщику.",
        "bound_to_other_computer" => "Этот ключ уже привязан к другому компьютеру. Обратитесь к поставщику, чтобы перенести лицензию.",
        "expired" => "Срок действия лицензии закончился.",
        "bad_request" => "Ключ введён неверно.",
        "network_error" => "Нет связи с сервером лицензий. Проверьте интернет и повторите.",
        _ => "Не удалось активировать лицензию.",
    };

    private sealed record TrialPayload(string Hwid, string Nonce, DateTime StartedAt);
    private sealed record Payload(string Hwid, string Nonce, string Key, DateTime IssuedAt, DateTime ExpiresAt);
}
