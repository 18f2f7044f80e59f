using Valneren.Core.Clients;
using Valneren.Core.Settings;

namespace Valneren.Core.Documents;

/// <summary>
/// Полный контекст документа для <see cref="DocumentValueMap.Build"/>.
/// Клиенты опциональны: пустой слот — null.
/// </summary>
public sealed record DocumentContext(
    Client? Client1,
    Client? Client2,
    Client? Client3,
    Client? Client4,
    AppSettings Settings,
    DateTime DocDate,
    string RegistryNumber,
    long Amount,
    string LocationRu = "",
    string LocationKz = "",
    string JusticeRu = "",
    string JusticeKz = "");
