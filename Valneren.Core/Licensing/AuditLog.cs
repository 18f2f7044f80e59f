/*
 * Writes one row to audit_log per call: UTC time, who, what, which entity, and optionally the
 * entity's id and a JSON payload. It uses the unit of work's connection and transaction.
 */
using Valneren.Core.Persistence;

namespace Valneren.Core.Licensing;

public sealed class AuditLog : IAuditLog
{
    private readonly IUnitOfWork _uow;

    public AuditLog(IUnitOfWork uow) => _uow = uow;

    public void Write(string actor, string action, string entity, long? entityId = null, string? payloadJson = null)
    {
        using var cmd = _uow.Connection.CreateCommand();
        cmd.Transaction = _uow.Transaction;
        cmd.CommandText = """
            INSERT INTO audit_log (at, actor, action, entity, entity_id, payload_json)
            VALUES ($at, $actor, $action, $entity, $entity_id, $payload_json)
            """;
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$actor", actor);
        cmd.Parameters.AddWithValue("$action", action);
        cmd.Parameters.AddWithValue("$entity", entity);
        cmd.Parameters.AddWithValue("$entity_id", (object?)entityId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$payload_json", (object?)payloadJson ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
