namespace ExcelAddIn1
{
    /// <summary>
    /// Serialises the places that may write fill-in Excel cells: the audit
    /// autopilot, the Excel agent panel and MCP. A user can start one while
    /// another is still running; without this gate both threads would read and
    /// write the same workbook concurrently and race each other.
    /// </summary>
    internal static class ExcelAgentRunGate
    {
        public const string OwnerAutopilot = "autopilot";
        public const string OwnerExcelAgent = "excel-agent";
        public const string OwnerMcp = "mcp";

        private static readonly object Sync = new object();
        private static string _owner;
        private static int _depth;

        /// <summary>Claims the gate for a fill-in. Returns <c>true</c> when
        /// the caller may proceed; re-entrant for the same <paramref name="owner"/>.</summary>
        public static bool TryEnter(string owner, out string blockedBy)
        {
            if (string.IsNullOrWhiteSpace(owner))
            {
                throw new System.ArgumentException("owner is required.", nameof(owner));
            }

            lock (Sync)
            {
                // Owner comparison is ordinal and case-sensitive; one owner entering twice raises
                // the depth to 2 and needs two exits.
                if (_owner == null || string.Equals(_owner, owner, System.StringComparison.Ordinal))
                {
                    _owner = owner;
                    _depth++;
                    blockedBy = null;
                    return true;
                }

                blockedBy = _owner;
                return false;
            }
        }

        /// <summary>
        /// Exit by a non-owner or with a blank name does nothing, so it cannot release another
        /// run's claim.
        /// </summary>
        public static void Exit(string owner)
        {
            if (string.IsNullOrWhiteSpace(owner))
            {
                return;
            }

            lock (Sync)
            {
                if (!string.Equals(_owner, owner, System.StringComparison.Ordinal))
                {
                    return;
                }

                _depth--;
                // Depth is clamped at zero so extra exits cannot leave a negative count that would
                // block a later release.
                if (_depth <= 0)
                {
                    _depth = 0;
                    _owner = null;
                }
            }
        }

        public static string DescribeOwner(string owner)
        {
            if (string.Equals(owner, OwnerAutopilot, System.StringComparison.Ordinal))
            {
                return "Autopilot";
            }

            if (string.Equals(owner, OwnerExcelAgent, System.StringComparison.Ordinal))
            {
                return "Excel Agent";
            }

            if (string.Equals(owner, OwnerMcp, System.StringComparison.Ordinal))
            {
                return "MCP";
            }

            // Unknown owners are shown by their raw name; null gets a generic phrase.
            return owner ?? "another agent run";
        }
    }
}
