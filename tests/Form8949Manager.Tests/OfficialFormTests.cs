/*
 * Checks the sample and blank workbooks shipped in the assets folder beside the test binary, and
 * the 2025 form writer that prints onto the bundled template.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace OBSAFEN.Tests
{
    /// <summary>The shipped assets and the 2025 pages printed onto the bundled template.</summary>
    public class OfficialFormTests
    {
        static readonly string Assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");

        [Fact]
        public void DemoWorkbookLoadsCleanFor2025()
        {
            var trades = Importers.Read(Path.Combine(Assets, "Form8949_Sample_2025_Transactions.xlsx"));
            Assert.InRange(trades.Count, 8, 12);
            // Numbering starts at 2 to sit under the header row; row++ runs once per trade as
            // SelectMany enumerates.
            int row = 2;
            Assert.Empty(trades.SelectMany(t => TaxRules.Validate(t, row++, 2025)));
            var boxes = trades.Select(t => t.Box).ToList();
            // The sample must cover every box from A to F, plus at least one digital asset box
            // from G to L.
            Assert.Superset(new[] { "A", "B", "C", "D", "E", "F" }.ToHashSet(), boxes.ToHashSet());
            Assert.Contains(boxes, b => "GHIJKL".Contains(b));
            Assert.Contains(trades, t => t.AdjustmentCodes == "W" && t.AdjustmentAmount > 0);
            Assert.Contains(trades, t => t.GainLoss < 0);
            Assert.Equal(trades.Count, trades.Select(t => t.ReferenceID).Distinct().Count());
        }

        [Fact]
        public void BlankImportTemplateHasHeadersOnly()
        {
            string path = Path.Combine(Assets, "Form8949_Standard_Import_Template.xlsx");
            // ReadXlsx yields raw rows. The blank template's only row must equal Headers, and Read
            // turns a header-only sheet into no trades.
            Assert.Equal(Importers.Headers, Importers.ReadXlsx(path).Single());
            Assert.Empty(Importers.Read(path));
        }

        [Fact]
        public void Form2025PrintsOnePagePerBoxOfElevenRows()
        {
            var project = new ProjectFile { TaxpayerName = "Pat Example", TaxpayerTIN = "123-45-6789" };
            // Twelve short lots overflow the eleven rows of one Box A page. The long 1099-B lot
            // with basis No goes to Box E on its own page, and no summary page follows.
            for (int i = 1; i <= 12; i++) { var t = TestFiles.Trade("2025-01-02", "2025-03-04", 100m + i, 100m); t.Description = "Short lot " + i; project.Transactions.Add(t); }
            var wash = TestFiles.Trade("2020-01-02", "2025-03-04", 1000m, 1200m, "1099-B", "No");
            wash.AdjustmentCodes = "W"; wash.AdjustmentAmount = 150m;
            project.Transactions.Add(wash);
            string raw;
            var sheets = TestFiles.SavedPdfPages(path => OfficialStylePdf.Save(path, project), out raw);

            Assert.Equal(3, sheets.Length);
            Assert.All(sheets, s => Assert.Contains("123-45-6789", s));
            Assert.Contains("Short lot 11", sheets[0]);
            Assert.DoesNotContain("Short lot 12", sheets[0]);
            Assert.Contains("Short lot 12", sheets[1]);
            // Dates print as month/day/year, and the wash sale gives 1000 − 1200 + 150 = −50.
            Assert.Contains("01/02/2020", sheets[2]);
            Assert.Contains("(50.00)", sheets[2]);
            // Page subtotal of proceeds: 1100 + (1 + … + 11) = 1166.
            Assert.Contains("1,166.00", sheets[0]);
        }

        [Fact]
        public void Form2025RefusesOtherYearsAndProjectsWithNothingToPrint()
        {
            // A 2026 project is refused before anything is printed. The next new ProjectFile keeps
            // its default year, which passes that check; it is refused only because "Various"
            // gives no term and so no box.
            var project = new ProjectFile { TaxYear = 2026 };
            project.Transactions.Add(TestFiles.Trade("2026-01-02", "2026-03-04", 1m, 1m));
            string path = TestFiles.Temp(".pdf");
            Assert.Contains("only available for tax year 2025", Assert.Throws<InvalidOperationException>(() => OfficialStylePdf.Save(path, project)).Message);
            project = new ProjectFile();
            project.Transactions.Add(TestFiles.Trade("Various", "2025-03-04", 1m, 1m));
            Assert.Equal("No eligible transactions to print.", Assert.Throws<InvalidOperationException>(() => OfficialStylePdf.Save(path, project)).Message);
            // Neither refusal leaves a file behind.
            Assert.False(File.Exists(path));
        }
    }
}
