/*
 * Input for issuing a document: everything except id, number, status, timestamps and rendered
 * content.
 */
namespace Valneren.Core.Documents;

public sealed record DocumentDraft(
    string Type,
    long? TemplateId,
    long? ClientId,
    long? Client2Id,
    long? Client3Id,
    long? Client4Id,
    string DocDate,
    decimal Amount,
    string FilePath,
    string? TariffCode,
    string? ClientNames = null);
