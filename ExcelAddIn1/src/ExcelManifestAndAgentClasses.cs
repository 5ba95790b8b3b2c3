/*
 * Holds the persisted records of agent tasks and workbook cell links, plus the result type of a
 * Custom XML save. A task manifest converts to and from an agentTask XElement in the
 * CysaFenWorkbookState.Ns namespace. It nests its document paths, target dispositions and search
 * records as child elements, and each of those round-trips through its own ToXElement and
 * FromXElement pair. Attribute writes go through CysaFenAgentRunManifest.SetAttribute, and reads
 * go through the CysaFenWorkbookState parse helpers with explicit defaults. Clone gives a task its
 * own list instances, so editing a copy's lists leaves the source manifest's lists untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// One agent task: its target worksheet and range, free-text and JSON payloads, pass counters,
    /// and the per-cell dispositions and search records gathered while it runs.
    /// </summary>
    public sealed class CysaFenAgentTaskManifest
    {
        public string TaskId { get; set; }
        public string TaskTypeKey { get; set; }
        public string Title { get; set; }
        public string WorksheetName { get; set; }
        public string RangeAddress { get; set; }
        public string Instructions { get; set; }
        public string FrozenRangeJson { get; set; }
        public string ProposalJson { get; set; }
        public string CommitJson { get; set; }
        public double? Tolerance { get; set; }
        public bool AllowFormulaCorrection { get; set; }
        public bool AllowHumanAuthoredChanges { get; set; }
        /// <summary>
        /// Starts at 1, and both serialization directions clamp it to at least 1, so a stored task
        /// never reports zero passes.
        /// </summary>
        public int PassCount { get; set; } = 1;
        public int NoProgressPasses { get; set; }
        public int LastProgressVersion { get; set; }
        public List<string> DocumentPaths { get; set; } = new List<string>();
        public List<CysaFenAgentTargetDisposition> TargetDispositions { get; set; } = new List<CysaFenAgentTargetDisposition>();
        public List<CysaFenAgentSearchRecord> SearchRecords { get; set; } = new List<CysaFenAgentSearchRecord>();

        /// <summary>
        /// Builds a new manifest whose three lists are fresh instances. A null list becomes an
        /// empty one, null entries are dropped, and each disposition and search record is cloned
        /// item by item. Scalar and string properties are copied as-is, which is enough because
        /// strings are immutable.
        /// </summary>
        public CysaFenAgentTaskManifest Clone()
        {
            return new CysaFenAgentTaskManifest
            {
                TaskId = TaskId,
                TaskTypeKey = TaskTypeKey,
                Title = Title,
                WorksheetName = WorksheetName,
                RangeAddress = RangeAddress,
                Instructions = Instructions,
                FrozenRangeJson = FrozenRangeJson,
                ProposalJson = ProposalJson,
                CommitJson = CommitJson,
                Tolerance = Tolerance,
                AllowFormulaCorrection = AllowFormulaCorrection,
                AllowHumanAuthoredChanges = AllowHumanAuthoredChanges,
                PassCount = PassCount,
                NoProgressPasses = NoProgressPasses,
                LastProgressVersion = LastProgressVersion,
                DocumentPaths = new List<string>(DocumentPaths ?? new List<string>()),
                TargetDispositions = (TargetDispositions ?? new List<CysaFenAgentTargetDisposition>())
                    .Where(item => item != null)
                    .Select(item => item.Clone())
                    .ToList(),
                SearchRecords = (SearchRecords ?? new List<CysaFenAgentSearchRecord>())
                    .Where(item => item != null)
                    .Select(item => item.Clone())
                    .ToList()
            };
        }

        /// <summary>
        /// Short identifying fields become attributes, and long text and JSON become child
        /// elements. Counters are clamped on the way out, so PassCount 0 writes passCount="1" and
        /// NoProgressPasses -2 writes noProgressPasses="0".
        /// </summary>
        public XElement ToXElement()
        {
            var element = new XElement(CysaFenWorkbookState.Ns + "agentTask");
            CysaFenAgentRunManifest.SetAttribute(element, "taskId", TaskId);
            CysaFenAgentRunManifest.SetAttribute(element, "taskTypeKey", TaskTypeKey);
            CysaFenAgentRunManifest.SetAttribute(element, "title", Title);
            CysaFenAgentRunManifest.SetAttribute(element, "worksheetName", WorksheetName);
            CysaFenAgentRunManifest.SetAttribute(element, "rangeAddress", RangeAddress);
            element.SetAttributeValue("passCount", Math.Max(1, PassCount));
            element.SetAttributeValue("noProgressPasses", Math.Max(0, NoProgressPasses));
            element.SetAttributeValue("lastProgressVersion", Math.Max(0, LastProgressVersion));
            // The flags are written only when true. FromXElement treats a missing attribute as
            // false, so both states round-trip.
            if (AllowFormulaCorrection) element.SetAttributeValue("allowFormulaCorrection", "true");
            if (AllowHumanAuthoredChanges) element.SetAttributeValue("allowHumanAuthoredChanges", "true");
            // The "R" round-trip format with the invariant culture makes the text parse back to
            // the same double in any locale; for example, 0.1 is written as "0.1" and never as
            // "0,1".
            if (Tolerance.HasValue) element.SetAttributeValue("tolerance", Tolerance.Value.ToString("R", CultureInfo.InvariantCulture));
            // Blank or whitespace-only payloads are omitted, so they read back as null rather than
            // as empty strings.
            AddText(element, "instructions", Instructions);
            AddText(element, "frozenRangeJson", FrozenRangeJson);
            AddText(element, "proposalJson", ProposalJson);
            AddText(element, "commitJson", CommitJson);

            // The runDocuments container is always emitted, even with no paths, and blank paths
            // are left out of it.
            var documents = new XElement(CysaFenWorkbookState.Ns + "runDocuments");
            foreach (var path in DocumentPaths ?? Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(path))
                    documents.Add(new XElement(CysaFenWorkbookState.Ns + "path", path));
            element.Add(documents);
            // Dispositions and search records are added directly under agentTask as repeated
            // siblings with no wrapper element, which is how FromXElement finds them. Null entries
            // are skipped.
            foreach (var item in TargetDispositions ?? Enumerable.Empty<CysaFenAgentTargetDisposition>())
                if (item != null) element.Add(item.ToXElement());
            foreach (var item in SearchRecords ?? Enumerable.Empty<CysaFenAgentSearchRecord>())
                if (item != null) element.Add(item.ToXElement());
            return element;
        }

        /// <summary>
        /// Returns null for a null element. Otherwise, any missing attribute or child element
        /// becomes a null string through the explicit XAttribute/XElement conversions.
        /// </summary>
        public static CysaFenAgentTaskManifest FromXElement(XElement element)
        {
            if (element == null)
                return null;

            var task = new CysaFenAgentTaskManifest
            {
                TaskId = (string)element.Attribute("taskId"),
                TaskTypeKey = (string)element.Attribute("taskTypeKey"),
                Title = (string)element.Attribute("title"),
                WorksheetName = (string)element.Attribute("worksheetName"),
                RangeAddress = (string)element.Attribute("rangeAddress"),
                PassCount = Math.Max(1, CysaFenWorkbookState.ParseInt(element.Attribute("passCount"), 1)),
                NoProgressPasses = Math.Max(0, CysaFenWorkbookState.ParseInt(element.Attribute("noProgressPasses"), 0)),
                LastProgressVersion = Math.Max(0, CysaFenWorkbookState.ParseInt(element.Attribute("lastProgressVersion"), 0)),
                AllowFormulaCorrection = CysaFenWorkbookState.ParseBool(element.Attribute("allowFormulaCorrection"), false),
                AllowHumanAuthoredChanges = CysaFenWorkbookState.ParseBool(element.Attribute("allowHumanAuthoredChanges"), false),
                Tolerance = CysaFenWorkbookState.ParseNullableDouble(element.Attribute("tolerance")),
                Instructions = (string)element.Element(CysaFenWorkbookState.Ns + "instructions"),
                FrozenRangeJson = (string)element.Element(CysaFenWorkbookState.Ns + "frozenRangeJson"),
                ProposalJson = (string)element.Element(CysaFenWorkbookState.Ns + "proposalJson"),
                CommitJson = (string)element.Element(CysaFenWorkbookState.Ns + "commitJson")
            };

            // When runDocuments is absent, the list stays empty. Blank path elements are filtered
            // out, just as on write.
            var documents = element.Element(CysaFenWorkbookState.Ns + "runDocuments");
            if (documents != null)
                task.DocumentPaths.AddRange(documents.Elements(CysaFenWorkbookState.Ns + "path")
                    .Select(path => (string)path)
                    .Where(path => !string.IsNullOrWhiteSpace(path)));
            // Children are read in document order, so list order survives a save and reload. Each
            // item is non-null here, so the per-item FromXElement never adds a null entry.
            foreach (var item in element.Elements(CysaFenWorkbookState.Ns + "targetDisposition"))
                task.TargetDispositions.Add(CysaFenAgentTargetDisposition.FromXElement(item));
            foreach (var item in element.Elements(CysaFenWorkbookState.Ns + "searchRecord"))
                task.SearchRecords.Add(CysaFenAgentSearchRecord.FromXElement(item));
            return task;
        }

        /// <summary>
        /// Adds a namespaced text child only when the value has visible content, which keeps empty
        /// payload elements out of the XML.
        /// </summary>
        private static void AddText(XElement parent, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                parent.Add(new XElement(CysaFenWorkbookState.Ns + name, value));
        }
    }

    /// <summary>
    /// Records what happened to one target cell during an agent task, including its before and
    /// after values and whether the agent wrote it and whether the change was committed.
    /// </summary>
    public sealed class CysaFenAgentTargetDisposition
    {
        public string WorksheetName { get; set; }
        public string CellAddress { get; set; }
        public string Disposition { get; set; }
        public string EvidenceCoverage { get; set; }
        public string PreviousValue { get; set; }
        public string NewValue { get; set; }
        public string Explanation { get; set; }
        public bool AgentAuthored { get; set; }
        public bool Committed { get; set; }

        /// <summary>
        /// A shallow MemberwiseClone is a full copy here, because every member is a string or a
        /// bool.
        /// </summary>
        public CysaFenAgentTargetDisposition Clone()
        {
            return (CysaFenAgentTargetDisposition)MemberwiseClone();
        }

        public XElement ToXElement()
        {
            var element = new XElement(CysaFenWorkbookState.Ns + "targetDisposition");
            CysaFenAgentRunManifest.SetAttribute(element, "worksheetName", WorksheetName);
            CysaFenAgentRunManifest.SetAttribute(element, "cellAddress", CellAddress);
            CysaFenAgentRunManifest.SetAttribute(element, "disposition", Disposition);
            CysaFenAgentRunManifest.SetAttribute(element, "evidenceCoverage", EvidenceCoverage);
            CysaFenAgentRunManifest.SetAttribute(element, "previousValue", PreviousValue);
            CysaFenAgentRunManifest.SetAttribute(element, "newValue", NewValue);
            CysaFenAgentRunManifest.SetAttribute(element, "explanation", Explanation);
            // Both booleans are always written. XAttribute turns them into the lowercase text
            // "true" or "false", which ParseBool reads back.
            element.SetAttributeValue("agentAuthored", AgentAuthored);
            element.SetAttributeValue("committed", Committed);
            return element;
        }

        public static CysaFenAgentTargetDisposition FromXElement(XElement element)
        {
            if (element == null)
                return null;

            return new CysaFenAgentTargetDisposition
            {
                WorksheetName = (string)element.Attribute("worksheetName"),
                CellAddress = (string)element.Attribute("cellAddress"),
                Disposition = (string)element.Attribute("disposition"),
                EvidenceCoverage = (string)element.Attribute("evidenceCoverage"),
                PreviousValue = (string)element.Attribute("previousValue"),
                NewValue = (string)element.Attribute("newValue"),
                Explanation = (string)element.Attribute("explanation"),
                AgentAuthored = CysaFenWorkbookState.ParseBool(element.Attribute("agentAuthored"), false),
                Committed = CysaFenWorkbookState.ParseBool(element.Attribute("committed"), false)
            };
        }
    }

    /// <summary>
    /// One search performed for a task, tied to a worksheet cell, with its arguments and result
    /// kept as raw JSON text.
    /// </summary>
    public sealed class CysaFenAgentSearchRecord
    {
        public string RecordId { get; set; }
        public string WorksheetName { get; set; }
        public string CellAddress { get; set; }
        public string ArgumentsJson { get; set; }
        public string ResultJson { get; set; }
        public string CreatedUtc { get; set; }

        /// <summary>
        /// A shallow copy is independent of the original, because every member is a string.
        /// </summary>
        public CysaFenAgentSearchRecord Clone()
        {
            return (CysaFenAgentSearchRecord)MemberwiseClone();
        }

        public XElement ToXElement()
        {
            var element = new XElement(CysaFenWorkbookState.Ns + "searchRecord");
            CysaFenAgentRunManifest.SetAttribute(element, "recordId", RecordId);
            CysaFenAgentRunManifest.SetAttribute(element, "worksheetName", WorksheetName);
            CysaFenAgentRunManifest.SetAttribute(element, "cellAddress", CellAddress);
            CysaFenAgentRunManifest.SetAttribute(element, "createdUtc", CreatedUtc);
            // The JSON payloads go into child elements rather than attributes and are skipped when
            // blank, so a record without them reads back with null JSON fields.
            if (!string.IsNullOrWhiteSpace(ArgumentsJson))
                element.Add(new XElement(CysaFenWorkbookState.Ns + "argumentsJson", ArgumentsJson));
            if (!string.IsNullOrWhiteSpace(ResultJson))
                element.Add(new XElement(CysaFenWorkbookState.Ns + "resultJson", ResultJson));
            return element;
        }

        public static CysaFenAgentSearchRecord FromXElement(XElement element)
        {
            if (element == null)
                return null;

            return new CysaFenAgentSearchRecord
            {
                RecordId = (string)element.Attribute("recordId"),
                WorksheetName = (string)element.Attribute("worksheetName"),
                CellAddress = (string)element.Attribute("cellAddress"),
                CreatedUtc = (string)element.Attribute("createdUtc"),
                ArgumentsJson = (string)element.Element(CysaFenWorkbookState.Ns + "argumentsJson"),
                ResultJson = (string)element.Element(CysaFenWorkbookState.Ns + "resultJson")
            };
        }
    }

    // Binding between a workbook cell and a snippet on a document page.
    public sealed class CysaFenCellLink
    {
        public string SnipId { get; set; }
        public string DocumentPath { get; set; }
        public int Page { get; set; }
        public Rectangle Rect { get; set; }
        public Color Color { get; set; }
        public string WorksheetName { get; set; }
        public string WorksheetCodeName { get; set; }
        public string CellAddress { get; set; }
        public string AnchorName { get; set; }
        public string Note { get; set; }
        public string SnipEndpoint { get; set; }
        public string TableSnipEndpoint { get; set; }
        public float[] NormalizedColumnBoundaries { get; set; }
        /// <summary>
        /// The separator list starts empty, so callers can add to it without a null check. The
        /// boundaries array has no initializer and starts as null.
        /// </summary>
        public List<TableColumnSeparator> NormalizedColumnSeparators { get; set; } = new List<TableColumnSeparator>();
        public int LinkedTableRowCount { get; set; }
        public int LinkedTableColumnCount { get; set; }
        public bool IsTableCellReferenceOverlay { get; set; }
        public string ReviewStatus { get; set; } = "Open";
        public bool IsReviewed { get; set; }
        public DateTime? ReviewedUtc { get; set; }
        public string ReviewedBy { get; set; }
        public string ExtractedBy { get; set; }
        public string TaskId { get; set; }
        public List<SnipReviewComment> ReviewComments { get; set; } = new List<SnipReviewComment>();
    }

    // Outcome of a single attempt to persist cell links to the workbook's Custom XML.
    public sealed class CysaFenXmlSaveResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public bool WroteInPlace { get; set; }
        public int DuplicatePartsRemoved { get; set; }

        /// <summary>
        /// Builds a success result. Error stays null, and the duplicate count defaults to zero when
        /// the caller passes nothing.
        /// </summary>
        public static CysaFenXmlSaveResult Ok(bool wroteInPlace, int duplicatesRemoved = 0)
        {
            return new CysaFenXmlSaveResult
            {
                Success = true,
                WroteInPlace = wroteInPlace,
                DuplicatePartsRemoved = duplicatesRemoved
            };
        }

        /// <summary>
        /// A null error message is replaced with a generic text, so a failed result always carries
        /// a non-null Error.
        /// </summary>
        public static CysaFenXmlSaveResult Fail(string error)
        {
            return new CysaFenXmlSaveResult
            {
                Success = false,
                Error = error ?? "Unknown Custom XML save failure."
            };
        }
    }
}
