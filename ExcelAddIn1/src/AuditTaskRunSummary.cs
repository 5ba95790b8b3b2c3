/*
 * Turns an agent run's row outcomes into the result-panel count line and an exception count.
 * Outcome text is compared, ignoring case, with supported, mismatch, missing_document and
 * ambiguous. Rows with any other outcome, and null rows, count toward the total but fall into no
 * category.
 */
using System;
using System.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// Formats a row-by-row audit run for the result panel.
    /// </summary>
    internal static class AuditTaskRunSummary
    {
        /// <summary>
        /// A null run gives an empty string. Because the total counts every row, the four category
        /// counts may add up to less than it.
        /// </summary>
        public static string BuildOutcomeCounts(ExcelAgentRunResult runResult)
        {
            if (runResult == null)
            {
                return string.Empty;
            }

            int total = runResult.RowOutcomes != null ? runResult.RowOutcomes.Count : 0;
            int supported = CountOutcome(runResult, "supported");
            int mismatch = CountOutcome(runResult, "mismatch");
            int missing = CountOutcome(runResult, "missing_document");
            int ambiguous = CountOutcome(runResult, "ambiguous");
            // Snip count comes from the proposals list, not from the rows.
            int snips = runResult.SnipProposals != null ? runResult.SnipProposals.Count : 0;

            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                UiLocalization.T(
                    "Checked {0} rows. Supported: {1}. Mismatch: {2}. Missing document: {3}. Ambiguous: {4}. Proposed snips: {5}.",
                    "Geprueft: {0} Zeilen. Unterstuetzt: {1}. Abweichung: {2}. Fehlender Beleg: {3}. Mehrdeutig: {4}. Vorgeschlagene Snips: {5}.",
                    "Gecontroleerd: {0} rijen. Ondersteund: {1}. Afwijking: {2}. Ontbrekend document: {3}. Dubbelzinnig: {4}. Voorgestelde snips: {5}."),
                total,
                supported,
                mismatch,
                missing,
                ambiguous,
                snips);
        }

        public static int CountExceptions(ExcelAgentRunResult runResult)
        {
            return CountExceptions(runResult, null);
        }

        /// <summary>
        /// Counts rows that need human attention: not <c>supported</c>, or a
        /// numeric mismatch larger than <paramref name="tolerance"/>. Rounding
        /// noise (e.g. €0.01) stays a silent match; genuine drift stays here.
        /// </summary>
        public static int CountExceptions(ExcelAgentRunResult runResult, double? tolerance)
        {
            if (runResult == null || runResult.RowOutcomes == null)
            {
                return 0;
            }

            // The tolerance is used as an absolute value, and null means zero, so any nonzero
            // difference counts. With tolerance 0.01, a supported row differing by -0.005 is not
            // counted, but one differing by 0.02 is. A mismatch row is counted whatever its
            // difference.
            double limit = tolerance.HasValue ? Math.Abs(tolerance.Value) : 0d;
            return runResult.RowOutcomes.Count(row => row != null
                && (!string.Equals(row.Outcome, "supported", StringComparison.OrdinalIgnoreCase)
                    || (row.Difference.HasValue && Math.Abs(row.Difference.Value) > limit)));
        }

        private static int CountOutcome(ExcelAgentRunResult runResult, string outcome)
        {
            if (runResult == null || runResult.RowOutcomes == null)
            {
                return 0;
            }

            // A null row has no outcome and matches no label.
            return runResult.RowOutcomes.Count(row =>
                string.Equals(row != null ? row.Outcome : null, outcome, StringComparison.OrdinalIgnoreCase));
        }
    }
}
