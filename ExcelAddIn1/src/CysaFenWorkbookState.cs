/*
 * Holds the workbook's document, highlight, work-program and agent-run state and converts it to
 * and from namespaced XML. CysaFenWorkbookState.ToXDocument writes the root attributes and hands
 * each document, task and run to its own ToXElement. FromXDocument reads the same layout back
 * through the matching FromXElement methods and the shared Parse helpers, which fall back to
 * defaults instead of throwing. Validate enforces the rules the backup writer checks before and
 * after a round trip, and ComputeContentFingerprint hashes the XML without its timestamps. The
 * remaining classes hold captured cell contents, formatting, links and highlight states, grouped
 * into undo actions and redo pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    public sealed class CysaFenWorkbookState
    {
        /// <summary>
        /// Every element is written and read in this namespace; FromXDocument does not find
        /// elements in any other namespace.
        /// </summary>
        public static readonly XNamespace Ns = XNamespace.Get("urn:cysafen:workbook-state:v2");
        public const string SchemaVersion = "2.0";
        public const string XmlNamespace = "urn:cysafen:workbook-state:v2";

        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        /// <summary>
        /// Clamped to at least 0 on write but stored as read.
        /// </summary>
        public int CurrentDocumentIndex { get; set; }
        public bool DocumentPackMode { get; set; }
        public string DocumentPackFolder { get; set; }

        /// <summary>
        /// Builds the root element with its attributes, then adds documents, work program and agent
        /// runs in that order. With bumpUpdatedUtc true it overwrites UpdatedUtc with the current
        /// UTC time. Either way an empty CreatedUtc is filled in on this object, so serializing can
        /// change the state.
        /// </summary>
        public XDocument ToXDocument(bool bumpUpdatedUtc = true)
        {
            if (bumpUpdatedUtc)
                UpdatedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            // ?? only replaces null, so if UpdatedUtc is an empty string, CreatedUtc becomes empty
            // too and is written as an empty attribute.
            if (string.IsNullOrWhiteSpace(CreatedUtc)) CreatedUtc = UpdatedUtc ?? DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

            // Out-of-range values are clamped only in the output: a CurrentDocumentIndex of -3 is
            // written as 0 and a CurrentPage of 0 as 1, while the properties keep their values.
            var root = new XElement(Ns + "cysaFenWorkbook",
                new XAttribute("schemaVersion", SchemaVersionValue ?? SchemaVersion),
                new XAttribute("createdUtc", CreatedUtc ?? string.Empty),
                new XAttribute("updatedUtc", UpdatedUtc ?? string.Empty),
                new XAttribute("currentDocumentIndex", Math.Max(0, CurrentDocumentIndex)),
                new XAttribute("currentPage", Math.Max(1, CurrentPage)));

            // These optional attributes are omitted when false or blank, and FromXDocument reads
            // their absence as false and null.
            if (DocumentPackMode) root.SetAttributeValue("documentPackMode", "true");
            if (!string.IsNullOrWhiteSpace(DocumentPackFolder)) root.SetAttributeValue("documentPackFolder", DocumentPackFolder);

            // The documents element is written even when empty; null entries are skipped.
            var docsEl = new XElement(Ns + "documents");
            foreach (var d in Documents ?? Enumerable.Empty<CysaFenDocumentState>())
            {
                if (d == null) continue;
                docsEl.Add(d.ToXElement());
            }
            root.Add(docsEl);

            // Tasks are sorted by Order, with ties keeping list order, and the whole element is
            // left out when there are none.
            var program = (WorkProgram ?? new List<AuditTask>())
                .Where(t => t != null)
                .OrderBy(t => t.Order)
                .ToList();
            if (program.Count > 0)
            {
                var tasksEl = new XElement(Ns + "workProgram");
                foreach (var task in program)
                    tasksEl.Add(task.ToXElement());
                root.Add(tasksEl);
            }

            // Runs without a RunId are not written; the rest are sorted by CreatedUtc.
            var runs = (AgentRuns ?? new List<CysaFenAgentRunManifest>())
                .Where(run => run != null && !string.IsNullOrWhiteSpace(run.RunId))
                .OrderBy(run => run.CreatedUtc)
                .ToList();
            if (runs.Count > 0)
            {
                var runsEl = new XElement(Ns + "agentRuns");
                foreach (var run in runs)
                    runsEl.Add(run.ToXElement());
                root.Add(runsEl);
            }

            // The declaration is carried on the XDocument, but ToString omits it, so callers that
            // save text add it themselves.
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);
        }

        /// <summary>
        /// Canonical fingerprint of logical workbook state. Excludes inherently volatile
        /// timestamp attributes so repeated extract/highlight syncs with equivalent content
        /// can be detected and skipped.
        /// </summary>
        public string ComputeContentFingerprint()
        {
            // Uses the same builder as serialization, so the hash follows the written layout. Only
            // the two timestamps are removed, so schemaVersion and every other attribute still
            // count.
            var doc = ToXDocument(bumpUpdatedUtc: false);
            if (doc.Root != null)
            {
                doc.Root.Attribute("createdUtc")?.Remove();
                doc.Root.Attribute("updatedUtc")?.Remove();
            }

            // Unformatted text with no declaration gives one fixed string for a given state.
            var canonical = doc.ToString(SaveOptions.DisableFormatting);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The 32-byte SHA-256 digest becomes 64 lowercase hex characters.
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical));
                var sb = new System.Text.StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                    sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns null when there is no root element. Missing or malformed root attributes take
        /// defaults and child entries whose parser returns null are skipped, so callers run
        /// Validate on the result.
        /// </summary>
        public static CysaFenWorkbookState FromXDocument(XDocument document)
        {
            if (document?.Root == null) return null;
            var root = document.Root;

            // A blank schemaVersion is replaced with SchemaVersion, so a file without one is read
            // as "2.0".
            var schema = (string)root.Attribute("schemaVersion") ?? string.Empty;

            // CurrentPage is clamped to 1 here, while CurrentDocumentIndex is kept as read,
            // including negative values.
            var state = new CysaFenWorkbookState
            {
                SchemaVersionValue = string.IsNullOrWhiteSpace(schema) ? SchemaVersion : schema,
                CreatedUtc = (string)root.Attribute("createdUtc"),
                UpdatedUtc = (string)root.Attribute("updatedUtc"),
                CurrentDocumentIndex = ParseInt(root.Attribute("currentDocumentIndex"), 0),
                CurrentPage = Math.Max(1, ParseInt(root.Attribute("currentPage"), 1)),
                DocumentPackMode = ParseBool(root.Attribute("documentPackMode"), false),
                DocumentPackFolder = (string)root.Attribute("documentPackFolder"),
            };

            // Each child list is optional; when present, only children with the expected local
            // name in Ns are read.
            var docsEl = root.Element(Ns + "documents");
            if (docsEl != null)
            {
                foreach (var docEl in docsEl.Elements(Ns + "document"))
                {
                    var doc = CysaFenDocumentState.FromXElement(docEl);
                    if (doc != null) state.Documents.Add(doc);
                }
            }

            var programEl = root.Element(Ns + "workProgram");
            if (programEl != null)
            {
                foreach (var taskEl in programEl.Elements(Ns + "task"))
                {
                    var task = AuditTask.FromXElement(taskEl);
                    if (task != null) state.WorkProgram.Add(task);
                }
            }

            var runsEl = root.Element(Ns + "agentRuns");
            if (runsEl != null)
            {
                foreach (var runEl in runsEl.Elements(Ns + "agentRun"))
                {
                    var run = CysaFenAgentRunManifest.FromXElement(runEl);
                    if (run != null) state.AgentRuns.Add(run);
                }
            }

            return state;
        }

        /// <summary>
        /// Checks that Documents and AgentRuns exist, that every document has an id, and that every
        /// highlight has a unique SnipId, a page of at least 1 and a rectangle with positive width
        /// and height. Stops at the first problem and puts its message in error. WorkProgram is not
        /// checked.
        /// </summary>
        public bool Validate(out string error)
        {
            error = null;
            if (Documents == null)
            {
                error = "Documents collection is null.";
                return false;
            }
            if (AgentRuns == null)
            {
                error = "Agent runs collection is null.";
                return false;
            }
            // SnipIds must be unique across all documents, not just within one, and case is
            // ignored: "S1" in one document and "s1" in another fail.
            var snipIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in Documents)
            {
                if (d == null) { error = "Null document entry."; return false; }
                if (string.IsNullOrWhiteSpace(d.DocumentId)) { error = "Document is missing DocumentId."; return false; }
                // A document whose Highlights list is null counts as having none.
                foreach (var h in d.Highlights ?? Enumerable.Empty<CysaFenHighlightState>())
                {
                    if (h == null) { error = "Null highlight entry."; return false; }
                    if (string.IsNullOrWhiteSpace(h.SnipId)) { error = "Highlight is missing SnipId."; return false; }
                    if (!snipIds.Add(h.SnipId)) { error = "Duplicate SnipId: " + h.SnipId; return false; }
                    if (h.Page < 1) { error = "Highlight page must be >= 1."; return false; }
                    if (h.Rect == null || h.Rect.Width <= 0 || h.Rect.Height <= 0)
                    {
                        error = "Highlight geometry is invalid for " + h.SnipId;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture; blank, malformed or out-of-range text such as
        /// "3000000000" yields fallback.
        /// </summary>
        internal static int ParseInt(XAttribute attribute, int fallback)
        {
            if (attribute == null) return fallback;
            return int.TryParse((string)attribute, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v
                : fallback;
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses while "1,5" yields fallback.
        /// </summary>
        internal static float ParseFloat(XAttribute attribute, float fallback)
        {
            if (attribute == null) return fallback;
            return float.TryParse((string)attribute, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v
                : fallback;
        }

        /// <summary>
        /// Unlike the other helpers, both a missing attribute and bad text give null rather than a
        /// default.
        /// </summary>
        internal static double? ParseNullableDouble(XAttribute attribute)
        {
            if (attribute == null) return null;
            return double.TryParse((string)attribute, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v
                : (double?)null;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case, while "1" or "yes" yields
        /// fallback.
        /// </summary>
        internal static bool ParseBool(XAttribute attribute, bool fallback)
        {
            if (attribute == null) return fallback;
            return bool.TryParse((string)attribute, out var v) ? v : fallback;
        }

        /// <summary>
        /// Returns a UTC DateTime or null. RoundtripKind keeps the kind the text implies: a value
        /// ending in Z or carrying an offset is converted to UTC. A value with no zone marker is
        /// taken as already UTC and only relabelled, with its clock time unchanged.
        /// </summary>
        internal static DateTime? ParseDateTimeUtc(XAttribute attribute)
        {
            if (attribute == null) return null;
            var raw = ((string)attribute)?.Trim();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (!DateTime.TryParse(
                    raw,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                return null;
            }

            return parsed.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : parsed.ToUniversalTime();
        }

        /// <summary>
        /// Holds the version read from the file and is written back unchanged, so a file with
        /// another version keeps it when saved.
        /// </summary>
        public string SchemaVersionValue { get; set; } = SchemaVersion;
        public int CurrentPage { get; set; } = 1;
        /// <summary>
        /// The lists start empty so FromXDocument can add to them directly. If Documents or
        /// AgentRuns is set to null, Validate fails, while ToXDocument treats a null list as empty.
        /// </summary>
        public List<CysaFenDocumentState> Documents { get; set; } = new List<CysaFenDocumentState>();
        public List<AuditTask> WorkProgram { get; set; } = new List<AuditTask>();
        public List<CysaFenAgentRunManifest> AgentRuns { get; set; } = new List<CysaFenAgentRunManifest>();
    }

    /// <summary>
    /// One source document's paths, type, page data, highlights and multi-document regions, stored
    /// as a document element in the workbook namespace.
    /// </summary>
    public sealed class CysaFenDocumentState
    {
        public string DocumentId { get; set; }
        public string OriginalPath { get; set; }
        public string RelativeOriginalPath { get; set; }
        public string WorkingPath { get; set; }
        public string RelativeWorkingPath { get; set; }
        public bool OwnsWorkingPath { get; set; }
        public DocumentType Type { get; set; }
        public int PageCount { get; set; }
        public List<int> KeptPageNumbers { get; set; } = new List<int>();
        public List<CysaFenHighlightState> Highlights { get; set; } = new List<CysaFenHighlightState>();
        public List<CysaFenMultiDocRegionState> MultiDocExtractRegions { get; set; } = new List<CysaFenMultiDocRegionState>();
        public string TemplateId { get; set; }
        public string TemplateVersion { get; set; }
        public string SourceSha256 { get; set; }
        public string EmbeddedSourceId { get; set; }

        /// <summary>
        /// id, type, pageCount and ownsWorkingPath are written every time; the path, template and
        /// source attributes appear only when non-blank. A null DocumentId is written as an empty
        /// id, which reads back as empty and fails Validate.
        /// </summary>
        public XElement ToXElement()
        {
            var el = new XElement(CysaFenWorkbookState.Ns + "document",
                new XAttribute("id", DocumentId ?? string.Empty),
                new XAttribute("type", Type.ToString()),
                new XAttribute("pageCount", Math.Max(0, PageCount)),
                new XAttribute("ownsWorkingPath", OwnsWorkingPath));
            AddAttr(el, "originalPath", OriginalPath);
            AddAttr(el, "relativeOriginalPath", RelativeOriginalPath);
            AddAttr(el, "workingPath", WorkingPath);
            AddAttr(el, "relativeWorkingPath", RelativeWorkingPath);
            AddAttr(el, "templateId", TemplateId);
            AddAttr(el, "templateVersion", TemplateVersion);
            AddAttr(el, "sourceSha256", SourceSha256);
            AddAttr(el, "embeddedSourceId", EmbeddedSourceId);

            // Kept pages are stored as one comma-separated text value, so [1, 3, 4] becomes
            // "1,3,4".
            if (KeptPageNumbers != null && KeptPageNumbers.Count > 0)
            {
                el.Add(new XElement(CysaFenWorkbookState.Ns + "keptPages",
                    string.Join(",", KeptPageNumbers.Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            }

            // The highlights element is present even when empty, unlike keptPages and
            // multiDocRegions.
            var hlEl = new XElement(CysaFenWorkbookState.Ns + "highlights");
            foreach (var h in Highlights ?? Enumerable.Empty<CysaFenHighlightState>())
            {
                if (h == null) continue;
                hlEl.Add(h.ToXElement());
            }
            el.Add(hlEl);

            if (MultiDocExtractRegions != null && MultiDocExtractRegions.Count > 0)
            {
                var regionsEl = new XElement(CysaFenWorkbookState.Ns + "multiDocRegions");
                foreach (var region in MultiDocExtractRegions)
                {
                    if (region == null) continue;
                    regionsEl.Add(region.ToXElement());
                }
                el.Add(regionsEl);
            }

            return el;
        }

        /// <summary>
        /// Reads a document element. A missing id gets a new random GUID, so such a document gets a
        /// different id on each load.
        /// </summary>
        public static CysaFenDocumentState FromXElement(XElement element)
        {
            if (element == null) return null;
            var doc = new CysaFenDocumentState
            {
                DocumentId = (string)element.Attribute("id") ?? Guid.NewGuid().ToString("N"),
                OriginalPath = (string)element.Attribute("originalPath"),
                RelativeOriginalPath = (string)element.Attribute("relativeOriginalPath"),
                WorkingPath = (string)element.Attribute("workingPath"),
                RelativeWorkingPath = (string)element.Attribute("relativeWorkingPath"),
                OwnsWorkingPath = CysaFenWorkbookState.ParseBool(element.Attribute("ownsWorkingPath"), false),
                PageCount = CysaFenWorkbookState.ParseInt(element.Attribute("pageCount"), 0),
                TemplateId = (string)element.Attribute("templateId"),
                TemplateVersion = (string)element.Attribute("templateVersion"),
                SourceSha256 = (string)element.Attribute("sourceSha256"),
                EmbeddedSourceId = (string)element.Attribute("embeddedSourceId"),
            };

            // Type names match case-insensitively; an unknown or missing type leaves the enum's
            // default value.
            if (Enum.TryParse<DocumentType>((string)element.Attribute("type") ?? string.Empty, true, out var docType))
                doc.Type = docType;

            var kept = (string)element.Element(CysaFenWorkbookState.Ns + "keptPages");
            if (!string.IsNullOrWhiteSpace(kept))
            {
                // Entries that are not positive integers are skipped, so "2, x,0,5" yields [2, 5].
                foreach (var part in kept.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0)
                        doc.KeptPageNumbers.Add(p);
                }
            }

            var hlEl = element.Element(CysaFenWorkbookState.Ns + "highlights");
            if (hlEl != null)
            {
                foreach (var h in hlEl.Elements(CysaFenWorkbookState.Ns + "highlight"))
                {
                    var state = CysaFenHighlightState.FromXElement(h);
                    if (state != null) doc.Highlights.Add(state);
                }
            }

            var regionsEl = element.Element(CysaFenWorkbookState.Ns + "multiDocRegions");
            if (regionsEl != null)
            {
                foreach (var regionEl in regionsEl.Elements(CysaFenWorkbookState.Ns + "region"))
                {
                    var region = CysaFenMultiDocRegionState.FromXElement(regionEl);
                    if (region != null) doc.MultiDocExtractRegions.Add(region);
                }
            }

            return doc;
        }

        /// <summary>
        /// Leaves out attributes whose value is null or whitespace, so they read back as null.
        /// </summary>
        private static void AddAttr(XElement element, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                element.SetAttributeValue(name, value);
        }
    }

    /// <summary>
    /// Data captured for one worksheet block: sheet identity, the block's position and size,
    /// per-cell snapshots, row heights, prior links and highlight states, and the Completed
    /// dictionaries and paths list.
    /// </summary>
    internal sealed class SnipUndoSnapshot
    {
        public string WorkbookKey { get; set; }
        public long WorkbookIdentity { get; set; }
        public long WorksheetIdentity { get; set; }
        public string WorksheetName { get; set; }
        public string WorksheetCodeName { get; set; }
        public string AnchorAddress { get; set; }
        public int StartRow { get; set; }
        public int StartColumn { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public bool ContentsOnly { get; set; }
        public List<CellUndoSnapshot> Cells { get; } = new List<CellUndoSnapshot>();
        public List<CysaFenCellLink> PriorLinks { get; } = new List<CysaFenCellLink>();

        /// <summary>
        /// Prior highlight state per snip, keyed by snip id.
        /// </summary>
        public Dictionary<string, CysaFenHighlightState> PriorStateHighlights { get; } =
            new Dictionary<string, CysaFenHighlightState>(StringComparer.OrdinalIgnoreCase);

        public List<SnipUndoHighlight> PriorHighlights { get; } = new List<SnipUndoHighlight>();
        public List<double> RowHeights { get; } = new List<double>();
        public Dictionary<string, string> CompletedCells { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> CompletedLinks { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> CompletedDocumentPaths { get; } = new List<string>();
        public Excel.Worksheet ScratchSheet { get; set; }

        /// <summary>
        /// True when address equals a captured cell address or AnchorAddress, ignoring case. The
        /// comparison is textual, so "A1" and "$A$1" do not match; null cell entries are passed
        /// over.
        /// </summary>
        public bool ContainsAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            for (int i = 0; i < Cells.Count; i++)
            {
                if (string.Equals(Cells[i]?.Address, address, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return string.Equals(AnchorAddress, address, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class SnipUndoAction
    {
        /// <summary>
        /// Each instance gets a new 32-character GUID id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public List<SnipUndoSnapshot> Snapshots { get; } = new List<SnipUndoSnapshot>();
    }

    /// <summary>
    /// Pairs an undo action with a redo action; both are fixed at construction, and the entry has
    /// its own GUID id.
    /// </summary>
    internal sealed class SnipRedoEntry
    {
        public SnipRedoEntry(SnipUndoAction undoAction, SnipUndoAction redoAction)
        {
            UndoAction = undoAction;
            RedoAction = redoAction;
        }

        public string Id { get; } = Guid.NewGuid().ToString("N");

        public SnipUndoAction UndoAction { get; }

        public SnipUndoAction RedoAction { get; }
    }

    internal sealed class SnipUndoHighlight
    {
        public string DocumentPath { get; set; }
        public int Index { get; set; }
        public CysaFenHighlightState State { get; set; }
    }

    internal sealed class SnipUndoCaptureException : Exception
    {
        public SnipUndoCaptureException(string message) : base(message)
        {
        }

        public SnipUndoCaptureException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Per-cell values and formatting; the object-typed members can store whatever Excel returns
    /// without conversion.
    /// </summary>
    internal sealed class CellUndoSnapshot
    {
        public string Address { get; set; }
        public object Value2 { get; set; }
        public string Formula { get; set; }
        public bool HasFormula { get; set; }
        public string NumberFormat { get; set; }
        public string StyleName { get; set; }
        public double RowHeight { get; set; }
        public string MergeAreaAddress { get; set; }
        public bool WrapText { get; set; }
        public bool ShrinkToFit { get; set; }
        public int HorizontalAlignment { get; set; }
        public int VerticalAlignment { get; set; }
        public bool FontBold { get; set; }
        public string FontName { get; set; }
        public double FontSize { get; set; }
        public bool FontItalic { get; set; }
        public object FontUnderline { get; set; }
        public object FontColor { get; set; }
        public object InteriorColor { get; set; }
        public object InteriorColorIndex { get; set; }
        public object InteriorPattern { get; set; }
        public string CommentText { get; set; }
        public string HyperlinkAddress { get; set; }
    }
}
