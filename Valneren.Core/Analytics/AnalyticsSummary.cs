namespace Valneren.Core.Analytics;

/// <summary>Сводка за период: кол-во сделок и сумма по полю amount.</summary>
public sealed record AnalyticsSummary(int DocumentCount, decimal TotalAmount);
