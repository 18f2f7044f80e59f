/*
 * Builds the dictionary of bracketed placeholder keys and the strings that replace them in a
 * template, from one DocumentContext. It covers client names, date in words and digits, registry
 * number, amount with currency, place, justice body and the notary's details from settings.
 * Russian and Kazakh variants get separate keys.
 */
using System.Globalization;
using System.Linq;
using Valneren.Core.Clients;
using Valneren.Core.Settings;

namespace Valneren.Core.Documents;

/// <summary>
/// Универсальная карта «ключ плейсхолдера → значение»: общие блоки + клиенты 1-4.
/// </summary>
public static class DocumentValueMap
{
    /// <summary>Карта для редактора: пустые значения пропускаются.</summary>
    public static IReadOnlyDictionary<string, string> Build(DocumentContext ctx)
    {
        // A new map is built on every call with the default ordinal comparer, so keys are
        // case-sensitive.
        var map = new Dictionary<string, string>();
        // The language setting changes only the currency word in [[СУММА]]. Every other key is
        // written the same way in either language.
        bool kz = string.Equals(ctx.Settings.Language, "kz", StringComparison.OrdinalIgnoreCase);

        if (ctx.Client1 is not null) map["[[КЛИЕНТ1]]"] = FullName(ctx.Client1);
        if (ctx.Client2 is not null) map["[[КЛИЕНТ2]]"] = FullName(ctx.Client2);
        if (ctx.Client3 is not null) map["[[КЛИЕНТ3]]"] = FullName(ctx.Client3);
        if (ctx.Client4 is not null) map["[[КЛИЕНТ4]]"] = FullName(ctx.Client4);

        // Fill is called for all four slots, including ones whose client is null.
        ClientPlaceholders.Fill(map, 1, ctx.Client1);
        ClientPlaceholders.Fill(map, 2, ctx.Client2);
        ClientPlaceholders.Fill(map, 3, ctx.Client3);
        ClientPlaceholders.Fill(map, 4, ctx.Client4);

        // Даты и номер; RU и KZ-версии одного значения (прописью и цифрами).
        string dmy = ctx.DocDate.ToString("dd.MM.yyyy");
        // Unlike most keys, the four date keys are always set. The digit form is the same for the
        // RU and KZ keys.
        map["[[ДАТА_ПРОПИСЬЮ]]"] = DateToWordsRu.Full(ctx.DocDate);
        map["[[ДАТА_ПРОПИСЬЮ_КЗ]]"] = DateToWordsKz.Full(ctx.DocDate);
        map["[[ДАТА]]"] = dmy;
        map["[[ДАТА_КЗ]]"] = dmy;
        if (!string.IsNullOrWhiteSpace(ctx.RegistryNumber)) map["[[РЕЕСТР]]"] = ctx.RegistryNumber;

        // Сумма — число с суффиксом валюты, пробел как разделитель тысяч (InvariantCulture, чтобы не зависеть от локали ОС).
        if (ctx.Amount > 0)
        {
            // Worked example: Amount 1234567 with kz false gives "1 234 567 тенге", while
            // [[СУММА_КЗ]] gives "1 234 567 теңге".
            map["[[СУММА]]"] = Digits(ctx.Amount, kz ? "теңге" : "тенге");
            map["[[СУММА_КЗ]]"] = Digits(ctx.Amount, "теңге");
        }

        if (!string.IsNullOrWhiteSpace(ctx.LocationRu)) map["[[МЕСТО]]"] = ctx.LocationRu;
        if (!string.IsNullOrWhiteSpace(ctx.LocationKz)) map["[[МЕСТО_КЗ]]"] = ctx.LocationKz;
        if (!string.IsNullOrWhiteSpace(ctx.JusticeRu)) map["[[ОРГАН_ЮСТИЦИИ]]"] = ctx.JusticeRu;
        if (!string.IsNullOrWhiteSpace(ctx.JusticeKz)) map["[[ОРГАН_ЮСТИЦИИ_КЗ]]"] = ctx.JusticeKz;

        // Реквизиты нотариуса — из настроек, RU и KZ раздельно.
        if (!string.IsNullOrWhiteSpace(ctx.Settings.LicenseTextRu)) map["[[ЛИЦЕНЗИЯ]]"] = ctx.Settings.LicenseTextRu;
        if (!string.IsNullOrWhiteSpace(ctx.Settings.LicenseTextKz)) map["[[ЛИЦЕНЗИЯ_КЗ]]"] = ctx.Settings.LicenseTextKz;

        // The three Russian keys take nominative, instrumental and dative forms of the name from
        // settings, and the three Kazakh keys take their own forms.
        if (!string.IsNullOrWhiteSpace(ctx.Settings.FullName)) map["[[НОТАРИУС_КТО]]"] = ctx.Settings.FullName;
        if (!string.IsNullOrWhiteSpace(ctx.Settings.FullNameInstrumental)) map["[[НОТАРИУС_КЕМ]]"] = ctx.Settings.FullNameInstrumental;
        if (!string.IsNullOrWhiteSpace(ctx.Settings.FullNameDative)) map["[[НОТАРИУС_КОМУ]]"] = ctx.Settings.FullNameDative;
        if (!string.IsNullOrWhiteSpace(ctx.Settings.FullNameKz)) map["[[НОТАРИУС_КТО_КЗ]]"] = ctx.Settings.FullNameKz;
        if (!string.IsNullOrWhiteSpace(ctx.Settings.FullNameKzInstrumental)) map["[[НОТАРИУС_КЕМ_КЗ]]"] = ctx.Settings.FullNameKzInstrumental;
        if (!string.IsNullOrWhiteSpace(ctx.Settings.FullNameKzDative)) map["[[НОТАРИУС_КОМУ_КЗ]]"] = ctx.Settings.FullNameKzDative;

        // The concrete Dictionary is returned as the read-only interface.
        return map;
    }

    /// <summary>Полное имя клиента одной строкой; пустые части пропускаются — не оставляем двойных пробелов.</summary>
    private static string FullName(Client c) =>
        string.Join(' ', new[] { c.LastName, c.FirstName, c.MiddleName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Worked example: "N0" with the invariant culture turns 1234567 into "1,234,567", and Replace
    /// makes it "1 234 567" before the unit is appended.
    /// </summary>
    private static string Digits(long amount, string unit) =>
        amount.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ') + " " + unit;
}
