namespace Valneren.Core.Licensing;

/// <summary>
/// Client-side representation of a bug report.
/// </summary>
public sealed record BugReport(
    string? Description,
    string  Version,
    string  Windows,
    string  HwId,
    string? License,
    string? Log);
