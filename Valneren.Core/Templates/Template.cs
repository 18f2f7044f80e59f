/*
 * One row of the templates table as mapped by TemplateRepository.
 */
namespace Valneren.Core.Templates;

public sealed record Template(
    long Id,
    string SetName,
    string Type,
    string FileName,
    string FullPath,
    string PlaceholdersJson,
    DateTime LastScannedAt);
