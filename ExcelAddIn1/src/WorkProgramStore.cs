/*
 * Reads and writes a workbook's audit task list through the cell-link service singleton, keyed per
 * workbook, and loads stored state from the workbook when it is first used. Each mutating helper
 * follows one pattern: look up the task by id case-insensitively, change fields on the returned
 * object, then pass it to Save. Save fills a missing id and normalizes the type key before
 * upserting. The sign-off rule is enforced here: a status other than SignedOff clears the sign-off
 * stamp, and a run result or an undone sign-off derives NeedsAttention, ReadyForReview or Pending
 * from the stored counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CysaFen.Core;

namespace ExcelAddIn1
{
    /// <summary>
    /// High-level façade for the workbook-attached work program. Reuses the
    /// existing <see cref="CysaFenCellLinkService"/> registry for storing audit
    /// tasks, and adds convenience helpers used by the work program UI.
    /// </summary>
    internal static class WorkProgramStore
    {
        public static Microsoft.Office.Interop.Excel.Workbook GetActiveWorkbook()
        {
            // Returns null when no Excel application is available or when reading the active
            // workbook throws.
            try
            {
                Microsoft.Office.Interop.Excel.Application app = ExcelAgentRuntimeBridge.GetExcelApplication();
                return app != null ? app.ActiveWorkbook : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Returns all tasks on the workbook in their stored order.</summary>
        public static IList<AuditTask> GetTasks(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            if (workbook == null) return new List<AuditTask>();
            // State is loaded before the first read, so a workbook that has just been opened
            // returns its saved tasks rather than an empty list.
            EnsureLoaded(workbook);
            return CysaFenCellLinkService.Instance.GetWorkProgram(
                CysaFenCellLinkService.GetWorkbookKey(workbook));
        }

        public static bool TryGetTask(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId, out AuditTask task)
        {
            task = null;
            if (string.IsNullOrWhiteSpace(taskId)) return false;
            IList<AuditTask> tasks = GetTasks(workbook);
            // The first match wins if two stored ids differ only in case.
            task = tasks.FirstOrDefault(t => string.Equals(t.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
            return task != null;
        }

        /// <summary>Inserts or updates a task. Generates a TaskId if missing.</summary>
        public static bool Save(Microsoft.Office.Interop.Excel.Workbook workbook, AuditTask task)
        {
            if (workbook == null || task == null) return false;
            EnsureLoaded(workbook);
            if (string.IsNullOrWhiteSpace(task.TaskId))
            {
                // A new id is a 32-character GUID without hyphens, the same format the runner uses
                // when it names sheets.
                task.TaskId = Guid.NewGuid().ToString("N");
            }
            // The stored key is replaced with the key of the definition the registry resolves for
            // it.
            task.TaskTypeKey = AuditTaskTypeRegistry.Resolve(task.TaskTypeKey).Key;
            return CysaFenCellLinkService.Instance.UpsertAuditTask(workbook, task);
        }

        public static bool Remove(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId)
        {
            if (workbook == null) return false;
            EnsureLoaded(workbook);
            return CysaFenCellLinkService.Instance.RemoveAuditTask(workbook, taskId);
        }

        /// <summary>Replaces the entire work program.</summary>
        public static bool ReplaceAll(Microsoft.Office.Interop.Excel.Workbook workbook, IEnumerable<AuditTask> tasks)
        {
            if (workbook == null) return false;
            EnsureLoaded(workbook);
            return CysaFenCellLinkService.Instance.ReplaceWorkProgram(workbook, tasks);
        }

        /// <summary>Marks a task with a status. Updates <see cref="AuditTask.StatusMessage"/>.</summary>
        public static bool SetStatus(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId, AuditTaskStatus status, string message)
        {
            AuditTask task;
            // Returns false without saving when the task is not found.
            if (!TryGetTask(workbook, taskId, out task)) return false;
            task.Status = status;
            task.StatusMessage = message;
            // Any status other than SignedOff clears the sign-off time and user, so Running or
            // Failed never keeps a stale sign-off.
            if (status != AuditTaskStatus.SignedOff)
            {
                task.SignedOffUtc = null;
                task.SignedOffBy = null;
            }
            return Save(workbook, task);
        }

        public static bool RecordRunResult(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId, ExcelAgentRunResult runResult, int committedWrites, int committedSnips, int needsHumanCount, string message)
        {
            AuditTask task;
            if (!TryGetTask(workbook, taskId, out task)) return false;
            task.LastRunUtc = DateTime.UtcNow;
            task.LastRunBy = CysaFenUserIdentity.GetCurrentUserLabel();
            task.ProposedWrites = committedWrites;
            task.ProposedSnips = committedSnips;
            // Exceptions are recounted with the stored task's tolerance. Negative needs-human
            // counts are clamped to zero.
            task.ExceptionCount = AuditTaskRunSummary.CountExceptions(runResult, task.Tolerance);
            task.NeedsHumanCount = Math.Max(0, needsHumanCount);
            task.StatusMessage = message;
            // For example, 0 exceptions and 2 cells needing a human give NeedsAttention; both
            // counts at 0 give ReadyForReview.
            task.Status = (task.ExceptionCount > 0 || task.NeedsHumanCount > 0)
                ? AuditTaskStatus.NeedsAttention
                : AuditTaskStatus.ReadyForReview;
            task.SignedOffUtc = null;
            task.SignedOffBy = null;
            return Save(workbook, task);
        }

        public static bool SetSignedOff(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId, bool signedOff)
        {
            AuditTask task;
            if (!TryGetTask(workbook, taskId, out task)) return false;
            if (signedOff)
            {
                task.Status = AuditTaskStatus.SignedOff;
                task.SignedOffUtc = DateTime.UtcNow;
                task.SignedOffBy = CysaFenUserIdentity.GetCurrentUserLabel();
            }
            else
            {
                task.SignedOffUtc = null;
                task.SignedOffBy = null;
                // Undoing a sign-off restores the status from the last run: NeedsAttention when
                // counts remain, ReadyForReview after a clean run, and Pending when the task was
                // never run.
                task.Status = (task.ExceptionCount > 0 || task.NeedsHumanCount > 0)
                    ? AuditTaskStatus.NeedsAttention
                    : (task.LastRunUtc != null ? AuditTaskStatus.ReadyForReview : AuditTaskStatus.Pending);
            }
            return Save(workbook, task);
        }

        /// <summary>Plain-text status label suitable for the work program grid.</summary>
        public static string DescribeStatus(AuditTaskStatus status)
        {
            switch (status)
            {
                case AuditTaskStatus.Running:
                    return UiLocalization.T("Running", "Laeuft", "Bezig");
                case AuditTaskStatus.ReadyForReview:
                    return UiLocalization.T("Ready for review", "Bereit zur Durchsicht", "Klaar voor review");
                case AuditTaskStatus.NeedsAttention:
                    return UiLocalization.T("Needs attention", "Pruefung noetig", "Aandacht nodig");
                case AuditTaskStatus.Failed:
                    return UiLocalization.T("Failed", "Fehlgeschlagen", "Mislukt");
                case AuditTaskStatus.SignedOff:
                    return UiLocalization.T("Signed off", "Freigegeben", "Afgetekend");
                // Pending and any value not listed above share the Pending label.
                default:
                    return UiLocalization.T("Pending", "Offen", "Open");
            }
        }

        /// <summary>
        /// The add-in's loader is preferred; once it is reached, the method returns after that
        /// call. Errors are swallowed on both paths, and the direct load runs only when the
        /// workbook's key is not yet hydrated.
        /// </summary>
        private static void EnsureLoaded(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            if (workbook == null) return;
            try
            {
                ThisAddIn addIn = Globals.ThisAddIn;
                if (addIn != null)
                {
                    addIn.EnsureEvidenceReviewStateLoaded(workbook);
                    return;
                }
            }
            catch
            {
            }
            try
            {
                // Fall back to loading directly from the workbook if
                // ThisAddIn isn't accessible from this context.
                string key = CysaFenCellLinkService.GetWorkbookKey(workbook);
                if (!CysaFenCellLinkService.Instance.IsHydrated(key))
                {
                    CysaFenCellLinkService.Instance.LoadFromWorkbook(workbook);
                }
            }
            catch
            {
            }
        }
    }
}
