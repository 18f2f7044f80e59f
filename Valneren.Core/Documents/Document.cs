/*
 * Record of one document register row, with up to four client links, register number, status,
 * timestamps and optional RTF or DOCX bytes.
 */
namespace Valneren.Core.Documents;

public sealed record Document(
    long Id,
    string Type,
    long? TemplateId,
    long? ClientId,
    long? Client2Id,
    long? Client3Id,
    long? Client4Id,
    string Number,
    string DocDate,
    decimal Amount,
    string Status,
    string FilePath,
    byte[]? RtfPayload,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    byte[]? DocxPayload = null,
    string? TariffCode = null,
    string? ClientNames = null);
