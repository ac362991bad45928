/*
 * Keeps an offline SQLite database of file hashes with verdicts and answers whether a given hash
 * is known malicious, known software, suspicious or unknown. It accepts two table layouts, found
 * by DetectSchema: its own hash_reputation table, or an NSRL METADATA table keyed by sha256.
 * Validate reports the health and record counts of a database file. OpenLookup returns a
 * LookupSession that keeps one read-only connection and one reusable command open for many
 * lookups. ImportToSqlite builds the hash_reputation table from a CSV or plain hash list, while
 * ImportSqlDump replays an SQL dump and then indexes METADATA so LookupSession's UPPER(sha256)
 * query can use that index.
 */
using Microsoft.Data.Sqlite;
using SysSignInspectorPro.Models;
using System.Diagnostics;
using System.IO;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Local, offline SHA256/SHA1/MD5 reputation database (SQLite).
/// Supports two schemas (auto-detected):
///   1) Our own "hash_reputation" table (imported from a hash list or CSV),
///   2) A "METADATA" table (NIST NSRL — known-software baseline), e.g. converted from an SQL dump.
/// </summary>
public sealed class HashReputationService
{
    public const string MissingDbWarning =
        "Hash not found in the local database does not mean the file is safe.";

    // Database folder next to app executable: ./database/
    public static string DefaultDbFolder { get; } =
        Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)
                     ?? AppContext.BaseDirectory, "database");
    /// <summary>
    /// When Environment.ProcessPath is null the folder falls back to AppContext.BaseDirectory, so
    /// this path is always under a folder named database.
    /// </summary>
    public static string DefaultDbPath { get; } =
        Path.Combine(DefaultDbFolder, "hash_reputation.db");

    // Old location in the settings data folder (auto-migrated on startup)
    public static string LegacyDbPath { get; } =
        Path.Combine(SettingsService.DataFolder, "hash_reputation.db");

    /// <summary>
    /// Returns DefaultDbPath whether or not the folder creation or migration succeeded, because any
    /// exception is swallowed.
    /// </summary>
    public static string EnsureDefaultDbLocation()
    {
        try
        {
            // The legacy file is moved only when no database exists at the new path, so an
            // existing database there is never overwritten.
            Directory.CreateDirectory(DefaultDbFolder);
            // Migration from previous version (database in the settings data folder)
            if (File.Exists(LegacyDbPath) && !File.Exists(DefaultDbPath))
                File.Move(LegacyDbPath, DefaultDbPath);
        }
        catch { }
        return DefaultDbPath;
    }
    /// <summary>
    /// hash is the primary key, so one hash has at most one row, and ImportToSqlite's INSERT OR
    /// IGNORE keeps the first verdict seen for it.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS hash_reputation (
            hash TEXT PRIMARY KEY,
            hash_type TEXT NOT NULL,
            verdict TEXT NOT NULL,
            source TEXT,
            malware_family TEXT,
            first_seen TEXT,
            last_updated TEXT,
            notes TEXT
        );
        """;

    public enum SchemaKind { Unknown, Internal, Nsrl }

    /// <summary>
    /// hash_reputation is tested first, so a file that has both tables is treated as Internal and
    /// its METADATA table is ignored.
    /// </summary>
    private static SchemaKind DetectSchema(SqliteConnection conn)
    {
        if (TableOrViewExists(conn, "hash_reputation")) return SchemaKind.Internal;
        if (TableOrViewExists(conn, "METADATA")) return SchemaKind.Nsrl;
        return SchemaKind.Unknown;
    }

    private static bool TableOrViewExists(SqliteConnection conn, string name)
    {
        using var cmd = conn.CreateCommand();
        // The name is compared in lower case, so a table named "metadata" or "Hash_Reputation"
        // also counts as present.
        cmd.CommandText =
            "SELECT count(*) FROM sqlite_master WHERE type IN ('table','view') AND lower(name)=lower(@n);";
        var p = cmd.CreateParameter(); p.ParameterName = "@n"; p.Value = name; cmd.Parameters.Add(p);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Health is one of "Missing", "Healthy", "Outdated" or "Invalid". Ok stays true for an empty
    /// but well-formed database, which is reported as "Outdated".
    /// </summary>
    public sealed record DbValidation(
        bool Ok, string Health, long Records, long Malicious, long KnownSoftware,
        string DbType, string Message);

    /// <summary>
    /// For NSRL hits Lookup puts the matched file name into LastUpdated and "-" into MalwareFamily,
    /// since METADATA has no verdict columns.
    /// </summary>
    public sealed record HashHit(HashVerdict Verdict, string Source, string MalwareFamily, string LastUpdated);

    /// <summary>Health check: schema detection + counts.</summary>
    public DbValidation Validate(string path)
    {
        // A missing path is reported before any connection is opened, so no empty database file is
        // created by this check.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new(false, "Missing", 0, 0, 0, "-",
                "Selected hash database not found. Please choose another database.");
        try
        {
            using var conn = OpenReadOnly(path);
            var kind = DetectSchema(conn);

            // For NSRL every row counts as known software, so Records and KnownSoftware both equal
            // the METADATA row count and Malicious is 0.
            if (kind == SchemaKind.Nsrl)
            {
                long total = Scalar(conn, "SELECT count(*) FROM METADATA;");
                return total > 0
                    ? new(true, "Healthy", total, 0, total, "SQLite (NSRL)",
                        $"NSRL database is valid. {total:N0} known-software hash(es).")
                    : new(true, "Outdated", 0, 0, 0, "SQLite (NSRL)",
                        "NSRL database is valid but empty.");
            }
            // Reached only when DetectSchema found neither table; the Internal case continues
            // below.
            if (kind != SchemaKind.Internal)
                return new(false, "Invalid", 0, 0, 0, "SQLite",
                    "Unrecognized database. Expected our 'hash_reputation' table or an NSRL 'METADATA' table.");

            // schema check (our table)
            var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(hash_reputation);";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) cols.Add(rd.GetString(1));
            }
            // Only these three columns are required. source, malware_family and last_updated may
            // be absent here, although LookupSession's query selects them and would then fail.
            foreach (var need in new[] { "hash", "hash_type", "verdict" })
                if (!cols.Contains(need))
                    return new(false, "Invalid", 0, 0, 0, "SQLite",
                        $"The database is missing the required '{need}' column.");

            long records = Scalar(conn, "SELECT count(*) FROM hash_reputation;");
            // This counts any verdict containing "malic" in any case, for example "Malicious" or
            // "known_malicious". The next count only matches the four exact lower-case values.
            long malicious = Scalar(conn, "SELECT count(*) FROM hash_reputation WHERE lower(verdict) LIKE '%malic%';");
            long known = Scalar(conn, "SELECT count(*) FROM hash_reputation WHERE lower(verdict) IN ('known_software','clean','software','known');");

            if (records == 0)
                return new(true, "Outdated", 0, 0, 0, "SQLite",
                    "Database is valid but contains no hash records. Import a hash list.");
            return new(true, "Healthy", records, malicious, known, "SQLite",
                $"Database is valid. {records:N0} record(s).");
        }
        catch (Exception ex)
        {
            return new(false, "Invalid", 0, 0, 0, "-",
                "Could not open the database: " + ex.Message);
        }
    }

    /// <summary>Opens a lookup session on the given database, or null if it is missing or unrecognized.</summary>
    public LookupSession? OpenLookup(string path)
    {
        // Returns null rather than throwing in every failure case, so callers only have to test
        // for null.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        SqliteConnection? conn = null;
        try
        {
            conn = OpenReadOnly(path);
            var kind = DetectSchema(conn);
            if (kind == SchemaKind.Unknown)
            {
                conn.Dispose();
                return null;
            }
            // The session takes ownership of the open connection and closes it in its own Dispose.
            return new LookupSession(conn, kind);
        }
        catch
        {
            // A file that is not a database fails on its first query; its connection is closed too.
            conn?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// A held-open, prepared lookup against the selected database. Lets the scanner
    /// check thousands of hashes without reopening the file per file.
    /// </summary>
    public sealed class LookupSession : IDisposable
    {
        /// <summary>
        /// These fields hold one connection, one command and one parameter for the session's whole
        /// life. Each Lookup overwrites _param.Value, so calls on one session must not overlap.
        /// </summary>
        private readonly SqliteConnection _conn;
        private readonly SqliteCommand _cmd;
        private readonly SqliteParameter _param;
        private readonly SchemaKind _kind;

        internal LookupSession(SqliteConnection conn, SchemaKind kind)
        {
            _conn = conn; _kind = kind;
            _cmd = conn.CreateCommand();
            // The NSRL query compares UPPER(sha256), the same expression as the idx_md_sha256u
            // index that ImportSqlDump creates. The internal query compares the stored text
            // exactly.
            _cmd.CommandText = kind == SchemaKind.Nsrl
                ? "SELECT file_name FROM METADATA WHERE UPPER(sha256) = @h LIMIT 1;"
                : "SELECT verdict, source, malware_family, last_updated FROM hash_reputation WHERE hash = @h LIMIT 1;";
            _param = _cmd.CreateParameter(); _param.ParameterName = "@h";
            _cmd.Parameters.Add(_param);
        }

        public HashHit? Lookup(string sha256)
        {
            if (string.IsNullOrEmpty(sha256)) return null;
            if (_kind == SchemaKind.Nsrl)
            {
                // NSRL input is upper-cased to match UPPER(sha256). For example "ab12…" becomes
                // "AB12…" and matches a stored "ab12…" or "AB12…".
                _param.Value = sha256.ToUpperInvariant();
                using var rd = _cmd.ExecuteReader();
                if (!rd.Read()) return null;
                string name = rd.IsDBNull(0) ? "-" : rd.GetString(0);
                return new HashHit(HashVerdict.KnownSoftware, "NSRL", "-", OrDash(name));
            }
            // The internal table is matched exactly, and ImportToSqlite stores hashes lower-cased,
            // so the lookup value is lower-cased the same way.
            _param.Value = sha256.ToLowerInvariant();
            using var r = _cmd.ExecuteReader();
            if (!r.Read()) return null;
            // A NULL verdict becomes "", which MapVerdict maps to Unknown. A NULL source, family
            // or date becomes "-".
            string verdict = r.IsDBNull(0) ? "" : r.GetString(0);
            string source = r.IsDBNull(1) ? "-" : r.GetString(1);
            string family = r.IsDBNull(2) ? "-" : r.GetString(2);
            string updated = r.IsDBNull(3) ? "-" : r.GetString(3);
            return new HashHit(MapVerdict(verdict), OrDash(source), OrDash(family), OrDash(updated));
        }

        /// <summary>
        /// The command is disposed before the connection that owns it.
        /// </summary>
        public void Dispose() { _cmd.Dispose(); _conn.Dispose(); }
        private static string OrDash(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s;
    }

    /// <summary>
    /// The checks run in order. "malic" is tested first, so "Malicious " becomes "malicious" and
    /// gives KnownMalicious, while "Suspicious" falls through to the third test. Any other text,
    /// including an empty string, gives Unknown.
    /// </summary>
    private static HashVerdict MapVerdict(string verdict)
    {
        var v = verdict.Trim().ToLowerInvariant();
        if (v.Contains("malic") || v is "bad" or "mal") return HashVerdict.KnownMalicious;
        if (v is "known_software" or "clean" or "software" or "known" or "good" or "trusted") return HashVerdict.KnownSoftware;
        if (v.Contains("suspic")) return HashVerdict.Suspicious;
        return HashVerdict.Unknown;
    }

    /// <summary>
    /// Creates/converts an SQLite database from an NSRL-style SQL dump.
    /// Executes the schema file (if provided) then the data file statement by statement
    /// (the .sql is raw data sentences like INSERT INTO "METADATA" VALUES(...)). Leading "--" comment
    /// lines are removed from each statement; transaction-control, PRAGMA and comment-only statements
    /// are skipped. Reports progress as percent (0-100) + executed count.
    /// </summary>
    public ImportResult ImportSqlDump(
        string? schemaSqlPath, string dataSqlPath, string destDbPath,
        Action<string> log, Action<double, long> onProgress, CancellationToken token)
    {
        // Every exception, including one thrown during the final count, ends in a failed
        // ImportResult with zero counts.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destDbPath)!);

            using var conn = new SqliteConnection($"Data Source={destDbPath}");
            conn.Open();
            // Fast import pragmas (safe here, we're building a new file)
            Exec(conn, "PRAGMA journal_mode=OFF; PRAGMA synchronous=OFF; PRAGMA temp_store=MEMORY; PRAGMA foreign_keys=OFF;");

            // These totals are shared by the schema run and the data run through ref parameters,
            // so executed covers both files.
            long executed = 0, failed = 0;

            if (!string.IsNullOrEmpty(schemaSqlPath) && File.Exists(schemaSqlPath))
            {
                log("Applying schema: " + Path.GetFileName(schemaSqlPath) + " ...");
                ExecuteSqlStatements(conn, schemaSqlPath, null, token, ref executed, ref failed);
            }

            log("Loading data: " + Path.GetFileName(dataSqlPath) + " (large NSRL dumps can take several minutes)...");
            ExecuteSqlStatements(conn, dataSqlPath, onProgress, token, ref executed, ref failed);

            // A cancelled import still keeps the statements committed before the break, because
            // ExecuteSqlStatements commits on exit.
            if (token.IsCancellationRequested)
                return new ImportResult(false, executed, failed, "Import cancelled by user. The partial database can be deleted.");

            // Build lookup index after bulk insert (much faster than index per-row)
            if (TableOrViewExists(conn, "METADATA"))
            {
                log("Building hash index (UPPER(sha256)) - this can take a moment on large databases...");
                // Progress reaches 99.9 here because ExecuteSqlStatements caps its own reports at
                // 99, leaving room to show the index build.
                onProgress(99.9, executed);
                // A failed index build is only logged. The import still succeeds, and lookups then
                // run without the index.
                try { Exec(conn, "CREATE INDEX IF NOT EXISTS idx_md_sha256u ON METADATA(UPPER(sha256));"); }
                catch (Exception ixEx) { log("Index build warning: " + ixEx.Message); }
            }

            // METADATA takes precedence; if neither table exists, count is 0 and the result is
            // still reported as success.
            long count = TableOrViewExists(conn, "METADATA")
                       ? Scalar(conn, "SELECT count(*) FROM METADATA;")
                       : (TableOrViewExists(conn, "hash_reputation")
                           ? Scalar(conn, "SELECT count(*) FROM hash_reputation;") : 0);
            onProgress(100, executed);
            // Imported carries the table's row count, not the number of statements run, and
            // Skipped carries the count of statements that threw.
            return new ImportResult(true, count, failed,
                $"Conversion finished. {count:N0} record(s), {executed:N0} statement(s) executed" +
                (failed > 0 ? $", {failed:N0} skipped." : "."));
        }
        catch (Exception ex)
        {
            return new ImportResult(false, 0, 0, "SQL import failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the file line by line and cuts it into statements at each unquoted ';'. Statements run
    /// inside transactions that are committed in batches, and progress is reported from the stream
    /// position.
    /// </summary>
    private static void ExecuteSqlStatements(SqliteConnection conn, string path,
        Action<double, long>? onProgress, CancellationToken token, ref long executed, ref long failed)
    {
        long fileSize = 0;
        try { fileSize = new FileInfo(path).Length; } catch { }

        // tx and cmd are plain variables, not using declarations, because tx is replaced at each
        // batch commit; the finally block disposes whichever is current.
        var tx = conn.BeginTransaction();
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        // Statement splitter: tracks single quotes so ';' inside string literals won't split statements.
        var sb = new System.Text.StringBuilder(4096);
        bool inQuote = false;
        // Counts only statements that actually executed since the last commit, since RunStatement
        // returns false for skipped or failed ones.
        long pending = 0;
        const long commitEvery = 100_000;

        var sw = Stopwatch.StartNew();
        // Starting at -1000 makes the first check pass at once, because 0 - (-1000) ≥ 200, so a
        // report is sent on the first line.
        long lastReport = -1000; // report at most every 200 ms

        try
        {
            using var reader = new StreamReader(path);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A cancelled loop stops only at a line boundary, so a statement that is half read
                // at that point stays in sb.
                if (token.IsCancellationRequested) break;

                for (int i = 0; i < line.Length; i++)
                {
                    char ch = line[i];
                    if (ch == '\'')
                    {
                        sb.Append(ch);
                        // Inside a literal, a doubled quote '' is kept as one escaped quote and
                        // the literal stays open. For example 'it''s;x' is one literal and its ';'
                        // does not split the statement.
                        if (inQuote && i + 1 < line.Length && line[i + 1] == '\'')
                        {
                            sb.Append('\''); i++; // escaped quote
                        }
                        else inQuote = !inQuote;
                    }
                    else if (ch == ';' && !inQuote)
                    {
                        if (RunStatement(cmd, sb.ToString(), ref executed, ref failed))
                            pending++;
                        sb.Clear();
                    }
                    else sb.Append(ch);
                }
                // The newline is kept so that multi-line statements stay intact and RunStatement
                // can strip leading "--" lines by searching for '\n'.
                sb.Append('\n');

                // The check runs once per line, so a long line holding many statements can push a
                // batch above 100,000 before it is committed.
                if (pending >= commitEvery)
                {
                    tx.Commit(); tx.Dispose();
                    tx = conn.BeginTransaction();
                    cmd.Transaction = tx;
                    pending = 0;
                }

                if (onProgress != null && (sw.ElapsedMilliseconds - lastReport) >= 200)
                {
                    lastReport = sw.ElapsedMilliseconds;
                    long pos = 0;
                    try { pos = reader.BaseStream.Position; } catch { }
                    // The percentage is capped at 99. For example, position 50 MB of a 200 MB file
                    // gives 25.0. An unknown size gives 0.
                    double pct = fileSize > 0 ? Math.Min(99.0, pos * 100.0 / fileSize) : 0;
                    onProgress(pct, executed);
                }
            }

            // Trailing statement without terminator
            if (sb.ToString().Trim().Length > 0)
                RunStatement(cmd, sb.ToString(), ref executed, ref failed);

            // Commits the last batch, including when cancellation ended the loop early.
            tx.Commit();
        }
        finally
        {
            cmd.Dispose();
            tx.Dispose();
        }
    }

    /// <summary>
    /// Returns true only when the statement executed. Statements that are empty, skipped or failing
    /// return false and do not add to the caller's pending count.
    /// </summary>
    private static bool RunStatement(SqliteCommand cmd, string statement, ref long executed, ref long failed)
    {
        string s = statement.Trim();
        // The split is on ';' only, so "-- comment" lines before a statement are glued to it:
        // remove them first, so the statement itself still runs.
        while (s.StartsWith("--"))
        {
            int nl = s.IndexOf('\n');
            s = nl < 0 ? "" : s[(nl + 1)..].TrimStart();
        }
        // A statement made only of "--" lines becomes empty here and is dropped without counting
        // as failed.
        if (s.Length == 0) return false;

        // Skip transaction-control and PRAGMA statements (a comment-only one is empty by now)
        string upper = s.TrimStart().ToUpperInvariant();
        if (upper.StartsWith("BEGIN") || upper.StartsWith("COMMIT") || upper.StartsWith("END") ||
            upper.StartsWith("PRAGMA")) return false;

        try
        {
            cmd.CommandText = s;
            cmd.ExecuteNonQuery();
            executed++;
            return true;
        }
        catch
        {
            // A throwing statement is counted and swallowed, so one bad row does not stop the rest
            // of the dump.
            failed++;
            return false;
        }
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The meaning of Imported depends on the importer: new rows inserted for ImportToSqlite, table
    /// row count for ImportSqlDump.
    /// </summary>
    public sealed record ImportResult(bool Ok, long Imported, long Skipped, string Message);

    public ImportResult ImportToSqlite(string sourcePath, string destDbPath, string defaultVerdict)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destDbPath)!);

            using var conn = new SqliteConnection($"Data Source={destDbPath}");
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = Schema;
                cmd.ExecuteNonQuery();
            }

            long imported = 0, skipped = 0;
            // The whole file is inserted in one transaction; an exception before Commit returns a
            // failed result with zero counts.
            using var tx = conn.BeginTransaction();
            using var ins = conn.CreateCommand();
            // OR IGNORE makes a duplicate hash return 0 affected rows, so it adds nothing to
            // imported and is not counted as skipped either.
            ins.CommandText = """
                INSERT OR IGNORE INTO hash_reputation
                    (hash, hash_type, verdict, source, malware_family, first_seen, last_updated, notes)
                VALUES (@hash, @type, @verdict, @source, @family, @first, @last, @notes);
                """;
            var pHash = AddParam(ins, "@hash");
            var pType = AddParam(ins, "@type");
            var pVerdict = AddParam(ins, "@verdict");
            var pSource = AddParam(ins, "@source");
            var pFamily = AddParam(ins, "@family");
            var pFirst = AddParam(ins, "@first");
            var pLast = AddParam(ins, "@last");
            var pNotes = AddParam(ins, "@notes");

            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            bool isCsv = ext == ".csv";

            // Three states: null means the first data line has not been examined yet; an empty map
            // means token-scan mode; a non-empty map means column mode.
            Dictionary<string, int>? colIndex = null; // dynamic column map (null = header not read yet)

            foreach (var raw in File.ReadLines(sourcePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//")) continue;

                // Only the first non-blank, non-comment line of a CSV is tested as a header. If
                // none of its cells names a hash column, it is processed again below as data.
                if (isCsv && colIndex == null)
                {
                    string[] headerCells = SplitCsv(line);
                    if (headerCells.Any(c => LooksLikeHashColumn(c)))
                    {
                        colIndex = BuildColumnMap(headerCells);
                        continue; // header consumed
                    }
                    // An empty map makes the condition below false, so this CSV is read with
                    // FirstHashToken like a plain list.
                    colIndex = new Dictionary<string, int>(); // no recognizable header -> token scan fallback
                }

                string hash;
                // Fields the source does not supply keep these defaults: the caller's verdict and
                // today's date as last_updated.
                string verdict = defaultVerdict, source = "", family = "", firstSeen = "", lastUpdated = today, notes = "";

                // A CSV whose header has no hash column mapped still reaches this branch, gets ""
                // for hash, and has every data line counted as skipped.
                if (isCsv && colIndex != null && colIndex.Count > 0)
                {
                    var cols = SplitCsv(line);
                    hash = Col(cols, colIndex, "hash");
                    if (string.IsNullOrEmpty(hash)) { skipped++; continue; }
                    verdict = Or(Col(cols, colIndex, "verdict"), defaultVerdict);
                    source = Col(cols, colIndex, "source");
                    family = Col(cols, colIndex, "family");
                    firstSeen = Col(cols, colIndex, "first_seen");
                    lastUpdated = Or(Col(cols, colIndex, "last_updated"), today);
                    notes = Col(cols, colIndex, "notes");
                }
                else
                {
                    hash = FirstHashToken(line); // plain text hash list, fixed layout fallback
                    if (string.IsNullOrEmpty(hash)) { skipped++; continue; }
                }

                // Hashes are stored in lower case, which is what LookupSession's exact match for
                // the internal table expects.
                hash = hash.Trim().ToLowerInvariant();
                // The type comes only from length: 64 gives "sha256", 40 gives "sha1", 32 gives
                // "md5". Any other length is skipped.
                string? type = HashTypeForLength(hash.Length);
                if (type is null) { skipped++; continue; }

                pHash.Value = hash;
                pType.Value = type;
                pVerdict.Value = verdict;
                pSource.Value = NullIfEmpty(source);
                pFamily.Value = NullIfEmpty(family);
                pFirst.Value = NullIfEmpty(firstSeen);
                pLast.Value = NullIfEmpty(lastUpdated);
                pNotes.Value = NullIfEmpty(notes);
                // ExecuteNonQuery returns 1 for an inserted row and 0 for an ignored duplicate.
                imported += ins.ExecuteNonQuery();
            }
            tx.Commit();
            return new ImportResult(true, imported, skipped,
                $"Imported {imported:N0} hash(es) into the local database ({skipped:N0} line(s) skipped).");
        }
        catch (Exception ex)
        {
            return new ImportResult(false, 0, 0, "Import failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Read-only mode keeps Validate and lookups from altering the file.
    /// </summary>
    private static SqliteConnection OpenReadOnly(string path)
    {
        var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Cache=Shared");
        conn.Open();
        return conn;
    }

    private static long Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static SqliteParameter AddParam(SqliteCommand cmd, string name)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        cmd.Parameters.Add(p);
        return p;
    }

    /// <summary>
    /// Blank text becomes DBNull, so the column is stored as NULL, and Lookup later shows it as
    /// "-".
    /// </summary>
    private static object NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();
    private static string Or(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;

    private static string? HashTypeForLength(int len) => len switch
    {
        64 => "sha256", 40 => "sha1", 32 => "md5", _ => null
    };

    /// <summary>
    /// Uri.IsHexDigit accepts 0-9, a-f and A-F, so mixed-case hashes pass and are lower-cased
    /// later.
    /// </summary>
    private static bool IsHex(string s) => s.Length > 0 && s.All(Uri.IsHexDigit);

    /// <summary>
    /// Returns the first token that is 32, 40 or 64 characters long and entirely hex, or "" if none
    /// is. For example "setup.exe&lt;TAB&gt;&lt;64 hex chars&gt;" yields the 64-character token.
    /// </summary>
    private static string FirstHashToken(string line)
    {
        string[] parts = line.Split(new[] { ',', ';', '\t', ' ', '|', '"' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            string p = part.Trim();
            bool hexHash = (p.Length is 32 or 40 or 64) && IsHex(p);
            if (hexHash) return p;
        }
        return "";
    }

    private static bool LooksLikeHashColumn(string col)
    {
        string c = col.Trim().ToLowerInvariant();
        return c.Contains("sha256") || c.Contains("sha1") || c.Contains("md5") || c == "hash";
    }

    // Builds index map from CSV header: hash, verdict, source, family, first_seen, last_updated, notes
    private static Dictionary<string, int> BuildColumnMap(string[] header)
    {
        // Lookups ignore case. Only the hash column has a priority; for the other keys, a later
        // matching header cell replaces an earlier one.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int hashCol = -1, onlyMd5 = -1, onlySha1 = -1;
        for (int i = 0; i < header.Length; i++)
        {
            string c = header[i].Trim().ToLowerInvariant();
            if (c.Contains("sha256")) hashCol = i;
            else if (c.Contains("sha1")) onlySha1 = i;
            else if (c.Contains("md5")) onlyMd5 = i;
            else if (c == "hash") { if (hashCol < 0) hashCol = i; }
            else if (c.Contains("verdict")) map["verdict"] = i;
            else if (c.Contains("malware_family") || c.Contains("family") || c == "signature") map["family"] = i;
            else if (c.Contains("source") || c.Contains("reporter")) map["source"] = i;
            else if (c.Contains("first_seen") || c.Contains("first")) map["first_seen"] = i;
            else if (c.Contains("last_updated") || c.Contains("last_seen") || c.Contains("last")) map["last_updated"] = i;
            else if (c.Contains("notes") || c.Contains("comment")) map["notes"] = i;
        }
        // Priority is a sha256 column, then a column named exactly "hash", then sha1, then md5.
        // For example, the header "md5,sha1,signature" maps hash to index 1 and family to index 2.
        int primary = hashCol >= 0 ? hashCol : (onlySha1 >= 0 ? onlySha1 : onlyMd5);
        if (primary >= 0) map["hash"] = primary;
        return map;
    }

    /// <summary>
    /// Returns "" when the key is unmapped or the row is shorter than the mapped index, so short
    /// rows just get blank fields.
    /// </summary>
    private static string Col(string[] cols, Dictionary<string, int> map, string key)
        => map.TryGetValue(key, out int idx) && idx >= 0 && idx < cols.Length ? cols[idx].Trim() : "";

    // Split a CSV line on commas, respecting double quotes.
    private static string[] SplitCsv(string line)
    {
        var result = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool inQuotes = false;
        foreach (char ch in line)
        {
            // Quote characters toggle quoting and are dropped, so "a,b",c yields the two fields
            // a,b and c. A doubled "" inside a field toggles twice and vanishes.
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (ch == ',' && !inQuotes) { result.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        result.Add(cur.ToString());
        // Cells are trimmed, and any leftover surrounding quotes are removed as well.
        for (int i = 0; i < result.Count; i++) result[i] = result[i].Trim().Trim('"').Trim();
        return result.ToArray();
    }
}
