/*
 * Runs each user job through the same static classes the main window calls: saving and reopening a
 * project as XML, CSV import and export, the per-box summary, the workpaper PDF and passcode
 * handling. Trades come from TestFiles.Trade. Temporary files get unique names and are deleted
 * after reading. The PDF test checks both the page text that pdftotext extracts and the raw file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Xunit;

namespace OBSAFEN.Tests
{
    /// <summary>One test a job, through the classes that MainForm calls for it.</summary>
    public class JobTests
    {
        [Fact]
        public void ProjectSurvivesSaveAndOpen()
        {
            var project = new ProjectFile { TaxpayerName = "Pat Example", TaxpayerTIN = "123-45-6789", TaxYear = 2026 };
            project.Transactions.Add(TestFiles.Trade("2026-01-02", "2026-02-03", 1000m, 1200m));
            project.Transactions[0].AdjustmentCodes = "W"; project.Transactions[0].AdjustmentAmount = 200m;
            project.Transactions.Add(TestFiles.Trade("2020-01-02", "2026-02-03", 50m, 10m, "1099-DA", "No", "Digital Asset"));
            var serializer = new XmlSerializer(typeof(ProjectFile));
            var buffer = new StringWriter();
            serializer.Serialize(buffer, project);
            // GainLoss and Box are derived values and must not be written to the XML.
            Assert.DoesNotContain("<GainLoss>", buffer.ToString());
            Assert.DoesNotContain("<Box>", buffer.ToString());

            var back = (ProjectFile)serializer.Deserialize(new StringReader(buffer.ToString()));
            Assert.Equal("Pat Example", back.TaxpayerName);
            Assert.Equal("123-45-6789", back.TaxpayerTIN);
            Assert.Equal(2026, back.TaxYear);
            // Both are recomputed after loading: 1000 − 1200 + 200 gives 0 in Box A, and the
            // long-held 1099-DA lot with basis No gives 50 − 10 = 40 in Box K.
            Assert.Equal(new[] { 0m, 40m }, back.Transactions.Select(t => t.GainLoss));
            Assert.Equal(new[] { "A", "K" }, back.Transactions.Select(t => t.Box));
        }

        [Fact]
        public void CsvImportParsesQuotesMoneyAndDefaults()
        {
            string path = TestFiles.Temp(".csv");
            // The data row tests an embedded comma with doubled quotes, a month/day/year date, a
            // dollar sign with thousands separators, parentheses as a negative amount and a
            // lowercase code. Its empty source, basis, term and asset cells take their defaults,
            // and the all-commas row must be skipped rather than read as a trade.
            File.WriteAllText(path, string.Join(",", Importers.Headers) + "\r\n" +
                "\"Acme, Inc. \"\"A\"\"\",01/05/2025,2025-03-10,\"$1,500.25\",\"(1,234.50)\",w,12,,,,,3,R-1,note\r\n" +
                ",,,,,,,,,,,,,\r\n");
            var trades = Importers.Read(path);
            File.Delete(path);

            var t = Assert.Single(trades);
            Assert.Equal("Acme, Inc. \"A\"", t.Description);
            Assert.Equal("2025-01-05", t.DateAcquired);
            Assert.Equal(1500.25m, t.Proceeds);
            Assert.Equal(-1234.50m, t.CostBasis);
            Assert.Equal("W", t.AdjustmentCodes);
            Assert.Equal(new[] { "None", "N/A", "Auto", "Other" }, new[] { t.ReportingSource, t.BasisReported, t.HoldingTerm, t.AssetType });
            Assert.Equal(3m, t.Quantity);
        }

        [Fact]
        public void CsvExportReadsBackTheSameTrades()
        {
            var trades = new List<Trade> { TestFiles.Trade("2025-01-02", "2025-05-06", 1234.5m, 1000m), TestFiles.Trade("2019-01-02", "2025-05-06", 10m, 20m, "1099-S", "N/A", "Other") };
            // A quote, a comma and a line break inside fields force the writer to quote them and
            // the reader to accept a newline inside quotes.
            trades[0].Description = "Quote \"q\", comma"; trades[0].Notes = "two\nlines"; trades[1].Quantity = 0.25m; trades[1].ReferenceID = "X9";
            string path = TestFiles.Temp(".csv");
            Importers.WriteCsv(path, trades);
            var back = Importers.Read(path);
            File.Delete(path);

            Assert.Equal(trades.Count, back.Count);
            // Every public property, derived ones included, is compared by value, so any field the
            // writer drops or the reader alters fails here.
            for (int i = 0; i < trades.Count; i++)
                foreach (var property in typeof(Trade).GetProperties())
                    Assert.Equal(property.GetValue(trades[i]), property.GetValue(back[i]));
        }

        [Fact]
        public void SummaryGroupsByBoxInFormOrder()
        {
            var trades = new List<Trade> {
                TestFiles.Trade("2020-01-01", "2025-06-01", 100m, 40m),
                TestFiles.Trade("2025-01-01", "2025-06-01", 10m, 4m, "1099-DA"),
                TestFiles.Trade("2025-01-01", "2025-06-01", 30m, 50m),
                TestFiles.Trade("2025-02-01", "2025-06-01", 5m, 1m),
                TestFiles.Trade("unknown", "2025-06-01", 999m, 1m)
            };
            trades[3].AdjustmentAmount = 7m;
            var summary = TaxRules.Summarize(trades);

            // The "unknown" acquisition date gives no term, so that trade falls outside every box
            // and only four are counted. Boxes come out in AllBoxes order, which puts the short
            // digital asset box G before the long box D.
            Assert.Equal(new[] { "A", "G", "D" }, summary.Select(c => c.Box));
            var a = summary[0];
            // Box A: proceeds 30 + 5 = 35, basis 50 + 1 = 51, adjustment 7, gain 35 − 51 + 7 = −9.
            // The uncoded adjustment still counts, since Summarize does not validate.
            Assert.Equal(new object[] { 2, 35m, 51m, 7m, -9m }, new object[] { a.Count, a.Proceeds, a.Basis, a.Adjustment, a.Gain });
            Assert.Equal(4, summary.Sum(c => c.Count));
        }

        [Fact]
        public void WorkpaperPdfPrintsDetailPagesAndSummary()
        {
            var project = new ProjectFile { TaxpayerName = "Pat Example", TaxYear = 2026 };
            // Fourteen short lots with proceeds 101 to 114 overflow a thirteen-row Box A page, one
            // long lot loses 300 in Box D, and a summary page follows.
            for (int i = 1; i <= 14; i++) { var t = TestFiles.Trade("2026-01-02", "2026-03-04", 100m + i, 100m); t.Description = "Short lot " + i; project.Transactions.Add(t); }
            project.Transactions.Add(TestFiles.Trade("2020-01-02", "2026-03-04", 500m, 800m));
            string raw;
            var sheets = TestFiles.SavedPdfPages(path => WorkpaperPdf.Save(path, project), out raw);

            Assert.Equal(4, sheets.Length);
            Assert.Contains("Page 1 of 2 for Box A", sheets[0]);
            Assert.Contains("Short lot 13", sheets[0]);
            Assert.DoesNotContain("Short lot 14", sheets[0]);
            Assert.Contains("Short lot 14", sheets[1]);
            // Page subtotal of column (d): 1300 + (1 + … + 13) = 1391.
            Assert.Contains("(d) 1,391.00", sheets[0]);
            Assert.Contains("Box D", sheets[2]);
            Assert.Contains("(300.00)", sheets[2]);
            Assert.Contains("TOTAL TRANSACTIONS: 15", sheets[3]);
            // The short gains 1 through 14 sum to 105; subtracting the 300 Box D loss gives −195.
            Assert.Contains("NET GAIN / LOSS: (195.00)", sheets[3]);
            // One DEMO mark is printed per page while the program is not activated. The raw
            // matches can only succeed if the content streams are stored uncompressed.
            Assert.Equal(4, Regex.Matches(raw, @"\(DEMO\) Tj").Count);
            // Page text under a short page's grid is drawn in black, not in the light band fill.
            var subtotals = Regex.Matches(raw, @"BT /F2 10 Tf 40 213").Cast<Match>().ToList();
            Assert.Equal(3, subtotals.Count);
            foreach (var m in subtotals)
            {
                // Searching back from each subtotal finds the nearest rg fill setting, whose
                // operands must be black.
                int fill = raw.LastIndexOf(" rg\n", m.Index, StringComparison.Ordinal);
                Assert.EndsWith("\n0 0 0", raw.Substring(0, fill));
            }
        }

        [Fact]
        public void RegistrationRefusesAWrongPasscodeAndFormatsInput()
        {
            Assert.False(License8949.Activate("1234-5678-9012"));
            Assert.False(License8949.Activate("12345"));
            // This holds only while the machine running the tests has no activation.
            Assert.False(License8949.IsActivated());
            Assert.StartsWith("DEMO", License8949.TrialInfo());
            // Input is reduced to digits only, grouped in hyphenated fours, with at most twelve
            // digits, so the thirteenth digit is dropped.
            Assert.Equal("1234", License8949.FormatPasscode("12a34"));
            Assert.Equal("1234-56", License8949.FormatPasscode("123456"));
            Assert.Equal("1234-5678-9012", License8949.FormatPasscode(" 1234 5678-90123"));
        }
    }
}
