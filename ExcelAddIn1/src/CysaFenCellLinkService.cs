/*
 * Keeps, per open workbook, an in-memory cache of links between worksheet cells and snips
 * (rectangles on document pages), along with the document list, audit work program, agent run
 * manifests and audit decisions, and writes it into the workbook through CysaFenWorkbookXmlStore.
 * Each workbook's WorkbookRuntime holds the state tree plus two indexes, by cell and by snip id,
 * that RebuildIndex derives from that tree; mutators edit state and indexes under one lock and set
 * Dirty. State enters through LoadFromWorkbook or SetRuntimeState, and ReplaceViewerHighlights
 * merges in what the viewer shows. Flush reconciles anchors, compares content fingerprints, saves,
 * and completes any legacy migration. Each non-overlay link is anchored by a hidden workbook name
 * so it can follow its cell when rows or columns move.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// Exposed as a process-wide singleton through Instance. Every read and write of the
    /// per-workbook caches happens under _sync, and public methods that take an Excel object derive
    /// the workbook key with GetWorkbookKey before taking the lock.
    /// </summary>
    public sealed class CysaFenCellLinkService
    {
        /// <summary>
        /// Mutable per-workbook record: the persisted state tree, two lookup indexes derived from
        /// it, and the flags that drive Flush. Instances are touched while _sync is held, except
        /// that Flush goes on using the State reference it captured after leaving the lock.
        /// </summary>
        private sealed class WorkbookRuntime
        {
            /// <summary>
            /// Key as first given, untrimmed; the dictionary entry uses the trimmed form. Rekey and
            /// RewriteRelativePaths overwrite it, and ReconcileAnchorsLocked passes it on as the
            /// workbook path written into rewritten highlights.
            /// </summary>
            public string WorkbookKey { get; set; }
            public CysaFenWorkbookState State { get; set; }
            /// <summary>
            /// True when State was built from legacy artifacts rather than from the XML part. Flush
            /// then makes a backup before writing and strips the legacy artifacts after the XML
            /// save; the flag is cleared only when both steps succeed.
            /// </summary>
            public bool LegacyMigrationPending { get; set; }
            /// <summary>
            /// Set by each mutator and cleared only by Flush after a successful save. While it is
            /// set, TakeDeletablePackFiles hands out nothing, so queued pack files are released
            /// only once the removal has been written.
            /// </summary>
            public bool Dirty { get; set; }
            /// <summary>
            /// False for runtimes made by GetOrCreateRuntime; set by SetRuntimeState,
            /// SetDocumentPackMode, MarkHydrated and a successful Flush. TryGetHydratedState and
            /// IsDocumentPackMode report nothing until it is true, and Flush never skips the save
            /// of an unhydrated runtime.
            /// </summary>
            public bool Hydrated { get; set; }
            /// <summary>
            /// Reentrancy guard held across the whole of Flush, including the part that runs
            /// outside the lock, so a second Flush of the same workbook started meanwhile returns
            /// at once.
            /// </summary>
            public bool Flushing { get; set; }
            /// <summary>
            /// Content fingerprint of the state last written, or of the loaded state when the XML
            /// part already existed. Null or blank makes Flush treat the content as changed.
            /// </summary>
            public string LastSavedFingerprint { get; set; }
            /// <summary>
            /// Path of the migration backup once one exists, so a Flush retried after a failed save
            /// or strip does not create a second backup.
            /// </summary>
            public string MigrationBackupPath { get; set; }
            /// <summary>
            /// Index keyed by MakeCellKey, e.g. 'Sheet1!B4', compared without case. Upsert evicts
            /// any other snip already on the target cell, so a cell normally holds one link.
            /// </summary>
            public Dictionary<string, CysaFenCellLink> ByCell { get; } = new Dictionary<string, CysaFenCellLink>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Holds the same link objects as ByCell, keyed by snip id without case. RebuildIndex
            /// rebuilds both from State, and any method that edits one index must edit the other to
            /// keep them in step.
            /// </summary>
            public Dictionary<string, CysaFenCellLink> BySnipId { get; } = new Dictionary<string, CysaFenCellLink>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Pack-folder files queued by RemoveDocuments for deletion after the next save and
            /// drained by TakeDeletablePackFiles. SetRuntimeState replaces the whole runtime and so
            /// drops anything queued.
            /// </summary>
            public HashSet<string> PendingPackFileDeletes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode, so concurrent first reads of Instance
        /// construct exactly one service.
        /// </summary>
        private static readonly Lazy<CysaFenCellLinkService> LazyInstance =
            new Lazy<CysaFenCellLinkService>(() => new CysaFenCellLinkService());

        /// <summary>
        /// One lock for all workbooks; it guards _workbooks and every WorkbookRuntime stored in it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Runtimes keyed by NormalizeKey, the trimmed workbook key; the comparer ignores case, so
        /// C:\A\Book.xlsx and c:\a\book.xlsx share one entry.
        /// </summary>
        private readonly Dictionary<string, WorkbookRuntime> _workbooks =
            new Dictionary<string, WorkbookRuntime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reads and writes the workbook's XML part; SetRuntimeState, LoadFromWorkbook and Flush
        /// call it outside the lock.
        /// </summary>
        private readonly CysaFenWorkbookXmlStore _xmlStore = new CysaFenWorkbookXmlStore();

        /// <summary>
        /// Private so that the only instance is the one LazyInstance creates.
        /// </summary>
        private CysaFenCellLinkService()
        {
        }

        public static CysaFenCellLinkService Instance
        {
            get { return LazyInstance.Value; }
        }

        /// <summary>
        /// Looks up the link on a cell by workbook key, sheet name and A1 address; blank inputs or
        /// an unknown workbook give false. The link returned is the instance held in the index, so
        /// changes made to it are seen by other callers until the next RebuildIndex replaces it.
        /// </summary>
        public bool TryGetByCell(string workbookKey, string worksheetName, string cellAddress, out CysaFenCellLink link)
        {
            link = null;
            if (string.IsNullOrWhiteSpace(workbookKey)
                || string.IsNullOrWhiteSpace(worksheetName)
                || string.IsNullOrWhiteSpace(cellAddress))
            {
                return false;
            }

            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return false;
                }

                // The key is trimmed and compared without case, so ('Sheet1', 'b4') finds a link
                // stored under 'Sheet1!B4'. A null entry stored under the key still counts as not
                // found.
                return runtime.ByCell.TryGetValue(MakeCellKey(worksheetName, cellAddress), out link) && link != null;
            }
        }

        /// <summary>
        /// Reads the cell's workbook key, sheet name and relative A1 address through COM, then
        /// delegates to the string overload; a range whose identity cannot be read gives false.
        /// </summary>
        public bool TryGetByCell(Excel.Range cell, out CysaFenCellLink link)
        {
            link = null;
            string workbookKey;
            string worksheetName;
            string cellAddress;
            if (!TryCaptureCellIdentity(cell, out workbookKey, out worksheetName, out cellAddress))
            {
                return false;
            }

            return TryGetByCell(workbookKey, worksheetName, cellAddress, out link);
        }

        /// <summary>
        /// Snip ids are trimmed before the lookup and compared without case.
        /// </summary>
        public bool TryGetBySnipId(string workbookKey, string snipId, out CysaFenCellLink link)
        {
            link = null;
            if (string.IsNullOrWhiteSpace(workbookKey) || string.IsNullOrWhiteSpace(snipId))
            {
                return false;
            }

            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return false;
                }

                return runtime.BySnipId.TryGetValue(snipId.Trim(), out link) && link != null;
            }
        }

        /// <summary>
        /// Returns a new list over the indexed link objects in BySnipId enumeration order; an
        /// unknown or null key gives an empty list, never null.
        /// </summary>
        public IList<CysaFenCellLink> GetLinksForWorkbook(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return new List<CysaFenCellLink>();
                }

                return runtime.BySnipId.Values.ToList();
            }
        }

        /// <summary>
        /// Gives each document's OriginalPath, or its WorkingPath when the original is blank, drops
        /// blanks and removes duplicates without case. E.g. documents (original 'a.pdf') and
        /// (original empty, working 'A.PDF') yield just 'a.pdf'.
        /// </summary>
        public IList<string> GetDocumentPaths(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State?.Documents == null)
                {
                    return new List<string>();
                }

                return runtime.State.Documents
                    .Select(d => !string.IsNullOrWhiteSpace(d.OriginalPath) ? d.OriginalPath : d.WorkingPath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Returns the live state object, hydrated or not, or null for an unknown workbook; edits
        /// made directly to it do not set Dirty.
        /// </summary>
        public CysaFenWorkbookState GetCachedState(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime))
                {
                    return null;
                }

                return runtime?.State;
            }
        }

        /// <summary>
        /// Boolean shortcut: true maps to 'Accepted' and false to 'Open', with no comment required.
        /// </summary>
        public bool SetReviewed(Excel.Workbook workbook, string snipId, bool reviewed)
        {
            return SetReviewStatus(
                workbook,
                snipId,
                reviewed ? "Accepted" : "Open",
                commentBody: null,
                requireComment: false);
        }


        /// <summary>
        /// Sets the audit decision for a snip. A comment is required when
        /// <paramref name="requireComment"/> is true.
        /// </summary>
        public bool SetReviewStatus(
            Excel.Workbook workbook,
            string snipId,
            string status,
            string commentBody = null,
            bool requireComment = false)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(snipId))
            {
                return false;
            }

            // The normalized form is what gets compared with the stored status and what gets
            // written.
            var normalized = SnipReviewStatus.Normalize(status);
            // With requireComment set, a blank comment rejects the call before any state is
            // touched.
            if (requireComment && string.IsNullOrWhiteSpace(commentBody))
            {
                return false;
            }

            // The key is read from the workbook through COM before the lock is taken.
            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State == null)
                {
                    return false;
                }

                // The highlight in State is the record that changes; the indexed link only
                // receives a copy through SyncLinkReviewFromHighlight. A snip that is indexed but
                // absent from State cannot be given a status.
                var highlight = FindHighlightBySnipId(runtime.State, snipId);
                if (highlight == null)
                {
                    return false;
                }

                // Setting the status a highlight already has, with no comment, reports success
                // without appending a status comment or marking the workbook dirty. A comment with
                // an unchanged status still goes through, so the comment is recorded.
                if (string.Equals(
                        SnipReviewStatus.FromLegacyReviewed(highlight.IsReviewed, highlight.ReviewStatus),
                        normalized,
                        StringComparison.Ordinal)
                    && string.IsNullOrWhiteSpace(commentBody))
                {
                    return true;
                }

                // Writes status, stamps, the combined status comment and the link copy; Dirty
                // makes the next Flush persist them.
                ApplyReviewStatusLocked(runtime, highlight, snipId, normalized, commentBody, commentKind: "StatusChange");
                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Returns a new list of the snip's comments, taken from the State highlight when there is
        /// one and otherwise from the indexed link. False when neither holds the snip or the
        /// workbook is not cached.
        /// </summary>
        public bool TryGetReviewComments(Excel.Workbook workbook, string snipId, out IList<SnipReviewComment> comments)
        {
            comments = null;
            if (workbook == null || string.IsNullOrWhiteSpace(snipId))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State == null)
                {
                    return false;
                }

                var highlight = FindHighlightBySnipId(runtime.State, snipId);
                if (highlight != null)
                {
                    comments = highlight.ReviewComments != null
                        ? highlight.ReviewComments.ToList()
                        : new List<SnipReviewComment>();
                    return true;
                }

                CysaFenCellLink link;
                // Fallback for a link present in the index that has no matching State highlight.
                if (runtime.BySnipId.TryGetValue(snipId.Trim(), out link) && link != null)
                {
                    comments = link.ReviewComments != null
                        ? link.ReviewComments.ToList()
                        : new List<SnipReviewComment>();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Appends a free comment of kind 'Comment' without changing the status. Blank text, an
        /// unknown workbook or a snip absent from State gives false.
        /// </summary>
        public bool AddReviewComment(Excel.Workbook workbook, string snipId, string commentBody)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(snipId) || string.IsNullOrWhiteSpace(commentBody))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State == null)
                {
                    return false;
                }

                var highlight = FindHighlightBySnipId(runtime.State, snipId);
                if (highlight == null)
                {
                    return false;
                }

                // The body is trimmed here and again in AppendReviewCommentLocked; the link copy
                // is refreshed afterwards so lookups by cell see the new comment.
                AppendReviewCommentLocked(highlight, commentBody.Trim(), kind: "Comment");
                SyncLinkReviewFromHighlight(runtime, snipId, highlight);
                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Caller must hold _sync. An accepted status sets IsReviewed and stamps time and user;
        /// 'Open' clears both stamps; any other status leaves IsReviewed false but still records
        /// who set it and when. A comment headed by the status label is then appended and the link
        /// copy refreshed.
        /// </summary>
        private static void ApplyReviewStatusLocked(
            WorkbookRuntime runtime,
            CysaFenHighlightState highlight,
            string snipId,
            string normalizedStatus,
            string commentBody,
            string commentKind)
        {
            // The time taken here stamps ReviewedUtc; the appended comment gets its own author and
            // time inside AppendReviewCommentLocked.
            var user = CysaFenUserIdentity.GetCurrentUserLabel();
            var now = DateTime.UtcNow;

            highlight.ReviewStatus = normalizedStatus;
            highlight.IsReviewed = SnipReviewStatus.IsAccepted(normalizedStatus);

            if (highlight.IsReviewed)
            {
                highlight.ReviewedUtc = now;
                highlight.ReviewedBy = user;
            }
            else if (string.Equals(normalizedStatus, "Open", StringComparison.Ordinal))
            {
                highlight.ReviewedUtc = null;
                highlight.ReviewedBy = null;
            }
            else
            {
                highlight.ReviewedUtc = now;
                highlight.ReviewedBy = user;
            }

            // E.g. label L with comment '  agreed ' becomes 'L — agreed'; with no comment the body
            // is the label alone, so each status change leaves an entry in the comment list.
            var statusLabel = SnipReviewStatus.DisplayLabel(normalizedStatus);
            var combinedBody = string.IsNullOrWhiteSpace(commentBody)
                ? statusLabel
                : statusLabel + " — " + commentBody.Trim();

            // A null comment kind is recorded as 'StatusChange'.
            AppendReviewCommentLocked(highlight, combinedBody, commentKind ?? "StatusChange");
            SyncLinkReviewFromHighlight(runtime, snipId, highlight);
        }

        /// <summary>
        /// Caller must hold _sync. Blank bodies are dropped without error. The list is created on
        /// first use, and each comment gets a 32-digit hex id, the current user label, the trimmed
        /// body, a round-trip ('O') UTC timestamp in invariant culture, and the kind, defaulting to
        /// 'Comment'.
        /// </summary>
        private static void AppendReviewCommentLocked(CysaFenHighlightState highlight, string body, string kind)
        {
            if (highlight == null || string.IsNullOrWhiteSpace(body))
            {
                return;
            }

            if (highlight.ReviewComments == null)
            {
                highlight.ReviewComments = new List<SnipReviewComment>();
            }

            highlight.ReviewComments.Add(new SnipReviewComment
            {
                CommentId = Guid.NewGuid().ToString("N"),
                Author = CysaFenUserIdentity.GetCurrentUserLabel(),
                Body = body.Trim(),
                CreatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Kind = string.IsNullOrWhiteSpace(kind) ? "Comment" : kind
            });
        }

        /// <summary>
        /// Copies the status fields from the State highlight onto the indexed link so lookups by
        /// cell or snip see the change without a RebuildIndex. Comments go into a new list, so
        /// later appends to the highlight reach the link only at the next sync.
        /// </summary>
        private static void SyncLinkReviewFromHighlight(WorkbookRuntime runtime, string snipId, CysaFenHighlightState highlight)
        {
            if (runtime?.BySnipId == null || highlight == null || string.IsNullOrWhiteSpace(snipId))
            {
                return;
            }

            CysaFenCellLink link;
            if (!runtime.BySnipId.TryGetValue(snipId.Trim(), out link) || link == null)
            {
                return;
            }

            link.IsReviewed = highlight.IsReviewed;
            link.ReviewedUtc = highlight.ReviewedUtc;
            link.ReviewedBy = highlight.ReviewedBy;
            link.ReviewStatus = highlight.ReviewStatus;
            link.ReviewComments = highlight.ReviewComments != null
                ? highlight.ReviewComments.ToList()
                : new List<SnipReviewComment>();
        }

        /// <summary>
        /// Returns the work program ordered by Order, skipping null entries, as Clone() results
        /// rather than the stored tasks; edits go through UpsertAuditTask or ReplaceWorkProgram.
        /// </summary>
        public IList<AuditTask> GetWorkProgram(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State?.WorkProgram == null)
                {
                    return new List<AuditTask>();
                }

                return runtime.State.WorkProgram
                    .Where(t => t != null)
                    .OrderBy(t => t.Order)
                    .Select(t => t.Clone())
                    .ToList();
            }
        }

        /// <summary>
        /// Same pattern as GetWorkProgram for agent run manifests, kept in stored order.
        /// </summary>
        public IList<CysaFenAgentRunManifest> GetAgentRuns(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State?.AgentRuns == null)
                {
                    return new List<CysaFenAgentRunManifest>();
                }

                return runtime.State.AgentRuns
                    .Where(run => run != null)
                    .Select(run => run.Clone())
                    .ToList();
            }
        }

        /// <summary>
        /// Finds the first manifest whose RunId equals the trimmed runId without case and hands
        /// back its Clone().
        /// </summary>
        public bool TryGetAgentRun(Excel.Workbook workbook, string runId, out CysaFenAgentRunManifest run)
        {
            run = null;
            if (workbook == null || string.IsNullOrWhiteSpace(runId))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State?.AgentRuns == null)
                {
                    return false;
                }

                var found = runtime.State.AgentRuns.FirstOrDefault(item =>
                    item != null
                    && string.Equals(item.RunId, runId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return false;
                }

                run = found.Clone();
                return true;
            }
        }

        /// <summary>
        /// Replaces the manifest with the same RunId, compared without case and untrimmed, or
        /// appends one, storing a Clone() of the argument. Creates the runtime and its state when
        /// the workbook has none, without marking it hydrated.
        /// </summary>
        public bool UpsertAgentRun(Excel.Workbook workbook, CysaFenAgentRunManifest run)
        {
            if (workbook == null || run == null || string.IsNullOrWhiteSpace(run.RunId))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                var runtime = GetOrCreateRuntime(workbookKey);
                if (runtime.State == null)
                {
                    runtime.State = new CysaFenWorkbookState();
                }

                if (runtime.State.AgentRuns == null)
                {
                    runtime.State.AgentRuns = new List<CysaFenAgentRunManifest>();
                }

                var index = runtime.State.AgentRuns.FindIndex(item =>
                    item != null
                    && string.Equals(item.RunId, run.RunId, StringComparison.OrdinalIgnoreCase));
                var clone = run.Clone();
                if (index >= 0)
                {
                    runtime.State.AgentRuns[index] = clone;
                }
                else
                {
                    runtime.State.AgentRuns.Add(clone);
                }

                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Inserts or replaces a task by TaskId, ignoring case, storing a Clone(). A replaced task
        /// keeps its position; a new task goes after the current highest Order.
        /// </summary>
        public bool UpsertAuditTask(Excel.Workbook workbook, AuditTask task)
        {
            if (workbook == null || task == null || string.IsNullOrWhiteSpace(task.TaskId))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                var runtime = GetOrCreateRuntime(workbookKey);
                if (runtime.State == null)
                {
                    runtime.State = new CysaFenWorkbookState();
                }

                if (runtime.State.WorkProgram == null)
                {
                    runtime.State.WorkProgram = new List<AuditTask>();
                }

                var list = runtime.State.WorkProgram;
                var index = list.FindIndex(t => t != null && string.Equals(t.TaskId, task.TaskId, StringComparison.OrdinalIgnoreCase));
                var clone = task.Clone();
                if (index >= 0)
                {
                    // The stored task's Order overrides whatever Order the caller set, so editing
                    // a task cannot reorder the program.
                    clone.Order = list[index].Order;
                    list[index] = clone;
                }
                else
                {
                    // E.g. stored Orders 0, 1 and 4 give the new task 5; an empty list gives 0;
                    // null entries count as 0 in the maximum.
                    clone.Order = list.Count == 0 ? 0 : list.Max(t => t != null ? t.Order : 0) + 1;
                    list.Add(clone);
                }

                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Removes every task with the given id, ignoring case. The remaining Orders are left as
        /// they are, so removing Order 1 from 0, 1, 2 leaves 0 and 2. Nothing removed gives false
        /// and leaves Dirty unchanged.
        /// </summary>
        public bool RemoveAuditTask(Excel.Workbook workbook, string taskId)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(taskId))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State?.WorkProgram == null)
                {
                    return false;
                }

                var removed = runtime.State.WorkProgram.RemoveAll(t =>
                    t != null && string.Equals(t.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
                if (removed == 0)
                {
                    return false;
                }

                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Replaces the whole program with clones of the non-null tasks that have an id, numbering
        /// Order 0 to n-1 in the order given. A null sequence empties the program and still marks
        /// the workbook dirty.
        /// </summary>
        public bool ReplaceWorkProgram(Excel.Workbook workbook, IEnumerable<AuditTask> tasks)
        {
            if (workbook == null)
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                var runtime = GetOrCreateRuntime(workbookKey);
                if (runtime.State == null)
                {
                    runtime.State = new CysaFenWorkbookState();
                }

                var list = (tasks ?? Enumerable.Empty<AuditTask>())
                    .Where(t => t != null && !string.IsNullOrWhiteSpace(t.TaskId))
                    .Select(t => t.Clone())
                    .ToList();
                for (var i = 0; i < list.Count; i++)
                {
                    list[i].Order = i;
                }

                runtime.State.WorkProgram = list;
                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Assigns a snip to a task, or clears the assignment when taskId is blank, on both the
        /// State highlight and the indexed link. The task id is not checked against the work
        /// program.
        /// </summary>
        public bool SetSnipTask(Excel.Workbook workbook, string snipId, string taskId)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(snipId))
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            var normalizedTaskId = string.IsNullOrWhiteSpace(taskId) ? null : taskId.Trim();
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime?.State == null)
                {
                    return false;
                }

                var highlight = FindHighlightBySnipId(runtime.State, snipId);
                if (highlight == null)
                {
                    return false;
                }

                highlight.TaskId = normalizedTaskId;
                CysaFenCellLink link;
                if (runtime.BySnipId.TryGetValue(snipId.Trim(), out link) && link != null)
                {
                    link.TaskId = normalizedTaskId;
                }

                runtime.Dirty = true;
                return true;
            }
        }

        /// <summary>
        /// False both for unknown workbooks and for runtimes not yet hydrated.
        /// </summary>
        public bool IsHydrated(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return false;
                }

                return runtime.Hydrated;
            }
        }

        public bool IsLegacyMigrationPending(string workbookKey)
        {
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return false;
                }

                return runtime.LegacyMigrationPending;
            }
        }

        /// <summary>
        /// Installs a freshly loaded state as the workbook's runtime, replacing any earlier runtime
        /// together with its flags and queued pack-file deletes, then rebuilds the indexes. A null
        /// workbook or state does nothing.
        /// </summary>
        public void SetRuntimeState(Excel.Workbook workbook, CysaFenWorkbookState state, bool legacyMigrationPending)
        {
            if (workbook == null || state == null)
            {
                return;
            }

            var key = GetWorkbookKey(workbook);
            // Checked through COM before the lock. A migrated state counts as unsaved whatever the
            // workbook holds, since its XML part still has to be written.
            var xmlAlreadySaved = !legacyMigrationPending && _xmlStore.HasCysaFenXml(workbook);

            lock (_sync)
            {
                // Dirty unless the XML part already exists; in that case the fingerprint baseline
                // is taken now. E.g. a state loaded from XML and left untouched gives Dirty false
                // and an equal fingerprint, so the next Flush returns true without writing.
                var runtime = new WorkbookRuntime
                {
                    WorkbookKey = key,
                    State = state,
                    LegacyMigrationPending = legacyMigrationPending,
                    Hydrated = true,
                    Dirty = legacyMigrationPending || !xmlAlreadySaved,
                    LastSavedFingerprint = xmlAlreadySaved ? state.ComputeContentFingerprint() : null
                };
                RebuildIndex(runtime);
                _workbooks[NormalizeKey(key)] = runtime;
            }
        }

        /// <summary>
        /// Drops the cached runtime with everything unsaved in it; later lookups behave as for a
        /// workbook never loaded.
        /// </summary>
        public void Evict(string workbookKey)
        {
            if (string.IsNullOrWhiteSpace(workbookKey))
            {
                return;
            }

            lock (_sync)
            {
                _workbooks.Remove(NormalizeKey(workbookKey));
            }
        }

        /// <summary>
        /// Moves a runtime to a new key, e.g. after the workbook is saved under another path. Keys
        /// equal apart from case, blank keys or an unknown old key change nothing. Relative
        /// document paths are not recomputed here; RewriteRelativePaths does that.
        /// </summary>
        public void Rekey(string oldKey, string newKey)
        {
            if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey))
            {
                return;
            }

            if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(oldKey), out runtime))
                {
                    return;
                }

                _workbooks.Remove(NormalizeKey(oldKey));
                runtime.WorkbookKey = newKey;
                // Overwrites any runtime already cached under the new key.
                _workbooks[NormalizeKey(newKey)] = runtime;
            }
        }

        /// <summary>
        /// Loads the XML part into the cache; false when the store returns no state, leaving the
        /// cache as it was. Anchors are reconciled right after, so links follow cells that moved
        /// since the state was written.
        /// </summary>
        public bool LoadFromWorkbook(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return false;
            }

            var state = _xmlStore.Load(workbook);
            if (state == null)
            {
                return false;
            }

            SetRuntimeState(workbook, state, legacyMigrationPending: false);
            ReconcileAnchorsFromWorkbook(workbook);
            return true;
        }

        /// <summary>
        /// Gives the live state, not a copy, and only once the runtime is hydrated.
        /// </summary>
        public bool TryGetHydratedState(string workbookKey, out CysaFenWorkbookState state)
        {
            state = null;
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null || !runtime.Hydrated)
                {
                    return false;
                }

                state = runtime.State;
                return state != null;
            }
        }

        /// <summary>
        /// False for unhydrated or unknown workbooks, whatever flag is stored.
        /// </summary>
        public bool IsDocumentPackMode(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return false;
            }

            var key = GetWorkbookKey(workbook);
            if (!TryGetHydratedState(key, out var state) || state == null)
            {
                return false;
            }

            return state.DocumentPackMode;
        }

        /// <summary>
        /// Turns document pack mode on or off. When enabling without a folder, the workbook's
        /// directory is used; disabling clears the folder. Creates the runtime if needed and marks
        /// it hydrated and dirty.
        /// </summary>
        public void SetDocumentPackMode(Excel.Workbook workbook, bool enabled, string packFolder = null)
        {
            if (workbook == null)
            {
                return;
            }

            var key = GetWorkbookKey(workbook);
            lock (_sync)
            {
                var runtime = GetOrCreateRuntime(key);
                if (runtime.State == null)
                {
                    runtime.State = new CysaFenWorkbookState();
                }

                runtime.State.DocumentPackMode = enabled;
                runtime.State.DocumentPackFolder = enabled
                    ? (packFolder ?? TryGetWorkbookDirectory(workbook))
                    : null;
                runtime.Dirty = true;
                runtime.Hydrated = true;
            }
        }

        /// <summary>
        /// Rewrites document and link paths after files move, using a map from old to new paths.
        /// Each remapped document path also gets its relative path recomputed against the workbook
        /// key. The index is rebuilt only when some path was mapped.
        /// </summary>
        public void RemapDocumentPaths(Excel.Workbook workbook, IDictionary<string, string> oldToNewPaths)
        {
            if (workbook == null || oldToNewPaths == null || oldToNewPaths.Count == 0)
            {
                return;
            }

            var key = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(key), out runtime) || runtime?.State == null)
                {
                    return;
                }

                var changed = false;
                if (runtime.State.Documents != null)
                {
                    foreach (var doc in runtime.State.Documents)
                    {
                        if (doc == null)
                        {
                            continue;
                        }

                        string mapped;
                        if (TryMapPath(oldToNewPaths, doc.OriginalPath, out mapped))
                        {
                            doc.OriginalPath = mapped;
                            doc.RelativeOriginalPath = MakeRelative(key, mapped);
                            changed = true;
                        }

                        if (TryMapPath(oldToNewPaths, doc.WorkingPath, out mapped))
                        {
                            doc.WorkingPath = mapped;
                            doc.RelativeWorkingPath = MakeRelative(key, mapped);
                            changed = true;
                        }
                        else if (!string.IsNullOrWhiteSpace(doc.OriginalPath) && string.IsNullOrWhiteSpace(doc.WorkingPath))
                        {
                            // A document without a working path takes its original path as working
                            // path; this backfill alone does not set changed.
                            doc.WorkingPath = doc.OriginalPath;
                            doc.RelativeWorkingPath = doc.RelativeOriginalPath;
                        }
                    }
                }

                if (runtime.BySnipId != null)
                {
                    foreach (var link in runtime.BySnipId.Values)
                    {
                        string mapped;
                        if (link != null && TryMapPath(oldToNewPaths, link.DocumentPath, out mapped))
                        {
                            link.DocumentPath = mapped;
                            changed = true;
                        }
                    }
                }

                // RebuildIndex recreates the links from the updated documents, so indexed
                // DocumentPath values come from the new original or working paths.
                if (changed)
                {
                    runtime.Dirty = true;
                    RebuildIndex(runtime);
                }
            }
        }

        /// <summary>
        /// Looks up a path first through the dictionary's own key comparison, then by comparing
        /// full paths without case, e.g. C:\docs\..\docs\a.pdf matches key C:\docs\a.pdf. A path or
        /// key that GetFullPath rejects is compared as written. The first matching key in
        /// enumeration order wins, and a blank target counts as no mapping.
        /// </summary>
        private static bool TryMapPath(IDictionary<string, string> oldToNewPaths, string path, out string mapped)
        {
            mapped = null;
            if (string.IsNullOrWhiteSpace(path) || oldToNewPaths == null)
            {
                return false;
            }

            if (oldToNewPaths.TryGetValue(path, out mapped) && !string.IsNullOrWhiteSpace(mapped))
            {
                return true;
            }

            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch
            {
                full = path;
            }

            foreach (var kv in oldToNewPaths)
            {
                if (string.IsNullOrWhiteSpace(kv.Key))
                {
                    continue;
                }

                string fromFull;
                try
                {
                    fromFull = Path.GetFullPath(kv.Key);
                }
                catch
                {
                    fromFull = kv.Key;
                }

                if (string.Equals(fromFull, full, StringComparison.OrdinalIgnoreCase))
                {
                    mapped = kv.Value;
                    return !string.IsNullOrWhiteSpace(mapped);
                }
            }

            return false;
        }

        /// <summary>
        /// Directory part of the workbook's FullName, or null on a blank name or a COM error. For
        /// an unsaved workbook whose FullName is a bare name, Path.GetDirectoryName returns an
        /// empty string.
        /// </summary>
        private static string TryGetWorkbookDirectory(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return null;
            }

            try
            {
                var full = workbook.FullName;
                if (string.IsNullOrWhiteSpace(full))
                {
                    return null;
                }

                return Path.GetDirectoryName(full);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets Hydrated on an existing runtime only; it never creates one.
        /// </summary>
        public void MarkHydrated(string workbookKey)
        {
            if (string.IsNullOrWhiteSpace(workbookKey))
            {
                return;
            }

            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) && runtime != null)
                {
                    runtime.Hydrated = true;
                }
            }
        }

        /// <summary>
        /// Creates or replaces the link between a cell and a rectangle on a document page and
        /// mirrors it into State as a highlight. A missing cell or a rectangle with zero or
        /// negative width or height gives null, and any exception is logged and also gives null.
        /// </summary>
        public CysaFenCellLink Upsert(
            Excel.Range targetCell,
            string documentPath,
            int page,
            Rectangle rect,
            Color color,
            string note = null,
            string snipEndpoint = null,
            string tableSnipEndpoint = null,
            IReadOnlyList<float> normalizedColumnBoundaries = null,
            int linkedTableRowCount = 0,
            int linkedTableColumnCount = 0,
            bool isTableCellReferenceOverlay = false,
            string existingSnipId = null,
            string extractedBy = null,
            string taskId = null,
            IReadOnlyList<TableColumnSeparator> normalizedColumnSeparators = null)
        {
            if (targetCell == null || rect.Width <= 0 || rect.Height <= 0)
            {
                return null;
            }

            Excel.Workbook ownerWorkbook = null;
            Excel.Worksheet targetWorksheet = null;
            try
            {
                targetWorksheet = targetCell.Worksheet;
                // The worksheet's Parent is taken as the owning workbook; anything else aborts
                // with null.
                ownerWorkbook = targetWorksheet?.Parent as Excel.Workbook;
                if (ownerWorkbook == null || targetWorksheet == null)
                {
                    return null;
                }

                var workbookKey = GetWorkbookKey(ownerWorkbook);
                var worksheetName = targetWorksheet.Name ?? string.Empty;
                var worksheetCodeName = TryGetCodeName(targetWorksheet);
                // Relative A1 address, e.g. 'B4', the form MakeCellKey and the indexes use.
                var cellAddress = targetCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                // A given snip id is reused, trimmed, so an edit keeps the same id and anchor
                // name; otherwise a new 32-digit hex id is made.
                var snipId = string.IsNullOrWhiteSpace(existingSnipId) ? Guid.NewGuid().ToString("N") : existingSnipId.Trim();
                string anchorName = null;
                // Table cell reference overlays carry no anchor name. Other links get a hidden
                // workbook name pointing at the cell, created here through COM before the lock is
                // taken.
                if (!isTableCellReferenceOverlay)
                {
                    anchorName = BuildAnchorName(snipId);
                    EnsureDefinedNameAnchor(ownerWorkbook, targetWorksheet, cellAddress, anchorName);
                }

                // Page is clamped to at least 1 and table counts to at least 0, e.g. page 0 is
                // stored as 1. Boundaries are copied into a new array.
                var snipSlot = new CysaFenCellLink
                {
                    SnipId = snipId,
                    DocumentPath = documentPath ?? string.Empty,
                    Page = Math.Max(1, page),
                    Rect = rect,
                    Color = color,
                    WorksheetName = worksheetName,
                    WorksheetCodeName = worksheetCodeName,
                    CellAddress = cellAddress,
                    AnchorName = anchorName,
                    Note = note,
                    SnipEndpoint = snipEndpoint,
                    TableSnipEndpoint = tableSnipEndpoint,
                    NormalizedColumnBoundaries = normalizedColumnBoundaries != null
                        ? normalizedColumnBoundaries.ToArray()
                        : Array.Empty<float>(),
                    NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(normalizedColumnSeparators),
                    LinkedTableRowCount = Math.Max(0, linkedTableRowCount),
                    LinkedTableColumnCount = Math.Max(0, linkedTableColumnCount),
                    IsTableCellReferenceOverlay = isTableCellReferenceOverlay,
                    TaskId = string.IsNullOrWhiteSpace(taskId) ? null : taskId.Trim()
                };

                lock (_sync)
                {
                    var runtime = GetOrCreateRuntime(workbookKey);
                    bool retainedReviewed = false;
                    DateTime? retainedReviewedUtc = null;
                    string retainedReviewedBy = null;
                    string retainedExtractedBy = null;
                    string retainedReviewStatus = null;
                    List<SnipReviewComment> retainedComments = null;
                    string retainedTaskId = null;
                    CysaFenCellLink existingBySnip;
                    // Status data of an earlier version of this snip is carried over, read from
                    // the indexed link if there is one, otherwise from a State highlight, so
                    // redrawing a snip keeps its decision, comments and task.
                    if (runtime.BySnipId.TryGetValue(snipId, out existingBySnip) && existingBySnip != null)
                    {
                        retainedReviewed = existingBySnip.IsReviewed;
                        retainedReviewedUtc = existingBySnip.ReviewedUtc;
                        retainedReviewedBy = existingBySnip.ReviewedBy;
                        retainedExtractedBy = existingBySnip.ExtractedBy;
                        retainedReviewStatus = existingBySnip.ReviewStatus;
                        retainedComments = existingBySnip.ReviewComments;
                        retainedTaskId = existingBySnip.TaskId;
                    }
                    else
                    {
                        var stateHighlight = FindHighlightBySnipId(runtime.State, snipId);
                        if (stateHighlight != null)
                        {
                            retainedReviewed = stateHighlight.IsReviewed;
                            retainedReviewedUtc = stateHighlight.ReviewedUtc;
                            retainedReviewedBy = stateHighlight.ReviewedBy;
                            retainedExtractedBy = stateHighlight.ExtractedBy;
                            retainedReviewStatus = stateHighlight.ReviewStatus;
                            retainedComments = stateHighlight.ReviewComments;
                            retainedTaskId = stateHighlight.TaskId;
                        }
                    }
                    snipSlot.IsReviewed = retainedReviewed;
                    snipSlot.ReviewedUtc = retainedReviewedUtc;
                    snipSlot.ReviewedBy = retainedReviewedBy;
                    snipSlot.ReviewStatus = SnipReviewStatus.FromLegacyReviewed(retainedReviewed, retainedReviewStatus);
                    snipSlot.ReviewComments = retainedComments != null
                        ? retainedComments.ToList()
                        : new List<SnipReviewComment>();
                    // ExtractedBy precedence: the earlier value, then the argument, then the
                    // current user label.
                    if (!string.IsNullOrWhiteSpace(retainedExtractedBy))
                    {
                        snipSlot.ExtractedBy = retainedExtractedBy;
                    }
                    else if (!string.IsNullOrWhiteSpace(extractedBy))
                    {
                        snipSlot.ExtractedBy = extractedBy.Trim();
                    }
                    else
                    {
                        snipSlot.ExtractedBy = CysaFenUserIdentity.GetCurrentUserLabel();
                    }

                    // A task given in the call wins; only a blank one falls back to the earlier
                    // task.
                    if (string.IsNullOrWhiteSpace(snipSlot.TaskId))
                    {
                        snipSlot.TaskId = retainedTaskId;
                    }

                    // Captured before removal because RemoveLinkLocked deletes the State
                    // highlight; UpsertHighlightInState copies its sum, redaction and note display
                    // flags into the new highlight.
                    var retained = FindHighlightBySnipId(runtime.State, snipId);

                    // The old entry for this snip is removed without deleting its anchor: the
                    // anchor name depends only on the snip id and was just recreated, so deleting
                    // it would remove the new anchor.
                    RemoveLinkLocked(runtime, snipId, ownerWorkbook, deleteAnchor: false);
                    var byCellKey = MakeCellKey(worksheetName, cellAddress);
                    CysaFenCellLink cellSlot;
                    // A different snip already on the target cell is removed together with its
                    // anchor, keeping one link per cell.
                    if (runtime.ByCell.TryGetValue(byCellKey, out cellSlot) && cellSlot != null
                        && !string.Equals(cellSlot.SnipId, snipId, StringComparison.OrdinalIgnoreCase))
                    {
                        RemoveLinkLocked(runtime, cellSlot.SnipId, ownerWorkbook, deleteAnchor: true);
                    }

                    runtime.BySnipId[snipId] = snipSlot;
                    runtime.ByCell[byCellKey] = snipSlot;

                    // State gets the matching highlight in the document whose path equals the
                    // link's; Dirty makes the next Flush persist it.
                    UpsertHighlightInState(runtime, snipSlot, workbookKey, retained);
                    runtime.Dirty = true;
                }

                return snipSlot;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("CellLink", ex, "Upsert");
                return null;
            }
        }

        /// <summary>
        /// Puts a captured link back on a cell under its own snip id, then forces the status data
        /// to the snapshot's values, since Upsert alone keeps whatever the current entry holds.
        /// </summary>
        internal bool RestoreLinkSnapshot(Excel.Range cell, CysaFenCellLink prior, CysaFenHighlightState priorHighlight = null)
        {
            if (cell == null || prior == null)
            {
                return false;
            }

            var restored = Upsert(
                cell,
                prior.DocumentPath,
                prior.Page,
                prior.Rect,
                prior.Color,
                prior.Note,
                prior.SnipEndpoint,
                prior.TableSnipEndpoint,
                prior.NormalizedColumnBoundaries,
                prior.LinkedTableRowCount,
                prior.LinkedTableColumnCount,
                prior.IsTableCellReferenceOverlay,
                prior.SnipId,
                prior.ExtractedBy,
                prior.TaskId,
                prior.NormalizedColumnSeparators);
            if (restored == null)
            {
                return false;
            }

            // The workbook key is derived again from the cell to reach the runtime Upsert used.
            var workbookKey = GetWorkbookKey((cell.Worksheet as Excel.Worksheet)?.Parent as Excel.Workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return false;
                }

                restored.IsReviewed = prior.IsReviewed;
                restored.ReviewedUtc = prior.ReviewedUtc;
                restored.ReviewedBy = prior.ReviewedBy;
                restored.ExtractedBy = prior.ExtractedBy;
                restored.ReviewStatus = prior.ReviewStatus;
                // Each comment is rebuilt from its XML form rather than sharing the snapshot's
                // comment objects.
                restored.ReviewComments = prior.ReviewComments != null
                    ? prior.ReviewComments.Where(c => c != null).Select(c => SnipReviewComment.FromXElement(c.ToXElement())).ToList()
                    : new List<SnipReviewComment>();
                restored.TaskId = prior.TaskId;

                // Without a highlight snapshot, only the status fields, ExtractedBy and task of
                // the stored highlight are set from the restored link.
                var storedHighlight = priorHighlight == null ? FindHighlightBySnipId(runtime.State, restored.SnipId) : null;
                if (storedHighlight != null)
                {
                    storedHighlight.IsReviewed = restored.IsReviewed;
                    storedHighlight.ReviewedUtc = restored.ReviewedUtc;
                    storedHighlight.ReviewedBy = restored.ReviewedBy;
                    storedHighlight.ExtractedBy = restored.ExtractedBy;
                    storedHighlight.ReviewStatus = restored.ReviewStatus;
                    storedHighlight.ReviewComments = restored.ReviewComments.ToList();
                    storedHighlight.TaskId = restored.TaskId;
                }

                // With a highlight snapshot, the stored highlight is replaced by a copy rebuilt
                // from its XML form and pointed at the restored cell and anchor, so the snapshot's
                // display properties come back as well. Only the first document holding the snip
                // is changed.
                if (priorHighlight != null && runtime.State?.Documents != null)
                {
                    foreach (var doc in runtime.State.Documents)
                    {
                        var index = doc.Highlights?.FindIndex(h =>
                            h != null && string.Equals(h.SnipId, restored.SnipId, StringComparison.OrdinalIgnoreCase)) ?? -1;
                        if (index >= 0)
                        {
                            var cloned = CysaFenHighlightState.FromXElement(priorHighlight.ToXElement());
                            cloned.WorkbookPath = workbookKey;
                            cloned.WorksheetName = restored.WorksheetName;
                            cloned.WorksheetCodeName = restored.WorksheetCodeName;
                            cloned.CellAddress = restored.CellAddress;
                            cloned.AnchorName = restored.AnchorName;
                            doc.Highlights[index] = cloned;
                            break;
                        }
                    }
                }

                runtime.Dirty = true;
            }

            return true;
        }

        /// <summary>
        /// Removes the snip link held by the given worksheet cell.
        /// </summary>
        public bool RemoveByCell(Excel.Range cell, bool deleteAnchor = true)
        {
            string workbookKey;
            string worksheetName;
            string cellAddress;
            if (!TryCaptureCellIdentity(cell, out workbookKey, out worksheetName, out cellAddress))
            {
                return false;
            }

            Excel.Workbook ownerWorkbook = null;
            // The workbook is resolved separately and best effort; when it cannot be read the link
            // is still removed, but its anchor name stays in the workbook.
            try
            {
                ownerWorkbook = cell.Worksheet?.Parent as Excel.Workbook;
            }
            catch
            {
            }

            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return false;
                }

                CysaFenCellLink link;
                if (!runtime.ByCell.TryGetValue(MakeCellKey(worksheetName, cellAddress), out link) || link == null)
                {
                    return false;
                }

                // Removes the link from both indexes and every State highlight carrying the snip
                // id.
                RemoveLinkLocked(runtime, link.SnipId, ownerWorkbook, deleteAnchor);
                runtime.Dirty = true;
            }

            // The undo service is told after the lock is released; a failure there does not undo
            // the removal or change the result.
            try
            {
                CysaFenSnipUndoService.Instance.NotifyLinkRemoved(workbookKey, worksheetName, cellAddress);
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Removes all links on a worksheet.
        /// </summary>
        public int RemoveByWorksheet(Excel.Workbook workbook, string worksheetName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(worksheetName))
            {
                return 0;
            }

            var workbookKey = GetWorkbookKey(workbook);
            var removed = 0;
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime) || runtime == null)
                {
                    return 0;
                }

                // Snip ids are collected first because RemoveLinkLocked edits BySnipId, which
                // cannot change while being enumerated. Sheet names compare without case.
                var snipIds = runtime.BySnipId.Values
                    .Where(link => link != null
                        && string.Equals(link.WorksheetName, worksheetName, StringComparison.OrdinalIgnoreCase))
                    .Select(link => link.SnipId)
                    .ToList();
                foreach (var snipId in snipIds)
                {
                    if (RemoveLinkLocked(runtime, snipId, workbook, deleteAnchor: true))
                    {
                        removed++;
                    }
                }

                if (removed > 0)
                {
                    runtime.Dirty = true;
                }
            }

            return removed;
        }

        /// <summary>
        /// Removes documents chosen by DocumentRemovalPlanner together with their links, anchors
        /// and highlights, updates tasks that listed them, and queues pack files for deletion after
        /// the next save. Undo history for the removed items is retired after the lock is released,
        /// and the plan is returned to the caller.
        /// </summary>
        internal DocumentRemovalPlan RemoveDocuments(Excel.Workbook workbook, DocumentRemovalRequest request)
        {
            var workbookKey = GetWorkbookKey(workbook);
            var workbookDirectory = TryGetWorkbookDirectory(workbook);
            DocumentRemovalPlan plan;

            lock (_sync)
            {
                var runtime = GetOrCreateRuntime(workbookKey);
                if (runtime.State == null)
                {
                    runtime.State = new CysaFenWorkbookState();
                }

                var state = runtime.State;
                // Documents lacking an id get one first, because the plan names documents by id
                // and removal matches on DocumentId.
                foreach (var old in state.Documents ?? new List<CysaFenDocumentState>())
                {
                    if (old != null && string.IsNullOrWhiteSpace(old.DocumentId))
                    {
                        old.DocumentId = Guid.NewGuid().ToString("N");
                    }
                }

                plan = DocumentRemovalPlanner.Plan(request, ToReferences(state, workbookDirectory));

                // Links are removed through the live index, which may still hold links whose
                // document is about to be removed; this also drops their anchors and highlights.
                int linksRemoved = plan.Links.Count(storedLink => RemoveLinkLocked(runtime, storedLink.SnipId, workbook, deleteAnchor: true));

                // Documents listed in the plan are removed by id, ignoring case.
                var ids = new HashSet<string>(plan.DocumentIds, StringComparer.OrdinalIgnoreCase);
                state.Documents?.RemoveAll(d => d != null && ids.Contains(d.DocumentId));
                // Each task edit replaces the task's document list and marks it explicit; an edit
                // naming a task that no longer exists is ignored.
                foreach (var edit in plan.TaskEdits)
                {
                    var task = state.WorkProgram?.FirstOrDefault(t => t != null && string.Equals(t.TaskId, edit.TaskId, StringComparison.OrdinalIgnoreCase));
                    if (task != null)
                    {
                        task.DocumentPaths = edit.Paths.ToList();
                        task.DocumentPathsAreExplicit = true;
                    }
                }
                // Candidates only accumulate here; files are handed out for deletion through
                // TakeDeletablePackFiles after a save.
                runtime.PendingPackFileDeletes.UnionWith(plan.PackFileCandidates);
                // The index is rebuilt and Dirty set only when something changed; queued pack
                // files alone do not make the workbook dirty.
                if (ids.Count > 0 || plan.TaskEdits.Count > 0 || linksRemoved > 0)
                {
                    RebuildIndex(runtime);
                    runtime.Dirty = true;
                }
            }

            CysaFenSnipUndoService.Instance.RetireHistory(workbook, plan.RetiredHistoryIds);
            return plan;
        }

        /// <summary>
        /// Hands out pack files queued by RemoveDocuments that may now be deleted. Nothing is
        /// returned while the runtime is dirty, so the removal must be saved first. Past that check
        /// the queue is emptied, and when the save was not in place the candidates are dropped
        /// without being returned.
        /// </summary>
        internal IReadOnlyList<string> TakeDeletablePackFiles(Excel.Workbook workbook, bool savedInPlace, IReadOnlyCollection<string> pathsInUse)
        {
            if (workbook == null)
            {
                return Array.Empty<string>();
            }

            var workbookKey = GetWorkbookKey(workbook);
            var workbookDirectory = TryGetWorkbookDirectory(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(workbookKey), out runtime)
                    || runtime?.State == null || runtime.PendingPackFileDeletes.Count == 0 || runtime.Dirty)
                {
                    return Array.Empty<string>();
                }

                var candidates = runtime.PendingPackFileDeletes.ToList();
                runtime.PendingPackFileDeletes.Clear();
                if (!savedInPlace)
                {
                    return Array.Empty<string>();
                }

                // The planner filters the candidates against the documents the workbook still
                // references and the given paths in use.
                return DocumentRemovalPlanner.SelectDeletablePackFiles(candidates, ToReferences(runtime.State, workbookDirectory), pathsInUse);
            }
        }

        /// <summary>
        /// Collects original and working paths of every other cached workbook, comparing trimmed
        /// keys without case; duplicates are kept.
        /// </summary>
        internal IReadOnlyCollection<string> DocumentPathsOfOtherWorkbooks(string workbookKey)
        {
            var paths = new List<string>();
            lock (_sync)
            {
                foreach (var runtime in _workbooks.Values)
                {
                    if (runtime?.State?.Documents == null
                        || string.Equals(NormalizeKey(runtime.WorkbookKey), NormalizeKey(workbookKey), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (var document in runtime.State.Documents.Where(d => d != null))
                    {
                        if (!string.IsNullOrWhiteSpace(document.OriginalPath)) paths.Add(document.OriginalPath);
                        if (!string.IsNullOrWhiteSpace(document.WorkingPath)) paths.Add(document.WorkingPath);
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// Builds the planner's view: each non-null document with its paths and only those
        /// highlights that have a snip id and a linked cell, plus the tasks that have an id with a
        /// copy of their path lists.
        /// </summary>
        private static WorkbookDocumentReferences ToReferences(CysaFenWorkbookState state, string workbookDirectory)
        {
            var documents = (state.Documents ?? new List<CysaFenDocumentState>()).Where(d => d != null)
                .Select(d => new StoredDocument(
                    d.DocumentId, d.OriginalPath, d.WorkingPath,
                    d.RelativeOriginalPath, d.RelativeWorkingPath, d.EmbeddedSourceId,
                    (d.Highlights ?? new List<CysaFenHighlightState>())
                        .Where(h => h != null && !string.IsNullOrWhiteSpace(h.SnipId) && h.HasLinkedCell)
                        .Select(h => new StoredLink(h.SnipId, h.WorksheetName, h.CellAddress, h.IsTableCellReferenceOverlay))
                        .ToList()))
                .ToList();
            var tasks = (state.WorkProgram ?? new List<AuditTask>())
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.TaskId))
                .Select(t => new TaskDocuments(t.TaskId, (t.DocumentPaths ?? new List<string>()).ToList(), t.DocumentPathsAreExplicit))
                .ToList();
            return new WorkbookDocumentReferences(workbookDirectory, state.DocumentPackMode, documents, tasks);
        }

        /// <summary>
        /// Rebuilds State from the viewer's documents, keeping schema version, timestamps, pack
        /// settings, and clones of the work program and agent runs. The index is rebuilt each time,
        /// but Dirty is set only when the content fingerprint changed, so refreshing the viewer
        /// with identical content does not force a save.
        /// </summary>
        public void ReplaceViewerHighlights(
            Excel.Workbook workbook,
            IEnumerable<DocumentEntry> documents,
            int currentDocumentIndex,
            int currentPage)
        {
            if (workbook == null)
            {
                return;
            }

            var workbookKey = GetWorkbookKey(workbook);
            lock (_sync)
            {
                var runtime = GetOrCreateRuntime(workbookKey);
                var previousState = runtime.State ?? new CysaFenWorkbookState();
                var previousFingerprint = previousState.ComputeContentFingerprint();
                // Document index is clamped to at least 0 and page to at least 1. CaptureDocuments
                // keeps document ids, linked highlights and status data from the previous
                // documents.
                var next = new CysaFenWorkbookState
                {
                    SchemaVersionValue = previousState.SchemaVersionValue,
                    CreatedUtc = previousState.CreatedUtc,
                    UpdatedUtc = previousState.UpdatedUtc,
                    CurrentDocumentIndex = Math.Max(0, currentDocumentIndex),
                    CurrentPage = Math.Max(1, currentPage),
                    DocumentPackMode = previousState.DocumentPackMode,
                    DocumentPackFolder = previousState.DocumentPackFolder,
                    Documents = CaptureDocuments(documents, workbookKey, previousState.Documents),
                    WorkProgram = (previousState.WorkProgram ?? new List<AuditTask>()).Where(t => t != null).Select(t => t.Clone()).ToList(),
                    AgentRuns = (previousState.AgentRuns ?? new List<CysaFenAgentRunManifest>()).Where(run => run != null).Select(run => run.Clone()).ToList()
                };
                var nextFingerprint = next.ComputeContentFingerprint();

                runtime.State = next;
                RebuildIndex(runtime);
                if (!string.Equals(previousFingerprint, nextFingerprint, StringComparison.Ordinal))
                {
                    runtime.Dirty = true;
                }
            }
        }

        /// <summary>
        /// Saves the cached state into the workbook's XML part when needed. False when nothing is
        /// cached, the migration backup fails, the save fails or the legacy strip fails; true when
        /// it saved, found nothing to save, or another Flush of the workbook was already running.
        /// </summary>
        public bool Flush(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return false;
            }

            var workbookKey = GetWorkbookKey(workbook);
            var normalizedKey = NormalizeKey(workbookKey);

            CysaFenWorkbookState state;
            bool migrationPending;
            bool dirty;
            bool hydrated;
            string lastSavedFingerprint;
            string migrationBackupPath;

            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(normalizedKey, out runtime) || runtime?.State == null)
                {
                    return false;
                }

                // A nested or concurrent Flush of the same workbook, e.g. one triggered while a
                // save is under way, returns true without writing.
                if (runtime.Flushing)
                {
                    CysaFenDebugLog.Log("CellLink", "Flush reentrancy skipped for " + workbookKey);
                    return true;
                }

                runtime.Flushing = true;
                try
                {
                    // Anchors are reconciled first so cells moved since the last save are written
                    // with their new addresses; the fields are then copied so the slow part can
                    // run without the lock.
                    ReconcileAnchorsLocked(runtime, workbook);
                    state = runtime.State;
                    migrationPending = runtime.LegacyMigrationPending;
                    dirty = runtime.Dirty;
                    hydrated = runtime.Hydrated;
                    lastSavedFingerprint = runtime.LastSavedFingerprint;
                    migrationBackupPath = runtime.MigrationBackupPath;
                }
                catch
                {
                    // An exception here would otherwise leave Flushing set and make every later
                    // Flush return early.
                    runtime.Flushing = false;
                    throw;
                }
            }

            try
            {
                var fingerprint = state.ComputeContentFingerprint();
                // No baseline counts as changed, so the first Flush after loading a workbook
                // without an XML part writes it.
                var contentChanged = string.IsNullOrWhiteSpace(lastSavedFingerprint)
                    || !string.Equals(fingerprint, lastSavedFingerprint, StringComparison.Ordinal);
                // Skipped only when hydrated, clean, not migrating and unchanged; a dirty runtime
                // is written even if its fingerprint matches.
                if (hydrated && !dirty && !migrationPending && !contentChanged)
                {
                    CysaFenDebugLog.Log("CellLink", "Flush skipped (unchanged) for " + workbookKey);
                    return true;
                }

                // A legacy migration backs up the state before the first write. A backup failure
                // aborts with nothing saved and the migration still pending; a recorded backup
                // path makes retries skip this step.
                if (migrationPending && string.IsNullOrWhiteSpace(migrationBackupPath))
                {
                    string backupPath;
                    string backupErr;
                    if (!CysaFenWorkbookMetadataBackup.TryCreateCanonicalBackup(
                            workbook,
                            state,
                            "legacy-migration",
                            out backupPath,
                            out backupErr))
                    {
                        CysaFenDebugLog.Log("CellLink", "Flush aborted: migration backup failed for " + workbookKey + ": " + backupErr);
                        return false;
                    }

                    lock (_sync)
                    {
                        WorkbookRuntime runtime;
                        if (_workbooks.TryGetValue(normalizedKey, out runtime) && runtime != null)
                        {
                            runtime.MigrationBackupPath = backupPath;
                        }
                    }
                }

                // On failure Dirty stays as it was, so the next Flush tries again.
                var saveResult = _xmlStore.SaveDetailed(workbook, state);
                if (!saveResult.Success)
                {
                    CysaFenDebugLog.Log("CellLink", "Flush XML save failed for " + workbookKey + ": " + (saveResult.Error ?? "unknown"));
                    return false;
                }

                // Legacy artifacts are stripped only after the XML part is written, so a failure
                // in either step leaves the data stored in at least one form.
                if (migrationPending)
                {
                    try
                    {
                        LegacyCysaFenStateImporter.RemoveLegacyArtifacts(workbook);
                    }
                    catch (Exception ex)
                    {
                        CysaFenDebugLog.Log("CellLink", "Legacy strip failed for " + workbookKey + "; keeping migration pending. " + ex.Message);
                        lock (_sync)
                        {
                            WorkbookRuntime runtime;
                            if (_workbooks.TryGetValue(normalizedKey, out runtime) && runtime != null)
                            {
                                // The XML part already holds the data, so the runtime is marked
                                // clean with the new baseline before false is returned.
                                runtime.Dirty = false;
                                runtime.LastSavedFingerprint = fingerprint;
                                runtime.Hydrated = true;
                                // Keep migration pending so legacy artifacts are stripped on the
                                // next successful save, but allow a later Flush to retry.
                                runtime.LegacyMigrationPending = true;
                            }
                        }

                        return false;
                    }
                }

                lock (_sync)
                {
                    WorkbookRuntime runtime;
                    if (_workbooks.TryGetValue(normalizedKey, out runtime) && runtime != null)
                    {
                        // On success the runtime is clean, the migration is done, and the baseline
                        // is the fingerprint computed before the save.
                        runtime.Dirty = false;
                        runtime.LegacyMigrationPending = false;
                        runtime.Hydrated = true;
                        runtime.LastSavedFingerprint = fingerprint;
                    }
                }

                CysaFenDebugLog.Log("CellLink", "Flush ok for " + workbookKey + " inPlace=" + saveResult.WroteInPlace
                    + " duplicatesRemoved=" + saveResult.DuplicatePartsRemoved
                    + " legacyPendingWas=" + migrationPending);
                return true;
            }
            finally
            {
                // Flushing is cleared on every exit path, provided the runtime is still cached.
                lock (_sync)
                {
                    WorkbookRuntime runtime;
                    if (_workbooks.TryGetValue(normalizedKey, out runtime) && runtime != null)
                    {
                        runtime.Flushing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes relative document paths and each highlight's workbook path from the
        /// workbook's current key, e.g. after a save under a new path. The runtime is looked up
        /// under that current key, so Rekey must already have moved it. Returns whether anything
        /// changed, and only then sets Dirty.
        /// </summary>
        public bool RewriteRelativePaths(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return false;
            }

            var key = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(key), out runtime) || runtime?.State?.Documents == null)
                {
                    return false;
                }

                var changed = false;
                runtime.WorkbookKey = key;
                foreach (var doc in runtime.State.Documents)
                {
                    if (doc == null)
                    {
                        continue;
                    }

                    var relOriginal = MakeRelative(key, doc.OriginalPath);
                    var relWorking = MakeRelative(key, doc.WorkingPath);
                    if (!string.Equals(doc.RelativeOriginalPath, relOriginal, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(doc.RelativeWorkingPath, relWorking, StringComparison.OrdinalIgnoreCase))
                    {
                        doc.RelativeOriginalPath = relOriginal;
                        doc.RelativeWorkingPath = relWorking;
                        changed = true;
                    }

                    if (doc.Highlights != null)
                    {
                        foreach (var h in doc.Highlights)
                        {
                            if (h == null)
                            {
                                continue;
                            }

                            if (!string.Equals(h.WorkbookPath, key, StringComparison.OrdinalIgnoreCase))
                            {
                                h.WorkbookPath = key;
                                changed = true;
                            }
                        }
                    }
                }

                if (changed)
                {
                    runtime.Dirty = true;
                }

                return changed;
            }
        }

        /// <summary>
        /// Reconciles cached cell links with the workbook names that anchor them, so links
        /// follow cells that have moved.
        /// </summary>
        public void ReconcileAnchorsFromWorkbook(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return;
            }

            var key = GetWorkbookKey(workbook);
            lock (_sync)
            {
                WorkbookRuntime runtime;
                if (!_workbooks.TryGetValue(NormalizeKey(key), out runtime) || runtime == null)
                {
                    return;
                }

                // Runs with the lock held, so the Excel name lookups happen inside it.
                ReconcileAnchorsLocked(runtime, workbook);
            }
        }

        /// <summary>
        /// Builds the workbook name used as a link anchor for a snip.
        /// </summary>
        public static string BuildAnchorName(string snipId)
        {
            // Ids are trimmed and cut to 40 characters: a 32-digit hex id gives '_CysaFen_'
            // followed by the whole id, and a null id gives '_CysaFen_' alone.
            var safe = (snipId ?? string.Empty).Trim();
            if (safe.Length > 40)
            {
                safe = safe.Substring(0, 40);
            }

            return "_CysaFen_" + safe;
        }

        /// <summary>
        /// Identifies a workbook by FullName, e.g. C:\Audit\Book.xlsx; when that is blank or
        /// throws, by Name; for a null workbook or a further COM error, by an empty string. Saving
        /// under a new path therefore changes the key, which Rekey deals with.
        /// </summary>
        public static string GetWorkbookKey(Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return string.Empty;
            }

            try
            {
                var fullName = workbook.FullName;
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    return fullName;
                }
            }
            catch
            {
            }

            try
            {
                return workbook.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads sheet name, relative A1 address and workbook key of a range. True needs only a
        /// sheet name and an address; the workbook key may still be empty. A COM error gives false
        /// with the outputs empty or partly filled.
        /// </summary>
        public static bool TryCaptureCellIdentity(Excel.Range cell, out string workbookKey, out string worksheetName, out string cellAddress)
        {
            workbookKey = string.Empty;
            worksheetName = string.Empty;
            cellAddress = string.Empty;
            if (cell == null)
            {
                return false;
            }

            try
            {
                var worksheet = cell.Worksheet;
                worksheetName = (worksheet as Excel.Worksheet)?.Name ?? string.Empty;
                cellAddress = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                var workbook = worksheet?.Parent as Excel.Workbook;
                workbookKey = GetWorkbookKey(workbook);
                return !string.IsNullOrWhiteSpace(worksheetName) && !string.IsNullOrWhiteSpace(cellAddress);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Delegates to LegacyCysaFenStateImporter.
        /// </summary>
        public static bool HasLegacyArtifacts(Excel.Workbook workbook)
        {
            return LegacyCysaFenStateImporter.HasLegacyArtifacts(workbook);
        }

        /// <summary>
        /// Caller must hold _sync. A new runtime is neither hydrated nor dirty and starts with a
        /// fresh state stamped with the current UTC time in round-trip format; the untrimmed key is
        /// kept as WorkbookKey.
        /// </summary>
        private WorkbookRuntime GetOrCreateRuntime(string workbookKey)
        {
            var key = NormalizeKey(workbookKey);
            WorkbookRuntime runtime;
            if (!_workbooks.TryGetValue(key, out runtime) || runtime == null)
            {
                runtime = new WorkbookRuntime
                {
                    WorkbookKey = workbookKey,
                    State = new CysaFenWorkbookState
                    {
                        CreatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    }
                };
                _workbooks[key] = runtime;
            }

            return runtime;
        }

        /// <summary>
        /// Caller must hold _sync. Discards both indexes and rebuilds them from State with new link
        /// objects, so a link a caller still holds is detached afterwards. Only highlights with a
        /// snip id and a linked cell are indexed.
        /// </summary>
        private static void RebuildIndex(WorkbookRuntime runtime)
        {
            runtime.ByCell.Clear();
            runtime.BySnipId.Clear();
            if (runtime.State?.Documents == null)
            {
                return;
            }

            foreach (var doc in runtime.State.Documents)
            {
                if (doc?.Highlights == null)
                {
                    continue;
                }

                // Links point at the document's original path, or its working path when there is
                // none.
                var documentPath = !string.IsNullOrWhiteSpace(doc.OriginalPath) ? doc.OriginalPath : doc.WorkingPath;
                foreach (var highlight in doc.Highlights)
                {
                    if (highlight == null || string.IsNullOrWhiteSpace(highlight.SnipId))
                    {
                        continue;
                    }

                    if (!highlight.HasLinkedCell)
                    {
                        continue;
                    }

                    string resolvedAnchorName = null;
                    // Non-overlay highlights without a stored anchor get the name BuildAnchorName
                    // would create; overlays also lose any anchor name stored in State.
                    if (!highlight.IsTableCellReferenceOverlay)
                    {
                        resolvedAnchorName = string.IsNullOrWhiteSpace(highlight.AnchorName) ? BuildAnchorName(highlight.SnipId) : highlight.AnchorName;
                    }
                    else
                    {
                        highlight.AnchorName = null;
                    }

                    // A missing rectangle becomes Rectangle.Empty and a color Utils.TryParseHex
                    // rejects becomes RGB 255, 214, 102.
                    var link = new CysaFenCellLink
                    {
                        SnipId = highlight.SnipId,
                        DocumentPath = documentPath ?? string.Empty,
                        Page = highlight.Page,
                        Rect = highlight.Rect != null ? highlight.Rect.ToRectangle() : Rectangle.Empty,
                        Color = Utils.TryParseHex(highlight.Color, out var c) ? c : Color.FromArgb(255, 214, 102),
                        WorksheetName = highlight.WorksheetName,
                        WorksheetCodeName = highlight.WorksheetCodeName,
                        CellAddress = highlight.CellAddress,
                        AnchorName = resolvedAnchorName,
                        Note = highlight.Note,
                        SnipEndpoint = highlight.SnipEndpoint,
                        TableSnipEndpoint = highlight.TableSnipEndpoint,
                        NormalizedColumnBoundaries = highlight.NormalizedColumnBoundaries != null
                            ? highlight.NormalizedColumnBoundaries.ToArray()
                            : Array.Empty<float>(),
                        NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(highlight.NormalizedColumnSeparators),
                        LinkedTableRowCount = highlight.LinkedTableRowCount,
                        LinkedTableColumnCount = highlight.LinkedTableColumnCount,
                        IsTableCellReferenceOverlay = highlight.IsTableCellReferenceOverlay,
                        IsReviewed = highlight.IsReviewed,
                        ReviewedUtc = highlight.ReviewedUtc,
                        ReviewedBy = highlight.ReviewedBy,
                        ExtractedBy = highlight.ExtractedBy,
                        ReviewStatus = SnipReviewStatus.FromLegacyReviewed(highlight.IsReviewed, highlight.ReviewStatus),
                        ReviewComments = highlight.ReviewComments != null
                            ? highlight.ReviewComments.ToList()
                            : new List<SnipReviewComment>(),
                        TaskId = highlight.TaskId
                    };

                    // Later highlights overwrite earlier ones with the same key: two highlights on
                    // one cell leave only the last in ByCell, while both stay in BySnipId.
                    runtime.BySnipId[link.SnipId] = link;
                    runtime.ByCell[MakeCellKey(link.WorksheetName, link.CellAddress)] = link;
                }
            }
        }

        /// <summary>
        /// Caller must hold _sync. Writes a link back into State: finds the document by normalized
        /// path, creating one with a new id if none matches, removes any highlight there with the
        /// same snip or the same cell, and appends a new highlight built from the link.
        /// </summary>
        private void UpsertHighlightInState(WorkbookRuntime runtime, CysaFenCellLink link, string workbookKey, CysaFenHighlightState retained = null)
        {
            if (runtime.State == null)
            {
                runtime.State = new CysaFenWorkbookState();
            }

            var doc = runtime.State.Documents.FirstOrDefault(d =>
                PathsEqual(d.OriginalPath, link.DocumentPath) ||
                PathsEqual(d.WorkingPath, link.DocumentPath));
            if (doc == null)
            {
                doc = new CysaFenDocumentState
                {
                    DocumentId = Guid.NewGuid().ToString("N"),
                    OriginalPath = link.DocumentPath,
                    RelativeOriginalPath = MakeRelative(workbookKey, link.DocumentPath)
                };
                runtime.State.Documents.Add(doc);
            }

            if (retained == null)
            {
                // Without a retained highlight from the caller, the old highlight for this snip in
                // the same document supplies the display flags.
                for (var i = 0; i < doc.Highlights.Count; i++)
                {
                    var candidate = doc.Highlights[i];
                    if (candidate != null && string.Equals(candidate.SnipId, link.SnipId, StringComparison.OrdinalIgnoreCase))
                    {
                        retained = candidate;
                        break;
                    }
                }
            }

            // Runs backwards so RemoveAt does not skip the next entry. Matching the cell as well
            // as the snip keeps one highlight per cell in the document.
            for (var i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                var highlight = doc.Highlights[i];
                if (highlight == null)
                {
                    continue;
                }

                var sameSnip = string.Equals(highlight.SnipId, link.SnipId, StringComparison.OrdinalIgnoreCase);
                var sameCell = string.Equals(highlight.WorksheetName, link.WorksheetName, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(highlight.CellAddress, link.CellAddress, StringComparison.OrdinalIgnoreCase);
                if (sameSnip || sameCell)
                {
                    doc.Highlights.RemoveAt(i);
                }
            }

            // Geometry, location, task and status stamps come from the link; sum, redaction and
            // note display settings come only from the retained highlight, defaulting to off.
            // Comments prefer the retained list over the link's.
            doc.Highlights.Add(new CysaFenHighlightState
            {
                SnipId = link.SnipId,
                Page = link.Page,
                Rect = CysaFenRectState.FromRectangle(link.Rect),
                Color = Utils.ToHex(link.Color),
                SnipEndpoint = link.SnipEndpoint,
                IsSumSnip = retained?.IsSumSnip ?? false,
                IsRedaction = retained?.IsRedaction ?? false,
                IsNoteHighlight = retained?.IsNoteHighlight ?? false,
                ShowNoteOnImage = retained?.ShowNoteOnImage ?? false,
                NoteTextColor = retained?.NoteTextColor,
                NoteBackgroundColor = retained?.NoteBackgroundColor,
                NoteFontSize = retained?.NoteFontSize ?? 0f,
                WorkbookPath = workbookKey,
                WorksheetName = link.WorksheetName,
                WorksheetCodeName = link.WorksheetCodeName,
                CellAddress = link.CellAddress,
                AnchorName = link.AnchorName,
                Note = link.Note,
                TableSnipEndpoint = link.TableSnipEndpoint,
                NormalizedColumnBoundaries = link.NormalizedColumnBoundaries != null
                    ? link.NormalizedColumnBoundaries.ToList()
                    : new List<float>(),
                NormalizedColumnSeparators = TableColumnSeparatorGeometry.Clone(link.NormalizedColumnSeparators),
                LinkedTableRowCount = link.LinkedTableRowCount,
                LinkedTableColumnCount = link.LinkedTableColumnCount,
                IsTableCellReferenceOverlay = link.IsTableCellReferenceOverlay,
                IsReviewed = link.IsReviewed,
                ReviewedUtc = link.ReviewedUtc,
                ReviewedBy = link.ReviewedBy,
                ExtractedBy = link.ExtractedBy,
                ReviewStatus = SnipReviewStatus.FromLegacyReviewed(
                    link.IsReviewed,
                    link.ReviewStatus ?? retained?.ReviewStatus),
                ReviewComments = retained?.ReviewComments != null
                    ? retained.ReviewComments.ToList()
                    : link.ReviewComments != null ? link.ReviewComments.ToList() : new List<SnipReviewComment>(),
                TaskId = link.TaskId
            });
        }

        /// <summary>
        /// Caller must hold _sync. Removes a snip from both indexes and from every document's
        /// highlights, and optionally deletes its anchor name. A snip not in BySnipId gives false
        /// and leaves State untouched, even if a highlight with that id exists there.
        /// </summary>
        private bool RemoveLinkLocked(WorkbookRuntime runtime, string snipId, Excel.Workbook workbook, bool deleteAnchor)
        {
            if (runtime == null || string.IsNullOrWhiteSpace(snipId))
            {
                return false;
            }

            CysaFenCellLink link;
            if (!runtime.BySnipId.TryGetValue(snipId, out link) || link == null)
            {
                return false;
            }

            runtime.BySnipId.Remove(snipId);
            // The cell key comes from the link itself, so the entry removed is the one this link
            // occupied.
            runtime.ByCell.Remove(MakeCellKey(link.WorksheetName, link.CellAddress));

            if (runtime.State?.Documents != null)
            {
                foreach (var doc in runtime.State.Documents)
                {
                    doc.Highlights?.RemoveAll(h =>
                        h != null && string.Equals(h.SnipId, snipId, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (deleteAnchor && workbook != null && !string.IsNullOrWhiteSpace(link.AnchorName))
            {
                DeleteDefinedName(workbook, link.AnchorName);
            }

            return true;
        }

        /// <summary>
        /// Caller must hold _sync. Aligns each anchored link with its workbook name: a missing name
        /// is skipped, a name whose reference text has no '$' is recreated as an absolute reference
        /// at the link's recorded cell, and a name resolving to another cell moves the link there.
        /// An error on one link is swallowed and the loop continues.
        /// </summary>
        private void ReconcileAnchorsLocked(WorkbookRuntime runtime, Excel.Workbook workbook)
        {
            if (runtime?.BySnipId == null || workbook == null)
            {
                return;
            }

            // Iterates over a copy because the index and State updates inside the loop change the
            // runtime.
            var links = runtime.BySnipId.Values.ToList();
            foreach (var link in links)
            {
                if (link == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(link.AnchorName))
                {
                    continue;
                }

                Excel.Name name = null;
                Excel.Range resolved = null;
                try
                {
                    try
                    {
                        name = workbook.Names.Item(link.AnchorName);
                    }
                    catch
                    {
                        name = null;
                    }

                    if (name == null)
                    {
                        continue;
                    }

                    string refersTo = null;
                    try
                    {
                        refersTo = name.RefersTo as string;
                    }
                    catch
                    {
                    }

                    // Reference text without any '$', including empty or unreadable text, is
                    // treated as not absolute; the anchor is rebuilt from the link's recorded
                    // sheet and cell instead of being resolved.
                    bool isAbsolute = !string.IsNullOrWhiteSpace(refersTo) && refersTo.IndexOf('$') >= 0;
                    if (!isAbsolute)
                    {
                        Excel.Worksheet owner = null;
                        try
                        {
                            owner = workbook.Worksheets[link.WorksheetName] as Excel.Worksheet;
                            EnsureDefinedNameAnchor(workbook, owner, link.CellAddress, link.AnchorName);
                            runtime.Dirty = true;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (owner != null) { try { Marshal.ReleaseComObject(owner); } catch { } }
                        }
                        continue;
                    }

                    try
                    {
                        resolved = name.RefersToRange;
                    }
                    catch
                    {
                        resolved = null;
                    }

                    if (resolved == null)
                    {
                        continue;
                    }

                    // A multi-cell reference is reduced to its top-left cell, e.g. $B$4:$C$6 to
                    // B4.
                    if (resolved.Rows.Count > 1 || resolved.Columns.Count > 1)
                    {
                        var single = resolved.Cells[1, 1] as Excel.Range;
                        if (single != null)
                        {
                            try { Marshal.ReleaseComObject(resolved); } catch { }
                            resolved = single;
                        }
                    }

                    var resolvedSheetName = (resolved.Worksheet as Excel.Worksheet)?.Name ?? link.WorksheetName;
                    var resolvedAddress = resolved.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    // E.g. after a row is inserted above B4 the name refers to $B$5: the
                    // 'Sheet1!B4' index entry is replaced by 'Sheet1!B5', the link and its State
                    // highlight take the new address, and the workbook becomes dirty.
                    if (!string.Equals(resolvedSheetName, link.WorksheetName, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(resolvedAddress, link.CellAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        runtime.ByCell.Remove(MakeCellKey(link.WorksheetName, link.CellAddress));
                        link.WorksheetName = resolvedSheetName;
                        link.CellAddress = resolvedAddress;
                        link.WorksheetCodeName = TryGetCodeName(resolved.Worksheet);
                        runtime.ByCell[MakeCellKey(resolvedSheetName, resolvedAddress)] = link;
                        UpsertHighlightInState(runtime, link, runtime.WorkbookKey);
                        runtime.Dirty = true;
                    }
                }
                catch
                {
                }
                finally
                {
                    // COM references taken in this iteration are released here, also when the
                    // iteration ends through continue.
                    if (resolved != null)
                    {
                        try { Marshal.ReleaseComObject(resolved); } catch { }
                    }

                    if (name != null)
                    {
                        try { Marshal.ReleaseComObject(name); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the viewer's documents into state documents for ReplaceViewerHighlights,
        /// skipping search highlights. Each document keeps the id of a previous document sharing
        /// any of its original or working paths. Highlight entries are given snip ids, anchor names
        /// and workbook paths in place, so the viewer's own objects change too.
        /// </summary>
        private static List<CysaFenDocumentState> CaptureDocuments(
            IEnumerable<DocumentEntry> documents,
            string workbookKey,
            IList<CysaFenDocumentState> previousDocuments = null)
        {
            var captured = new List<CysaFenDocumentState>();
            if (documents == null)
            {
                return captured;
            }

            foreach (var document in documents)
            {
                if (document == null)
                {
                    continue;
                }

                var existingDocumentId = previousDocuments?.FirstOrDefault(d =>
                        d != null &&
                        (PathsEqual(d.OriginalPath, document.OriginalPath) ||
                         PathsEqual(d.WorkingPath, document.WorkingPath) ||
                         PathsEqual(d.OriginalPath, document.WorkingPath) ||
                         PathsEqual(d.WorkingPath, document.OriginalPath)))
                    ?.DocumentId;

                // Template id and version are fixed values written for each captured document.
                var stateDoc = new CysaFenDocumentState
                {
                    DocumentId = string.IsNullOrWhiteSpace(existingDocumentId) ? Guid.NewGuid().ToString("N") : existingDocumentId,
                    OriginalPath = document.OriginalPath,
                    RelativeOriginalPath = MakeRelative(workbookKey, document.OriginalPath),
                    WorkingPath = document.WorkingPath,
                    RelativeWorkingPath = MakeRelative(workbookKey, document.WorkingPath),
                    OwnsWorkingPath = document.OwnsWorkingPath,
                    Type = document.Type,
                    PageCount = document.PageCount,
                    TemplateId = "default_template",
                    TemplateVersion = "v1"
                };

                if (document.PageSourceNumbers != null && document.PageSourceNumbers.Count > 0)
                {
                    // Only positive kept page numbers are recorded.
                    stateDoc.KeptPageNumbers.AddRange(document.PageSourceNumbers.Where(p => p > 0));
                }

                if (document.Highlights != null)
                {
                    foreach (var highlight in document.Highlights)
                    {
                        if (highlight == null || highlight.IsSearchHighlight)
                        {
                            continue;
                        }

                        highlight.EnsureSnipId();
                        // Linked non-overlay highlights get the default anchor name when they have
                        // none; overlays never keep one.
                        if (highlight.HasLinkedCell && !highlight.IsTableCellReferenceOverlay && string.IsNullOrWhiteSpace(highlight.AnchorName))
                        {
                            highlight.AnchorName = BuildAnchorName(highlight.SnipId);
                        }
                        if (highlight.IsTableCellReferenceOverlay)
                        {
                            highlight.AnchorName = null;
                        }
                        if (string.IsNullOrWhiteSpace(highlight.WorkbookPath))
                        {
                            highlight.WorkbookPath = workbookKey;
                        }

                        stateDoc.Highlights.Add(CysaFenHighlightState.FromHighlightEntry(highlight));
                    }
                }

                if (document.MultiDocExtractRegions != null)
                {
                    foreach (var region in document.MultiDocExtractRegions)
                    {
                        if (region == null)
                        {
                            continue;
                        }

                        // Regions store their normalized rectangle as separate X, Y, Width and
                        // Height values.
                        stateDoc.MultiDocExtractRegions.Add(new CysaFenMultiDocRegionState
                        {
                            Label = region.Label,
                            Page = region.Page,
                            X = region.NormalizedRect.X,
                            Y = region.NormalizedRect.Y,
                            Width = region.NormalizedRect.Width,
                            Height = region.NormalizedRect.Height,
                            SnipKey = region.SnipKey,
                            Endpoint = region.Endpoint,
                            IsSumMode = region.IsSumMode
                        });
                    }
                }

                captured.Add(stateDoc);
                DocumentStateMapper.EnsureVisibleTableAnchors(stateDoc);
            }

            // Merging runs first so documents and linked highlights the viewer dropped are back in
            // the list before status data is copied onto the captured highlights.
            MergePreviousLinkedDocuments(captured, previousDocuments);
            PreserveReviewFlags(captured, previousDocuments);
            return captured;
        }

        /// <summary>
        /// Audit decisions belong to the cache rather than the viewer: each captured highlight
        /// whose snip id was in the previous documents takes status, stamps and comments from the
        /// previous highlight, with comments copied into new objects. ExtractedBy and TaskId are
        /// filled only when blank, and the first previous highlight per snip id wins.
        /// </summary>
        private static void PreserveReviewFlags(
            List<CysaFenDocumentState> captured,
            IList<CysaFenDocumentState> previousDocuments)
        {
            if (captured == null || previousDocuments == null || previousDocuments.Count == 0)
            {
                return;
            }

            var previousBySnip = new Dictionary<string, CysaFenHighlightState>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in previousDocuments)
            {
                if (doc?.Highlights == null)
                {
                    continue;
                }

                foreach (var highlight in doc.Highlights)
                {
                    if (highlight == null || string.IsNullOrWhiteSpace(highlight.SnipId))
                    {
                        continue;
                    }

                    if (!previousBySnip.ContainsKey(highlight.SnipId))
                    {
                        previousBySnip[highlight.SnipId] = highlight;
                    }
                }
            }

            if (previousBySnip.Count == 0)
            {
                return;
            }

            foreach (var doc in captured)
            {
                if (doc?.Highlights == null)
                {
                    continue;
                }

                foreach (var highlight in doc.Highlights)
                {
                    CysaFenHighlightState previous;
                    if (highlight == null
                        || string.IsNullOrWhiteSpace(highlight.SnipId)
                        || !previousBySnip.TryGetValue(highlight.SnipId, out previous)
                        || previous == null)
                    {
                        continue;
                    }

                    highlight.IsReviewed = previous.IsReviewed;
                    highlight.ReviewedUtc = previous.ReviewedUtc;
                    highlight.ReviewedBy = previous.ReviewedBy;
                    highlight.ReviewStatus = SnipReviewStatus.FromLegacyReviewed(previous.IsReviewed, previous.ReviewStatus);
                    highlight.ReviewComments = previous.ReviewComments != null
                        ? previous.ReviewComments.Where(c => c != null).Select(c => new SnipReviewComment
                        {
                            CommentId = c.CommentId,
                            Author = c.Author,
                            Body = c.Body,
                            CreatedUtc = c.CreatedUtc,
                            Kind = c.Kind
                        }).Where(c => c != null).ToList()
                        : new List<SnipReviewComment>();
                    if (string.IsNullOrWhiteSpace(highlight.ExtractedBy))
                    {
                        highlight.ExtractedBy = previous.ExtractedBy;
                    }

                    if (string.IsNullOrWhiteSpace(highlight.TaskId))
                    {
                        highlight.TaskId = previous.TaskId;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first highlight across all documents whose snip id matches without case; the
        /// id is not trimmed here, unlike in the index lookups.
        /// </summary>
        internal static CysaFenHighlightState FindHighlightBySnipId(CysaFenWorkbookState state, string snipId)
        {
            if (state?.Documents == null || string.IsNullOrWhiteSpace(snipId))
            {
                return null;
            }

            foreach (var doc in state.Documents)
            {
                if (doc?.Highlights == null)
                {
                    continue;
                }

                foreach (var highlight in doc.Highlights)
                {
                    if (highlight != null
                        && string.Equals(highlight.SnipId, snipId, StringComparison.OrdinalIgnoreCase))
                    {
                        return highlight;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps linked highlights the viewer no longer reports. A previous document missing from
        /// the capture is re-added as the same object; otherwise its linked highlights are added
        /// unless the matching captured document already has the snip or the cell. E.g. previous
        /// snip S on Sheet1!B4 is dropped when the capture has snip T on Sheet1!B4.
        /// </summary>
        private static void MergePreviousLinkedDocuments(
            List<CysaFenDocumentState> captured,
            IList<CysaFenDocumentState> previousDocuments)
        {
            if (captured == null || previousDocuments == null || previousDocuments.Count == 0)
            {
                return;
            }

            foreach (var previous in previousDocuments)
            {
                if (previous?.Highlights == null)
                {
                    continue;
                }

                var linkedHighlights = previous.Highlights.Where(h => h != null && h.HasLinkedCell).ToList();
                if (linkedHighlights.Count == 0)
                {
                    continue;
                }

                var captureMatch = captured.FirstOrDefault(d =>
                    d != null
                    && (PathsEqual(d.OriginalPath, previous.OriginalPath)
                        || PathsEqual(d.WorkingPath, previous.WorkingPath)
                        || PathsEqual(d.OriginalPath, previous.WorkingPath)
                        || PathsEqual(d.WorkingPath, previous.OriginalPath)));
                if (captureMatch == null)
                {
                    captured.Add(previous);
                    continue;
                }

                if (captureMatch.Highlights == null)
                {
                    captureMatch.Highlights = new List<CysaFenHighlightState>();
                }

                foreach (var highlight in linkedHighlights)
                {
                    var duplicate = captureMatch.Highlights.Any(existing =>
                        existing != null &&
                        (string.Equals(existing.SnipId, highlight.SnipId, StringComparison.OrdinalIgnoreCase)
                         || (string.Equals(existing.WorksheetName, highlight.WorksheetName, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(existing.CellAddress, highlight.CellAddress, StringComparison.OrdinalIgnoreCase))));
                    if (!duplicate)
                    {
                        captureMatch.Highlights.Add(highlight);
                    }
                }

                DocumentStateMapper.EnsureVisibleTableAnchors(captureMatch);
            }
        }

        /// <summary>
        /// Recreates a hidden workbook name for the cell: an existing name is deleted first, then
        /// the name is added with an absolute reference, e.g. sheet Q1 Data and cell B4 give ='Q1
        /// Data'!$B$4. Failures are logged, not thrown, so a caller goes on without the anchor.
        /// </summary>
        private static void EnsureDefinedNameAnchor(Excel.Workbook workbook, Excel.Worksheet worksheet, string cellAddress, string anchorName)
        {
            if (workbook == null || worksheet == null || string.IsNullOrWhiteSpace(cellAddress) || string.IsNullOrWhiteSpace(anchorName))
            {
                return;
            }

            DeleteDefinedName(workbook, anchorName);
            Excel.Name created = null;
            Excel.Range anchorRange = null;
            try
            {
                anchorRange = worksheet.get_Range(cellAddress);
                var absoluteAddress = anchorRange.get_Address(true, true, Excel.XlReferenceStyle.xlA1);
                var refersTo = "=" + QuoteSheetName(worksheet.Name) + "!" + absoluteAddress;
                created = workbook.Names.Add(
                    Name: anchorName,
                    RefersTo: refersTo,
                    Visible: false);
                // Visibility is set again after creation; an error doing so is ignored.
                try
                {
                    created.Visible = false;
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.LogException("CellLink", ex, "EnsureDefinedNameAnchor");
            }
            finally
            {
                if (created != null)
                {
                    try { Marshal.ReleaseComObject(created); } catch { }
                }

                if (anchorRange != null)
                {
                    try { Marshal.ReleaseComObject(anchorRange); } catch { }
                }
            }
        }

        /// <summary>
        /// Deletes a workbook name if it exists; a missing name and any COM error are ignored.
        /// </summary>
        private static void DeleteDefinedName(Excel.Workbook workbook, string anchorName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(anchorName))
            {
                return;
            }

            try
            {
                Excel.Name name = null;
                try
                {
                    name = workbook.Names.Item(anchorName);
                }
                catch
                {
                    name = null;
                }

                if (name != null)
                {
                    try
                    {
                        name.Delete();
                    }
                    catch
                    {
                    }

                    try { Marshal.ReleaseComObject(name); } catch { }
                }
            }
            catch
            {
            }
        }

        private static Excel.Range TryResolveAnchor(Excel.Workbook workbook, string anchorName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(anchorName))
            {
                return null;
            }

            try
            {
                Excel.Name name = null;
                try
                {
                    name = workbook.Names.Item(anchorName);
                }
                catch
                {
                    return null;
                }

                try
                {
                    return name?.RefersToRange as Excel.Range;
                }
                finally
                {
                    if (name != null)
                    {
                        try { Marshal.ReleaseComObject(name); } catch { }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads CodeName through late binding; empty string for a null worksheet or any error.
        /// </summary>
        private static string TryGetCodeName(Excel.Worksheet worksheet)
        {
            if (worksheet == null)
            {
                return string.Empty;
            }

            try
            {
                return ((dynamic)worksheet).CodeName as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Quotes every name and doubles embedded apostrophes, e.g. Q1's becomes 'Q1''s'; a blank
        /// name gives ''.
        /// </summary>
        private static string QuoteSheetName(string sheetName)
        {
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                return "''";
            }

            return "'" + sheetName.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Trims both parts and joins them with '!'; case is handled by the dictionary comparers.
        /// </summary>
        private static string MakeCellKey(string worksheetName, string cellAddress)
        {
            return (worksheetName ?? string.Empty).Trim() + "!" + (cellAddress ?? string.Empty).Trim();
        }

        /// <summary>
        /// Trims only; matching without case comes from the dictionary comparer.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            return (key ?? string.Empty).Trim();
        }

        private static string NormalizePath(string path)
        {
            return DocumentPathIdentity.Normalize(path);
        }

        /// <summary>
        /// Compares paths after DocumentPathIdentity.Normalize, ignoring case.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Path of a file relative to the workbook's folder, unescaped and with forward slashes,
        /// e.g. workbook C:\Audit\Book.xlsx and file C:\Audit\docs\a b.pdf give docs/a b.pdf, and a
        /// file one folder up gives ../a.pdf. Null for blank input, a workbook name without a
        /// folder, a relative file path or any Uri error.
        /// </summary>
        private static string MakeRelative(string workbookFullName, string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(workbookFullName) || string.IsNullOrWhiteSpace(absolutePath))
            {
                return null;
            }

            try
            {
                var folder = Path.GetDirectoryName(workbookFullName);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return null;
                }

                // The trailing separator makes the folder a directory URI; without it
                // MakeRelativeUri would resolve against the folder's parent.
                var baseUri = new Uri(folder.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? folder
                    : folder + Path.DirectorySeparatorChar);
                var fileUri = new Uri(absolutePath, UriKind.Absolute);
                return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString()).Replace('\\', '/');
            }
            catch
            {
                return null;
            }
        }
    }
}
