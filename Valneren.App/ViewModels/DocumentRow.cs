/*
 * Grid row for a document: the client name is fixed at construction, while number, type and the
 * formatted date are read from Source on each access.
 */
using Valneren.Core.Documents;

namespace Valneren.App.ViewModels;

public sealed class DocumentRow
{
    public Document Source { get; }
    public string Number => Source.Number;
    public string DocDate => DateDisplay.Ru(Source.DocDate);
    public string Type => Source.Type;
    public string ClientName { get; }

    public DocumentRow(Document source, string clientName)
    {
        Source = source;
        ClientName = clientName;
    }
}
