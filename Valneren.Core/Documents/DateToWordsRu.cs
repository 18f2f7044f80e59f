/*
 * Writes a date out in Russian words as a notarial document dates itself, for [[ДАТА_ПРОПИСЬЮ]]:
 * the day as a neuter ordinal, the month in the genitive, the year as a cardinal number whose last
 * part is an ordinal in the genitive, then «года». Lower case, no ё:
 *   18.12.2026 → «восемнадцатое декабря две тысячи двадцать шестого года»
 *   01.01.2000 → «первое января двухтысячного года»
 *   21.03.1999 → «двадцать первое марта одна тысяча девятьсот девяносто девятого года»
 */
namespace Valneren.Core.Documents;

/// <summary>Дата прописью по-русски.</summary>
public static class DateToWordsRu
{
    private static readonly string[] Months =
    [
        "января", "февраля", "марта", "апреля", "мая", "июня",
        "июля", "августа", "сентября", "октября", "ноября", "декабря",
    ];

    // Порядковые 1–19: день — средний род (первое), год — родительный падеж (первого).
    private static readonly string[] DayUnits =
    [
        "", "первое", "второе", "третье", "четвертое", "пятое", "шестое", "седьмое", "восьмое",
        "девятое", "десятое", "одиннадцатое", "двенадцатое", "тринадцатое", "четырнадцатое",
        "пятнадцатое", "шестнадцатое", "семнадцатое", "восемнадцатое", "девятнадцатое",
    ];
    private static readonly string[] DayTens = ["", "", "двадцатое", "тридцатое"];

    private static readonly string[] YearUnits =
    [
        "", "первого", "второго", "третьего", "четвертого", "пятого", "шестого", "седьмого",
        "восьмого", "девятого", "десятого", "одиннадцатого", "двенадцатого", "тринадцатого",
        "четырнадцатого", "пятнадцатого", "шестнадцатого", "семнадцатого", "восемнадцатого",
        "девятнадцатого",
    ];
    private static readonly string[] YearTens =
    [
        "", "", "двадцатого", "тридцатого", "сорокового", "пятидесятого", "шестидесятого",
        "семидесятого", "восьмидесятого", "девяностого",
    ];
    private static readonly string[] YearHundreds =
    [
        "", "сотого", "двухсотого", "трехсотого", "четырехсотого", "пятисотого", "шестисотого",
        "семисотого", "восьмисотого", "девятисотого",
    ];
    private static readonly string[] YearThousands =
    [
        "", "тысячного", "двухтысячного", "трехтысячного", "четырехтысячного", "пятитысячного",
        "шеститысячного", "семитысячного", "восьмитысячного", "девятитысячного",
    ];

    // Количественные — для всех частей года, кроме последней.
    private static readonly string[] Tens =
    [
        "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят",
        "восемьдесят", "девяносто",
    ];
    private static readonly string[] Hundreds =
    [
        "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот",
        "девятьсот",
    ];
    private static readonly string[] Thousands =
    [
        "", "одна тысяча", "две тысячи", "три тысячи", "четыре тысячи", "пять тысяч", "шесть тысяч",
        "семь тысяч", "восемь тысяч", "девять тысяч",
    ];

    public static string Full(DateTime date) =>
        $"{Day(date.Day)} {Months[date.Month - 1]} {Year(date.Year)} года";

    private static string Day(int d) =>
        d < 20 ? DayUnits[d]
        : d % 10 == 0 ? DayTens[d / 10]
        : Tens[d / 10] + " " + DayUnits[d % 10];

    private static string Year(int y)
    {
        int thousands = y / 1000, hundreds = y / 100 % 10, rest = y % 100;
        if (y % 1000 == 0) return YearThousands[thousands];

        var words = new List<string> { Thousands[thousands] };
        if (rest == 0) words.Add(YearHundreds[hundreds]);
        else
        {
            words.Add(Hundreds[hundreds]);
            if (rest < 20) words.Add(YearUnits[rest]);
            else if (rest % 10 == 0) words.Add(YearTens[rest / 10]);
            else { words.Add(Tens[rest / 10]); words.Add(YearUnits[rest % 10]); }
        }
        return string.Join(' ', words.Where(w => w.Length > 0));
    }
}
