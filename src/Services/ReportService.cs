/*
 * Turns a sequence of ProcessRecord scan results into a CSV, JSON or HTML file on disk. CSV and
 * HTML are built in a StringBuilder and written in one call using a UTF-8 encoding that emits a
 * byte-order mark, while JSON is serialized from an anonymous object graph. The HTML export
 * computes its summary counts first, then reuses one table writer for the full list and two
 * filtered subsets, so a record can appear in more than one table. The only state shared between
 * calls is the static serializer options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services
{
    /// <summary>Exports scan results as CSV, JSON or a styled HTML scan report.</summary>
    public sealed class ReportService
    {
        /// <summary>
        /// Shared by every JSON export; System.Text.Json locks an options instance once it has been
        /// used, so settings must be changed here and not later.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public async Task ExportCsvAsync(IEnumerable<ProcessRecord> records, string filePath)
        {
            var sb = new StringBuilder();
            // The header names eighteen columns in the same order as the eighteen values joined
            // below, so adding or moving a field means changing both places.
            sb.AppendLine("Process,PID,ParentPID,Path,Signature,Publisher,Status,Reputation," +
                          "Location,SHA256,WhitelistStatus,BlocklistStatus,NetworkBlock,ExecutionBlock,FileVersion,Company,Product,SignatureDetail");
            foreach (var r in records)
            {
                // Pid is written raw because a number has no commas, and a null ParentPid becomes
                // an empty field. Every text value passes through Csv so that embedded commas or
                // quotes cannot shift the columns.
                sb.AppendLine(string.Join(",",
                    Csv(r.Name), r.Pid, Csv(r.ParentPid?.ToString() ?? ""), Csv(r.PathDisplay), Csv(r.SignatureDisplay),
                    Csv(r.Publisher), Csv(r.StatusDisplay), Csv(r.ReputationDisplay), Csv(r.LocationDisplay),
                    Csv(r.Sha256), Csv(r.WhitelistStatusDisplay), Csv(r.BlocklistStatusDisplay),
                    Csv(r.NetworkBlockDisplay), Csv(r.ExecutionBlockDisplay), Csv(r.FileVersion), Csv(r.Company), Csv(r.Product),
                    Csv(r.SignatureDetail)));
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file. The records
            // are enumerated once, by the loop above.
            await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// A value is quoted only when it contains a comma, a double quote or a newline, and inner
        /// quotes are doubled: He said "hi", becomes "He said ""hi"",". Null becomes an empty
        /// field.
        /// </summary>
        private static string Csv(string value)
        {
            value ??= "";
            if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        public async Task ExportJsonAsync(IEnumerable<ProcessRecord> records, string filePath)
        {
            // Path is null when HasPath is false and Sha256 is null when it is empty, so both
            // appear as JSON null rather than as display text. The block columns use the
            // NetworkBlockActive and ExecutionBlockActive values, not the display strings used in
            // the CSV. GeneratedAt is local time.
            var payload = new
            {
                Tool = "SysSign Inspector Pro",
                GeneratedAt = DateTime.Now,
                Machine = Environment.MachineName,
                Processes = records.Select(r => new
                {
                    Name = r.Name, Pid = r.Pid, ParentPid = r.ParentPid,
                    Path = r.HasPath ? r.Path : null, r.SignatureDisplay, r.Publisher,
                    r.CertSubject, r.CertIssuer, r.SignatureAlgorithm,
                    r.StatusDisplay, r.ReputationDisplay, r.LocationDisplay,
                    Sha256 = string.IsNullOrEmpty(r.Sha256) ? null : r.Sha256,
                    r.WhitelistStatusDisplay, r.BlocklistStatusDisplay, r.NetworkBlockActive, r.ExecutionBlockActive,
                    r.FileVersion, r.Company, r.Product, r.SignatureDetail
                })
            };
            // No encoding is passed, so the file is UTF-8 without a byte-order mark, unlike the
            // CSV and HTML exports.
            await File.WriteAllTextAsync(filePath,
                JsonSerializer.Serialize(payload, JsonOptions));
        }

        // A full styled scan report: totals summary, every process, and separate
        // sections for suspicious processes and signature errors.
        public async Task ExportHtmlAsync(IReadOnlyList<ProcessRecord> records, string filePath)
        {
            // Each count is a separate pass over the list. couldNot comes from IsCouldNotVerify
            // rather than from a signature value, so the four signature counts need not add up to
            // total, and the summary line prints both.
            var total = records.Count;
            var valid = records.Count(r => r.Signature == SignatureStatus.Valid);
            var invalid = records.Count(r => r.Signature == SignatureStatus.Invalid);
            var unsigned = records.Count(r => r.Signature == SignatureStatus.Unsigned);
            var couldNot = records.Count(r => r.IsCouldNotVerify);
            var suspicious = records.Count(r => r.Location == LocationStatus.Suspicious);
            // This section takes records with a suspicious location or a dangerous status, so it
            // can be longer than the suspicious card, which counts location only. For example, 3
            // suspicious locations plus 2 other dangerous records give a card of 3 and a table of
            // 5.
            var susRows = records.Where(r => r.Location == LocationStatus.Suspicious
                                             || r.Status == ThreatLevel.Dangerous).ToList();
            // Records with an Error signature are listed here too, although the Invalid Signatures
            // card counts only Invalid.
            var errRows = records.Where(r => r.Signature is SignatureStatus.Invalid or SignatureStatus.Error).ToList();

            var sb = new StringBuilder();
            // The CSS classes defined here (green, yellow, red, blue, mono, card) are the names
            // the summary cards and AppendTable refer to, so renaming one means changing both.
            sb.AppendLine("<!DOCTYPE html>\n" +
"<html lang=\"en\">\n" +
"<head>\n" +
"<meta charset=\"utf-8\">\n" +
"<title>SysSign Inspector Pro - Scan Report</title>\n" +
"<style>\n" +
"  body { background:#0b1220; color:#dbe4f3; font-family:'Segoe UI',Arial,sans-serif; margin:0; padding:32px; }\n" +
"  h1 { color:#ffffff; margin:0 0 4px 0; letter-spacing:1px; }\n" +
"  .subtitle { color:#4da3ff; margin-bottom:28px; }\n" +
"  .cards { display:flex; gap:16px; flex-wrap:wrap; margin-bottom:32px; }\n" +
"  .card { background:#121b2e; border:1px solid #1f2c45; border-radius:10px; padding:18px 26px; min-width:160px; }\n" +
"  .card .label { font-size:12px; color:#8fa3c2; text-transform:uppercase; letter-spacing:1px; }\n" +
"  .card .value { font-size:30px; font-weight:600; margin-top:6px; }\n" +
"  .green { color:#2ecc71; } .yellow { color:#f1c40f; } .red { color:#e74c3c; } .blue { color:#4da3ff; }\n" +
"  h2 { color:#ffffff; border-bottom:1px solid #1f2c45; padding-bottom:8px; margin-top:40px; }\n" +
"  table { width:100%; border-collapse:collapse; font-size:13px; }\n" +
"  th { text-align:left; background:#15203a; color:#9db4d8; padding:9px 10px; border-bottom:2px solid #243556; }\n" +
"  td { padding:8px 10px; border-bottom:1px solid #1a2742; vertical-align:top; }\n" +
"  tr:hover td { background:#101a30; }\n" +
"  .mono { font-family:Consolas,monospace; font-size:12px; }\n" +
"  .footer { margin-top:36px; color:#62748f; font-size:12px; }\n" +
"</style>\n" +
"</head>\n" +
"<body>\n" +
"<h1>SYSSIGN INSPECTOR PRO &mdash; SCAN REPORT</h1>\n" +
"<div class=\"subtitle\">Digital signature, location and reputation audit of running processes</div>");

            // Only integers are interpolated into this block, so it needs no HTML encoding.
            sb.AppendLine($"<h2>Signature Verification Summary</h2>\n" +
$"<div class=\"cards\">\n" +
$"  <div class=\"card\"><div class=\"label\">Processes Scanned</div><div class=\"value blue\">{total}</div></div>\n" +
$"  <div class=\"card\"><div class=\"label\">Valid Signatures</div><div class=\"value green\">{valid}</div></div>\n" +
$"  <div class=\"card\"><div class=\"label\">Invalid Signatures</div><div class=\"value red\">{invalid}</div></div>\n" +
$"  <div class=\"card\"><div class=\"label\">Unsigned</div><div class=\"value yellow\">{unsigned}</div></div>\n" +
$"  <div class=\"card\"><div class=\"label\">Could Not Verify</div><div class=\"value yellow\">{couldNot}</div></div>\n" +
$"</div>\n" +
$"<p class=\"mono\">Signature count: {valid} + {invalid} + {unsigned} + {couldNot} = {valid + invalid + unsigned + couldNot} (processes scanned: {total})</p>\n" +
$"<h2>Location / Risk Alerts</h2>\n" +
$"<div class=\"cards\">\n" +
$"  <div class=\"card\"><div class=\"label\">Suspicious Locations (separate from signature total)</div><div class=\"value red\">{suspicious}</div></div>\n" +
$"</div>");

            AppendTable(sb, "Full Process Table", records);
            AppendTable(sb, "Suspicious Processes", susRows);
            AppendTable(sb, "Signature Errors", errRows);

            // The machine name is HTML-encoded before it is inserted, and the timestamp is local
            // time.
            sb.AppendLine($"<div class=\"footer\">\n" +
$"  Generated by SysSign Inspector Pro v2.0 on {WebUtility.HtmlEncode(Environment.MachineName)}\n" +
$"  at {DateTime.Now:yyyy-MM-dd HH:mm:ss}. Defensive auditing tool &mdash; read-only inspection.\n" +
$"</div>\n" +
$"</body></html>");
            await File.WriteAllTextAsync(filePath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes a heading with the row count. For an empty list it writes a note instead of an
        /// empty table, and every string taken from a record is HTML-encoded.
        /// </summary>
        private static void AppendTable(StringBuilder sb, string title, IReadOnlyList<ProcessRecord> rows)
        {
            sb.AppendLine($"<h2>{WebUtility.HtmlEncode(title)} ({rows.Count})</h2>");
            if (rows.Count == 0) { sb.AppendLine("<p class=\"green\">No entries in this category.</p>"); return; }
            sb.AppendLine("<table>\n" +
"<tr><th>Process</th><th>PID</th><th>Path</th><th>Signature</th>\n" +
"<th>Publisher</th><th>Status</th><th>Location</th><th>SHA256</th></tr>");
            foreach (var r in rows)
            {
                // Unsigned shares red with Invalid, while Error and any other value fall back to
                // yellow.
                var sigClass = r.Signature switch
                {
                    SignatureStatus.Valid => "green",
                    SignatureStatus.Invalid or SignatureStatus.Unsigned => "red",
                    SignatureStatus.Error => "yellow",
                    _ => "yellow"
                };
                var statusClass = r.Status switch
                {
                    ThreatLevel.Secure => "green",
                    ThreatLevel.Warning => "yellow",
                    ThreatLevel.Dangerous => "red",
                    _ => "yellow"
                };
                // Any location that is neither Suspicious nor Trusted is shown in yellow.
                var locClass = r.Location == LocationStatus.Suspicious ? "red"
                    : r.Location == LocationStatus.Trusted ? "green" : "yellow";
                sb.AppendLine($"<tr>\n" +
$"  <td>{WebUtility.HtmlEncode(r.Name)}</td>\n" +
$"  <td>{r.Pid}</td>\n" +
$"  <td class=\"mono\">{WebUtility.HtmlEncode(r.PathDisplay)}</td>\n" +
$"  <td class=\"{sigClass}\">{WebUtility.HtmlEncode(r.SignatureDisplay)}</td>\n" +
$"  <td>{WebUtility.HtmlEncode(r.Publisher)}</td>\n" +
$"  <td class=\"{statusClass}\">{WebUtility.HtmlEncode(r.StatusDisplay)}</td>\n" +
$"  <td class=\"{locClass}\">{WebUtility.HtmlEncode(r.LocationDisplay)}</td>\n" +
$"  <td class=\"mono\">{WebUtility.HtmlEncode(string.IsNullOrEmpty(r.Sha256) ? "-" : r.Sha256)}</td>\n" +
$"</tr>");
            }
            sb.AppendLine("</table>");
        }
    }
}
