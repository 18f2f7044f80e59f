/*
 * Client persistence contract: get, list, add returning the new id, update and delete.
 */
namespace Valneren.Core.Clients;

public interface IClientRepository
{
    Client Get(long id);
    IReadOnlyList<Client> GetAll();
    long Add(Client client);
    void Update(Client client);
    void Delete(long id);
}
