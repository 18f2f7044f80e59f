/*
 * Formats amounts and subscription terms as Russian display text. Term picks the noun form from
 * the last two digits: 1 and 21 give "месяц", 3 and 22 give "месяца", 5 and 11–14 give "месяцев",
 * and 12 and 24 are spelled as years.
 */
namespace Valneren.App.Payments;

/// <summary>Формат денег и срока; отдельно от оплаты, чтобы окно подбора его не знало.</summary>
public static class PurchaseFormat
{
    /// <summary>
    /// This is the cached culture used by Money. Money(150000, true) gives "150 000 тг.", with the
    /// culture's no-break group separator replaced by a plain space.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Сумма с разделителем тысяч по ru-RU; неразрывный пробел культуры заменяется
    /// разделителем из строки формата.
    /// </summary>
    public static string Money(long amount, bool unit = false) =>
        amount.ToString("N0", Ru).Replace('\u00A0', ' ') + (unit ? " тг." : string.Empty);

    /// <summary>«6 месяцев», «1 год», «2 года».</summary>
    public static string Term(int months) => months switch
    {
        12 => "1 год",
        24 => "2 года",
        _ => months % 10 == 1 && months % 100 != 11 ? $"{months} месяц"
            : months % 10 is >= 2 and <= 4 && months % 100 is < 12 or > 14 ? $"{months} месяца"
            : $"{months} месяцев"
    };
}
