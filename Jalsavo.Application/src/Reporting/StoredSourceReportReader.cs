/*
 * Turns a saved report wrapper (XML) into a StoredSourceReport. It prefers the embedded JSON
 * payload and falls back to embedded XML, or to the wrapper itself when neither is present. Read
 * pulls the wrapper fields, then fills the name, kind, captions and lines through ReadJsonRows
 * (recursive) or ReadXml. Parse failures become the report's reason text instead of escaping.
 * Afterwards the kind is reduced to one of four labels, the last caption with a four-digit run
 * becomes the period title, and Dates derives start and end dates from that title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Jalsavo.Application.Reporting
{
    public static class StoredSourceReportReader
    {
        /// <summary>
        /// XML, JSON, format and invalid-operation failures are caught here, so the defaults
        /// survive and the message is stored as the reason. rawXml is always passed through to the
        /// result.
        /// </summary>
        public static StoredSourceReport Read(string id, string rawXml, DateTime acceptedAtUtc)
        {
            var name = "Saved Xero report"; var kind = "Unknown"; var captions = new List<string>(); var lines = new List<StoredReportLine>();
            string? basis = null, updated = null, reason = null, scope = null, currency = null; var backup = "unknown";
            try
            {
                var wrapper = XElement.Parse(rawXml);
                // Looks only at direct children, by local name so namespaces are ignored, and
                // returns the first match's text or null.
                string? Field(string field) => wrapper.Elements().FirstOrDefault(x => x.Name.LocalName == field)?.Value;
                basis = Field("AccountingBasis"); scope = Field("ReportScope"); currency = Field("CurrencyCode");
                backup = Field("BackupLibraryId") ?? "unknown";
                var json = Field("ReportJson"); var xml = Field("ReportXml");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        using var document = JsonDocument.Parse(json);
                        // A "Reports" array must hold exactly one report. Otherwise the
                        // FormatException is handled by the catch below just like malformed JSON.
                        var report = document.RootElement; if (report.TryGetProperty("Reports", out var reports)) { if (reports.GetArrayLength() != 1) throw new FormatException("The payload contains multiple reports or no report."); report = reports[0]; }
                        // kind falls back to ReportType and then to the name, so NormalizeKind can
                        // still detect the type from a name such as "Balance Sheet".
                        name = Text(report, "ReportName") ?? name; kind = Text(report, "ReportID") ?? Text(report, "ReportType") ?? name; updated = Text(report, "UpdatedDateUTC");
                        // GetString throws InvalidOperationException on a non-string title, and
                        // that catch below then switches to the XML path.
                        if (report.TryGetProperty("ReportTitles", out var titles)) captions.AddRange(titles.EnumerateArray().Select(x => x.GetString() ?? ""));
                        if (report.TryGetProperty("Rows", out var rows)) ReadJsonRows(rows, lines);
                    }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
                    {
                        // With no XML to fall back on, this FormatException reaches the outer
                        // catch and its message becomes the reason.
                        if (string.IsNullOrWhiteSpace(xml)) throw new FormatException("Saved report JSON could not be interpreted.", ex);
                        // Clears partial output from the failed JSON pass so XML results are not
                        // mixed with it.
                        captions.Clear(); lines.Clear(); ReadXml(xml, ref name, ref kind, ref updated, captions, lines);
                    }
                }
                else ReadXml(string.IsNullOrWhiteSpace(xml) ? rawXml : xml, ref name, ref kind, ref updated, captions, lines);
                // Set only when parsing succeeded yet yielded no lines; a parse error sets the
                // reason in the catch instead.
                if (lines.Count == 0) reason = "No readable report rows were found. The original payload is preserved.";
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or JsonException or FormatException or InvalidOperationException) { reason = ex.Message; }
            kind = NormalizeKind(kind, name);
            // For example, captions "Profit and Loss", "Demo Ltd", "For the year ended 30 June
            // 2025" pick the last one.
            var title = captions.LastOrDefault(x => Regex.IsMatch(x, "\\d{4}")) ?? "Period not recorded";
            var (start, end) = Dates(title, kind);
            return new StoredSourceReport(id, name, kind, title, start, end, basis, currency, backup, acceptedAtUtc, updated, lines, rawXml, reason, scope);
        }
        private static string? Text(JsonElement element, string key) => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        private static void ReadJsonRows(JsonElement rows, List<StoredReportLine> result)
        {
            foreach (var row in rows.EnumerateArray())
            {
                var type = Text(row, "RowType"); var title = Text(row, "Title");
                // A section title becomes its own line, with the title as its only value and
                // marked as not a data row.
                if (!string.IsNullOrWhiteSpace(title)) result.Add(new(title, null, [title], false));
                if (row.TryGetProperty("Cells", out var cells))
                {
                    var values = new List<string>(); string? account = null;
                    // The account comes from an attribute whose Id is "account", ignoring case; a
                    // later cell's attribute overwrites an earlier one.
                    foreach (var cell in cells.EnumerateArray()) { values.Add(Text(cell, "Value") ?? ""); if (cell.TryGetProperty("Attributes", out var attrs)) foreach (var item in attrs.EnumerateArray()) if (string.Equals(Text(item, "Id"), "account", StringComparison.OrdinalIgnoreCase)) account = Text(item, "Value"); }
                    // The first cell is the label. Only RowType "Row" is flagged true, so summary
                    // and header rows are false.
                    if (values.Count > 0) result.Add(new(values[0], account, values, type == "Row"));
                }
                // Order is depth first: title, then own cells, then children.
                if (row.TryGetProperty("Rows", out var child)) ReadJsonRows(child, result);
            }
        }
        private static void ReadXml(string xml, ref string name, ref string kind, ref string? updated, List<string> titles, List<StoredReportLine> lines)
        {
            var root = XElement.Parse(xml);
            // Unlike the wrapper lookup, this searches all descendants, so the first matching
            // element anywhere wins.
            string? Field(string field) => root.DescendantsAndSelf().FirstOrDefault(x => x.Name.LocalName == field)?.Value;
            name = Field("ReportName") ?? name; kind = Field("ReportID") ?? Field("ReportType") ?? name; updated = Field("UpdatedDateUTC");
            titles.AddRange(root.DescendantsAndSelf().Where(x => x.Name.LocalName == "ReportTitles").Elements().Select(x => x.Value));
            // DescendantsAndSelf already yields nested rows in document order, so no recursion is
            // needed here.
            foreach (var row in root.DescendantsAndSelf().Where(x => x.Name.LocalName == "Row"))
            {
                var label = row.Elements().FirstOrDefault(x => x.Name.LocalName == "Title")?.Value; if (!string.IsNullOrWhiteSpace(label)) lines.Add(new(label, null, [label], false));
                var cells = row.Elements().FirstOrDefault(x => x.Name.LocalName == "Cells")?.Elements().ToArray() ?? [];
                var values = cells.Select(cell => cell.Elements().FirstOrDefault(x => x.Name.LocalName == "Value")?.Value ?? "").ToArray();
                // Takes the first cell descendant that has an Id child equal to "account" and
                // reads its Value child, so the first match wins here, not the last.
                var account = cells.SelectMany(cell => cell.Descendants()).FirstOrDefault(x => x.Elements().Any(a => a.Name.LocalName == "Id" && a.Value.Equals("account", StringComparison.OrdinalIgnoreCase)))?.Elements().FirstOrDefault(x => x.Name.LocalName == "Value")?.Value;
                if (values.Length > 0) lines.Add(new(values[0], account, values, row.Elements().FirstOrDefault(x => x.Name.LocalName == "RowType")?.Value == "Row"));
            }
        }
        /// <summary>
        /// Kind and name are joined, stripped to letters and lowercased: "Profit and Loss" gives
        /// "profitandloss". Profit is tested first, so it wins when both phrases appear.
        /// </summary>
        public static string NormalizeKind(string kind, string name = "") { var text = Regex.Replace(kind + name, "[^a-zA-Z]", "").ToLowerInvariant(); return text.Contains("profit") ? "ProfitAndLoss" : text.Contains("balancesheet") ? "BalanceSheet" : text.Contains("trialbalance") ? "TrialBalance" : "Unknown"; }
        private static (DateTime? Start, DateTime? End) Dates(string title, string kind)
        {
            // Matches that fail both formats become null entries but still count toward the
            // length.
            var dates = Regex.Matches(title, "\\b\\d{1,2} [A-Za-z]+ \\d{4}\\b").Select(m => DateTime.TryParseExact(m.Value, ["d MMMM yyyy", "d MMM yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null).ToArray();
            // "1 July 2024 to 30 June 2025" gives that exact range.
            if (dates.Length == 2 && title.Contains(" to ", StringComparison.OrdinalIgnoreCase)) return (dates[0], dates[1]);
            // Any other count, or one unparseable date, gives no dates.
            if (dates.Length != 1 || dates[0] is not DateTime end) return (null, null);
            // Point-in-time reports carry only an end date.
            if (kind is "BalanceSheet" or "TrialBalance") return (null, end);
            // "month ended 31 March 2025" gives 1 March to 31 March 2025.
            if (title.Contains("month ended", StringComparison.OrdinalIgnoreCase)) return (new DateTime(end.Year, end.Month, 1), end);
            // A single end date with "year ended" gives the year starting one year before the day
            // after it: "30 June 2025" gives 1 July 2024 to 30 June 2025.
            if (title.Contains("year ended", StringComparison.OrdinalIgnoreCase)) return (end.AddDays(1).AddYears(-1), end);
            // A single date with no recognised phrase gives no dates.
            return (null, null);
        }
    }
}
