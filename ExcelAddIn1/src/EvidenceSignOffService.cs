using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// Bulk sign-off helpers for the Evidence pane. Mirrors the per-snip
    /// <c>EvidenceReviewItem.IsReviewed</c> flag, but operates on whole audit tasks
    /// so reviewers can clear an entire batch of snips in a single action.
    ///
    /// The work program sign-off flag for the affected task(s) can be kept in sync:
    /// a task is ticked SignedOff once every snip on that task is reviewed, and
    /// unticked when at least one snip becomes unreviewed.
    /// </summary>
    internal static class EvidenceSignOffService
    {
        /// <summary>Sign off all snips on the given audit task and sync the work program.</summary>
        public static int SignOffTask(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(taskId)) return 0;
            // Snips are marked reviewed first, and the task is signed off only when none of its
            // snips is left unreviewed. A task with no evidence is signed off as well.
            int changed = SetTaskEvidenceReviewed(workbook, taskId, reviewed: true);
            if (GetTaskEvidence(workbook, taskId).All(i => i.IsReviewed))
                WorkProgramStore.SetSignedOff(workbook, taskId, true);
            return changed;
        }

        /// <summary>Set the reviewed flag on all snips belonging to one task. Returns the number changed.</summary>
        public static int SetTaskEvidenceReviewed(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId, bool reviewed)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(taskId)) return 0;
            int changed = 0;
            foreach (EvidenceReviewItem item in GetTaskEvidence(workbook, taskId))
            {
                // Snips already in the target state are skipped, so the return value counts only
                // real changes, and repeating the call returns 0.
                if (item.IsReviewed == reviewed) continue;
                if (CysaFenCellLinkService.Instance.SetReviewed(workbook, item.SnipId, reviewed))
                {
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Recompute, for the affected task IDs, whether all snips on the task are
        /// reviewed; if so the work program's sign-off flag is set, otherwise it is
        /// cleared.
        /// </summary>
        public static void SyncTaskCompletion(Microsoft.Office.Interop.Excel.Workbook workbook, IEnumerable<string> taskIds)
        {
            if (workbook == null || taskIds == null) return;
            // Blank IDs are dropped, and IDs differing only by case are processed once.
            foreach (string taskId in taskIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                AuditTask task;
                if (!WorkProgramStore.TryGetTask(workbook, taskId, out task)) continue;
                IList<EvidenceReviewItem> items = GetTaskEvidence(workbook, taskId);
                // A task with no evidence is left untouched, so signing off or un-signing it is
                // never driven by an empty evidence list.
                if (items.Count == 0) continue;
                bool allReviewed = items.All(i => i.IsReviewed);
                // Only a mismatch triggers a write, so calling this again with no changes saves
                // nothing and keeps the existing sign-off time and user.
                if (allReviewed && task.Status != AuditTaskStatus.SignedOff)
                {
                    WorkProgramStore.SetSignedOff(workbook, taskId, true);
                }
                else if (!allReviewed && task.Status == AuditTaskStatus.SignedOff)
                {
                    WorkProgramStore.SetSignedOff(workbook, taskId, false);
                }
            }
        }

        private static IList<EvidenceReviewItem> GetTaskEvidence(Microsoft.Office.Interop.Excel.Workbook workbook, string taskId)
        {
            try
            {
                // Evidence is matched to a task by ID, ignoring case, and items without a snip ID
                // are excluded because they cannot be marked reviewed.
                return EvidenceReviewItem.BuildForWorkbook(workbook)
                    .Where(i => i != null && !string.IsNullOrWhiteSpace(i.SnipId) && string.Equals(i.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                // A failure while building the list reads as "no evidence", so sign-off sync skips
                // the task and bulk review changes nothing.
                return new List<EvidenceReviewItem>();
            }
        }
    }
}
