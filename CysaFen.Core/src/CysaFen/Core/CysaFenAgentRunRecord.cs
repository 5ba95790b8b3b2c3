using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CysaFen.Core
{
    /// <summary>
    /// A row in the CysaFen-Core v2 agent-run ledger. Represents one pass
    /// of an agent operating over a set of tasks against a workbook, bounded
    /// by MaxPasses (3 when not given).
    /// </summary>
    public sealed record CysaFenAgentRunRecord(
        string RunId,
        string RequestId,
        string Status,
        string? WorkbookId,
        IReadOnlyList<string> TaskIds,
        int MaxPasses)
    {
        /// <summary>Builds an agent-run record from an &lt;agentRun&gt; element in the v2 namespace.</summary>
        public static CysaFenAgentRunRecord FromXml(XElement element)
        {
            // agentTask children are matched in the v2 namespace. Blank or missing taskId values
            // are skipped instead of kept as empty strings.
            XNamespace ns = XNamespace.Get(CysaFenWorkbookState.XmlNamespace);
            // If maxPasses is missing or not an invariant-culture integer, it becomes 3. Parsed
            // values are not range-checked, so "0" or "-2" pass through unchanged.
            return new CysaFenAgentRunRecord(
                RunId: (string?)element.Attribute("runId") ?? string.Empty,
                RequestId: (string?)element.Attribute("requestId") ?? string.Empty,
                Status: (string?)element.Attribute("status") ?? "Prepared",
                WorkbookId: (string?)element.Attribute("workbookId"),
                TaskIds: System.Linq.Enumerable
                    .Where(
                        System.Linq.Enumerable.Select(
                            element.Elements(ns + "agentTask"),
                            item => (string?)item.Attribute("taskId") ?? string.Empty),
                        id => !string.IsNullOrWhiteSpace(id))
                    .ToArray(),
                MaxPasses: int.TryParse((string?)element.Attribute("maxPasses"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxPasses) ? maxPasses : 3);
        }
    }
}
