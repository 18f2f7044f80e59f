/*
 * Immutable tariff entry: a base amount for one code within one region.
 */
namespace Valneren.Core.Tariffs;

public sealed record Tariff(
    long Id,
    string Code,
    string Region,
    string Name,
    decimal BaseAmount,
    DateTime UpdatedAt,
    bool IsCustom);
