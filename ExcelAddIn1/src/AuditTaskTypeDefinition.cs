/*
 * Describes one kind of audit task and turns a task run into the two prompts sent to the agent.
 * AuditTaskTypeDefinition holds the type's fixed flags plus two delegates, one for the localized
 * display name and one for the procedure text. It builds the system prompt from the registry's
 * shared and scope texts, the procedure text and the reviewer's additions. AuditTaskRunRequest is
 * a snapshot that FromTask takes when a task runs. BuildUserPrompt reads that snapshot to state
 * the task, the tolerance, the frozen range and the documents taking part. German text is chosen
 * only for the exact code "de", so every other UI language gets English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExcelAddIn1
{
    /// <summary>
    /// Declarative audit task type definition.
    /// </summary>
    public sealed class AuditTaskTypeDefinition
    {
        /// <summary>
        /// Called on every DisplayName access, so the name follows the current UI language. A null
        /// delegate falls back to Key.
        /// </summary>
        private readonly Func<string> _displayName;
        /// <summary>
        /// Receives the UI language code. A null delegate, or a delegate that returns null, gives
        /// an empty procedure.
        /// </summary>
        private readonly Func<string, string> _instructions;

        /// <summary>
        /// Internal, so only code in this assembly can create a type. The last three flags default
        /// to true, true and false.
        /// </summary>
        internal AuditTaskTypeDefinition(
            string key,
            Func<string> displayName,
            Func<string, string> instructions,
            bool allowExcelWrites,
            bool captureRowOutcomes,
            bool requiresFrozenRange,
            string snipEndpoint,
            AuditTaskTypeMaturity maturity,
            bool requiresFilledRows = true,
            bool requireEvidenceSnipsForWrites = true,
            bool usesSheetDocumentScope = false)
        {
            Key = key;
            _displayName = displayName;
            _instructions = instructions;
            AllowExcelWrites = allowExcelWrites;
            CaptureRowOutcomes = captureRowOutcomes;
            RequiresFrozenRange = requiresFrozenRange;
            SnipEndpoint = snipEndpoint;
            Maturity = maturity;
            RequiresFilledRows = requiresFilledRows;
            RequireEvidenceSnipsForWrites = requireEvidenceSnipsForWrites;
            UsesSheetDocumentScope = usesSheetDocumentScope;
        }

        public string Key { get; }
        public string DisplayName => _displayName == null ? Key : _displayName();
        public AuditTaskTypeMaturity Maturity { get; }

        /// <summary>
        /// Only Verified types show the plain name. Every other maturity gets a localized
        /// "(preview)" suffix.
        /// </summary>
        public string DisplayNameWithMaturity =>
            Maturity == AuditTaskTypeMaturity.Verified
                ? DisplayName
                : DisplayName + " " + UiLocalization.T("(preview)", "(Vorschau)", "(preview)");
        public bool AllowExcelWrites { get; }
        public bool CaptureRowOutcomes { get; }
        public bool RequiresFrozenRange { get; }
        /// <summary>
        /// RequiresFilledRows and RequireEvidenceSnipsForWrites keep their constructor default of
        /// true in every registered type, because no registry entry passes them.
        /// </summary>
        public bool RequiresFilledRows { get; }
        public bool RequireEvidenceSnipsForWrites { get; }
        public bool UsesSheetDocumentScope { get; }
        public string SnipEndpoint { get; }

        /// <summary>
        /// For types that do not allow Excel writes, BuildUserPrompt adds a sentence limiting the
        /// agent to evidence snips.
        /// </summary>
        public bool IsEvidenceOnly => !AllowExcelWrites;

        /// <summary>
        /// Equals DisplayName, so it also changes with the UI language in effect when it is read.
        /// </summary>
        public string ExtractedBySource => DisplayName;

        /// <summary>Procedure instructions only (no shared contract).</summary>
        public string GetProcedureInstructions(string uiLanguage)
            => _instructions == null ? string.Empty : _instructions(uiLanguage) ?? string.Empty;

        /// <summary>
        /// Parts are joined with single spaces in a fixed order: shared contract, sheet scope when
        /// the type uses it, procedure, then reviewer additions. In procedure-prompt mode the
        /// reviewer text takes the procedure's place untrimmed and is not added again. Otherwise it
        /// is trimmed and appended last under a precedence label. Example: an English
        /// test_of_details run with extra text "Skip VAT" gives shared + generic sheet scope +
        /// test-of-details procedure + " Additional reviewer instructions (these take precedence):
        /// Skip VAT".
        /// </summary>
        public string BuildSystemInstructions(string uiLanguage, string extraInstructions, bool instructionsAreProcedurePrompt = false)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(AuditTaskTypeRegistry.BuildSharedInstructions(uiLanguage));
            if (UsesSheetDocumentScope)
            {
                builder.Append(' ');
                // invoice_extraction gets its own scope text. Every other sheet-scoped type shares
                // the generic one.
                builder.Append(string.Equals(Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase)
                    ? AuditTaskTypeRegistry.BuildInvoiceScopeInstructions(uiLanguage)
                    : AuditTaskTypeRegistry.BuildSheetDocumentScopeInstructions(uiLanguage));
            }

            string procedure = instructionsAreProcedurePrompt ? extraInstructions : GetProcedureInstructions(uiLanguage);
            // Skipping a blank procedure avoids a stray space. This also covers the general type,
            // whose procedure is always empty.
            if (!string.IsNullOrWhiteSpace(procedure))
            {
                builder.Append(' ');
                builder.Append(procedure);
            }

            if (!instructionsAreProcedurePrompt && !string.IsNullOrWhiteSpace(extraInstructions))
            {
                bool german = AuditTaskTypeRegistry.IsGerman(uiLanguage);
                builder.Append(german
                    ? " Zusaetzliche Anweisungen des Pruefers (haben Vorrang): "
                    : " Additional reviewer instructions (these take precedence): ");
                builder.Append(extraInstructions.Trim());
            }

            return builder.ToString();
        }

        /// <summary>
        /// A null request still yields the task sentence in English, plus the evidence-only
        /// sentence when it applies.
        /// </summary>
        public string BuildUserPrompt(AuditTaskRunRequest request)
        {
            bool german = AuditTaskTypeRegistry.IsGerman(request?.UiLanguage);
            StringBuilder builder = new StringBuilder();
            builder.Append(german
                ? "Fuehre die folgende Pruefungsaufgabe aus: "
                : "Perform the following audit task: ");
            builder.Append(DisplayName);
            builder.Append('.');

            // FromTask copies DisplayTitle into Title, so an untitled task carries the type's own
            // name and this clause is skipped. Only a custom title that differs, ignoring case, is
            // added.
            if (request != null && !string.IsNullOrWhiteSpace(request.Title)
                && !string.Equals(request.Title, DisplayName, StringComparison.OrdinalIgnoreCase))
            {
                builder.Append(german ? " Aufgabe: " : " Task: ");
                builder.Append(request.Title.Trim());
                builder.Append('.');
            }

            if (IsEvidenceOnly)
            {
                builder.Append(german
                    ? " Schlage nur Evidenz-Snips vor; schreibe keine Werte."
                    : " Propose evidence snips only; do not write values.");
            }

            if (request != null)
            {
                if (request.Tolerance.HasValue)
                {
                    builder.Append(' ');
                    // The tolerance is pre-formatted with "0.####". So 0.005 shows as 0.005,
                    // 1234.56789 as 1234.5679, and 0.00001 rounds to 0.
                    builder.AppendFormat(
                        System.Globalization.CultureInfo.InvariantCulture,
                        german
                            ? "Toleranz: absolute Differenzen bis {0} gelten als uebereinstimmend (Rundung); melde die vorzeichenbehaftete Differenz im Feld difference von propose_row_outcome."
                            : "Tolerance: treat absolute differences up to {0} as agreed (rounding); report the signed difference in the difference field of propose_row_outcome.",
                        request.Tolerance.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // Rows reports how many rows were captured, and 0 when the captured row list is null.
            ExcelAgentSelectedRangeSnapshot snapshot = request?.CapturedRange;
            if (snapshot != null)
            {
                builder.Append(' ');
                builder.AppendFormat(
                    System.Globalization.CultureInfo.InvariantCulture,
                    german
                        ? "Arbeitsblatt={0}; Bereich={1}; Zeilen={2}."
                        : "Worksheet={0}; Range={1}; Rows={2}.",
                    snapshot.WorksheetName ?? string.Empty,
                    snapshot.RangeAddress ?? string.Empty,
                    snapshot.Rows?.Count ?? 0);
            }

            AppendRunDocumentsPrompt(builder, request, german);

            return builder.ToString();
        }

        /// <summary>Tells the agent which documents actually participate in this task run.</summary>
        private static void AppendRunDocumentsPrompt(StringBuilder builder, AuditTaskRunRequest request, bool german)
        {
            if (builder == null || request == null)
            {
                return;
            }

            List<string> sheetNames = (request.SheetMatchedDocumentNames ?? new List<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> extraNames = (request.ExtraDocumentNames ?? new List<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Falls back to file names from the selected paths only when both lists are empty.
            // C:\a\Inv1.pdf and D:\b\INV1.PDF collapse to one "Inv1.pdf", and a path ending in a
            // separator gives an empty name that is dropped. If no name remains, nothing is
            // appended.
            if (sheetNames.Count == 0 && extraNames.Count == 0)
            {
                // Without sheet-scope info: fall back to the captured path names.
                List<string> names = (request.SelectedDocumentPaths ?? new List<string>())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(SafeFileName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (names.Count == 0)
                {
                    return;
                }

                builder.Append(' ');
                builder.Append(german ? "Dokumente dieses Laufs: " : "Documents in this run: ");
                builder.Append(string.Join(", ", names));
                builder.Append('.');
                return;
            }

            builder.Append(' ');
            // At least one of the two lists is non-empty here. A sentence is written only for a
            // non-empty list, so extras are labelled apart from sheet matches.
            if (sheetNames.Count > 0)
            {
                builder.Append(german ? "Aus dem Blatt gematchte Dokumente: " : "Documents matched from the sheet: ");
                builder.Append(string.Join(", ", sheetNames));
                builder.Append('.');
            }

            if (extraNames.Count > 0)
            {
                builder.Append(german
                    ? " Zusaetzlich ausgewaehlt (moeglicherweise nicht in der Tabelle genannt): "
                    : " Additional selected documents (may not be named on the sheet): ");
                builder.Append(string.Join(", ", extraNames));
                builder.Append('.');
            }
        }

        /// <summary>
        /// If Path.GetFileName throws on an unusual path, the trimmed raw text is used instead, so
        /// one bad entry does not stop the prompt from being built.
        /// </summary>
        private static string SafeFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFileName(path);
            }
            catch
            {
                return path.Trim();
            }
        }
    }

    public sealed class AuditTaskRunRequest
    {
        /// <summary>
        /// The three lists are created here and have private setters. A request made this way never
        /// has a null list, and the lists are filled only through Add, as FromTask does.
        /// </summary>
        public AuditTaskRunRequest()
        {
            SelectedDocumentPaths = new List<string>();
            SheetMatchedDocumentNames = new List<string>();
            ExtraDocumentNames = new List<string>();
        }

        public string TaskId { get; set; }
        public string TaskTypeKey { get; set; }
        public string Title { get; set; }
        public string ExtraInstructions { get; set; }

        /// <summary>True when <see cref="ExtraInstructions"/> replaces the built-in procedure text.</summary>
        public bool InstructionsAreProcedurePrompt { get; set; }

        public double? Tolerance { get; set; }
        public ExcelAgentSelectedRangeSnapshot CapturedRange { get; set; }
        public List<string> SelectedDocumentPaths { get; private set; }

        /// <summary>Names of documents matched from the reviewer's sheet.</summary>
        public List<string> SheetMatchedDocumentNames { get; private set; }

        /// <summary>Names of selected documents the sheet does not name.</summary>
        public List<string> ExtraDocumentNames { get; private set; }

        /// <summary>
        /// Compared only with "de". Any other code, including "de-DE" or "nl", selects English
        /// text.
        /// </summary>
        public string UiLanguage { get; set; }

        public AuditTaskTypeDefinition TaskType => AuditTaskTypeRegistry.Resolve(TaskTypeKey);

        /// <summary>
        /// Copies the task's settings and the current UI language at the moment of the call.
        /// Documents without an OriginalPath are skipped, and paths are kept exactly as given.
        /// Names are trimmed and blank ones dropped. Null sequences count as empty; only a null
        /// task throws.
        /// </summary>
        public static AuditTaskRunRequest FromTask(
            AuditTask task,
            ExcelAgentSelectedRangeSnapshot capturedRange,
            IEnumerable<DocumentEntry> selectedDocuments,
            IEnumerable<string> sheetMatchedDocumentNames = null,
            IEnumerable<string> extraDocumentNames = null)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            AuditTaskRunRequest request = new AuditTaskRunRequest
            {
                TaskId = task.TaskId,
                TaskTypeKey = task.TaskTypeKey,
                Title = task.DisplayTitle,
                ExtraInstructions = task.Instructions,
                InstructionsAreProcedurePrompt = task.InstructionsAreProcedurePrompt,
                Tolerance = task.Tolerance,
                CapturedRange = capturedRange,
                UiLanguage = UiLocalization.GetLanguageCode()
            };

            foreach (DocumentEntry document in selectedDocuments ?? Enumerable.Empty<DocumentEntry>())
            {
                if (document != null && !string.IsNullOrWhiteSpace(document.OriginalPath))
                {
                    request.SelectedDocumentPaths.Add(document.OriginalPath);
                }
            }

            foreach (string name in sheetMatchedDocumentNames ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    request.SheetMatchedDocumentNames.Add(name.Trim());
                }
            }

            foreach (string name in extraDocumentNames ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    request.ExtraDocumentNames.Add(name.Trim());
                }
            }

            return request;
        }
    }
}
