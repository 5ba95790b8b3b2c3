using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CysaFen.Core
{
    /// <summary>
    /// A row in the CysaFen-Core v2 task ledger. A task represents a unit of
    /// work that can be claimed and checked off. Tasks live in the
    /// cysaFenWorkbook XML.
    /// </summary>
    /// <param name="TaskId">Stable identifier.</param>
    /// <param name="TaskType">Free-form category (e.g. "general").</param>
    /// <param name="Title">Human-readable summary.</param>
    /// <param name="WorksheetName">Optional Excel worksheet the task targets.</param>
    /// <param name="RangeAddress">Optional range the task targets.</param>
    /// <param name="DocumentPaths">Source documents the task may consult.</param>
    /// <param name="Status">Task status; defaults to Pending.</param>
    /// <param name="AllowFormulaCorrection">Whether the task may rewrite existing formula cells.</param>
    /// <param name="AllowHumanAuthoredChanges">Whether the task may overwrite human-authored values.</param>
    public sealed record CysaFenTaskRecord(
        string TaskId,
        string TaskType,
        string? Title,
        string? WorksheetName,
        string? RangeAddress,
        IReadOnlyList<string> DocumentPaths,
        string Status,
        bool AllowFormulaCorrection,
        bool AllowHumanAuthoredChanges)
    {
        /// <summary>
        /// Builds a record from a &lt;task&gt; element inside cysaFenWorkbook.
        /// Reads in the CysaFen v2 namespace (urn:cysafen:workbook-state:v2).
        /// </summary>
        public static CysaFenTaskRecord FromXml(XElement element)
        {
            // Child elements are looked up in the v2 namespace, while attributes are read
            // unqualified; a taskDocuments element without that namespace is not found.
            XNamespace ns = XNamespace.Get(CysaFenWorkbookState.XmlNamespace);
            var docsElement = element.Element(ns + "taskDocuments");
            // A missing taskDocuments element gives null, which becomes an empty list below.
            // Entries with a missing, empty or whitespace path are dropped, so two taskDocument
            // children with paths "a" and "" give one path.
            string[]? docPaths = docsElement == null
                            ? null
                            : System.Linq.Enumerable
                                .Where(
                                    System.Linq.Enumerable.Select(
                                        docsElement.Elements(ns + "taskDocument"),
                                        (System.Func<XElement, string>)(item => (string?)item.Attribute("path")!)),
                                    path => !string.IsNullOrWhiteSpace(path))
                                .ToArray();

            // Absent attributes fall back to defaults: an empty TaskId, "general" as the type and
            // "Pending" as the status. The two permission flags are true only for a
            // case-insensitive "true". Anything else, including "1" or "yes", reads as false.
            return new CysaFenTaskRecord(
                TaskId: (string?)element.Attribute("taskId") ?? string.Empty,
                TaskType: (string?)element.Attribute("taskType") ?? "general",
                Title: (string?)element.Attribute("title"),
                WorksheetName: (string?)element.Attribute("worksheetName"),
                RangeAddress: (string?)element.Attribute("rangeAddress"),
                DocumentPaths: docPaths ?? Array.Empty<string>(),
                Status: (string?)element.Attribute("status") ?? "Pending",
                AllowFormulaCorrection: string.Equals(
                    (string?)element.Attribute("allowFormulaCorrection"),
                    "true",
                    StringComparison.OrdinalIgnoreCase),
                AllowHumanAuthoredChanges: string.Equals(
                    (string?)element.Attribute("allowHumanAuthoredChanges"),
                    "true",
                    StringComparison.OrdinalIgnoreCase));
        }
    }
}
