using System.Security.Cryptography;

namespace Valneren.Core.Licensing;

/// <summary>
/// Result of an activation attempt.
/// </summary>
public sealed record ActivationResult(
    bool Success,
    string? Error,
    bool Denied,
    LicenseState State);
