/*
 * Document persistence contract; Add returns the new id, and Get and GetAll read stored documents.
 */
namespace Valneren.Core.Documents;

/// <summary>
/// Доступ к таблице <c>documents</c>.
/// </summary>
public interface IDocumentRepository
{
    Document Get(long id);
    IReadOnlyList<Document> GetAll();
    long Add(Document document);
    void Update(Document document);
    void Delete(long id);
}
