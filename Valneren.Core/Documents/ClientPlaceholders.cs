/*
 * Adds the per-field keys of one client slot (1-4) to a document value map: IIN, name in the
 * dative, birth date, phone, e-mail, address (RU and KZ), ID card number, issuer and issue date,
 * birth place (RU and KZ). Blank fields add nothing, and a null client adds nothing at all. The key
 * names come from PlaceholderCatalog. Dates stored as yyyy-MM-dd are written as dd.MM.yyyy; a
 * value that does not parse as a date is written as stored. [[КЛИЕНТn]] itself is set by
 * DocumentValueMap and is never touched here.
 */
using System.Globalization;
using Valneren.Core.Clients;

namespace Valneren.Core.Documents;

/// <summary>Плейсхолдеры полей клиента одного слота: [[КЛИЕНТn_…]].</summary>
public static class ClientPlaceholders
{
    public static void Fill(IDictionary<string, string> map, int slot, Client? client)
    {
        if (client is null) return;

        void add(string field, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) map[PlaceholderCatalog.ClientKey(slot, field)] = value.Trim();
        }

        add(PlaceholderCatalog.Iin, client.Iin);
        add(PlaceholderCatalog.NameDative, client.FullNameDative);
        add(PlaceholderCatalog.BirthDate, Date(client.Dob));
        add(PlaceholderCatalog.Phone, client.Phone);
        add(PlaceholderCatalog.Email, client.Email);
        add(PlaceholderCatalog.Address, client.Address);
        add(PlaceholderCatalog.AddressKz, client.AddressKz);
        add(PlaceholderCatalog.IdNumber, client.IdNumber);
        add(PlaceholderCatalog.IdIssuedBy, client.IdIssuedBy);
        add(PlaceholderCatalog.IdIssuedDate, Date(client.IdIssuedDate));
        add(PlaceholderCatalog.BirthPlace, client.BirthPlace);
        add(PlaceholderCatalog.BirthPlaceKz, client.BirthPlaceKz);
    }

    /// <summary>"1976-03-05" → "05.03.1976", как [[ДАТА]].</summary>
    private static string Date(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : iso;
}
