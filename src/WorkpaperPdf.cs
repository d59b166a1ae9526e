/*
 * Builds a PDF workpaper from a project's trades, with detail pages for each reporting box
 * followed by one summary page. WorkpaperPdf.Save groups the transactions by box and splits each
 * group into pages of RowsPerPage rows. Detail and Summary write each page as raw content-stream
 * text through the Txt, Stroke and Box helpers. PdfLowLevel.Save then wraps those strings in
 * numbered objects and writes an xref table of byte offsets. The font names F1 and F2 used in the
 * streams must match the page resources set in PdfLowLevel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OBSAFEN {
    public static class WorkpaperPdf {
        /// <summary>
        /// Sets both the page split in Save and the number of bands Detail draws. Thirteen bands of
        /// 29 points starting at y=622 end at 622 - 377 = 245, which is where the vertical column
        /// rules stop.
        /// </summary>
        const int RowsPerPage = 13;

        static string N(decimal amount) {
            // Uses the invariant culture, so the thousands separator is always a comma. Negatives
            // go in parentheses, so -1234.5 gives "(1,234.50)" and 0 gives "0.00".
            return amount.ToString("#,##0.00;(#,##0.00)", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prepares text for a PDF literal string: parentheses and backslash get a backslash before
        /// them, CR/LF become spaces, and other non-printable or non-ASCII characters become '?'. A
        /// null input gives an empty string. Keeping the stream pure ASCII means Encoding.ASCII in
        /// PdfLowLevel changes no bytes, so the /Length stays correct.
        /// </summary>
        static string TextEscape(string s) {
            var sb = new StringBuilder();
            foreach (char ch in s ?? "") {
                if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch >= ' ' && ch <= '~') sb.Append(ch);
                else if (ch == '\r' || ch == '\n') sb.Append(' ');
                else sb.Append('?');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each call is its own BT/ET text object, so Td positions from the page origin
        /// (bottom-left, in points) and needs no earlier text state. The bold flag switches from
        /// font F1 to F2.
        /// </summary>
        static void Txt(StringBuilder sb, double x, double y, string text, double size = 8.5, bool bold = false) {
            sb.Append("BT /").Append(bold ? "F2" : "F1").Append(' ')
              .Append(size.ToString(CultureInfo.InvariantCulture)).Append(" Tf ")
              .Append(x.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
              .Append(y.ToString("0.##", CultureInfo.InvariantCulture)).Append(" Td (")
              .Append(TextEscape(text)).Append(") Tj ET\n");
        }

        /// <summary>
        /// Draws with whatever stroke colour and line width were set last in the stream.
        /// </summary>
        static void Stroke(StringBuilder sb, double x1, double y1, double x2, double y2) {
            sb.Append(x1.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(y1.ToString(CultureInfo.InvariantCulture)).Append(" m ")
              .Append(x2.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(y2.ToString(CultureInfo.InvariantCulture)).Append(" l S\n");
        }

        /// <summary>
        /// With fill set it paints in the current fill colour; otherwise it outlines in the current
        /// stroke colour.
        /// </summary>
        static void Box(StringBuilder sb, double x, double y, double w, double h, bool fill) {
            sb.Append(x.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(y.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(w.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(h.ToString(CultureInfo.InvariantCulture)).Append(fill ? " re f\n" : " re S\n");
        }

        /// <summary>
        /// A value longer than length becomes its first length-3 characters plus "...", so
        /// Clip("ABCDEFGH", 5) gives "AB...". Null gives "".
        /// </summary>
        static string Clip(string value, int length) {
            value = value ?? "";
            return value.Length <= length ? value : value.Substring(0, Math.Max(0, length - 3)) + "...";
        }

        /// <summary>
        /// The cell order matches the (a)-(h) headers; Detail indexes its x positions and clip
        /// widths by these same positions.
        /// </summary>
        static string[] Columns(Trade t) {
            return new[] {
                Clip(t.Description, 31),
                t.DateAcquired,
                t.DateSold,
                N(t.Proceeds),
                N(t.CostBasis),
                Clip(t.AdjustmentCodes, 6),
                N(t.AdjustmentAmount),
                N(t.GainLoss)
            };
        }

        /// <summary>
        /// Returns nothing once activated. Otherwise it draws a pale 108-point "DEMO" rotated 30
        /// degrees inside q/Q, so its colour and matrix do not leak. Because it is emitted first,
        /// later content paints over it.
        /// </summary>
        static string DemoUnderlay() {
            if (License8949.IsActivated()) return "";
            return "q 0.96 0.88 0.88 rg BT /F2 108 Tf 0.866 0.5 -0.5 0.866 115 285 Tm (DEMO) Tj ET Q\n";
        }

        /// <summary>
        /// Renders one page for one box. page and total appear only in the header text, and the
        /// subtotals cover just the rows passed in.
        /// </summary>
        static string Detail(ProjectFile project, string box, List<Trade> rows, int page, int total) {
            var sb = new StringBuilder();
            sb.Append(DemoUnderlay());
            sb.Append("0.06 0.19 0.34 rg 36 745 540 30 re f\n1 1 1 rg\n");
            Txt(sb, 48, 758, "CAPITAL GAINS & FORM 8949 MANAGER", 15, true);
            sb.Append("0 0 0 rg\n");
            Txt(sb, 40, 724, "FORM 8949 SUPPORTING WORKPAPER - NOT AN IRS FILING FORM", 10, true);
            // Any box not in TaxRules.ShortBoxes is labelled LONG.
            Txt(sb, 40, 708, "Tax year: " + project.TaxYear + "    Category: Box " + box + "  (" +
                (TaxRules.ShortBoxes.Contains(box) ? "SHORT" : "LONG") + " TERM)", 10, true);
            Txt(sb, 40, 692, "Taxpayer: " + Clip(project.TaxpayerName, 68), 9);
            Txt(sb, 40, 678, "TIN: " + (string.IsNullOrWhiteSpace(project.TaxpayerTIN) ? "(not supplied)" : project.TaxpayerTIN) +
                "     Page " + page + " of " + total + " for Box " + box, 9);
            Txt(sb, 40, 663, "Columns (d)-(g) are imported or entered; (h) = (d) - (e) + (g). Verify all source records.", 8);
            sb.Append("0.88 0.93 0.98 rg\n");
            Box(sb, 24, 623, 564, 32, true);
            sb.Append("0 0 0 rg\n");
            string[] headers = {
                "(a) Description", "(b) Acquired", "(c) Sold", "(d) Proceeds",
                "(e) Basis", "(f) Code", "(g) Adjust", "(h) Gain/Loss"
            };
            // Nine boundaries for eight columns: each column's left edge plus a right edge at 588.
            // Text sits 2 points inside each edge, and every boundary also gets a vertical rule.
            double[] x = { 24, 159, 219, 279, 349, 419, 454, 519, 588 };
            for (int i = 0; i < headers.Length; i++)
                Txt(sb, x[i] + 2, 635, headers[i], i == 0 ? 7.5 : 6.3, true);
            double h = 29, top = 622;
            sb.Append("0.6 0.7 0.8 RG 0.4 w\n");
            // All bands are drawn even when there are fewer rows, so a short last page keeps the
            // full grid. y is the top of the band, and even bands get a light fill.
            for (int i = 0; i < RowsPerPage; i++) {
                double y = top - i * h;
                if (i % 2 == 0) {
                    sb.Append("0.97 0.98 1 rg\n");
                    Box(sb, 24, y - h + 1, 564, h, true);
                }
                sb.Append("0.70 0.76 0.82 RG\n");
                Stroke(sb, 24, y - h, 588, y - h);
                if (i < rows.Count) {
                    var cells = Columns(rows[i]);
                    sb.Append("0 0 0 rg\n");
                    for (int c = 0; c < cells.Length; c++)
                        Txt(sb, x[c] + 2, y - 18, Clip(cells[c], c == 0 ? 29 : (c == 6 ? 11 : 12)), c == 0 ? 7.2 : 6.8);
                }
            }
            sb.Append("0.68 0.74 0.82 RG\n");
            foreach (double vx in x) Stroke(sb, vx, 245, vx, 655);
            // These totals cover this page only. The footer text tells the reader to add up the
            // pages for a box.
            decimal[] totals = {
                rows.Sum(t => t.Proceeds), rows.Sum(t => t.CostBasis),
                rows.Sum(t => t.AdjustmentAmount), rows.Sum(t => t.GainLoss)
            };
            // The last band leaves its light fill set when it has no row, so text below it is
            // drawn in black again.
            sb.Append("0 0 0 rg\n");
            Txt(sb, 40, 213, "PAGE SUBTOTALS", 10, true);
            Txt(sb, 310, 213, "(d) " + N(totals[0]) + "    (e) " + N(totals[1]), 8);
            Txt(sb, 310, 196, "(g) " + N(totals[2]) + "    (h) " + N(totals[3]), 8);
            Txt(sb, 40, 169, "Schedule D mapping for this category: line " + TaxRules.ScheduleDLine(box) +
                ". Aggregate all pages for the box.", 9);
            Txt(sb, 40, 145, "WARNING: No wash-sale detection, lot selection, or broker reconciliation is performed by this program.", 8, true);
            Txt(sb, 40, 129, "2026 figures are provisional workpapers until a final 2026 IRS form is released and verified.", 8);
            Txt(sb, 40, 74, "Official IRS Form 8949: irs.gov/forms-pubs/about-form-8949", 8);
            return sb.ToString();
        }

        /// <summary>
        /// Places one row per category, 30 points apart going down from y=646, with no paging. The
        /// totals rule sits 16 points below the last row position.
        /// </summary>
        static string Summary(ProjectFile p, List<CategoryTotals> summary) {
            var sb = new StringBuilder();
            sb.Append(DemoUnderlay());
            sb.Append("0.06 0.19 0.34 rg 36 745 540 30 re f\n1 1 1 rg\n");
            Txt(sb, 48, 758, "CAPITAL GAINS - SCHEDULE D WORKPAPER", 14, true);
            sb.Append("0 0 0 rg\n");
            Txt(sb, 40, 722, "NOT AN IRS SCHEDULE D OR FORM 8949 - REVIEW WITH TAX PROFESSIONAL", 10, true);
            Txt(sb, 40, 701, "Taxpayer: " + Clip(p.TaxpayerName, 70) + "     Tax year: " + p.TaxYear, 9);
            Txt(sb, 40, 680, "Category    Schedule D Line    Count      Proceeds          Basis          Adjustments       Gain/Loss", 8, true);
            Stroke(sb, 36, 669, 576, 669);
            int i = 0;
            foreach (var g in summary) {
                double y = 646 - i * 30;
                Txt(sb, 45, y, g.Box, 9, true);
                Txt(sb, 115, y, TaxRules.ScheduleDLine(g.Box), 9);
                Txt(sb, 178, y, g.Count.ToString(), 9);
                Txt(sb, 230, y, N(g.Proceeds), 9);
                Txt(sb, 320, y, N(g.Basis), 9);
                Txt(sb, 413, y, N(g.Adjustment), 9);
                Txt(sb, 508, y, N(g.Gain), 9);
                i++;
            }
            // For example, with three categories yy = 646 - 90 - 16 = 540, and the totals text
            // lands at 512.
            double yy = 646 - i * 30 - 16;
            Stroke(sb, 36, yy, 576, yy);
            Txt(sb, 40, yy - 28, "TOTAL TRANSACTIONS: " + p.Transactions.Count, 10, true);
            // Counts and sums every project transaction directly rather than adding up the summary
            // rows.
            Txt(sb, 300, yy - 28, "NET GAIN / LOSS: " + N(p.Transactions.Sum(x => x.GainLoss)), 10, true);
            Txt(sb, 40, 155, "Totals above may omit transactions that can be reported directly on Schedule D and special cases.", 9);
            Txt(sb, 40, 138, "Do not treat this summary as a complete Schedule D income-tax calculation.", 9);
            Txt(sb, 40, 80, "Source: IRS 2025 Instructions for Form 8949 (irs.gov/instructions/i8949)", 8);
            return sb.ToString();
        }

        /// <summary>
        /// Ceiling division gives the page count per box: 0 rows gives 0 pages, so that box is left
        /// out; 13 rows gives 1 page and 14 gives 2. The summary page is always added last, so the
        /// PDF has at least one page.
        /// </summary>
        public static void Save(string path, ProjectFile p) {
            var pages = new List<string>();
            foreach (var box in TaxRules.AllBoxes) {
                var rows = p.Transactions.Where(t => TaxRules.BoxFor(t) == box).ToList();
                int total = (rows.Count + RowsPerPage - 1) / RowsPerPage;
                for (int pg = 0; pg < total; pg++)
                    pages.Add(Detail(p, box, rows.Skip(pg * RowsPerPage).Take(RowsPerPage).ToList(), pg + 1, total));
            }
            pages.Add(Summary(p, TaxRules.Summarize(p.Transactions)));
            PdfLowLevel.Save(path, pages);
        }
    }

    static class PdfLowLevel {
        /// <summary>
        /// An object's number is its list index plus one, so the order of Add calls fixes every
        /// reference. Catalog is 1, the page tree is 2, page i is 3+2i with its content at 4+2i,
        /// and the fonts follow. For example, three pages give pages 3, 5, 7, contents 4, 6, 8, and
        /// fonts 9 and 10.
        /// </summary>
        public static void Save(string path, List<string> pageStreams) {
            var objects = new List<byte[]>();
            int pageCount = pageStreams.Count, firstPage = 3, font = 3 + 2 * pageCount, bold = font + 1;
            objects.Add(Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(Encoding.ASCII.GetBytes("<< /Type /Pages /Count " + pageCount + " /Kids [" +
                string.Join(" ", Enumerable.Range(0, pageCount).Select(i => (firstPage + 2 * i) + " 0 R")) + " ] >>"));
            for (int i = 0; i < pageCount; i++) {
                int content = firstPage + 2 * i + 1;
                objects.Add(Encoding.ASCII.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] " +
                    "/Resources << /Font << /F1 " + font + " 0 R /F2 " + bold +
                    " 0 R >> >> /Contents " + content + " 0 R >>"));
                byte[] stream = Encoding.ASCII.GetBytes(pageStreams[i]);
                // /Length counts only the stream bytes. It leaves out the newline before
                // endstream.
                byte[] header = Encoding.ASCII.GetBytes("<< /Length " + stream.Length + " >>\nstream\n");
                byte[] footer = Encoding.ASCII.GetBytes("\nendstream");
                byte[] bytes = new byte[header.Length + stream.Length + footer.Length];
                Buffer.BlockCopy(header, 0, bytes, 0, header.Length);
                Buffer.BlockCopy(stream, 0, bytes, header.Length, stream.Length);
                Buffer.BlockCopy(footer, 0, bytes, header.Length + stream.Length, footer.Length);
                objects.Add(bytes);
            }
            objects.Add(Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"));
            objects.Add(Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>"));
            using (var f = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                var header = Encoding.ASCII.GetBytes("%PDF-1.4\n");
                f.Write(header, 0, header.Length);
                // The leading 0 stands for object 0, the free-list head. Each later entry records
                // the byte position where "N 0 obj" starts.
                var offsets = new List<long> { 0 };
                for (int i = 0; i < objects.Count; i++) {
                    offsets.Add(f.Position);
                    var start = Encoding.ASCII.GetBytes((i + 1) + " 0 obj\n");
                    f.Write(start, 0, start.Length);
                    f.Write(objects[i], 0, objects[i].Length);
                    var end = Encoding.ASCII.GetBytes("\nendobj\n");
                    f.Write(end, 0, end.Length);
                }
                long xref = f.Position;
                // The subsection starts at object 0 with objects+1 entries. Each entry is 20
                // bytes: a 10-digit offset, the generation, the type, a space and a LF.
                var x = Encoding.ASCII.GetBytes("xref\n0 " + offsets.Count + "\n0000000000 65535 f \n");
                f.Write(x, 0, x.Length);
                for (int i = 1; i < offsets.Count; i++) {
                    var line = Encoding.ASCII.GetBytes(offsets[i].ToString("0000000000") + " 00000 n \n");
                    f.Write(line, 0, line.Length);
                }
                // /Size uses the same count as the xref header, and startxref points to the xref
                // keyword recorded before the table was written.
                var tr = Encoding.ASCII.GetBytes("trailer\n<< /Size " + offsets.Count + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF");
                f.Write(tr, 0, tr.Length);
            }
        }
    }
}
