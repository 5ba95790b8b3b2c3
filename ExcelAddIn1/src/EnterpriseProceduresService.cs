/*
 * Plain data holders for a managed configuration: its organisation and AI settings plus a
 * versioned list of procedures with instructions, each keyed by a task type.
 */
using System.Collections.Generic;

namespace ExcelAddIn1
{
    internal sealed class EnterpriseProcedure
    {
        public string Id { get; set; }
        public string Title { get; set; }

        public string TaskTypeKey { get; set; }

        public string Instructions { get; set; }

        public string Kind { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Falls back from Title to Id to an empty string, so display text is never null.
        /// </summary>
        public override string ToString()
        {
            return Title ?? Id ?? string.Empty;
        }
    }

    internal sealed class EnterpriseConfiguration
    {
        public bool ManagedEnabled { get; set; }
        public string OrganizationName { get; set; }

        public string AiMode { get; set; }

        public bool HasCompanyKey { get; set; }
        public int ConfigVersion { get; set; }

        /// <summary>
        /// Starts as an empty list, so a fresh configuration can be enumerated without a null
        /// check.
        /// </summary>
        public List<EnterpriseProcedure> Procedures { get; set; } = new List<EnterpriseProcedure>();
    }
}
