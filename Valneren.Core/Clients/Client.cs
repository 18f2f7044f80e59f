/*
 * Immutable client row as the repository reads and writes it, one property per column, with the
 * six trailing fields defaulting to empty strings.
 */
namespace Valneren.Core.Clients;

public sealed record Client(
    long Id,
    // ИИН — физлицо; БИН — юрлицо.
    string Iin,
    string Bin,
    string LastName,
    string FirstName,
    string MiddleName,
    string FullNameDative,
    string Dob,
    string Phone,
    string Email,
    string Address,
    string Notes,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    // Удостоверение личности: номер, кем и когда выдано.
    string IdNumber = "",
    string IdIssuedBy = "",
    string IdIssuedDate = "",
    // Место рождения: рус./каз.
    string BirthPlace = "",
    string BirthPlaceKz = "",
    // Адрес на каз.
    string AddressKz = "")
{
    /// <summary>
    /// Joins only the non-blank name parts with single spaces, so a missing middle name leaves no
    /// double space.
    /// </summary>
    public string DisplayName => string.Join(' ',
        new[] { LastName, FirstName, MiddleName }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
