/*
 * Immutable snapshot of the stored license record, built by the repository from one database row.
 */
using System;

namespace Valneren.Core.Licensing;

public sealed record LicenseState(
    LicenseStatus Status,
    DateTime? GraceStartedAt,
    DateTime? ActivatedAt,
    DateTime? ExpiresAt,
    string HwId,
    string LicenseKey = "",
    string? ServerPayload = null,
    byte[]? ServerSignature = null,
    DateTime? LastSeenAt = null);
