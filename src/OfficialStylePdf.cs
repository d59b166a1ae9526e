/*
 * Fills a blank two-page IRS Form 8949 template by drawing text on copies of its pages. Save
 * groups trades by box in AllBoxes order, splits each box into pages of up to RowsPerPage rows,
 * and copies page one for short-term boxes or page two for long-term ones. Stamp then draws the
 * header, the box check mark, one line per trade and that page's totals. Coordinates are PDF
 * points from the top-left corner, with long-term layouts sitting 36 points higher. Cell shrinks
 * text to fit and throws rather than truncating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace OBSAFEN
{
    public static class OfficialStylePdf
    {
        /// <summary>
        /// Fixes number and date formatting regardless of the machine's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static OfficialStylePdf()
        {
            // The static constructor runs before any font is created here, so on the Mono runtime
            // the custom resolver is set before first use.
            if (Type.GetType("Mono.Runtime") != null) PdfSharp.Fonts.GlobalFontSettings.FontResolver = new LiberationFontResolver();
        }
        /// <summary>
        /// Eleven trade lines fit on each template page.
        /// </summary>
        const int RowsPerPage = 11;
        /// <summary>
        /// Negatives print in parentheses and zero as 0.00: -1234.5 becomes (1,234.50).
        /// </summary>
        static string Num(decimal n) { return n.ToString("#,##0.00;(#,##0.00);0.00", Inv); }

        static string Date(string text)
        {
            DateTime d;
            // Text that does not parse is printed as typed; parsed dates are reprinted as
            // MM/dd/yyyy.
            if (!TaxRules.TryDate(text, out d)) return text ?? "";
            return d.ToString("MM/dd/yyyy", Inv);
        }

        static string Fit(string text, int chars)
        {
            text = text ?? "";
            return text.Length <= chars ? text : text.Substring(0, chars - 2) + "..";
        }

        static void Cell(XGraphics gfx, string text, double x, double top, double width, double height, double requestedSize, bool rightAlign, bool centerAlign = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Use the largest font size that fits inside the pre-marked official box.
            // Truncation is intentionally avoided because an abbreviated trade
            // description is not reliable filing data.
            double size = requestedSize;
            XFont font = new XFont("Arial", size);
            // Shrinks in 0.25-point steps while text overflows the box minus 3 points of margin;
            // starting at 7.5 it can step down to 5.75 before the final check below.
            while (size > 5.75 && gfx.MeasureString(text, font).Width > width - 3.0) { size -= 0.25; font = new XFont("Arial", size); }
            if (gfx.MeasureString(text, font).Width > width - 3.0)
                throw new InvalidOperationException("A Form 8949 field is too long to print within its box: " + text);
            // The rectangle is inset 1.4 points each side and never narrower than 5 points.
            gfx.DrawString(text, font, XBrushes.Black,
                new XRect(x + 1.4, top + 0.6, Math.Max(5, width - 2.8), height - 1.2),
                centerAlign ? XStringFormats.TopCenter : (rightAlign ? XStringFormats.TopRight : XStringFormats.TopLeft));
        }

        static void MoneyCell(XGraphics gfx, decimal amount, double left, double right, double top)
        {
            // Money columns are given as left and right edges, 12 points high, right-aligned at
            // 7.25 points.
            Cell(gfx, Num(amount), left, top, right - left, 12, 7.25, true);
        }

        /// <summary>
        /// Draws an X inside an 8-point square whose corner is at x, y, inset 1.5 points.
        /// </summary>
        static void Mark(XGraphics gfx, double x, double y)
        {
            XPen p = new XPen(XColors.Black, .9);
            gfx.DrawLine(p, x + 1.5, y + 1.5, x + 6.5, y + 6.5);
            gfx.DrawLine(p, x + 6.5, y + 1.5, x + 1.5, y + 6.5);
        }

        static void DemoMark(XGraphics gfx)
        {
            // Saving and restoring the state keeps the rotation from affecting anything drawn
            // afterwards.
            var state = gfx.Save();
            try
            {
                gfx.TranslateTransform(150, 438);
                gfx.RotateTransform(-29);
                XFont f = new XFont("Arial", 99, XFontStyle.Bold);
                XBrush b = new XSolidBrush(XColor.FromArgb(54, 185, 40, 40));
                gfx.DrawString("DEMO", f, b, new XRect(0, 0, 365, 120), XStringFormats.TopLeft);
            }
            finally { gfx.Restore(state); }
        }

        static void Stamp(PdfPage page, ProjectFile project, string box, List<Trade> trades)
        {
            bool shortTerm = TaxRules.ShortBoxes.Contains(box);
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            {
                double y0 = shortTerm ? 0 : -36;
                // Header fields remain inside the official taxpayer-name and
                // identifying-number boxes even at the largest permitted font.
                Cell(gfx, project.TaxpayerName, 36, 94 + y0, 330.4, 14, 9.25, false); Cell(gfx, project.TaxpayerTIN, 368.2, 94 + y0, 207.8, 14, 9.25, false);
                // The index picks the checkbox row, 12 points apart: box H is index 4 on the
                // short-term page, so its mark sits at 253.75 + 48 = 301.75.
                int order = Array.IndexOf(shortTerm ? TaxRules.ShortBoxes : TaxRules.LongBoxes, box);
                if (order < 0) throw new InvalidOperationException("Unknown Form 8949 box " + box);
                Mark(gfx, 50.4, (shortTerm ? 253.75 : 217.75) + order * 12.0);

                for (int i = 0; i < trades.Count; i++)
                {
                    Trade t = trades[i];
                    // Lines are 24 points apart and text starts at the lower half (top + 12); the
                    // eleventh short-term line (i = 10) starts at 636 and prints from 648.
                    double top = (shortTerm ? 396 : 360) + 24.0 * i, bottom = top + 12;
                    Cell(gfx, t.Description ?? "", 36, bottom, 136.05, 11.5, 7.5, false);
                    Cell(gfx, Date(t.DateAcquired), 172.8, bottom, 50.4, 11.5, 7.1, false, true);
                    Cell(gfx, Date(t.DateSold), 223.2, bottom, 50.4, 11.5, 7.1, false, true);
                    MoneyCell(gfx, t.Proceeds, 272.1, 336.15, bottom);
                    MoneyCell(gfx, t.CostBasis, 336.9, 400.95, bottom);
                    Cell(gfx, t.AdjustmentCodes ?? "", 403.2, bottom, 43.2, 11.5, 7.0, false, true);
                    // A zero adjustment leaves the line blank, but the totals line below always
                    // prints the adjustment sum, even 0.00.
                    if (t.AdjustmentAmount != 0) MoneyCell(gfx, t.AdjustmentAmount, 445.65, 509.7, bottom);
                    MoneyCell(gfx, t.GainLoss, 511.2, 576.0, bottom);
                }

                double totalsBottom = shortTerm ? 708 : 672;
                MoneyCell(gfx, trades.Sum(t => t.Proceeds), 272.1, 336.15, totalsBottom);
                MoneyCell(gfx, trades.Sum(t => t.CostBasis), 336.9, 400.95, totalsBottom);
                MoneyCell(gfx, trades.Sum(t => t.AdjustmentAmount), 445.65, 509.7, totalsBottom);
                MoneyCell(gfx, trades.Sum(t => t.GainLoss), 511.2, 576.0, totalsBottom);
                // Drawn last so the watermark overlays the filled fields when the activation check
                // returns false.
                if (!License8949.IsActivated()) DemoMark(gfx);
            }
        }

        public static void Save(string path, ProjectFile p)
        {
            // Only the year matching the bundled template can be printed.
            if (p.TaxYear != 2025)
                throw new InvalidOperationException("Official IRS 2025 pages are only available for tax year 2025. Use provisional workpapers for 2026.");
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "IRS_Form8949_2025_Blank.pdf");
            if (!File.Exists(template))
                throw new FileNotFoundException("The bundled original 2025 IRS Form 8949 template is missing. Re-extract the full v1.5 project ZIP and rebuild.", template);
            // Import mode is required so pages can be added to another document.
            using (PdfDocument source = PdfReader.Open(template, PdfDocumentOpenMode.Import))
            {
                // Expects exactly two pages of about 612 by 792 points (US Letter), within 3
                // points.
                if (source.PageCount != 2 || Math.Abs(source.Pages[0].Width.Point - 612) > 3 || Math.Abs(source.Pages[0].Height.Point - 792) > 3)
                    throw new InvalidOperationException("Unexpected IRS template. The application requires the official two-page, US-letter 2025 Form 8949.");
                using (PdfDocument outDoc = new PdfDocument())
                {
                    outDoc.Info.Title = "Form 8949 (2025) - Sales and Other Dispositions of Capital Assets";
                    outDoc.Info.Subject = "Completed on original IRS 2025 Form 8949 pages. Verify before filing.";
                    // Short-term pages always come before long-term ones; a box with no trades
                    // adds no page.
                    foreach (string box in TaxRules.AllBoxes)
                    {
                        List<Trade> items = p.Transactions.Where(t => TaxRules.BoxFor(t) == box).ToList();
                        for (int start = 0; start < items.Count; start += RowsPerPage)
                        {
                            int sourcePage = TaxRules.ShortBoxes.Contains(box) ? 0 : 1;
                            PdfPage page = outDoc.AddPage(source.Pages[sourcePage]);
                            // For example, 25 trades in box A produce pages with 11, 11 and 3
                            // lines, each showing totals for only its own lines.
                            Stamp(page, p, box, items.Skip(start).Take(RowsPerPage).ToList());
                        }
                    }
                    // Reached when every trade is unclassifiable or the project has none.
                    if (outDoc.PageCount == 0) throw new InvalidOperationException("No eligible transactions to print.");
                    outDoc.Save(path);
                }
            }
        }
    }
}
