/*
 * Pins down the tax rules and import error paths: box choice for every combination, holding term,
 * each validation finding, Schedule D line mapping, header and number errors, and XLSX cell
 * parsing. The XLSX test writes a bare zip by hand, with only a worksheet and a shared string
 * table, so the reader is checked against the least structure it needs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace OBSAFEN.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Source, basis and asset match in any casing. Source None gives C for a stock even with
        /// basis Yes, and a digital asset reported on 1099-B goes to L when held long.
        /// </summary>
        [Theory]
        [InlineData("Short", "1099-B", "Yes", "Stock", "A")]
        [InlineData("Short", "1099-B", "No", "Stock", "B")]
        [InlineData("Short", "1099-S", "N/A", "Other", "C")]
        [InlineData("Short", "None", "Yes", "Stock", "C")]
        [InlineData("Short", "1099-DA", "yes", "Other", "G")]
        [InlineData("Short", "1099-da", "No", "Digital Asset", "H")]
        [InlineData("Short", "None", "N/A", "Digital Asset", "I")]
        [InlineData("Long", "1099-b", "Yes", "ETF", "D")]
        [InlineData("Long", "1099-B", "No", "Bond", "E")]
        [InlineData("Long", "1099-S", "N/A", "Other", "F")]
        [InlineData("Long", "1099-DA", "Yes", "Digital Asset", "J")]
        [InlineData("Long", "1099-DA", "N/A", "Digital Asset", "K")]
        [InlineData("Long", "1099-B", "Yes", "digital asset", "L")]
        public void BoxForCoversAllTwelveBoxes(string term, string source, string basis, string asset, string box)
        {
            var t = TestFiles.Trade("2025-01-02", "2025-03-04", 1m, 1m, source, basis, asset);
            // An explicit term overrides whatever the dates would give.
            t.HoldingTerm = term;
            Assert.Equal(box, TaxRules.BoxFor(t));
        }

        [Fact]
        public void TermTurnsLongTheDayAfterTheAnniversary()
        {
            // The lot is acquired on a leap day: a sale on 2025-02-28 is still short, while one on
            // 3/1/2025, written month/day/year, is long.
            var t = TestFiles.Trade("2024-02-29", "2025-02-28", 1m, 1m);
            Assert.Equal("Short", TaxRules.Term(t));
            t.DateSold = "3/1/2025";
            Assert.Equal("Long", TaxRules.Term(t));
            // An explicit term wins in any casing, even against a one-day hold. With Auto, an
            // unparsable acquisition date gives "?" for both term and box.
            t.HoldingTerm = "short";
            Assert.Equal("Short", TaxRules.Term(t));
            t.HoldingTerm = "LONG"; t.DateSold = "2024-03-01";
            Assert.Equal("Long", TaxRules.Term(t));
            t.HoldingTerm = "Auto"; t.DateAcquired = "Various";
            Assert.Equal("?", TaxRules.Term(t));
            Assert.Equal("?", TaxRules.BoxFor(t));
        }

        [Fact]
        public void ValidateReportsEachFinding()
        {
            var good = TestFiles.Trade("2025-01-02", "2025-03-04", 10m, 5m);
            good.AdjustmentCodes = "W"; good.AdjustmentAmount = 3m;
            Assert.Empty(TaxRules.Validate(good, 2, 2025));

            // Builds a fresh good trade, applies one change, validates it as row 7, and returns
            // the first finding that has that row prefix and the expected text, or null if none
            // does.
            Func<Action<Trade>, string, string> finding = (change, text) =>
            {
                var t = TestFiles.Trade("2025-01-02", "2025-03-04", 10m, 5m);
                change(t);
                var found = TaxRules.Validate(t, 7, 2025);
                return found.FirstOrDefault(f => f.StartsWith("Row 7: ") && f.Contains(text));
            };
            Assert.NotNull(finding(t => t.Description = " ", "Description is required"));
            Assert.NotNull(finding(t => t.DateSold = "2026-01-02", "differs from selected tax year 2025"));
            Assert.NotNull(finding(t => t.DateSold = "03/04/25x", "Enter Date Sold"));
            Assert.NotNull(finding(t => t.DateAcquired = "2025-03-05", "Acquisition cannot be after sale"));
            Assert.NotNull(finding(t => t.Quantity = -1m, "cannot be negative"));
            // An amount without a code and a code without an amount are separate findings. A
            // lowercase w with a negative amount gets past the letter check and reaches the sign
            // check.
            Assert.NotNull(finding(t => t.AdjustmentAmount = 5m, "requires IRS adjustment code"));
            Assert.NotNull(finding(t => t.AdjustmentCodes = "B", "Confirm adjustment codes with zero adjustment"));
            Assert.NotNull(finding(t => { t.AdjustmentCodes = "W,B"; t.AdjustmentAmount = 1m; }, "letters only"));
            Assert.NotNull(finding(t => { t.AdjustmentCodes = "w"; t.AdjustmentAmount = -1m; }, "positive adjustment"));
            Assert.NotNull(finding(t => t.ReportingSource = "1099-X", "Reporting Source must be"));
            Assert.NotNull(finding(t => t.BasisReported = "N/A", "Basis Reported must be Yes or No"));
            // Validate rejects the lowercase term that Term accepts.
            Assert.NotNull(finding(t => t.HoldingTerm = "short", "Holding Term must be"));
            // A digital asset reported on 1099-B is flagged for review.
            Assert.NotNull(finding(t => t.AssetType = "Digital Asset", "Review reporting source"));
        }

        [Fact]
        public void ScheduleDLinePairsBoxes()
        {
            Assert.Equal(new[] { "1b", "2", "3", "1b", "2", "3", "8b", "9", "10", "8b", "9", "10" }, TaxRules.AllBoxes.Select(TaxRules.ScheduleDLine));
        }

        [Fact]
        public void ImportRejectsWrongHeaderAndBadNumbers()
        {
            string path = TestFiles.Temp(".csv");
            File.WriteAllText(path, string.Join(",", Importers.Headers).Replace("Cost Basis", "Basis") + "\n");
            // Column numbers in the message count from 1. Throws<Exception> matches only that
            // exact type, not a subclass.
            Assert.Contains("Invalid template at column 5. Expected 'Cost Basis'", Assert.Throws<Exception>(() => Importers.Read(path)).Message);
            File.WriteAllText(path, string.Join(",", Importers.Headers) + "\nA,2025-01-02,2025-03-04,10,5,,,,,,,1.2.3,,\n");
            // A bad number surfaces as a FormatException naming the data row, counted with the
            // header as row 1, and the column.
            Assert.Equal("Row 2, Quantity: invalid number '1.2.3'.", Assert.Throws<FormatException>(() => Importers.Read(path)).Message);
            File.WriteAllText(path, "");
            Assert.Equal("The selected file is empty.", Assert.Throws<Exception>(() => Importers.Read(path)).Message);
            File.Delete(path);
        }

        [Fact]
        public void XlsxImportReadsSharedAndInlineStringsSerialDatesAndExponents()
        {
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            var header = new StringBuilder("<row r=\"1\">");
            // Header cells hold shared-string indexes 0 to Headers.Length − 1, one per header, in
            // columns A onward.
            for (int i = 0; i < Importers.Headers.Length; i++)
                header.Append("<c r=\"" + (char)('A' + i) + "1\" t=\"s\"><v>" + i + "</v></c>");
            header.Append("</row>");
            // Row 2 holds an inline string whose runs join into "Inline text", serial 45658 read
            // as 2025-01-01, shared index 14 pointing at the extra split string 2025-03-04, the
            // exponent 1.5E-05 as quantity, out-of-range shared index 99 kept as its number, and a
            // Z cell past the headers that is ignored. Cells are placed by their r reference, so
            // columns E to K stay empty.
            string sheet = "<worksheet " + ns + "><sheetData>" + header +
                "<row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>Inline </t><r><t>text</t></r></is></c><c r=\"B2\"><v>45658</v></c>" +
                "<c r=\"C2\" t=\"s\"><v>14</v></c><c r=\"D2\"><v>12.5</v></c><c r=\"L2\"><v>1.5E-05</v></c><c r=\"M2\" t=\"s\"><v>99</v></c><c r=\"Z2\"><v>ignored</v></c></row></sheetData></worksheet>";
            string strings = "<sst " + ns + ">" + string.Concat(Importers.Headers.Select(h => "<si><t>" + h + "</t></si>")) + "<si><r><t>2025-</t></r><r><t>03-04</t></r></si></sst>";
            string path = TestFiles.Temp(".xlsx");
            // Only the two entries the reader needs are written, with no content types or workbook
            // part.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var part in new[] { Tuple.Create("xl/worksheets/sheet1.xml", sheet), Tuple.Create("xl/sharedStrings.xml", strings) })
                    using (var w = new StreamWriter(zip.CreateEntry(part.Item1).Open())) w.Write(part.Item2);
            }
            var t = Assert.Single(Importers.Read(path));
            File.Delete(path);

            Assert.Equal("Inline text", t.Description);
            Assert.Equal("2025-01-01", t.DateAcquired);
            Assert.Equal("2025-03-04", t.DateSold);
            Assert.Equal(12.5m, t.Proceeds);
            Assert.Equal(0.000015m, t.Quantity);
            Assert.Equal("99", t.ReferenceID);
        }
    }
}
