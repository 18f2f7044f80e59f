/*
 * Tests of the document values: the [[...]] map DocumentValueMap builds (with ClientPlaceholders),
 * the dates in Russian and Kazakh words, and the check of unknown tokens against the catalog.
 */
using Valneren.Core.Clients;
using Valneren.Core.Documents;
using Valneren.Core.Settings;
using Valneren.Core.Templates;
using Xunit;

namespace Valneren.Tests;

public class DocumentValuesTests
{
    /// <summary>
    /// Puts text into eight of the positional string fields and fixes one to "ru". The rest stay
    /// empty or default, so with the default "" the settings add no keys to the map.
    /// </summary>
    private static AppSettings Settings(string text = "") => new(
        text, "", text, text, text, text, text, text, text, "", "", "", "ru", "", default, default);

    /// <summary>
    /// Fills the id with 1 and sets the last name, IIN and birth date slots. Every other string
    /// slot gets all. A non-empty all also gives one more slot the date "2010-01-02", so a fully
    /// filled client carries a valid date there too.
    /// </summary>
    private static Client Person(string lastName, string iin = "", string dob = "", string all = "") => new(
        1, iin, all, lastName, all, all, all, dob, all, all, all, all, default, default,
        all, all, all == "" ? "" : "2010-01-02", all, all, all);

    [Fact]
    public void Build_FillsClientsDateAndAmount_AndOmitsEmptyValues()
    {
        // The second client has only a last name and the third and fourth client slots are null.
        // So the expected map below holds one key for the second client and none for the others.
        var ctx = new DocumentContext(
            Person("Иванов", iin: "760305300123", dob: "1976-03-05"), Person("Петрова"), null, null,
            Settings(), new DateTime(2026, 12, 18), "", 1234567);

        var map = DocumentValueMap.Build(ctx);

        // Both sides are sorted with the ordinal comparer, so the result does not depend on the
        // dictionary's enumeration order. The birth date "1976-03-05" is expected as "05.03.1976",
        // and 1234567 as "1 234 567" followed by each language's currency word.
        Assert.Equal(new Dictionary<string, string>
        {
            ["[[КЛИЕНТ1]]"] = "Иванов",
            ["[[КЛИЕНТ1_ИИН]]"] = "760305300123",
            ["[[КЛИЕНТ1_ДАТА_РОЖДЕНИЯ]]"] = "05.03.1976",
            ["[[КЛИЕНТ2]]"] = "Петрова",
            ["[[ДАТА_ПРОПИСЬЮ]]"] = "восемнадцатое декабря две тысячи двадцать шестого года",
            ["[[ДАТА_ПРОПИСЬЮ_КЗ]]"] = "екі мың жиырма алтыншы жылғы он сегізінші желтоқсан",
            ["[[ДАТА]]"] = "18.12.2026",
            ["[[ДАТА_КЗ]]"] = "18.12.2026",
            ["[[СУММА]]"] = "1 234 567 тенге",
            ["[[СУММА_КЗ]]"] = "1 234 567 теңге",
        }.OrderBy(p => p.Key, StringComparer.Ordinal), map.OrderBy(p => p.Key, StringComparer.Ordinal));
        // A zero amount counts as empty: the key is left out rather than filled with a zero sum.
        Assert.DoesNotContain("[[СУММА]]", DocumentValueMap.Build(ctx with { Amount = 0 }).Keys);
    }

    /// <summary>
    /// The cases cover the first, second, twenty-first, thirtieth and fourteenth days. They include
    /// the year 2000, which takes its own one-word form, and a year before 2000.
    /// </summary>
    [Theory]
    [InlineData(2000, 1, 1, "первое января двухтысячного года", "екі мыңыншы жылғы бірінші қаңтар")]
    [InlineData(2026, 2, 2, "второе февраля две тысячи двадцать шестого года", "екі мың жиырма алтыншы жылғы екінші ақпан")]
    [InlineData(2026, 6, 21, "двадцать первое июня две тысячи двадцать шестого года", "екі мың жиырма алтыншы жылғы жиырма бірінші маусым")]
    [InlineData(2020, 11, 30, "тридцатое ноября две тысячи двадцатого года", "екі мың жиырмасыншы жылғы отызыншы қараша")]
    [InlineData(1999, 3, 14, "четырнадцатое марта одна тысяча девятьсот девяносто девятого года", "бір мың тоғыз жүз тоқсан тоғызыншы жылғы он төртінші наурыз")]
    public void DateInWords_RuAndKz(int year, int month, int day, string ru, string kz)
    {
        var date = new DateTime(year, month, day);
        Assert.Equal(ru, DateToWordsRu.Full(date));
        Assert.Equal(kz, DateToWordsKz.Full(date));
    }

    [Fact]
    public void EveryBuiltKeyIsInCatalog_AndOnlyMadeUpTokensAreUnknown()
    {
        // Every field of this client is non-empty and it fills all four client slots, so Build has
        // a value for every client key.
        var full = Person("Сидоров", iin: "760305300123", dob: "1976-03-05", all: "x");
        var map = DocumentValueMap.Build(new DocumentContext(
            full, full, full, full, Settings("x"), new DateTime(2026, 1, 1), "7", 100, "x", "x", "x", "x"));

        // With every value filled, the map must hold exactly as many keys as the catalog lists.
        Assert.Equal(PlaceholderCatalog.Everything.Count, map.Count);
        // All built keys go in, plus [[___]] and a made-up token twice. Only the made-up token
        // comes back, and only once: a repeated token is reported a single time and [[___]] is not
        // counted as unknown.
        Assert.Equal(["[[ФАМИЛИЯ]]"], AiTemplateAssistant.UnknownPlaceholders(
            string.Join(" ", map.Keys) + " [[___]] [[ФАМИЛИЯ]] [[ФАМИЛИЯ]]"));
    }
}
