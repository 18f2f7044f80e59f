/*
 * Pure checks for client input: the IIN checksum and its embedded birth date, phone normalization,
 * e-mail shape and date sanity. Validate combines them into a list of Russian messages and skips
 * blank fields. It takes today's date as an argument, so the result depends only on its inputs.
 */
using System.Globalization;
using System.Net.Mail;

namespace Valneren.Core.Clients;

/// <summary>
/// Stateless validation of the client fields.
/// </summary>
public static class ClientValidation
{
    /// <summary>
    /// Weights for the first checksum pass; Weights2 is used only when the first pass leaves a
    /// remainder of 10.
    /// </summary>
    private static readonly int[] Weights1 = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    private static readonly int[] Weights2 = [3, 4, 5, 6, 7, 8, 9, 10, 11, 1, 2];

    /// <summary>
    /// The standard ИИН modulo-11 check with the official weight fallback. Wrong-length or
    /// non-digit input is invalid, never an error (validation must not throw).
    /// </summary>
    public static bool IsValidIin(string? iin)
    {
        if (iin is null || iin.Length != 12 || !iin.All(char.IsAsciiDigit))
            return false;

        // Example: a weighted sum of 40 over the first eleven digits gives 40 % 11 = 7, so the
        // twelfth digit must be 7.
        var check = Checksum(iin, Weights1);
        if (check == 10)
            check = Checksum(iin, Weights2);

        // A remainder of 10 after both passes cannot match any single digit, so that IIN is
        // rejected.
        return check != 10 && check == iin[11] - '0';
    }

    private static int Checksum(string iin, int[] weights)
    {
        var sum = 0;
        for (var i = 0; i < 11; i++)
            sum += (iin[i] - '0') * weights[i];

        return sum % 11;
    }

    /// <summary>
    /// The birth date an ИИН encodes: digits 0-5 are YYMMDD, digit 6 is the century
    /// (1/2 = 18xx, 3/4 = 19xx, 5/6 = 20xx). Null for anything that does not decode — the
    /// caller checks <see cref="IsValidIin"/> first, this only answers what the prefix says.
    /// </summary>
    public static DateTime? BirthDateFromIin(string? iin)
    {
        if (iin is null || iin.Length != 12 || !iin.All(char.IsAsciiDigit))
            return null;

        // Example: a prefix of 900101 with a 3 in position 6 gives year 1900 + 90, month 1, day 1.
        var century = iin[6] switch
        {
            '1' or '2' => 1800,
            '3' or '4' => 1900,
            '5' or '6' => 2000,
            _ => -1
        };
        if (century < 0)
            return null;

        var year = century + int.Parse(iin[..2], CultureInfo.InvariantCulture);
        var month = int.Parse(iin.Substring(2, 2), CultureInfo.InvariantCulture);
        var day = int.Parse(iin.Substring(4, 2), CultureInfo.InvariantCulture);

        // Checking the day against DaysInMonth keeps the DateTime constructor from throwing on
        // inputs such as day 30 of month 2.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return null;

        return new DateTime(year, month, day);
    }

    /// <summary>
    /// Canonical Kazakhstan form: "+7 XXX XXX XX XX". Ten digits get a leading 7; anything
    /// that does not end up as 11 digits starting with 7 or 8 gives null.
    /// </summary>
    public static string? NormalizePhone(string? phone)
    {
        // Every non-digit is dropped first, so spaces, brackets, dashes and a plus sign all pass;
        // null counts as empty.
        var digits = new string((phone ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        // A ten-digit input always gains a leading 7 and therefore always passes the next check.
        if (digits.Length == 10)
            digits = "7" + digits;

        if (digits.Length != 11 || !(digits[0] == '7' || digits[0] == '8'))
            return null;

        // The leading 7 or 8 is discarded and +7 is written instead. For example, 8 (701)
        // 234-56-78 gives 87012345678 and prints as +7 701 234 56 78.
        var local = digits[1..];

        return $"+7 {local[..3]} {local[3..6]} {local[6..8]} {local[8..10]}";
    }

    public static bool IsValidEmail(string email)
    {
        email = (email ?? string.Empty).Trim();
        if (email.Length == 0 || email.Contains(' '))
            return false;

        // Comparing the parsed address with the trimmed input rejects anything beyond a bare
        // address, such as a display name. The host must also contain a dot, so user@localhost
        // fails.
        return MailAddress.TryCreate(email, out var parsed)
            && parsed.Address == email
            && parsed.Host.Contains('.');
    }

    /// <summary>
    /// Per-field messages, empty when everything checks out. Dates are `yyyy-MM-dd`;
    /// anything else reads as "not set".
    /// </summary>
    public static IReadOnlyList<string> Validate(string iin, string dob, string phone, string email,
        string idIssuedDate, DateTime today)
    {
        var problems = new List<string>();
        var birthDate = Parse(dob);
        var issuedDate = Parse(idIssuedDate);

        if (!string.IsNullOrWhiteSpace(iin))
        {
            if (!IsValidIin(iin.Trim()))
            {
                problems.Add("ИИН: нужно 12 цифр, и контрольная цифра не сходится — проверьте опечатку.");
            }
            else if (birthDate.HasValue)
            {
                // The IIN and the birth date are compared only when the IIN is valid and the birth
                // date parsed; an unknown century digit gives null and no message.
                var fromIin = BirthDateFromIin(iin.Trim());
                if (fromIin.HasValue && fromIin.Value != birthDate.Value)
                    problems.Add(
                        $"ИИН не совпадает с датой рождения: по ИИН — {fromIin.Value:dd.MM.yyyy}.");
            }
        }

        if (!string.IsNullOrWhiteSpace(phone) && NormalizePhone(phone) is null)
            problems.Add("Телефон: нужен казахстанский номер из 11 цифр, например +7 701 234 56 78 или 8 701 234 56 78.");

        if (!string.IsNullOrWhiteSpace(email) && !IsValidEmail(email))
            problems.Add("Почта: нужен адрес вида name@mail.kz.");

        if (birthDate.HasValue)
        {
            // The future check and the pre-1900 check are exclusive branches, so at most one
            // birth-date message is added.
            if (birthDate.Value > today)
                problems.Add("Дата рождения в будущем.");
            else if (birthDate.Value.Year < 1900)
                problems.Add("Дата рождения раньше 1900 года.");
        }

        if (issuedDate.HasValue)
        {
            // The issued-before-birth check needs both dates and is skipped when the issue date is
            // already in the future.
            if (issuedDate.Value > today)
                problems.Add("Дата выдачи удостоверения в будущем.");
            else if (birthDate.HasValue && issuedDate.Value < birthDate.Value)
                problems.Add("Удостоверение выдано раньше даты рождения.");
        }

        return problems;
    }

    /// <summary>
    /// Only the exact pattern parses, so a one-digit month or a dotted form returns null.
    /// </summary>
    private static DateTime? Parse(string value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
}
