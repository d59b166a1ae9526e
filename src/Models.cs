/*
 * Models stock and digital-asset trades, a saved project holding them, and the rules that turn a
 * trade into a Form 8949 box. Term decides short or long holding, BoxFor combines that with asset
 * type, reporting source and basis flag, and Summarize and the PDF writer both group trades by
 * BoxFor, so any change to box rules changes both outputs together. Trade.GainLoss and Trade.Box
 * are recomputed on every read and marked XmlIgnore, so a saved project stores only the entered
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace OBSAFEN
{
    [Serializable]
    public class Trade
    {
        public string Description { get; set; }
        public string DateAcquired { get; set; }
        public string DateSold { get; set; }
        public decimal Proceeds { get; set; }
        public decimal CostBasis { get; set; }
        public string AdjustmentCodes { get; set; }
        public decimal AdjustmentAmount { get; set; }
        public string ReportingSource { get; set; }
        public string BasisReported { get; set; }
        public string HoldingTerm { get; set; }
        public string AssetType { get; set; }
        public decimal Quantity { get; set; }
        public string ReferenceID { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// With these defaults (source 1099-B, basis reported Yes, term Auto) a new non-digital
        /// trade lands in box A or D as soon as both dates parse.
        /// </summary>
        public Trade()
        {
            Description = ""; DateAcquired = ""; DateSold = ""; AdjustmentCodes = "";
            ReportingSource = "1099-B"; BasisReported = "Yes"; HoldingTerm = "Auto";
            AssetType = "Stock"; ReferenceID = ""; Notes = "";
        }

        /// <summary>
        /// Adjustment is added, not subtracted: proceeds 1,000, basis 1,200 and a W adjustment of
        /// 200 give a gain of 0.
        /// </summary>
        [XmlIgnore] public decimal GainLoss { get { return Proceeds - CostBasis + AdjustmentAmount; } }
        [XmlIgnore] public string Box { get { return TaxRules.BoxFor(this); } }
    }

    [Serializable]
    public class ProjectFile
    {
        public string TaxpayerName { get; set; }
        public string TaxpayerTIN { get; set; }
        public int TaxYear { get; set; }
        public List<Trade> Transactions { get; set; }
        /// <summary>
        /// The default tax year is the only year OfficialStylePdf.Save accepts.
        /// </summary>
        public ProjectFile() { TaxpayerName = ""; TaxpayerTIN = ""; TaxYear = 2025; Transactions = new List<Trade>(); }
    }

    /// <summary>
    /// One summary row per box with at least one trade: count plus the summed money columns.
    /// </summary>
    public class CategoryTotals
    {
        public string Box;
        public int Count;
        public decimal Proceeds;
        public decimal Basis;
        public decimal Adjustment;
        public decimal Gain;
    }

    public static class TaxRules
    {
        /// <summary>
        /// AllBoxes lists short-term boxes before long-term ones, and that order fixes the order of
        /// summary rows and PDF pages.
        /// </summary>
        public static readonly string[] ShortBoxes = new string[] { "A", "B", "C", "G", "H", "I" };
        public static readonly string[] LongBoxes = new string[] { "D", "E", "F", "J", "K", "L" };
        public static readonly string[] AllBoxes = new string[] { "A", "B", "C", "G", "H", "I", "D", "E", "F", "J", "K", "L" };

        // Accepts American dates and US calendar ISO dates. No UI culture dependence.
        public static bool TryDate(string input, out DateTime d)
        {
            // Null becomes empty so Trim cannot throw; an empty string then fails every format.
            input = (input ?? "").Trim();
            // Formats are exact, so an ISO date with a one-digit month or day fails, while the
            // slash forms accept one or two digits.
            return DateTime.TryParseExact(input, new string[] { "yyyy-MM-dd", "M/d/yyyy", "MM/dd/yyyy", "M/d/yy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        public static string Term(Trade t)
        {
            // An explicit Short or Long, in any letter case, overrides the dates entirely; Auto or
            // any other value falls through to the date test.
            if (string.Equals(t.HoldingTerm, "Short", StringComparison.OrdinalIgnoreCase)) return "Short";
            if (string.Equals(t.HoldingTerm, "Long", StringComparison.OrdinalIgnoreCase)) return "Long";
            DateTime a, s;
            // "?" means unclassifiable; BoxFor passes it on, so such trades fall in no box and are
            // left out of totals and pages.
            if (!TryDate(t.DateAcquired, out a) || !TryDate(t.DateSold, out s)) return "?";
            // Holding one year or less is short-term: bought 3/15 and sold 3/15 of the next year
            // is Short, sold 3/16 is Long.
            return (s <= a.AddYears(1)) ? "Short" : "Long";
        }

        public static string BoxFor(Trade t)
        {
            string term = Term(t);
            if (term == "?") return "?";
            bool longTerm = term == "Long";
            // A trade counts as digital if either its asset type says so or its source is 1099-DA.
            bool digital = (t.AssetType ?? "").Equals("Digital Asset", StringComparison.OrdinalIgnoreCase) || (t.ReportingSource ?? "").Equals("1099-DA", StringComparison.OrdinalIgnoreCase);
            bool basis = (t.BasisReported ?? "").Equals("Yes", StringComparison.OrdinalIgnoreCase);

            if (digital)
            {
                if ((t.ReportingSource ?? "").Equals("1099-DA", StringComparison.OrdinalIgnoreCase))
                {
                    if (!longTerm) return basis ? "G" : "H";
                    return basis ? "J" : "K";
                }
                return longTerm ? "L" : "I";
            }

            // Non-digital 1099-B splits by basis into A/B or D/E; every other source, including
            // unrecognised text, falls through to C or F.
            if ((t.ReportingSource ?? "").Equals("1099-B", StringComparison.OrdinalIgnoreCase))
            {
                if (!longTerm) return basis ? "A" : "B";
                return basis ? "D" : "E";
            }

            // 1099-S/None workpapers. For 2025, no basis reported is IRS box C/F.
            return longTerm ? "F" : "C";
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, each prefixed with the caller's
        /// row number; an empty list means the row passed.
        /// </summary>
        public static List<string> Validate(Trade t, int row, int year)
        {
            List<string> e = new List<string>();
            string p = "Row " + row + ": ";
            if (string.IsNullOrWhiteSpace(t.Description)) e.Add(p + "Description is required.");
            DateTime s, a;
            if (!TryDate(t.DateSold, out s)) e.Add(p + "Enter Date Sold as YYYY-MM-DD.");
            else if (s.Year != year) e.Add(p + "Date Sold " + s.ToString("yyyy-MM-dd") + " differs from selected tax year " + year + ".");
            // The order check re-parses DateSold and runs only when both dates parse, so one bad
            // date yields a single message.
            if (!TryDate(t.DateAcquired, out a)) e.Add(p + "Enter Date Acquired as YYYY-MM-DD (special inherited/Various dates need professional preparation).");
            else if (TryDate(t.DateSold, out s) && a > s) e.Add(p + "Acquisition cannot be after sale.");
            if (t.Proceeds < 0 || t.CostBasis < 0 || t.Quantity < 0) e.Add(p + "Proceeds, basis and quantity cannot be negative.");
            // Codes and amount must appear together; each of these two checks reports the half
            // that is missing.
            if (t.AdjustmentAmount != 0 && string.IsNullOrWhiteSpace(t.AdjustmentCodes)) e.Add(p + "Adjustment Amount requires IRS adjustment code(s).");
            if (!string.IsNullOrWhiteSpace(t.AdjustmentCodes) && t.AdjustmentAmount == 0)
                e.Add(p + "Confirm adjustment codes with zero adjustment; use zero only if IRS rules expressly require it.");
            // After trimming and upper-casing, any inner space or punctuation fails: "BO" passes,
            // "B O" and "B,O" do not.
            string codes = (t.AdjustmentCodes ?? "").Trim().ToUpperInvariant();
            if (codes.Any(ch => !char.IsLetter(ch))) e.Add(p + "Adjustment codes must contain letters only, e.g. W or BO.");
            if (codes.Contains("W") && t.AdjustmentAmount < 0) e.Add(p + "Code W disallowed wash-sale loss is normally a positive adjustment.");
            // These membership tests are exact, case-sensitive matches, unlike the
            // case-insensitive comparisons in BoxFor.
            if (!new[] { "1099-B", "1099-DA", "1099-S", "None" }.Contains(t.ReportingSource)) e.Add(p + "Reporting Source must be 1099-B, 1099-DA, 1099-S or None.");
            // Basis Reported is only checked for sources that carry a basis flag.
            if (new[] { "1099-B", "1099-DA" }.Contains(t.ReportingSource))
            {
                if (!new[] { "Yes", "No" }.Contains(t.BasisReported)) e.Add(p + "Basis Reported must be Yes or No for 1099-B/1099-DA.");
            }
            if (!new[] { "Auto", "Short", "Long" }.Contains(t.HoldingTerm)) e.Add(p + "Holding Term must be Auto, Short, or Long.");
            if (t.AssetType == "Digital Asset" && t.ReportingSource == "1099-B") e.Add(p + "Review reporting source. Digital assets reported on 1099-B can require specialist classification; automatic import is not supported for this combination.");
            return e;
        }

        /// <summary>
        /// Runs one filter pass per box in AllBoxes order, so source is enumerated once per box and
        /// BoxFor runs for each trade in each pass; boxes with no trades are skipped.
        /// </summary>
        public static List<CategoryTotals> Summarize(IEnumerable<Trade> source)
        {
            List<CategoryTotals> r = new List<CategoryTotals>();
            foreach (string box in AllBoxes)
            {
                List<Trade> xs = source.Where(x => BoxFor(x) == box).ToList();
                if (xs.Count == 0) continue;
                r.Add(new CategoryTotals { Box = box, Count = xs.Count,
                    Proceeds = xs.Sum(x => x.Proceeds), Basis = xs.Sum(x => x.CostBasis),
                    Adjustment = xs.Sum(x => x.AdjustmentAmount), Gain = xs.Sum(x => x.GainLoss) });
            }
            return r;
        }

        public static string ScheduleDLine(string box)
        {
            // A/G->1b, B/H->2, C/I->3, D/J->8b, E/K->9, F/L->10.
            if (box == "A" || box == "G") return "1b";
            if (box == "B" || box == "H") return "2";
            if (box == "C" || box == "I") return "3";
            if (box == "D" || box == "J") return "8b";
            if (box == "E" || box == "K") return "9";
            return "10";
        }
    }
}
