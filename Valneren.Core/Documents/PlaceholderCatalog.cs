/*
 * The list of every [[...]] placeholder a document can be filled with: the common keys that
 * DocumentValueMap sets and, for each of the four client slots, [[КЛИЕНТn]] and the per-field keys
 * that ClientPlaceholders sets. The client field key names are defined here and nowhere else
 * (ClientPlaceholders builds its keys through ClientKey). Each entry carries a short Russian label
 * for the insert buttons of the templates page. The blank [[___]] is not listed; callers add it.
 */
namespace Valneren.Core.Documents;

/// <summary>Плейсхолдер для панели вставки: токен <c>[[…]]</c> и короткая подпись.</summary>
public sealed record PlaceholderEntry(string Token, string Label);

/// <summary>Все поддерживаемые плейсхолдеры.</summary>
public static class PlaceholderCatalog
{
    // Поля клиента: ключ [[КЛИЕНТn_ПОЛЕ]], каз. вариант — с окончанием _КЗ.
    internal const string Iin = "ИИН";
    internal const string NameDative = "КОМУ";
    internal const string BirthDate = "ДАТА_РОЖДЕНИЯ";
    internal const string Phone = "ТЕЛЕФОН";
    internal const string Email = "EMAIL";
    internal const string Address = "АДРЕС";
    internal const string AddressKz = "АДРЕС_КЗ";
    internal const string IdNumber = "УДОСТОВЕРЕНИЕ";
    internal const string IdIssuedBy = "КЕМ_ВЫДАНО";
    internal const string IdIssuedDate = "ДАТА_ВЫДАЧИ";
    internal const string BirthPlace = "МЕСТО_РОЖДЕНИЯ";
    internal const string BirthPlaceKz = "МЕСТО_РОЖДЕНИЯ_КЗ";

    /// <summary>Ключ поля клиента слота 1–4, например <c>[[КЛИЕНТ1_ИИН]]</c>.</summary>
    internal static string ClientKey(int slot, string field) => $"[[КЛИЕНТ{slot}_{field}]]";

    private static readonly (string Field, string Label)[] ClientFields =
    [
        (Iin, "ИИН"),
        (NameDative, "кому"),
        (BirthDate, "дата рождения"),
        (Phone, "телефон"),
        (Email, "e-mail"),
        (Address, "адрес"),
        (AddressKz, "адрес (каз.)"),
        (IdNumber, "удостоверение №"),
        (IdIssuedBy, "кем выдано"),
        (IdIssuedDate, "дата выдачи"),
        (BirthPlace, "место рождения"),
        (BirthPlaceKz, "место рождения (каз.)"),
    ];

    private static readonly PlaceholderEntry[] Common =
    [
        new("[[ДАТА_ПРОПИСЬЮ]]", "Дата прописью"),
        new("[[ДАТА_ПРОПИСЬЮ_КЗ]]", "Дата прописью (каз.)"),
        new("[[ДАТА]]", "Дата"),
        new("[[ДАТА_КЗ]]", "Дата (каз.)"),
        new("[[РЕЕСТР]]", "№ в реестре"),
        new("[[СУММА]]", "Сумма"),
        new("[[СУММА_КЗ]]", "Сумма (каз.)"),
        new("[[МЕСТО]]", "Место"),
        new("[[МЕСТО_КЗ]]", "Место (каз.)"),
        new("[[ОРГАН_ЮСТИЦИИ]]", "Орган юстиции"),
        new("[[ОРГАН_ЮСТИЦИИ_КЗ]]", "Орган юстиции (каз.)"),
        new("[[ЛИЦЕНЗИЯ]]", "Лицензия"),
        new("[[ЛИЦЕНЗИЯ_КЗ]]", "Лицензия (каз.)"),
        new("[[НОТАРИУС_КТО]]", "Нотариус (кто)"),
        new("[[НОТАРИУС_КЕМ]]", "Нотариус (кем)"),
        new("[[НОТАРИУС_КОМУ]]", "Нотариус (кому)"),
        new("[[НОТАРИУС_КТО_КЗ]]", "Нотариус (кто, каз.)"),
        new("[[НОТАРИУС_КЕМ_КЗ]]", "Нотариус (кем, каз.)"),
        new("[[НОТАРИУС_КОМУ_КЗ]]", "Нотариус (кому, каз.)"),
    ];

    /// <summary>Общие ключи, затем по каждому клиенту 1–4: ФИО и его поля.</summary>
    public static IReadOnlyList<PlaceholderEntry> Everything { get; } =
    [
        .. Common,
        .. Enumerable.Range(1, 4).SelectMany(slot =>
            ClientFields.Select(f => new PlaceholderEntry(ClientKey(slot, f.Field), $"Клиент {slot}: {f.Label}"))
                .Prepend(new PlaceholderEntry($"[[КЛИЕНТ{slot}]]", $"Клиент {slot}"))),
    ];
}
