/*
 * Holds one audit task as the task list sees it: the task type key, the target worksheet and
 * range, which documents to use, reviewer instructions, and the counters and sign-off of the last
 * run. Create makes a new task and Clone makes an independent copy. ToXElement and FromXElement
 * save and load the task as a task element in the workbook-state namespace. Loading falls back to
 * defaults for missing attributes, resolves unknown type keys through the registry, and resets a
 * saved Running status to Pending. TargetLabel and DisplayTitle build the list text, falling back
 * to the worksheet name and the type's display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ExcelAddIn1
{
    public sealed class AuditTask
    {
        /// <summary>
        /// Create fills this with 32 hex digits and no dashes. FromXElement keeps a stored id, so
        /// the id stays the same across save and load.
        /// </summary>
        public string TaskId { get; set; }

        /// <summary>Task type registry key.</summary>
        public string TaskTypeKey { get; set; }

        /// <summary>Optional reviewer-visible title; defaults to the task type.</summary>
        public string Title { get; set; }

        public string WorksheetName { get; set; }
        public string RangeAddress { get; set; }

        /// <summary>Documents for this task; empty means all loaded.</summary>
        public List<string> DocumentPaths { get; set; } = new List<string>();

        /// <summary>True once the reviewer explicitly chose this task's documents.
        /// False means "use all loaded documents".</summary>
        public bool DocumentPathsAreExplicit { get; set; }

        /// <summary>True when this task runs on all loaded documents (no explicit scope).</summary>
        public bool UsesAllLoadedDocuments
        {
            // Only non-blank entries are counted, and a null list counts as zero. A list holding
            // only "" or spaces is therefore passed on as a count of 0, together with the explicit
            // flag.
            get { return TaskDocuments.UsesAll(DocumentPaths?.Count(p => !string.IsNullOrWhiteSpace(p)) ?? 0, DocumentPathsAreExplicit); }
        }

        /// <summary>Extra reviewer instructions layered on top of the task type.</summary>
        public string Instructions { get; set; }

        /// <summary>True when <see cref="Instructions"/> replaces the task type's procedure text.</summary>
        public bool InstructionsAreProcedurePrompt { get; set; }

        /// <summary>Optional absolute tolerance for comparison task types.</summary>
        public double? Tolerance { get; set; }

        /// <summary>
        /// Written to XML only when true, and read back with a default of false, so an absent
        /// attribute means false.
        /// </summary>
        public bool AllowFormulaCorrection { get; set; }

        /// <summary>Allows replacing/writing cells that users typed or that already contain values.</summary>
        public bool AllowHumanAuthoredChanges { get; set; }

        /// <summary>
        /// Written clamped at zero, so a negative order is saved as 0. It is read back with a
        /// default of 0.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Create starts a task at Pending, and FromXElement turns a saved Running into Pending.
        /// </summary>
        public AuditTaskStatus Status { get; set; }

        public string StatusMessage { get; set; }

        /// <summary>
        /// Saved as round-trip ("O") UTC text. ToUniversalTime treats a value of Unspecified kind
        /// as local time before converting it.
        /// </summary>
        public DateTime? LastRunUtc { get; set; }

        public string LastRunBy { get; set; }
        /// <summary>
        /// These per-run counts are written with negatives raised to 0 and read back with a default
        /// of 0.
        /// </summary>
        public int ProposedWrites { get; set; }
        public int ProposedSnips { get; set; }
        public int ExceptionCount { get; set; }
        public int NeedsHumanCount { get; set; }

        /// <summary>When set, this task is treated as signed off.</summary>
        public DateTime? SignedOffUtc { get; set; }

        public string SignedOffBy { get; set; }

        /// <summary>
        /// Resolved again on every access. A null or unknown key yields the registry's first
        /// definition instead of null, so DisplayTitle and other callers can use the result
        /// directly.
        /// </summary>
        public AuditTaskTypeDefinition TaskType => AuditTaskTypeRegistry.Resolve(TaskTypeKey);

        /// <summary>Short target label for the task-list UI, e.g. "Sheet1!A1:F20" or just the sheet.</summary>
        public string TargetLabel
        {
            get
            {
                // With a worksheet set, the label is "Sheet1!A1:F20" for Sheet1 and A1:F20, or
                // just "Sheet1" when the range is blank.
                if (string.IsNullOrWhiteSpace(WorksheetName))
                {
                    // With no worksheet, the two extraction types that build their table on a
                    // fresh sheet show a localized placeholder. The keys are compared as literals,
                    // ignoring case.
                    if (string.Equals(TaskTypeKey, "document_table", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(TaskTypeKey, "invoice_extraction", StringComparison.OrdinalIgnoreCase))
                    {
                        return UiLocalization.T("New worksheet on run", "Neues Blatt beim Start", "Nieuw werkblad bij uitvoeren");
                    }

                    // Any other type without a worksheet shows only the range, or an empty label
                    // when the range is null.
                    return RangeAddress ?? string.Empty;
                }

                return string.IsNullOrWhiteSpace(RangeAddress)
                    ? WorksheetName
                    : WorksheetName + "!" + RangeAddress;
            }
        }

        /// <summary>
        /// A null or whitespace-only title counts as unset, so the type's localized name is shown
        /// and follows the UI language.
        /// </summary>
        public string DisplayTitle
            => string.IsNullOrWhiteSpace(Title) ? TaskType.DisplayName : Title;

        /// <summary>
        /// The key goes through the registry before it is stored. " BELEGPRUEFUNG " is saved as
        /// voucher_test, and an unknown key is saved as general.
        /// </summary>
        public static AuditTask Create(string taskTypeKey, string worksheetName, string rangeAddress)
        {
            return new AuditTask
            {
                TaskId = Guid.NewGuid().ToString("N"),
                TaskTypeKey = AuditTaskTypeRegistry.Resolve(taskTypeKey).Key,
                WorksheetName = worksheetName,
                RangeAddress = rangeAddress,
                Status = AuditTaskStatus.Pending
            };
        }

        /// <summary>
        /// Copies every property. The document list is a new list, so adding or removing paths on
        /// the copy leaves this task's list unchanged, and a null list becomes an empty one.
        /// </summary>
        public AuditTask Clone()
        {
            return new AuditTask
            {
                TaskId = TaskId,
                TaskTypeKey = TaskTypeKey,
                Title = Title,
                WorksheetName = WorksheetName,
                RangeAddress = RangeAddress,
                DocumentPaths = new List<string>(DocumentPaths ?? new List<string>()),
                DocumentPathsAreExplicit = DocumentPathsAreExplicit,
                Instructions = Instructions,
                InstructionsAreProcedurePrompt = InstructionsAreProcedurePrompt,
                Tolerance = Tolerance,
                AllowFormulaCorrection = AllowFormulaCorrection,
                AllowHumanAuthoredChanges = AllowHumanAuthoredChanges,
                Order = Order,
                Status = Status,
                StatusMessage = StatusMessage,
                LastRunUtc = LastRunUtc,
                LastRunBy = LastRunBy,
                ProposedWrites = ProposedWrites,
                ProposedSnips = ProposedSnips,
                ExceptionCount = ExceptionCount,
                NeedsHumanCount = NeedsHumanCount,
                SignedOffUtc = SignedOffUtc,
                SignedOffBy = SignedOffBy
            };
        }

        public XElement ToXElement()
        {
            // These attributes are always written. A null TaskId gets a fresh id in the XML only;
            // the object keeps null, so each save of such a task produces a different id.
            XElement element = new XElement(
                CysaFenWorkbookState.Ns + "task",
                new XAttribute("taskId", TaskId ?? Guid.NewGuid().ToString("N")),
                new XAttribute("taskType", TaskTypeKey ?? "general"),
                new XAttribute("order", Math.Max(0, Order)),
                new XAttribute("status", Status.ToString()),
                new XAttribute("proposedWrites", Math.Max(0, ProposedWrites)),
                new XAttribute("proposedSnips", Math.Max(0, ProposedSnips)),
                new XAttribute("exceptionCount", Math.Max(0, ExceptionCount)),
                new XAttribute("needsHumanCount", Math.Max(0, NeedsHumanCount)));

            // The two permission flags are written only when true. FromXElement reads them with a
            // default of false.
            if (AllowFormulaCorrection)
            {
                element.SetAttributeValue("allowFormulaCorrection", "true");
            }

            if (AllowHumanAuthoredChanges)
            {
                element.SetAttributeValue("allowHumanAuthoredChanges", "true");
            }

            // SetAttr leaves out null and whitespace-only strings, so those values read back as
            // null.
            SetAttr(element, "title", Title);
            SetAttr(element, "worksheetName", WorksheetName);
            SetAttr(element, "rangeAddress", RangeAddress);
            SetAttr(element, "instructions", Instructions);

            if (InstructionsAreProcedurePrompt)
            {
                // SetAttributeValue stores the bool as "true", which the bool? cast in
                // FromXElement reads back.
                element.SetAttributeValue("instructionsAreProcedurePrompt", true);
            }

            SetAttr(element, "statusMessage", StatusMessage);
            SetAttr(element, "lastRunBy", LastRunBy);
            SetAttr(element, "signedOffBy", SignedOffBy);

            if (Tolerance.HasValue)
            {
                // The "R" format keeps enough digits to parse back to the same double. The
                // invariant culture keeps a period as the decimal separator whatever the thread
                // culture is.
                element.SetAttributeValue("tolerance", Tolerance.Value.ToString("R", CultureInfo.InvariantCulture));
            }

            if (LastRunUtc.HasValue)
            {
                element.SetAttributeValue("lastRunUtc", LastRunUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            }

            if (SignedOffUtc.HasValue)
            {
                element.SetAttributeValue("signedOffUtc", SignedOffUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            }

            // The documents element is written when there are non-blank paths or when the scope is
            // explicit. An explicit empty selection is therefore saved as an empty taskDocuments
            // element.
            List<string> cleanPaths = (DocumentPaths ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (cleanPaths.Count > 0 || DocumentPathsAreExplicit)
            {
                XElement docsElement = new XElement(CysaFenWorkbookState.Ns + "taskDocuments");
                foreach (string path in cleanPaths)
                {
                    docsElement.Add(new XElement(CysaFenWorkbookState.Ns + "taskDocument", new XAttribute("path", path)));
                }

                element.Add(docsElement);
            }

            return element;
        }

        public static AuditTask FromXElement(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            // Each attribute is read on its own with its own fallback, so an element carrying only
            // some attributes still produces a usable task.
            AuditTask task = new AuditTask
            {
                TaskId = (string)element.Attribute("taskId") ?? Guid.NewGuid().ToString("N"),
                TaskTypeKey = AuditTaskTypeRegistry.Resolve((string)element.Attribute("taskType")).Key,
                Title = (string)element.Attribute("title"),
                WorksheetName = (string)element.Attribute("worksheetName"),
                RangeAddress = (string)element.Attribute("rangeAddress"),
                Instructions = (string)element.Attribute("instructions"),
                InstructionsAreProcedurePrompt = (bool?)element.Attribute("instructionsAreProcedurePrompt") == true,
                Tolerance = CysaFenWorkbookState.ParseNullableDouble(element.Attribute("tolerance")),
                AllowFormulaCorrection = CysaFenWorkbookState.ParseBool(element.Attribute("allowFormulaCorrection"), false),
                AllowHumanAuthoredChanges = CysaFenWorkbookState.ParseBool(element.Attribute("allowHumanAuthoredChanges"), false),
                Order = CysaFenWorkbookState.ParseInt(element.Attribute("order"), 0),
                Status = ParseStatus((string)element.Attribute("status")),
                StatusMessage = (string)element.Attribute("statusMessage"),
                LastRunUtc = CysaFenWorkbookState.ParseDateTimeUtc(element.Attribute("lastRunUtc")),
                LastRunBy = (string)element.Attribute("lastRunBy"),
                ProposedWrites = CysaFenWorkbookState.ParseInt(element.Attribute("proposedWrites"), 0),
                ProposedSnips = CysaFenWorkbookState.ParseInt(element.Attribute("proposedSnips"), 0),
                ExceptionCount = CysaFenWorkbookState.ParseInt(element.Attribute("exceptionCount"), 0),
                NeedsHumanCount = CysaFenWorkbookState.ParseInt(element.Attribute("needsHumanCount"), 0),
                SignedOffUtc = CysaFenWorkbookState.ParseDateTimeUtc(element.Attribute("signedOffUtc")),
                SignedOffBy = (string)element.Attribute("signedOffBy")
            };

            XElement docsElement = element.Element(CysaFenWorkbookState.Ns + "taskDocuments");
            // The element's presence alone marks the scope as explicit. Blank path attributes are
            // skipped, so an element with only blank entries restores an explicit empty list.
            if (docsElement != null)
            {
                task.DocumentPathsAreExplicit = true;
                foreach (XElement docElement in docsElement.Elements(CysaFenWorkbookState.Ns + "taskDocument"))
                {
                    string path = (string)docElement.Attribute("path");
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        task.DocumentPaths.Add(path);
                    }
                }
            }

            // A "running" state never survives a restart.
            if (task.Status == AuditTaskStatus.Running)
            {
                task.Status = AuditTaskStatus.Pending;
            }

            return task;
        }

        private static AuditTaskStatus ParseStatus(string raw)
        {
            // Parsing trims the text and ignores case, so " running " parses. Null, blank or
            // unrecognised text falls back to Pending.
            if (!string.IsNullOrWhiteSpace(raw) && Enum.TryParse(raw.Trim(), true, out AuditTaskStatus parsed))
            {
                return parsed;
            }

            return AuditTaskStatus.Pending;
        }

        private static void SetAttr(XElement element, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                element.SetAttributeValue(name, value);
            }
        }
    }
}
