/*
 * Checks text before it goes to the AI and parses the answer afterwards. MinChars and MaxChars
 * bound the length that is sent. LooksLikeIin flags any run of exactly twelve digits so the user
 * can be asked to confirm. UnknownPlaceholders reports [[...]] tokens that are neither in the
 * catalog nor the blank [[___]]. SplitReport separates the template from the trailing report.
 * Describe maps the codes produced by the client and the server to Russian user messages, and any
 * unlisted code falls to a generic retry message. Its limit_reached text uses the used and limit
 * counters, and its too_long text uses MaxChars.
 */
using System.Text.RegularExpressions;
using Valneren.Core.Documents;

namespace Valneren.Core.Templates;

/// <summary>Проверка текста и разбор ответа ИИ до отправки и после получения.</summary>
public static class AiTemplateAssistant
{
    /// <summary>Верхняя граница длины шаблона. Серверный фолбэк рассчитан примерно на
    /// 10–12 тыс. токенов выхода = 20–25 тыс. русских знаков; 30 000 оставляет запас.</summary>
    public const int MaxChars = 30000;

    /// <summary>Короче — заведомо не юридический документ. Ниже этого порога вызов ИИ не дёргаем вовсе.</summary>
    public const int MinChars = 80;

    /// <summary>
    /// The lookarounds reject digits on either side. "ID 123456789012," matches, but a run of
    /// thirteen digits does not.
    /// </summary>
    private static readonly Regex TwelveDigits = new(@"(?<!\d)\d{12}(?!\d)", RegexOptions.Compiled);

    /// <summary>12 цифр подряд — вероятный ИИН; требуем подтверждения.</summary>
    public static bool LooksLikeIin(string? text)
        => !string.IsNullOrEmpty(text) && TwelveDigits.IsMatch(text);

    /// <summary>
    /// A token is [[, then 1–80 characters with no brackets or line breaks, then ]]. "[[]]" never
    /// matches, and neither does a token broken across lines.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\[\[[^\[\]\r\n]{1,80}\]\]", RegexOptions.Compiled);

    /// <summary>
    /// [[...]]-токены, которых нет в PlaceholderCatalog и которыми <c>[[___]]</c> не является.
    /// <c>[[___]]</c> — пустое место в шаблоне; любой другой незнакомый токен —
    /// псевдо-плейсхолдер из мусора источника.
    /// </summary>
    public static IReadOnlyList<string> UnknownPlaceholders(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();

        // The set is rebuilt from the catalog on every call, so catalog changes apply at once.
        var known = PlaceholderCatalog.Everything.Select(e => e.Token)
            .ToHashSet(StringComparer.Ordinal);
        known.Add("[[___]]");

        // The comparison is ordinal and case-sensitive, and the first-seen order is kept. Text
        // containing "[[X]]" twice plus "[[___]]" yields ["[[X]]"] if [[X]] is not in the catalog.
        return Placeholder.Matches(text).Select(m => m.Value)
            .Where(v => !known.Contains(v))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Ответ ИИ = шаблон до строки <c>---</c> + отчёт после.</summary>
    public static (string TemplateText, string Report) SplitReport(string? answer)
    {
        if (string.IsNullOrWhiteSpace(answer)) return (string.Empty, string.Empty);

        // Ищем последнюю строку, состоящую только из «---».
        var lines = answer.Replace("\r\n", "\n").Split('\n');
        // The scan runs from the end, so only the last "---" line splits. "A\n---\nB\n---\nR"
        // gives the template "A\n---\nB" and the report "R".
        int sep = -1;
        for (int i = lines.Length - 1; i >= 0; i--)
            if (lines[i].Trim() == "---") { sep = i; break; }

        // With no separator, the whole answer is the template and the report is empty.
        if (sep < 0) return (answer.Trim(), string.Empty);

        // Both parts come back with \n line endings. A separator on the first line gives an empty
        // template.
        string template = string.Join("\n", lines.Take(sep)).Trim();
        string report = string.Join("\n", lines.Skip(sep + 1)).Trim();
        return (template, report);
    }

    /// <summary>Сообщение пользователя по коду отказа.</summary>
    public static string Describe(string error, int used, int limit) => error switch
    {
        "limit_reached" => $"Месячный лимит преобразований исчерпан ({used} из {limit}). " +
                           "Он обновится в начале следующего месяца.",
        "expired"       => "Срок лицензии истёк. Продлите лицензию: Настройки → Лицензия.",
        "revoked"       => "Лицензия отозвана. Обратитесь в поддержку.",
        "unknown_key" or "bound_to_other_computer"
                        => "Лицензия не подходит для этого компьютера. " +
                           "Проверьте её в Настройки → Лицензия.",
        "too_long"      => $"Текст слишком длинный: можно не больше {MaxChars} символов.",
        "bad_request"   => "Вставьте текст шаблона.",
        "too_short"     => "Слишком короткий текст. Вставьте полный текст одного " +
                           "шаблона нотариального документа.",
        "not_template"  => "Это не похоже на текст шаблона. Вставьте текст нотариального " +
                           "документа. Преобразование не засчитано.",
        "ai_unavailable" => "ИИ-помощник сейчас недоступен. Попробуйте позже.",
        "ai_busy" or "too_many_requests"
                        => "ИИ сейчас перегружен. Подождите минуту и повторите.",
        "ai_empty"      => "ИИ не вернул ответ. Повторите запрос.",
        "ai_failed"     => "Не удалось получить ответ от ИИ. Лимит не списан, повторите позже.",
        "network_error" => "Нет связи с сервером. Проверьте интернет и повторите.",
        _               => "Не удалось выполнить запрос. Повторите позже.",
    };
}
