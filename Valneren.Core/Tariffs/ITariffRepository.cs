/*
 * Tariffs have a single Upsert that returns a long, instead of separate add and update methods.
 */
namespace Valneren.Core.Tariffs;

/// <summary>
/// Доступ к таблице <c>tariffs</c>.
/// </summary>
public interface ITariffRepository
{
    Tariff Get(long id);
    IReadOnlyList<Tariff> GetAll();
    long Upsert(Tariff tariff);
    void Delete(long id);
}
