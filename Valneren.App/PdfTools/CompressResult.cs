/*
 * Outcome of one PDF compression: where the smaller copy was written (null when none was), the
 * original and resulting sizes in bytes, whether the result fits the target, and the message shown
 * to the user.
 */
namespace Valneren.App.PdfTools;

public sealed record CompressResult(
    string? OutputPath,
    long OriginalBytes,
    long ResultBytes,
    bool Fits,
    string Message);
