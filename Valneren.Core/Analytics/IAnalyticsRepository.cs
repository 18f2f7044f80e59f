/*
 * Contract for period analytics over the half-open range [from, to): one total and a per-type
 * breakdown.
 */
namespace Valneren.Core.Analytics;

/// <summary>Аналитика за период [from, to) по датам сделок (doc_date).</summary>
public interface IAnalyticsRepository
{
    AnalyticsSummary GetSummary(DateTime fromInclusive, DateTime toExclusive);

    /// <summary>Разбивка по типам сделок.</summary>
    IReadOnlyList<TypeBreakdownRow> GetBreakdownByType(DateTime fromInclusive, DateTime toExclusive);
}

/// <summary>
/// One breakdown row for each deal type.
/// </summary>
public sealed record TypeBreakdownRow(string Type, int DocumentCount, decimal TotalAmount);
