/*
 * Reads a task's target range from Excel, either the current selection or a given sheet and
 * address, and checks it before use. Both entry points expand to the filled region when the task
 * type requires filled rows or no type is given. For invoice extraction they capture again with
 * expansion when a single filled cell came back. Both then run the same Validate checks and report
 * problems as a localized message and a false result rather than by throwing.
 */
using System;

namespace ExcelAddIn1
{
    /// <summary>
    /// Captures a target range from the Excel selection or a named worksheet range.
    /// </summary>
    internal static class AuditTaskRangeCapture
    {
        /// <summary>
        /// Returns false with a message when Excel is unreachable, nothing was captured or
        /// validation fails. On a validation failure the snapshot stays set.
        /// </summary>
        public static bool TryCaptureSelection(
            AuditTaskTypeDefinition taskType,
            out ExcelAgentSelectedRangeSnapshot snapshot,
            out string errorMessage)
        {
            snapshot = null;
            errorMessage = null;

            var excel = ExcelAgentRuntimeBridge.GetExcelApplication();
            if (excel == null)
            {
                errorMessage = UiLocalization.T(
                    "Excel is not available.",
                    "Excel ist nicht verfuegbar.",
                    "Excel is niet beschikbaar.");
                return false;
            }

            // A null task type is treated like one that requires filled rows.
            bool requireFilled = taskType == null || taskType.RequiresFilledRows;

            snapshot = ExcelAgentToolService.CaptureSelectedRange(
                excel,
                expandToFilledRegion: requireFilled);

            // Invoice extraction may not require filled rows, so a click on one filled cell would
            // capture only that cell; recapturing with expandToFilledRegion expands it to the
            // surrounding filled block.
            if (IsInvoiceExtraction(taskType) && IsSingleFilledCell(snapshot))
            {
                snapshot = ExcelAgentToolService.CaptureSelectedRange(
                    excel,
                    expandToFilledRegion: true);
            }

            // A null capture gets a hint about clicking inside a table with a header and filled
            // rows.
            if (snapshot == null)
            {
                errorMessage = UiLocalization.T(
                    "Click any cell inside the table (header + filled rows). CysaFen expands to the contiguous filled block.",
                    "Klicken Sie in eine Zelle der Tabelle (Kopfzeile + ausgefuellte Zeilen). CysaFen erweitert auf den zusammenhaengenden ausgefuellten Block.",
                    "Klik in een cel van de tabel (kop + gevulde rijen). CysaFen breidt uit naar het aaneengesloten gevulde blok.");
                return false;
            }

            // Validation runs last and decides the final result.
            return Validate(snapshot, taskType, out errorMessage);
        }

        /// <summary>
        /// Like TryCaptureSelection but with an explicit sheet and address. Exceptions from the
        /// capture become the error message instead of propagating.
        /// </summary>
        public static bool TryCaptureNamedRange(
            AuditTaskTypeDefinition taskType,
            string worksheetName,
            string rangeAddress,
            out ExcelAgentSelectedRangeSnapshot snapshot,
            out string errorMessage)
        {
            snapshot = null;
            errorMessage = null;

            var excel = ExcelAgentRuntimeBridge.GetExcelApplication();
            if (excel == null)
            {
                errorMessage = UiLocalization.T(
                    "Excel is not available.",
                    "Excel ist nicht verfuegbar.",
                    "Excel is niet beschikbaar.");
                return false;
            }

            // Both values are required before Excel is asked for the range.
            if (string.IsNullOrWhiteSpace(worksheetName) || string.IsNullOrWhiteSpace(rangeAddress))
            {
                errorMessage = UiLocalization.T(
                    "worksheet_name and range_address are required.",
                    "worksheet_name und range_address sind erforderlich.",
                    "worksheet_name en range_address zijn verplicht.");
                return false;
            }

            try
            {
                snapshot = ExcelAgentToolService.CaptureNamedRange(
                    excel,
                    worksheetName.Trim(),
                    rangeAddress.Trim(),
                    expandToFilledRegion: taskType == null || taskType.RequiresFilledRows);

                // Applies the same single-cell retry as the selection path, using the same trimmed
                // sheet and address.
                if (IsInvoiceExtraction(taskType) && IsSingleFilledCell(snapshot))
                {
                    snapshot = ExcelAgentToolService.CaptureNamedRange(
                        excel,
                        worksheetName.Trim(),
                        rangeAddress.Trim(),
                        expandToFilledRegion: true);
                }
            }
            catch (Exception ex)
            {
                // The exception text is passed through as is, without localization.
                errorMessage = ex.Message;
                return false;
            }

            if (snapshot == null)
            {
                errorMessage = UiLocalization.T(
                    "Could not read the requested worksheet range.",
                    "Der angeforderte Arbeitsblattbereich konnte nicht gelesen werden.",
                    "Het gevraagde werkbladbereik kon niet worden gelezen.");
                return false;
            }

            return Validate(snapshot, taskType, out errorMessage);
        }

