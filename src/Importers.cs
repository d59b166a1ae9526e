/*
 * Reads a fixed fourteen-column trade template from CSV or .xlsx into Trade objects and writes
 * trades back out as CSV in the same column order. Read picks a parser by file extension, and both
 * parsers return rows as lists of strings. Read then checks the header row against Headers, skips
 * blank rows, and turns each remaining row into a Trade, parsing dates and amounts and filling
 * defaults for empty text columns. WriteCsv emits the same headers, so its output can be passed
 * back to Read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace OBSAFEN
{
    public static class Importers
    {
        /// <summary>
        /// The column order is fixed: Read maps cells by position, and WriteCsv writes fields in
        /// this same order.
        /// </summary>
        public static readonly string[] Headers = new[] {
            "Description","Date Acquired","Date Sold","Proceeds","Cost Basis","Adjustment Codes","Adjustment Amount",
            "Reporting Source","Basis Reported","Holding Term","Asset Type","Quantity","Reference ID","Notes"
        };

        private static string Clean(string s) { return (s ?? "").Trim(); }
        /// <summary>
        /// Trims the text first. A number in the accepted range is treated as a spreadsheet date
        /// serial, which is how xlsx cells hold dates. Any other text goes to TaxRules.TryDate, and
        /// text that neither step can parse is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string ToDate(string s)
        {
            s = Clean(s);
            if (s == "") return "";
            double serial;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out serial) && serial > 59 && serial < 2958466)
                return DateTime.FromOADate(serial).ToString("yyyy-MM-dd");
            DateTime d;
            return TaxRules.TryDate(s, out d) ? d.ToString("yyyy-MM-dd") : s;
        }
        /// <summary>
        /// Strips "$" and thousands commas, so "(1,234.50)" becomes "(1234.50)". That form fails
        /// the first parse and matches the parenthesis branch, giving -1234.50. An empty cell gives
        /// 0, and anything else throws with the row and column named.
        /// </summary>
        private static decimal Money(string val, int row, string col)
        {
            val = Clean(val).Replace("$", "").Replace(",", "");
            if (val == "") return 0m;
            decimal d;
            if (decimal.TryParse(val, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d)) return d;
            if (val.StartsWith("(") && val.EndsWith(")") && decimal.TryParse(val.Substring(1, val.Length - 2), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return -d;
            throw new FormatException("Row " + row + ", " + col + ": invalid number '" + val + "'.");
        }
        public static List<Trade> Read(string path)
        {
            List<List<string>> rows = path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? ReadXlsx(path) : ReadCsv(path);
            // Header checks are case-insensitive and positional. Columns after the fourteenth are
            // allowed and ignored.
            if (rows.Count == 0) throw new Exception("The selected file is empty.");
            var header = rows[0].Select(x => Clean(x)).ToList();
            for (int i = 0; i < Headers.Length; i++) if (header.Count <= i || !String.Equals(header[i], Headers[i], StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid template at column " + (i + 1) + ". Expected '" + Headers[i] + "'. Use the supplied standard template.");
            var result = new List<Trade>();
            for (int r = 1; r < rows.Count; r++)
            {
                // Pads the row in place so short CSV lines can be indexed up to column 14. Rows
                // that are entirely blank, such as empty CSV lines, are then skipped.
                var v = rows[r]; while (v.Count < Headers.Length) v.Add("");
                if (v.All(string.IsNullOrWhiteSpace)) continue;
                // r + 1 gives the one-based row number used in error messages, with the header as
                // row 1.
                var t = new Trade { Description = Clean(v[0]), DateAcquired = ToDate(v[1]), DateSold = ToDate(v[2]), Proceeds = Money(v[3], r + 1, Headers[3]), CostBasis = Money(v[4], r + 1, Headers[4]), AdjustmentCodes = Clean(v[5]).ToUpperInvariant(), AdjustmentAmount = Money(v[6], r + 1, Headers[6]), ReportingSource = Clean(v[7]), BasisReported = Clean(v[8]), HoldingTerm = Clean(v[9]), AssetType = Clean(v[10]), Quantity = Money(v[11], r + 1, Headers[11]), ReferenceID = Clean(v[12]), Notes = Clean(v[13]) };
                if (t.ReportingSource == "") t.ReportingSource = "None";
                // An empty Basis Reported becomes "No" for the two broker form sources and "N/A"
                // for everything else. This runs after the Reporting Source default, so a source
                // left empty ends up as "None" with "N/A".
                if (t.BasisReported == "") t.BasisReported = (t.ReportingSource == "1099-B" || t.ReportingSource == "1099-DA") ? "No" : "N/A";
                if (t.HoldingTerm == "") t.HoldingTerm = "Auto";
                if (t.AssetType == "") t.AssetType = "Other";
                result.Add(t);
            }
            return result;
        }
        public static List<List<string>> ReadCsv(string path)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            var rows = new List<List<string>>(); var row = new List<string>(); var sb = new StringBuilder(); bool quote = false;
            // Scans character by character. A quote toggles quoted mode, and a doubled quote
            // inside quotes adds one literal quote. Commas and line breaks split fields only
            // outside quotes, and a CRLF pair counts as one break.
            for (int i = 0; i < text.Length; i++) { char c = text[i]; if (c == '"') { if (quote && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; } else quote = !quote; } else if (c == ',' && !quote) { row.Add(sb.ToString()); sb.Clear(); } else if ((c == '\r' || c == '\n') && !quote) { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row.Add(sb.ToString()); sb.Clear(); rows.Add(row); row = new List<string>(); } else sb.Append(c); }
            if (quote) throw new FormatException("CSV has an unclosed quotation mark.");
            // Adds the last line when the file does not end with a newline. A trailing newline
            // leaves both the buffer and the row empty, so no extra row is added.
            if (sb.Length > 0 || row.Count > 0) { row.Add(sb.ToString()); rows.Add(row); }
            return rows;
        }
        /// <summary>
        /// Returns null when the archive has no such entry, so callers can tell a missing part from
        /// an empty one.
        /// </summary>
        private static string ZipText(ZipArchive zip, string path) { var e = zip.GetEntry(path); if (e == null) return null; using (var r = new StreamReader(e.Open())) return r.ReadToEnd(); }
        /// <summary>
        /// Reads the leading letters as base 26 and returns a zero-based index: "C12" gives 2 and
        /// "AA3" gives 26. A reference with no letters gives -1.
        /// </summary>
        private static int ColumnNumber(string cellRef) { int n = 0; foreach (char c in cellRef.ToUpperInvariant()) { if (c < 'A' || c > 'Z') break; n = n * 26 + (c - 'A' + 1); } return n - 1; }
        public static List<List<string>> ReadXlsx(string path)
        {
            var rows = new List<List<string>>();
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                var shared = new List<string>();
                string ss = ZipText(zip, "xl/sharedStrings.xml");
                if (ss != null)
                    foreach (var si in XDocument.Parse(ss).Descendants(ns + "si")) shared.Add(String.Join("", si.Descendants(ns + "t").Select(t => t.Value)));
                string sheet = ZipText(zip, "xl/worksheets/sheet1.xml");
                if (sheet == null) throw new Exception("Unable to read 'Import Transactions' (first worksheet). This file must be .xlsx, not .xls.");
                // Rows are added in document order. The row's own number attribute is not read.
                foreach (var rowEl in XDocument.Parse(sheet).Descendants(ns + "sheetData").Elements(ns + "row"))
                {
                    // Each row starts with all fourteen columns blank. Cells are placed by their
                    // reference, so skipped cells stay empty and cells past the last header column
                    // are dropped.
                    var row = Enumerable.Repeat("", Headers.Length).ToList();
                    foreach (var c in rowEl.Elements(ns + "c"))
                    {
                        int idx = ColumnNumber((string)c.Attribute("r") ?? ""); if (idx < 0 || idx >= Headers.Length) continue;
                        string value = (string)c.Element(ns + "v") ?? ""; string type = (string)c.Attribute("t") ?? "";
                        // A shared-string index that is out of range or not a number leaves the
                        // raw value text in place. Numeric cells keep their text, and date serials
                        // are converted later by ToDate.
                        if (type == "s") { int si; if (int.TryParse(value, out si) && si >= 0 && si < shared.Count) value = shared[si]; }
                        else if (type == "inlineStr") value = String.Join("", c.Descendants(ns + "t").Select(t => t.Value));
                        row[idx] = value;
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
        /// <summary>
        /// Quotes a field only when it contains a comma, a quote or a line break, and doubles any
        /// embedded quotes.
        /// </summary>
        public static string CsvQuote(string str) { str = str ?? ""; if (str.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return str; return "\"" + str.Replace("\"", "\"\"") + "\""; }
        public static void WriteCsv(string path, IEnumerable<Trade> trades)
        {
            // Overwrites the file and writes UTF-8 with a byte-order mark.
            using (var w = new StreamWriter(path, false, new UTF8Encoding(true))) {
                w.WriteLine(String.Join(",", Headers.Select(CsvQuote)));
                // Money columns are fixed to two decimals. Quantity uses invariant default
                // formatting, so fractional amounts keep their full precision.
                foreach (var t in trades) w.WriteLine(String.Join(",", new[] { t.Description, t.DateAcquired, t.DateSold, t.Proceeds.ToString("0.00", CultureInfo.InvariantCulture), t.CostBasis.ToString("0.00", CultureInfo.InvariantCulture), t.AdjustmentCodes, t.AdjustmentAmount.ToString("0.00", CultureInfo.InvariantCulture), t.ReportingSource, t.BasisReported, t.HoldingTerm, t.AssetType, t.Quantity.ToString(CultureInfo.InvariantCulture), t.ReferenceID, t.Notes }.Select(CsvQuote)));
            }
        }
    }
}
