/*
 * Helpers shared by the tests: unique temporary paths, a trade factory, and a PDF page reader
 * built on the pdftotext tool, which must be on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace OBSAFEN.Tests
{
    static class TestFiles
    {
        public static string Temp(string extension)
        {
            // This only makes a name; the file itself is not created.
            return Path.Combine(Path.GetTempPath(), "f8949-" + Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// The defaults 1099-B, basis Yes and Stock put the trade in Box A or D, depending on its
        /// dates.
        /// </summary>
        public static Trade Trade(string acquired, string sold, decimal proceeds, decimal basis, string source = "1099-B", string basisReported = "Yes", string asset = "Stock")
        {
            return new Trade { Description = "Lot " + acquired + " " + sold, DateAcquired = acquired, DateSold = sold, Proceeds = proceeds, CostBasis = basis, ReportingSource = source, BasisReported = basisReported, AssetType = asset };
        }

        /// <summary>Saves a PDF through the given writer and returns the text of each page, as poppler's pdftotext reads it.</summary>
        public static string[] SavedPdfPages(Action<string> save, out string raw)
        {
            string path = Temp(".pdf");
            save(path);
            raw = File.ReadAllText(path);
            var info = new ProcessStartInfo("pdftotext", "-layout \"" + path + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child process.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                File.Delete(path);
                // pdftotext ends every page with a form feed, so the last piece after the split is
                // empty and is dropped.
                string[] pages = text.Split('\f');
                return pages.Take(pages.Length - 1).ToArray();
            }
        }
    }
}