        private static bool IsInvoiceExtraction(AuditTaskTypeDefinition taskType)
        {
            // The key comparison ignores case, so Invoice_Extraction also counts.
            return taskType != null
                && string.Equals(taskType.Key, "invoice_extraction", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSingleFilledCell(ExcelAgentSelectedRangeSnapshot snapshot)
        {
            // True only for exactly one header and one row holding a single non-blank cell.
            return snapshot != null
                && snapshot.Rows.Count == 1
                && snapshot.Headers.Count == 1
                && snapshot.Rows[0].Cells.Count == 1
                && !string.IsNullOrWhiteSpace(snapshot.Rows[0].Cells[0].Value);
        }

        private static bool Validate(
            ExcelAgentSelectedRangeSnapshot snapshot,
            AuditTaskTypeDefinition taskType,
            out string errorMessage)
        {
            // Checks run in order: readable address, filled rows, truncation note, multi-area
            // note. The first failure sets the message and stops.
            errorMessage = null;
            // The task type's display name is used only in the range-too-large message.
            string taskTypeName = taskType != null
                ? taskType.DisplayName
                : UiLocalization.T("this task", "diese Aufgabe", "deze taak");

            if (string.IsNullOrWhiteSpace(snapshot.WorksheetName)
                || string.IsNullOrWhiteSpace(snapshot.RangeAddress))
            {
                errorMessage = UiLocalization.T(
                    "Could not read the target Excel range.",
                    "Der Ziel-Excel-Bereich konnte nicht gelesen werden.",
                    "Het Excel-doelbereik kon niet worden gelezen.");
                return false;
            }

            // Task types that do not require filled rows accept a range with no headers or rows.
            if (taskType == null || taskType.RequiresFilledRows)
            {
                if (snapshot.Headers == null || snapshot.Headers.Count == 0
                    || snapshot.Rows == null || snapshot.Rows.Count == 0)
                {
                    errorMessage = UiLocalization.T(
                        "No filled rows found. Point the task at a table with a header row and at least one data row.",
                        "Keine ausgefuellten Zeilen gefunden. Richten Sie die Aufgabe auf eine Tabelle mit Kopfzeile und mindestens einer Datenzeile aus.",
                        "Geen gevulde rijen gevonden. Richt de taak op een tabel met een koprij en minstens één gegevensrij.");
                    return false;
                }
            }

            // A selection note containing "truncated", in any case, rejects the range and quotes
            // the trimmed note in the message.
            if (!string.IsNullOrWhiteSpace(snapshot.SelectionNote)
                && snapshot.SelectionNote.IndexOf("truncated", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errorMessage = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    UiLocalization.T(
                        "Range is too large for {0} ({1}). Narrow the range and try again.",
                        "Der Bereich ist zu gross fuer {0} ({1}). Verkleinern Sie den Bereich und versuchen Sie es erneut.",
                        "Bereik is te groot voor {0} ({1}). Maak het bereik kleiner en probeer opnieuw."),
                    taskTypeName,
                    snapshot.SelectionNote.Trim());
                return false;
            }

            // A note mentioning "first selected area" rejects multi-area selections.
            if (!string.IsNullOrWhiteSpace(snapshot.SelectionNote)
                && snapshot.SelectionNote.IndexOf("first selected area", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errorMessage = UiLocalization.T(
                    "Select a single contiguous range. Multi-area selections are not supported.",
                    "Markieren Sie einen einzelnen zusammenhaengenden Bereich. Mehrfachbereiche werden nicht unterstuetzt.",
                    "Selecteer één aaneengesloten bereik. Multi-area selecties worden niet ondersteund.");
                return false;
            }

            return true;
        }
    }
}
