/*
 * Drives HashReputationService end to end on real files in temporary folders. Text feeds, CSV
 * feeds and SQL dump pairs are imported into SQLite databases, Validate reports on each result,
 * and OpenLookup gives a session whose Lookup returns a verdict record or null. Each test checks
 * the Imported and Skipped counts, then reads entries back to see how columns, verdicts and letter
 * case were handled. A file that is absent, is not SQLite, or is SQLite with an unknown schema
 * must fail Validate and make OpenLookup return null.
 */
using Microsoft.Data.Sqlite;
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class HashReputationTests
{
    /// <summary>
    /// Hex strings of 64, 40 and 32 characters. The SHA-256 one is upper case, so lower-case
    /// lookups test case folding.
    /// </summary>
    private static readonly string Sha256 = new('A', 64), Sha1 = new('b', 40), Md5 = new('c', 32);
    private readonly HashReputationService _svc = new();
    private readonly string _dir = TestEnvironment.NewFolder();

    [Fact]
    public void Hash_list_imports_validates_and_looks_up()
    {
        var list = Path.Combine(_dir, "feed.txt");
        // The comment line and the blank line count nowhere. Three lines each yield one hash
        // despite a trailing file name, a prefix or surrounding quotes, and the line with no hash
        // is the single skip.
        File.WriteAllLines(list, new[]
        {
            "# malware feed", "", Sha256 + "  dropper.exe", "md5|" + Md5, $"\"{Sha1}\";x",
            "not a hash line", Sha256.ToLowerInvariant(),
        });
        // The sub folder does not exist yet, so the import must create it.
        var db = Path.Combine(_dir, "sub", "rep.db");

        var res = _svc.ImportToSqlite(list, db, "malicious");
        // The duplicate (same hash, lower case) is neither imported nor skipped.
        Assert.Equal((true, 3L, 1L), (res.Ok, res.Imported, res.Skipped));

        var v = _svc.Validate(db);
        // With no verdict column, every row takes the "malicious" default, so all 3 records count
        // as malicious and none as known software.
        Assert.Equal((true, "Healthy", 3L, 3L, 0L, "SQLite"), (v.Ok, v.Health, v.Records, v.Malicious, v.KnownSoftware, v.DbType));

        using var s = _svc.OpenLookup(db);
        Assert.NotNull(s);
        var hit = s!.Lookup(Sha256.ToLowerInvariant());
        Assert.Equal(HashVerdict.KnownMalicious, hit!.Verdict);
        Assert.Equal("-", hit.Source);
        // Lookup folds case in both directions: the upper-case stored hash is found in lower case,
        // and the lower-case MD5 in upper case.
        Assert.Equal(HashVerdict.KnownMalicious, s.Lookup(Md5.ToUpperInvariant())!.Verdict);
        Assert.Null(s.Lookup(new string('d', 64)));
        Assert.Null(s.Lookup(""));
    }

    [Fact]
    public void Csv_header_maps_columns_and_verdicts()
    {
        var csv = Path.Combine(_dir, "feed.csv");
        string H(char c) => new(c, 64);
        // Header names pick the hash, verdict, reporter and signature columns, and the quoted
        // signature cell keeps its comma as one field. Of the six rows, the one with an empty
        // sha256 cell is the only skip, leaving 5 imported.
        File.WriteAllLines(csv, new[]
        {
            "first_seen,sha256_hash,md5_hash,verdict,signature,reporter",
            $"2024-01-01,{H('1')},{Md5},malicious,\"Emotet, v2\",abuse",
            $"2024-01-02,{H('2')},{Md5},good,,",
            $"2024-01-03,{H('3')},{Md5},Suspicious,,",
            $"2024-01-04,{H('4')},{Md5},odd,,",
            $"2024-01-05,{H('5')},{Md5},,,",
            $"2024-01-06,,{Md5},malicious,,",
        });
        var db = Path.Combine(_dir, "csv.db");

        var res = _svc.ImportToSqlite(csv, db, "known_software");
        Assert.Equal((true, 5L, 1L), (res.Ok, res.Imported, res.Skipped));

        using var s = _svc.OpenLookup(db)!;
        var first = s.Lookup(H('1'))!;
        Assert.Equal((HashVerdict.KnownMalicious, "abuse", "Emotet, v2"), (first.Verdict, first.Source, first.MalwareFamily));
        Assert.Equal(HashVerdict.KnownSoftware, s.Lookup(H('2'))!.Verdict);
        // Verdict text matches regardless of case, and a word outside the known set maps to
        // Unknown instead of being rejected.
        Assert.Equal(HashVerdict.Suspicious, s.Lookup(H('3'))!.Verdict);
        Assert.Equal(HashVerdict.Unknown, s.Lookup(H('4'))!.Verdict);
        // An empty verdict cell takes the default verdict; the md5 column is not the key.
        Assert.Equal(HashVerdict.KnownSoftware, s.Lookup(H('5'))!.Verdict);
        Assert.Null(s.Lookup(Md5));
    }

    [Fact]
    public void Missing_foreign_or_non_database_files_are_rejected()
    {
        Assert.Equal("Missing", _svc.Validate(Path.Combine(_dir, "none.db")).Health);
        Assert.Null(_svc.OpenLookup(Path.Combine(_dir, "none.db")));

        var text = Path.Combine(_dir, "text.db");
        // Plain text in a file with a .db extension must still be reported as Invalid.
        File.WriteAllText(text, "this is not sqlite, just text that is long enough to be a header");
        Assert.Equal((false, "Invalid"), (_svc.Validate(text).Ok, _svc.Validate(text).Health));
        Assert.Null(_svc.OpenLookup(text));

        var other = Path.Combine(_dir, "other.db");
        // With Pooling=False, disposing the connection closes the file, so no pooled handle stays
        // open on it when Validate and OpenLookup run below.
        using (var c = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE files (name TEXT);";
            cmd.ExecuteNonQuery();
        }
        var v = _svc.Validate(other);
        Assert.Equal((false, "Invalid"), (v.Ok, v.Health));
        Assert.Contains("Unrecognized", v.Message);
        Assert.Null(_svc.OpenLookup(other));
    }

    [Fact]
    public void Sql_dump_builds_an_nsrl_database()
    {
        var schema = Path.Combine(_dir, "schema.sql");
        File.WriteAllText(schema, "CREATE TABLE METADATA (sha256 TEXT, file_name TEXT);\n");
        var data = Path.Combine(_dir, "data.sql");
        string H(char c) => new(c, 64);
        // Semicolons and doubled quotes inside literals, a literal spanning two lines, a skipped
        // transaction wrapper, one failing statement and a final statement without terminator.
        File.WriteAllText(data,
            "PRAGMA foreign_keys=OFF;\nBEGIN TRANSACTION;\n" +
            $"INSERT INTO \"METADATA\" VALUES('{H('a')}','a;b.exe');\n" +
            $"INSERT INTO \"METADATA\" VALUES('{H('b')}','O''Brien\nsetup.exe'); INSERT INTO nope VALUES(1);\n" +
            "COMMIT;\n" +
            $"INSERT INTO \"METADATA\" VALUES('{H('c')}','c.dll')");
        var db = Path.Combine(_dir, "nsrl.db");
        var logs = new List<string>();
        double lastPct = -1;

        // Both callbacks are captured so the test can check that progress ends at exactly 100 and
        // that at least one line was logged. The insert into an unknown table is the one skip, and
        // the other 3 rows import.
        var res = _svc.ImportSqlDump(schema, data, db, logs.Add, (p, _) => lastPct = p, CancellationToken.None);
        Assert.True(res.Ok, res.Message);
        Assert.Equal((3L, 1L), (res.Imported, res.Skipped));
        Assert.Equal(100, lastPct);
        Assert.NotEmpty(logs);

        var v = _svc.Validate(db);
        Assert.Equal((true, "Healthy", 3L, 3L, "SQLite (NSRL)"), (v.Ok, v.Health, v.Records, v.KnownSoftware, v.DbType));

        using var s = _svc.OpenLookup(db)!;
        var hit = s.Lookup(H('a'))!;
        // Rows from an NSRL dump read as KnownSoftware with source "NSRL". The file_name text
        // comes back through LastUpdated with its semicolon kept and its doubled quote undone.
        Assert.Equal((HashVerdict.KnownSoftware, "NSRL", "a;b.exe"), (hit.Verdict, hit.Source, hit.LastUpdated));
        Assert.Equal("O'Brien\nsetup.exe", s.Lookup(H('b'))!.LastUpdated);
        Assert.NotNull(s.Lookup(H('c')));
        Assert.Null(s.Lookup(H('d')));
    }

    /// <summary>
    /// A "--" line ends at its newline, so the INSERT that follows it still runs. Both rows are
    /// imported and nothing is skipped.
    /// </summary>
    [Fact]
    public void Sql_dump_comment_lines_do_not_drop_the_statements_after_them()
    {
        var schema = Path.Combine(_dir, "schema.sql");
        File.WriteAllText(schema, "-- NSRL schema\nCREATE TABLE METADATA (sha256 TEXT, file_name TEXT);\n");
        var data = Path.Combine(_dir, "data.sql");
        File.WriteAllText(data,
            $"-- first row\n-- of two\nINSERT INTO METADATA VALUES('{new string('a', 64)}','a.exe');\n" +
            $"-- second row\nINSERT INTO METADATA VALUES('{new string('b', 64)}','b.exe');\n-- end\n");

        var res = _svc.ImportSqlDump(schema, data, Path.Combine(_dir, "c.db"), _ => { }, (_, _) => { }, CancellationToken.None);
        Assert.True(res.Ok, res.Message);
        Assert.Equal((2L, 0L), (res.Imported, res.Skipped));
    }
}
