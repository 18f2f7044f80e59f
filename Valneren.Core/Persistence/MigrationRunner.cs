/*
 * Creates the database schema the repositories read and write, and seeds the single settings row
 * and the single licence row (id 1; the licence starts as 'trial' with no grace start, so the first
 * evaluation begins the trial). The schema version is kept in PRAGMA user_version; a database that
 * already has it is left alone, so Run is safe at every start. Everything runs in one transaction.
 */
namespace Valneren.Core.Persistence;

public sealed class MigrationRunner
{
    /// <summary>
    /// The check below uses &gt;=, so a file with a higher user_version is left alone as well. The
    /// script has no IF NOT EXISTS, so raising this number only makes Run re-execute the same
    /// CREATE statements.
    /// </summary>
    private const int SchemaVersion = 1;

    /// <summary>
    /// The CHECK (id = 1) on settings and license limits each table to the one row seeded here.
    /// region_settings.key is the primary key that the repository's ON CONFLICT(key) upsert relies
    /// on. doc_date is indexed for the per-year range queries. With foreign keys on, deleting a
    /// document sets appointments.document_id to null.
    /// </summary>
    private const string Schema = """
        CREATE TABLE clients (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            iin TEXT UNIQUE,
            bin TEXT,
            last_name TEXT NOT NULL DEFAULT '',
            first_name TEXT NOT NULL DEFAULT '',
            middle_name TEXT NOT NULL DEFAULT '',
            full_name_dative TEXT NOT NULL DEFAULT '',
            dob TEXT,
            phone TEXT NOT NULL DEFAULT '',
            email TEXT NOT NULL DEFAULT '',
            address TEXT NOT NULL DEFAULT '',
            notes TEXT NOT NULL DEFAULT '',
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            id_number TEXT NOT NULL DEFAULT '',
            id_issued_by TEXT NOT NULL DEFAULT '',
            id_issued_date TEXT NOT NULL DEFAULT '',
            birth_place TEXT NOT NULL DEFAULT '',
            birth_place_kz TEXT NOT NULL DEFAULT '',
            address_kz TEXT NOT NULL DEFAULT '');

        CREATE TABLE templates (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            set_name TEXT NOT NULL,
            type TEXT NOT NULL,
            file_name TEXT NOT NULL,
            full_path TEXT NOT NULL UNIQUE COLLATE NOCASE,
            placeholders_json TEXT NOT NULL DEFAULT '[]',
            last_scanned_at TEXT NOT NULL);

        CREATE TABLE documents (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            type TEXT NOT NULL DEFAULT '',
            template_id INTEGER REFERENCES templates(id),
            client_id INTEGER REFERENCES clients(id),
            client2_id INTEGER REFERENCES clients(id),
            client3_id INTEGER REFERENCES clients(id),
            client4_id INTEGER REFERENCES clients(id),
            number TEXT NOT NULL DEFAULT '',
            doc_date TEXT NOT NULL,
            amount NUMERIC NOT NULL DEFAULT 0,
            status TEXT NOT NULL DEFAULT 'draft',
            file_path TEXT NOT NULL DEFAULT '',
            rtf_payload BLOB,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            docx_payload BLOB,
            tariff_code TEXT,
            client_names TEXT);
        CREATE INDEX ix_documents_doc_date ON documents(doc_date);

        CREATE TABLE appointments (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            client_id INTEGER REFERENCES clients(id),
            document_id INTEGER REFERENCES documents(id) ON DELETE SET NULL,
            start_at TEXT NOT NULL,
            duration_min INTEGER NOT NULL DEFAULT 30,
            notes TEXT NOT NULL DEFAULT '',
            status TEXT NOT NULL DEFAULT 'planned',
            title TEXT NOT NULL DEFAULT '',
            remind_before_min INTEGER,
            reminded_at TEXT);
        CREATE INDEX ix_appointments_start_at ON appointments(start_at);

        CREATE TABLE tariffs (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            code TEXT NOT NULL,
            region TEXT NOT NULL DEFAULT '',
            name TEXT NOT NULL,
            base_amount NUMERIC NOT NULL DEFAULT 0,
            updated_at TEXT NOT NULL,
            is_custom INTEGER NOT NULL DEFAULT 0,
            UNIQUE (code, region));

        CREATE TABLE settings (
            id INTEGER PRIMARY KEY CHECK (id = 1),
            full_name TEXT NOT NULL DEFAULT '',
            region TEXT NOT NULL DEFAULT '',
            full_name_dative TEXT NOT NULL DEFAULT '',
            full_name_instrumental TEXT NOT NULL DEFAULT '',
            full_name_kz TEXT NOT NULL DEFAULT '',
            full_name_kz_instrumental TEXT NOT NULL DEFAULT '',
            full_name_kz_dative TEXT NOT NULL DEFAULT '',
            license_text_ru TEXT NOT NULL DEFAULT '',
            license_text_kz TEXT NOT NULL DEFAULT '',
            templates_path TEXT NOT NULL DEFAULT '',
            license_path TEXT NOT NULL DEFAULT '',
            hw_id TEXT NOT NULL DEFAULT '',
            language TEXT NOT NULL DEFAULT 'ru',
            backup_path TEXT NOT NULL DEFAULT '',
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL);
        INSERT INTO settings (id, created_at, updated_at)
            VALUES (1, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'), strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));

        CREATE TABLE license (
            id INTEGER PRIMARY KEY CHECK (id = 1),
            status TEXT NOT NULL DEFAULT 'trial',
            grace_started_at TEXT,
            activated_at TEXT,
            expires_at TEXT,
            hw_id TEXT NOT NULL DEFAULT '',
            license_key TEXT NOT NULL DEFAULT '',
            server_payload TEXT,
            server_signature BLOB,
            last_seen_at TEXT,
            last_challenge_at TEXT);
        INSERT INTO license (id) VALUES (1);

        CREATE TABLE region_settings (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL,
            source TEXT NOT NULL DEFAULT 'local',
            updated_at TEXT NOT NULL);

        CREATE TABLE audit_log (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            at TEXT NOT NULL,
            actor TEXT NOT NULL,
            action TEXT NOT NULL,
            entity TEXT NOT NULL,
            entity_id INTEGER,
            payload_json TEXT);
        """;

    /// <summary>
    /// Each connection it opens has foreign keys switched on, so the REFERENCES clauses in the
    /// script are enforced.
    /// </summary>
    private readonly SqliteConnectionFactory _connections;

    public MigrationRunner(SqliteConnectionFactory connections) => _connections = connections;

    public void Run()
    {
        // Run owns this connection and closes it on exit; no unit of work is involved.
        using var connection = _connections.Open();
        // The read happens inside the transaction too. On the early return it is disposed without
        // a commit, which writes nothing.
        using var transaction = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // SQLite reports 0 for a file that has never set user_version, so a new database always
        // takes the create path.
        cmd.CommandText = "PRAGMA user_version";
        // Example: a new file reads 0, 0 < 1, and the script runs. After a successful run it reads
        // 1, and Run returns here.
        if (Convert.ToInt32(cmd.ExecuteScalar()) >= SchemaVersion) return;

        // The version is written in the same transaction, so a failed run leaves it at 0.
        cmd.CommandText = Schema + $"PRAGMA user_version = {SchemaVersion};";
        cmd.ExecuteNonQuery();
        // The tables, the two seeded rows and the new version become visible together.
        transaction.Commit();
    }
}
