using System;
using System.Configuration;
using System.Globalization;

namespace ExcelAddIn1
{
    /// <summary>
    /// Routes low-confidence Excel agent write proposals to the human approval card
    /// instead of auto-applying them on the review row.
    /// Threshold: App.config <c>CysaFen.AgentConfidenceThreshold</c> (0–1, default 0.55).
    /// An empty proposal value is treated as a missing extraction and is never routed.
    /// </summary>
    internal static class AgentConfidenceRouter
    {
        private const double DefaultThreshold = 0.55;

        public static double Threshold
        {
            get
            {
                try
                {
                    // The setting is re-read on every access; a missing, unparsable or
                    // out-of-range value such as 1.5 falls back to 0.55.
                    string raw = ConfigurationManager.AppSettings["CysaFen.AgentConfidenceThreshold"];
                    double parsed;
                    if (!string.IsNullOrWhiteSpace(raw)
                        && double.TryParse(
                            raw.Trim(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out parsed)
                        && parsed >= 0d
                        && parsed <= 1d)
                    {
                        return parsed;
                    }
                }
                catch
                {
                    // Fall through to default.
                }

                return DefaultThreshold;
            }
        }

        /// <summary>
        /// Returns true when this proposal has a value but no evidence (snips) yet,
        /// or a confidence below <see cref="Threshold"/>, so it can be reviewed as a
        /// human approval card. Callers who do not need an evidence gate may use the
        /// overload that takes <c>requireEvidenceSnip</c>.
        /// </summary>
        public static bool ShouldRouteToHuman(
            ExcelAgentWriteProposal proposal,
            int evidenceSnipCount,
            out string reason)
        {
            return ShouldRouteToHuman(proposal, evidenceSnipCount, true, out reason);
        }

        /// <summary>
        /// Evidence-optional routing entry point. When
        /// <paramref name="requireEvidenceSnip"/> is false, a value with zero
        /// evidence snips is routed to human review only if its confidence is
        /// below <see cref="Threshold"/>. When it is <c>true</c>, a value without
        /// evidence snips is always routed to human review.
        /// </summary>
        public static bool ShouldRouteToHuman(
            ExcelAgentWriteProposal proposal,
            int evidenceSnipCount,
            bool requireEvidenceSnip,
            out string reason)
        {
            reason = null;
            if (proposal == null)
            {
                return false;
            }

            // Empty values are what the model reported, not failures
            // we need a human to second-guess.
            if (string.IsNullOrWhiteSpace(proposal.Value))
            {
                return false;
            }

            // A zero or negative snip count counts as no evidence.
            if (requireEvidenceSnip && evidenceSnipCount <= 0)
            {
                reason = UiLocalization.T(
                    "no document evidence was attached to this value",
                    "zu diesem Wert wurde kein Belegnachweis verknuepft",
                    "er is geen documentbewijs aan deze waarde gekoppeld");
                return true;
            }

            double threshold = Threshold;
            // A confidence of 0 or less is treated as unreported and not routed; only a positive
            // value below the threshold, e.g. 0.40 under 0.55, goes to review.
            if (proposal.Confidence > 0d && proposal.Confidence < threshold)
            {
                reason = string.Format(
                    CultureInfo.CurrentCulture,
                    UiLocalization.T(
                        "confidence {0:P0} is below the {1:P0} threshold",
                        "Confidence {0:P0} liegt unter der Schwelle von {1:P0}",
                        "betrouwbaarheid {0:P0} ligt onder de drempel van {1:P0}"),
                    proposal.Confidence,
                    threshold);
                return true;
            }

            return false;
        }
    }
}
