namespace Valneren.App.ViewModels;

/// <summary>Период графика: день, неделя или месяц.</summary>
public enum AnalyticsPeriod { Day, Week, Month }
