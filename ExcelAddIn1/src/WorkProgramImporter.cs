/*
 * Turns the current Excel selection, read as a header row plus one row per task, into a list of
 * AuditTask objects. ImportFromSelection captures the selection and uses FindColumn to find each
 * role's column by matching header text against keyword lists in several languages. It then reads
 * every row through ReadCell. A row's task type comes from its type cell, then from its title,
 * then a fixed default. Tolerance text is stripped of letters and currency signs before parsing.
 * Any failure returns null with a localized message in the out parameter, so callers never get a
 * partial list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// Builds a first-pass Autopilot work program from a selected Excel table (task title +
    /// optional type / worksheet / instructions / documents columns).
    /// </summary>
    internal static class WorkProgramImporter
    {
        /// <summary>
        /// Each header list is lowercase because FindColumn lowercases and trims the sheet headers
        /// before an ordinal comparison. An entry with capitals would never match.
        /// </summary>
        private static readonly string[] TitleHeaders = { "task", "aufgabe", "procedure", "verfahren", "pruefschritt", "prüfschritt",
            "step", "schritt", "description", "beschreibung", "taak", "omschrijving" };
        private static readonly string[] TypeHeaders = { "type", "typ", "tasktype", "task type", "aufgabentyp", "procedure type", "soort" };
        private static readonly string[] WorksheetHeaders = { "worksheet", "sheet", "arbeitsblatt", "tabellenblatt", "blatt", "werkblad" };
        private static readonly string[] RangeHeaders = { "range", "bereich", "target", "ziel", "cells", "zellen", "bereik", "doel" };
        private static readonly string[] InstructionHeaders = { "instructions", "instruction", "anweisung", "anweisungen", "hinweis",
            "notes", "notizen", "detail", "details", "instructies" };
        private static readonly string[] DocumentHeaders = { "document", "documents", "dokument", "dokumente", "beleg", "belege",
            "evidence", "documenten" };
        private static readonly string[] ToleranceHeaders = { "tolerance", "toleranz", "wesentlichkeit", "materiality", "tolerantie" };

        /// <summary>
        /// Returns the tasks and a null error on success. On failure it returns null and a
        /// localized or exception message. Blank rows are skipped, and Order is taken from the list
        /// count, so the orders stay 0, 1, 2… without gaps.
        /// </summary>
        public static IList<AuditTask> ImportFromSelection(out string error)
        {
            error = null;
            Microsoft.Office.Interop.Excel.Application application = ExcelAgentRuntimeBridge.GetExcelApplication();
            if (application == null)
            {
                error = UiLocalization.T("Excel is not available.", "Excel ist nicht verfuegbar.", "Excel is niet beschikbaar.");
                return null;
            }

            ExcelAgentSelectedRangeSnapshot snapshot;
            try
            {
                // Any exception from capturing the selection is reported through error instead of
                // being rethrown.
                snapshot = ExcelAgentToolService.CaptureSelectedRange(application, true, true);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }

            // At least one header and one data row are required. A selection holding only headers
            // fails here, not later.
            if (snapshot == null || snapshot.Headers == null || snapshot.Headers.Count == 0
                || snapshot.Rows == null || snapshot.Rows.Count == 0)
            {
                error = UiLocalization.T(
                    "Select the Autopilot task table first: a header row plus one row per task.",
                    "Markieren Sie zuerst die Autopilot-Tabelle: eine Kopfzeile plus eine Zeile je Aufgabe.",
                    "Selecteer eerst de Autopilot-tabel: een koprij plus één rij per taak.");
                return null;
            }

            // Only the title column is mandatory. Every other column may be -1, and ReadCell then
            // yields an empty string for it. The same sheet column can serve several roles through
            // substring matching; for example, a lone "Task type" header is found as both title
            // and type.
            int titleColumn = FindColumn(snapshot.Headers, TitleHeaders);
            if (titleColumn < 0)
            {
                error = UiLocalization.T(
                    "No task column found. Add a header such as Task, Procedure, or Aufgabe.",
                    "Keine Aufgabenspalte gefunden. Ergaenzen Sie eine Kopfzeile wie Aufgabe oder Verfahren.",
                    "Geen taakkolom gevonden. Voeg een kop toe zoals Taak of Procedure.");
                return null;
            }

            int typeColumn = FindColumn(snapshot.Headers, TypeHeaders);
            int worksheetColumn = FindColumn(snapshot.Headers, WorksheetHeaders);
            int rangeColumn = FindColumn(snapshot.Headers, RangeHeaders);
            int instructionColumn = FindColumn(snapshot.Headers, InstructionHeaders);
            int documentColumn = FindColumn(snapshot.Headers, DocumentHeaders);
            int toleranceColumn = FindColumn(snapshot.Headers, ToleranceHeaders);

            var tasks = new List<AuditTask>();
            foreach (ExcelAgentSelectedRow row in snapshot.Rows)
            {
                // Null rows and rows without cells are skipped without counting toward Order.
                if (row == null || row.Cells == null)
                {
                    continue;
                }

                string title = ReadCell(row, titleColumn);
                // A row with a blank title is not a task, whatever its other cells hold.
                if (string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                string worksheet = ReadCell(row, worksheetColumn);
                // With no worksheet column, or an empty cell, the task targets the sheet the
                // selection was taken from.
                if (string.IsNullOrWhiteSpace(worksheet))
                {
                    worksheet = snapshot.WorksheetName;
                }

                string range = ReadCell(row, rangeColumn);
                string typeKey = ResolveTypeKey(ReadCell(row, typeColumn), title);

                AuditTask task = AuditTask.Create(typeKey, worksheet, range);
                task.Title = title.Trim();
                task.Instructions = ReadCell(row, instructionColumn);
                // A blank, unparseable or negative tolerance becomes null.
                task.Tolerance = ParseTolerance(ReadCell(row, toleranceColumn));
                task.Order = tasks.Count;

                string documentsCell = ReadCell(row, documentColumn);
                if (!string.IsNullOrWhiteSpace(documentsCell))
                {
                    // Semicolon, comma and pipe all separate document paths. For example, "a.pdf;
                    // b.pdf|c.pdf" gives three trimmed paths, and empty fragments are dropped.
                    string[] parts = documentsCell.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        string path = part.Trim();
                        if (path.Length > 0)
                        {
                            task.DocumentPaths.Add(path);
                        }
                    }
                }

                tasks.Add(task);
            }

            // This case is reached when every row was null or had a blank title.
            if (tasks.Count == 0)
            {
                error = UiLocalization.T(
                    "No task rows found in the selection.",
                    "Keine Aufgabenzeilen in der Auswahl gefunden.",
                    "Geen taakrijen gevonden in de selectie.");
                return null;
            }

            return tasks;
        }

        /// <summary>
        /// The explicit type cell wins over the title. When neither yields a key, the task falls
        /// back to invoice extraction.
        /// </summary>
        private static string ResolveTypeKey(string rawType, string title)
        {
            string key = MatchTypeKey(rawType);
            if (key != null)
            {
                return key;
            }

            key = MatchTypeKey(title);
            if (key != null)
            {
                return key;
            }

            return "invoice_extraction";
        }

        /// <summary>
        /// Returns a type key or null. Registry entries are tried first, in SelectableTypes order.
        /// An entry matches when the lowercased text contains its key, its key with underscores as
        /// spaces, or its lowercased display name. Only then are the keyword cues checked, in the
        /// fixed order below, and the first hit wins. For example, "invoice detail check" reaches
        /// the "detail" cue before the "invoice" cue and becomes test_of_details, unless a registry
        /// entry matched first.
        /// </summary>
        private static string MatchTypeKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string normalized = text.Trim().ToLowerInvariant();

            foreach (AuditTaskTypeDefinition type in AuditTaskTypeRegistry.SelectableTypes)
            {
                if (normalized.IndexOf(type.Key.Replace('_', ' '), StringComparison.Ordinal) >= 0
                    || normalized.IndexOf(type.Key, StringComparison.Ordinal) >= 0
                    || normalized.IndexOf(type.DisplayName.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                {
                    return type.Key;
                }
            }

            // Fuzzy cues (German + English)
            if (Mentions(normalized, "saldenbest", "confirmation", "bestaetigung", "bestätigung", "saldo"))
            {
                return "confirmation_test";
            }

            if (Mentions(normalized, "zahlenspiegel", "tie-out", "tie out", "tieout", "abschluss", "ueberleitung", "überleitung"))
            {
                return "fs_tieout";
            }

            if (Mentions(normalized, "anlage", "afa", "fixed asset", "depreciation", "abschreibung"))
            {
                return "fixed_asset_test";
            }

            if (Mentions(normalized, "cut-off", "cutoff", "cut off", "abgrenzung", "periodengerecht"))
            {
                return "cutoff_test";
            }

            if (Mentions(normalized, "attribut", "kontrolltest", "iks", "walkthrough", "internal control"))
            {
                return "attribute_test";
            }

            if (Mentions(normalized, "voucher", "beleg", "bookkeeping"))
            {
                return "voucher_test";
            }

            if (Mentions(normalized, "three-way", "three way", "purchase order", "bestellung", "po match"))
            {
                return "three_way_match";
            }

            if (Mentions(normalized, "detail", "einzelfall", "substantive", "recompute", "nachrechnen"))
            {
                return "test_of_details";
            }

            if (Mentions(normalized, "summary", "zusammenfassung", "memo", "conclusion"))
            {
                return "reviewer_summary";
            }

            if (Mentions(normalized, "invoice", "rechnung", "extract", "register"))
            {
                return "invoice_extraction";
            }

            return null;
        }

        /// <summary>
        /// Example: "EUR 2500" loses its letters and space, leaving "2500", which parses to 2500.
        /// The minus sign is not stripped, so "-10" parses and is then rejected as negative.
        /// </summary>
        private static double? ParseTolerance(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return null;
            }

            // Letters and the euro, dollar and pound signs are removed so that amounts with a
            // currency prefix or suffix still parse. Text left empty afterwards counts as no
            // tolerance.
            t = new string(t.Where(c => !char.IsLetter(c) && c != '€' && c != '$' && c != '£').ToArray()).Trim();
            if (t.Length == 0)
            {
                return null;
            }

            double parsed;
            // The user's culture is tried first, then the invariant culture. A value in either
            // convention is accepted, but the first successful parse decides its meaning.
            if (!double.TryParse(
                    t,
                    System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out parsed)
                && !double.TryParse(
                    t,
                    System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out parsed))
            {
                return null;
            }

            return parsed < 0 ? (double?)null : parsed;
        }

        /// <summary>
        /// True when any needle occurs anywhere in haystack, compared ordinally. The callers pass
        /// text that is already lowercased.
        /// </summary>
        private static bool Mentions(string haystack, params string[] needles)
        {
            return needles.Any(n => haystack.IndexOf(n, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Two passes over the headers. The first looks for an exact match and the second for a
        /// candidate inside a header, so an exact header wins even when it comes later. For
        /// example, with headers "Task type" and "Task", the title pass picks "Task" at index 1
        /// instead of "Task type" at index 0. Returns -1 when nothing matches.
        /// </summary>
        private static int FindColumn(IList<string> headers, string[] candidates)
        {
            for (int i = 0; i < headers.Count; i++)
            {
                string header = (headers[i] ?? string.Empty).Trim().ToLowerInvariant();
                if (header.Length == 0)
                {
                    continue;
                }

                if (candidates.Any(c => string.Equals(header, c, StringComparison.Ordinal)))
                {
                    return i;
                }
            }

            for (int i = 0; i < headers.Count; i++)
            {
                string header = (headers[i] ?? string.Empty).Trim().ToLowerInvariant();
                if (header.Length == 0)
                {
                    continue;
                }

                if (candidates.Any(c => header.IndexOf(c, StringComparison.Ordinal) >= 0))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// headerIndex is zero-based, while cell ColumnIndex is compared as one-based. A cell whose
        /// ColumnIndex equals headerIndex + 1 is preferred. If none exists, the cell at that
        /// position in the row's list is used. The result is trimmed, and a missing cell or null
        /// value gives an empty string.
        /// </summary>
        private static string ReadCell(ExcelAgentSelectedRow row, int headerIndex)
        {
            if (headerIndex < 0 || row == null || row.Cells == null)
            {
                return string.Empty;
            }

            ExcelAgentSelectedCell cell = row.Cells.FirstOrDefault(c => c != null && c.ColumnIndex == headerIndex + 1);
            if (cell == null && headerIndex < row.Cells.Count)
            {
                cell = row.Cells[headerIndex];
            }

            return cell != null ? (cell.Value ?? string.Empty).Trim() : string.Empty;
        }
    }
}
