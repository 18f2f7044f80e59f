/*
 * Aggregates documents over a period by their doc_date, which is compared as a "yyyy-MM-dd" string
 * against bounds formatted the same way. GetSummary returns a single total row and
 * GetBreakdownByType returns one row per type, both running in the unit of work's transaction.
 */
using Microsoft.Data.Sqlite;
using Valneren.Core.Persistence;

namespace Valneren.Core.Analytics;

/// <summary>Агрегаты за период по датам сделок (doc_date) — формат «yyyy-MM-dd».</summary>
public sealed class AnalyticsRepository : IAnalyticsRepository
{
    private readonly IUnitOfWork _uow;
    public AnalyticsRepository(IUnitOfWork uow) => _uow = uow;

    public AnalyticsSummary GetSummary(DateTime fromInclusive, DateTime toExclusive)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT COUNT(*), COALESCE(SUM(amount), 0)
            FROM documents
            WHERE doc_date >= $from AND doc_date < $to
            """;
        // Only the date part of each bound is used, so a toExclusive with any time of day still
        // excludes that whole day.
        cmd.Parameters.AddWithValue("$from", fromInclusive.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$to", toExclusive.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        // An aggregate without GROUP BY always yields one row, and COALESCE turns an empty period
        // into a zero sum.
        r.Read();
        return new AnalyticsSummary(r.GetInt32(0), r.GetDecimal(1));
    }

    public IReadOnlyList<TypeBreakdownRow> GetBreakdownByType(DateTime fromInclusive, DateTime toExclusive)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            SELECT type, COUNT(*), COALESCE(SUM(amount), 0)
            FROM documents
            WHERE doc_date >= $from AND doc_date < $to
            GROUP BY type
            ORDER BY COUNT(*) DESC
            """;
        cmd.Parameters.AddWithValue("$from", fromInclusive.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$to", toExclusive.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        var list = new List<TypeBreakdownRow>();
        while (r.Read()) list.Add(new TypeBreakdownRow(r.GetString(0), r.GetInt32(1), r.GetDecimal(2)));
        return list;
    }
}
