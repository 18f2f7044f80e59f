/*
 * Writes a date out in Kazakh words as a notarial document dates itself, for
 * [[ДАТА_ПРОПИСЬЮ_КЗ]]: the year as an ordinal followed by «жылғы», then the day as an ordinal and
 * the month name in the nominative. Only the last word of each number takes the ordinal suffix
 * (-ыншы/-інші, -ншы/-нші; жиырма → жиырмасыншы, қырық → қырқыншы). Lower case:
 *   18.12.2026 → «екі мың жиырма алтыншы жылғы он сегізінші желтоқсан»
 *   01.01.2000 → «екі мыңыншы жылғы бірінші қаңтар»
 *   21.03.1999 → «бір мың тоғыз жүз тоқсан тоғызыншы жылғы жиырма бірінші наурыз»
 */
namespace Valneren.Core.Documents;

/// <summary>Дата прописью по-казахски.</summary>
public static class DateToWordsKz
{
    private static readonly string[] Months =
    [
        "қаңтар", "ақпан", "наурыз", "сәуір", "мамыр", "маусым",
        "шілде", "тамыз", "қыркүйек", "қазан", "қараша", "желтоқсан",
    ];

    private static readonly string[] Units = ["", "бір", "екі", "үш", "төрт", "бес", "алты", "жеті", "сегіз", "тоғыз"];
    private static readonly string[] Tens = ["", "он", "жиырма", "отыз", "қырық", "елу", "алпыс", "жетпіс", "сексен", "тоқсан"];

    /// <summary>Реттік сан есім: последнее слово количественного числа → порядковое.</summary>
    private static readonly Dictionary<string, string> Ordinal = new()
    {
        ["бір"] = "бірінші", ["екі"] = "екінші", ["үш"] = "үшінші", ["төрт"] = "төртінші",
        ["бес"] = "бесінші", ["алты"] = "алтыншы", ["жеті"] = "жетінші", ["сегіз"] = "сегізінші",
        ["тоғыз"] = "тоғызыншы",
        ["он"] = "оныншы", ["жиырма"] = "жиырмасыншы", ["отыз"] = "отызыншы", ["қырық"] = "қырқыншы",
        ["елу"] = "елуінші", ["алпыс"] = "алпысыншы", ["жетпіс"] = "жетпісінші", ["сексен"] = "сексенінші",
        ["тоқсан"] = "тоқсаныншы",
        ["жүз"] = "жүзінші", ["мың"] = "мыңыншы",
    };

    public static string Full(DateTime date) =>
        $"{AsOrdinal(Cardinal(date.Year))} жылғы {AsOrdinal(Cardinal(date.Day))} {Months[date.Month - 1]}";

    /// <summary>Количественное число 1–9999 словами: 2026 → «екі мың жиырма алты».</summary>
    private static List<string> Cardinal(int n)
    {
        var words = new List<string>();
        if (n >= 1000) { words.Add(Units[n / 1000]); words.Add("мың"); }
        int hundreds = n / 100 % 10;
        if (hundreds > 1) words.Add(Units[hundreds]);
        if (hundreds > 0) words.Add("жүз");
        words.Add(Tens[n / 10 % 10]);
        words.Add(Units[n % 10]);
        return words.Where(w => w.Length > 0).ToList();
    }

    private static string AsOrdinal(List<string> words)
    {
        words[^1] = Ordinal[words[^1]];
        return string.Join(' ', words);
    }
}
