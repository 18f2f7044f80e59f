/*
 * Records who did what to which entity, optionally with an id and a JSON payload.
 */
namespace Valneren.Core.Licensing;

/// <summary>
/// Журнал действий с данными (audit_log).
/// </summary>
public interface IAuditLog
{
    void Write(string actor, string action, string entity, long? entityId = null, string? payloadJson = null);
}
