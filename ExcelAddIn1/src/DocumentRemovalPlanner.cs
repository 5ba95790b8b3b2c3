using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExcelAddIn1
{
    /// <summary>
    /// A computed batch removal, settled as a whole rather than per document. Nothing here touches Excel or the
    /// disk, so the whole thing is unit-testable.
    /// </summary>
    internal sealed class DocumentRemovalPlan
    {
        /// <summary>
        /// The removed side's normalized path set. Lookups use the set's own comparer, so callers
        /// must normalize before asking, as RefersToRemovedDocument does.
        /// </summary>
        private readonly HashSet<string> _identity;

        internal DocumentRemovalPlan(HashSet<string> identity, IReadOnlyList<StoredLink> links,
            IReadOnlyCollection<string> documentIds, IReadOnlyList<TaskDocuments> taskEdits,
            IReadOnlyCollection<string> embeddedSourceIds, IReadOnlyCollection<string> directoriesToDelete,
            IReadOnlyCollection<string> packFileCandidates, IReadOnlyCollection<string> retiredHistoryIds,
            int referenceCount)
        {
            _identity = identity;
            Links = links;
            DocumentIds = documentIds;
            TaskEdits = taskEdits;
            EmbeddedSourceIds = embeddedSourceIds;
            DirectoriesToDelete = directoriesToDelete;
            PackFileCandidates = packFileCandidates;
            RetiredHistoryIds = retiredHistoryIds;
            ReferenceCount = referenceCount;
        }

        public IReadOnlyList<StoredLink> Links { get; }

        public IReadOnlyCollection<string> DocumentIds { get; }

        public IReadOnlyList<TaskDocuments> TaskEdits { get; }

        public IReadOnlyCollection<string> EmbeddedSourceIds { get; }

        public IReadOnlyCollection<string> DirectoriesToDelete { get; }

        public IReadOnlyCollection<string> PackFileCandidates { get; }

        /// <summary>Undo history entries that mention a removed document.</summary>
        public IReadOnlyCollection<string> RetiredHistoryIds { get; }

        /// <summary>Explicit file endpoints and table overlays. Fragment links do not count.</summary>
        public int ReferenceCount { get; }

        /// <summary>Whether a path string identifies a removed document — compared canonically, never as text.</summary>
        public bool RefersToRemovedDocument(string path)
        {
            // Blank or whitespace paths never match, so an unset path on a row is never taken for
            // a removed document.
            return !string.IsNullOrWhiteSpace(path) && _identity.Contains(DocumentPathIdentity.Normalize(path));
        }
    }

    /// <summary>What a removal actually changed, for the status bar.</summary>
    internal sealed class DocumentRemovalResult
    {
        /// <summary>
        /// Shared zero result. ReferencesRemovedMessage is null for it, so the status bar shows
        /// nothing.
        /// </summary>
        public static readonly DocumentRemovalResult None = new DocumentRemovalResult(0, 0);

        public DocumentRemovalResult(int documentsRemoved, int referencesRemoved)
        {
            DocumentsRemoved = documentsRemoved;
            ReferencesRemoved = referencesRemoved;
        }

        public int DocumentsRemoved { get; }

        public int ReferencesRemoved { get; }

        /// <summary>"Removed 3 references." — or null when no reference was removed.</summary>
        public string ReferencesRemovedMessage
        {
            // Singular only for exactly one, so 1 gives "Removed 1 reference." and 3 gives
            // "Removed 3 references."
            get { return ReferencesRemoved == 0 ? null : "Removed " + ReferencesRemoved + " reference" + (ReferencesRemoved == 1 ? "." : "s."); }
        }
    }

    /// <summary>
    /// Computes a removal's consequences as a whole. Everything here is a pure function over plain row
    /// objects, so the transitive reach, the shared-file guard and the sweep list can be unit tested without a
    /// workbook.
    /// </summary>
    internal static class DocumentRemovalPlanner
    {
        /// <summary>
        /// Pre-rework snip lines. They carry no changed-region list to consume, so they go wholesale — but only
        /// when the removal deletes the link's target document.
        /// </summary>
        private const string SnipLinePrefix = "#snip:";
        private const string SnipTableLinePrefix = "#snipTable:";

        public static DocumentRemovalPlan Plan(DocumentRemovalRequest request, WorkbookDocumentReferences workbook)
        {
            var embedded = request.EmbeddedSources;

            // Keep-wins. Seed with what a kept document "is" — its original and working paths — then
            // follow both link edges inward (target ids and table overlays point outward at sources), because
            // keeping a document keeps its embedded source too: the two share one id as their filename, so neither
            // row may outlive the other. Anything still reached from a kept document must not be deleted.
            var keptReach = Walk(request.Kept.SelectMany(ViewerPaths), workbook, embedded, exclude: null);

            // The removed side, then MINUS the kept reach afterwards — never before. Removal buttons stay clickable
            // after kept additions, so a kept document can land later in the *same* removal batch; excluding the
            // side's own paths first would let that document's snips, overlays and embedded copy be deleted.
            var removedReach = Walk(
                request.Removed.SelectMany(ViewerPaths).Where(p => !keptReach.Paths.Contains(DocumentPathIdentity.Normalize(p))),
                workbook, embedded, keptReach);

            // Both lists keep the workbook's document order. Every document lands in exactly one
            // of them.
            var removedDocuments = workbook.Documents.Where(removedReach.Documents.Contains).ToList();
            var survivingDocuments = workbook.Documents.Where(d => !removedReach.Documents.Contains(d)).ToList();

            // Whole-target rule: a snip into a document that is going away resolves to nothing — the issue says
            // "relationships, or accept the ambiguity" — so it goes with it. Overlays into it go too, by the walk.
            var survivingSnipIds = new HashSet<string>(survivingDocuments.SelectMany(d => d.Links).Select(l => l.SnipId)
                .Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            var seenSnipIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A snip is taken only when it has an id, no surviving document carries the same id
            // (case-insensitive), and it has not been taken already. Two removed documents sharing
            // one snip therefore yield it once.
            var links = removedDocuments.SelectMany(d => d.Links).Where(l =>
                !string.IsNullOrWhiteSpace(l.SnipId) && !survivingSnipIds.Contains(l.SnipId) && seenSnipIds.Add(l.SnipId)).ToList();
            // A snip on a removed page of a surviving document goes the same way.
            links.AddRange(survivingDocuments.SelectMany(d => d.Links).Where(l =>
                request.DroppedSnipIds.Contains(l.SnipId, StringComparer.OrdinalIgnoreCase) && seenSnipIds.Add(l.SnipId)));

            // Membership is by identity, not by path text: stored paths are sometimes relative, and the same file
            // can be recorded with different case or a differently-shaped absolute path. Keep the shape that was
            // stored, so a rewrite is byte for byte the same line again.
            var taskEdits = new List<TaskDocuments>();
            var survivingTasks = new List<TaskDocuments>();
            int taskReferences = 0;
            foreach (var task in workbook.Tasks)
            {
                // Only absolute task paths can match; relative entries always survive.
                var surviving = task.Paths.Where(p => !NamesRemovedFile(p, removedReach)).ToList();
                if (surviving.Count == task.Paths.Count)
                {
                    survivingTasks.Add(task);
                    continue;
                }
                // The edited copy replaces the original in survivingTasks, so the pack-file check
                // sees the task as the removal leaves it.
                var edited = new TaskDocuments(task.TaskId, surviving, true);
                // Counts the dropped entries. For example, a task with 3 paths of which 1 names a
                // removed file contributes 1.
                taskReferences += task.Paths.Count - surviving.Count;
                taskEdits.Add(edited);
                survivingTasks.Add(edited);
            }

            // Embedded sources follow their document into the WorkbookMeta/<sourceId>/ subfolders. Rows and
            // documents normally travel together already; a document can be gone while its row lingers (a batch
            // removal settling a document another pass had handled), so the row still goes — but never a directory
            // another live document or link resolves into.
            var embeddedSourceIds = removedReach.Rows.Select(r => r.SourceId)
                .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Source ids reached from kept documents, plus any id parsed from a path the caller
            // still uses, protect their directories. Row removal above is not filtered by this
            // set.
            var sourceIdsInUse = new HashSet<string>(keptReach.SourceIds, StringComparer.OrdinalIgnoreCase);
            foreach (var path in request.PathsInUseElsewhere)
            {
                if (EmbeddedSourceLayout.TryParseSourceIdFromPathTail(path, out string id))
                {
                    sourceIdsInUse.Add(id);
                }
            }

            var directories = new List<string>();
            // An id with no resolvable directory is skipped silently rather than guessed at.
            foreach (var sourceId in removedReach.SourceIds.Where(id => !sourceIdsInUse.Contains(id)))
            {
                if (EmbeddedSourceLayout.TryGetDirectory(sourceId, out string directory))
                {
                    directories.Add(directory);
                }
            }

            // Pack bytes: only a file directly under the pack, only when nothing that survives — and nothing else
            // the caller names — resolves to it. Called last, over the workbook as the removal leaves it.
            var survivingUris = new WorkbookDocumentReferences(workbook.WorkbookDirectory, workbook.IsDocumentPackMode, survivingDocuments, survivingTasks);
            var survivingPaths = new HashSet<string>(request.PathsInUseElsewhere, DocumentPathIdentity.Comparer);
            survivingPaths.UnionWith(keptReach.Paths);
            // Candidates are only the removed documents' own viewer paths, not everything the walk
            // reached.
            IReadOnlyList<string> packFiles = SelectDeletablePackFiles(
                request.Removed.SelectMany(ViewerPaths), survivingUris, survivingPaths);

            // Undo retirement: a metadata update only — the bytes and the workbook timeline stay (issue scope),
            // which is why there is deliberately no UndoHistory.txt rewrite in this build.
            var retiredHistoryIds = request.UndoHistory
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Id) && m.DocumentPaths.Any(p => removedReach.Paths.Contains(DocumentPathIdentity.Normalize(p))))
                .Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // ReferenceCount is non-overlay links plus dropped task entries. For example, 2 snip
            // links, 1 overlay and 3 task entries give 5.
            return new DocumentRemovalPlan(removedReach.Paths, links,
                removedDocuments.Select(d => d.DocumentId).ToList(), taskEdits, embeddedSourceIds, directories,
                packFiles, retiredHistoryIds, links.Count(l => !l.IsTableOverlay) + taskReferences);
        }

        /// <summary>
        /// The delete-on-exit guarantee (issue scope "safe deletion of stale managed copies"): every candidate must
        /// still be wholly inside the workbook's pack folder, and unreferenced by anything that survives — both
        /// re-checked here at deletion time rather than trusting the moment the plan was built.
        /// </summary>
        public static IReadOnlyList<string> SelectDeletablePackFiles(IEnumerable<string> candidates,
            WorkbookDocumentReferences workbook, IReadOnlyCollection<string> pathsInUse)
        {
            // Outside pack mode, or with no workbook folder, nothing is ever deletable.
            if (candidates == null || !workbook.IsDocumentPackMode || string.IsNullOrWhiteSpace(workbook.WorkbookDirectory))
            {
                return Array.Empty<string>();
            }

            string folder = TrimSeparators(DocumentPathIdentity.Normalize(workbook.WorkbookDirectory));
            var survivingFiles = new HashSet<string>(
                workbook.Documents.SelectMany(d => PathsOf(d, workbook.WorkbookDirectory)), DocumentPathIdentity.Comparer);
            // Relative task entries are ignored here, matching NamesRemovedFile.
            survivingFiles.UnionWith(workbook.Tasks.SelectMany(t => t.Paths)
                .Where(DocumentPathIdentity.IsAbsolute).Select(p => DocumentPathIdentity.Normalize(p)));
            var inUse = new HashSet<string>(
                (pathsInUse ?? Array.Empty<string>()).Select(p => DocumentPathIdentity.Normalize(p)), DocumentPathIdentity.Comparer);

            var results = new List<string>();
            var seen = new HashSet<string>(DocumentPathIdentity.Comparer);
            foreach (string candidate in candidates)
            {
                string path = DocumentPathIdentity.Normalize(candidate);
                // Empty normalized paths, duplicates and anything still referenced are skipped
                // before the folder test.
                if (path.Length == 0 || !seen.Add(path) || survivingFiles.Contains(path) || inUse.Contains(path))
                {
                    continue;
                }
                string parent;
                // GetDirectoryName can throw on malformed paths, and such a candidate is simply
                // not deleted.
                try { parent = Path.GetDirectoryName(path); } catch { continue; }
                // Separators are trimmed on both sides, so a trailing slash does not matter. Files
                // in subfolders of the pack, and roots whose parent is null, are never selected.
                if (parent == null || !DocumentPathIdentity.Comparer.Equals(TrimSeparators(parent), folder))
                {
                    continue;
                }
                results.Add(path);
            }
            return results;
        }

        /// <summary>Workbook text with the pre-rework snip lines removed (used on the wholesale path only).</summary>
        public static string StripLegacySnipLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            var lines = new List<string>();
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Leading whitespace is ignored and prefixes match case-insensitively. Lines
                    // are kept untrimmed otherwise.
                    string trimmed = line.TrimStart();
                    if (!trimmed.StartsWith(SnipLinePrefix, StringComparison.OrdinalIgnoreCase)
                        && !trimmed.StartsWith(SnipTableLinePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        lines.Add(line);
                    }
                }
            }
            // Lines are rejoined with Environment.NewLine, so the original line endings are not
            // preserved, and the whole result is trimmed.
            return string.Join(Environment.NewLine, lines).Trim();
        }

        /// <summary>
        /// One pass of the transitive closure. <paramref name="exclude"/> carries the keep-side reach when this is
        /// the removed side: a link row or document in it is never consumed, so a cycle that reaches back into kept
        /// material stops at the kept boundary instead of deleting it.
        /// </summary>
        private static Reach Walk(IEnumerable<string> seeds, WorkbookDocumentReferences workbook,
            IReadOnlyList<EmbeddedSourceRow> rows, Reach exclude)
        {
            var reach = new Reach();
            foreach (string seed in seeds)
            {
                reach.AddPath(seed);
            }

            // Repeats until a full pass adds nothing. Rows and documents only ever get added, each
            // at most once, so the loop ends after at most one pass per row or document plus one.
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var row in rows)
                {
                    // Null rows, rows already consumed and rows owned by the excluded reach are
                    // skipped.
                    if (row == null || reach.Rows.Contains(row) || (exclude != null && exclude.Rows.Contains(row)))
                    {
                        continue;
                    }
                    // A row joins when its source id or its original path is already reached.
                    // Joining then adds both, so a path can pull in an id and the reverse.
                    bool touches = (!string.IsNullOrWhiteSpace(row.SourceId) && reach.SourceIds.Contains(row.SourceId))
                        || (!string.IsNullOrWhiteSpace(row.OriginalPath) && reach.Paths.Contains(DocumentPathIdentity.Normalize(row.OriginalPath)));
                    if (!touches)
                    {
                        continue;
                    }
                    reach.Rows.Add(row);
                    reach.AddSourceId(row.SourceId);
                    reach.AddPath(row.OriginalPath);
                    grew = true;
                }

                foreach (var document in workbook.Documents)
                {
                    if (document == null || reach.Documents.Contains(document) || (exclude != null && exclude.Documents.Contains(document)))
                    {
                        continue;
                    }
                    var paths = PathsOf(document, workbook.WorkbookDirectory).ToList();
                    // A document joins when any resolved path is reached, when its embedded source
                    // id is reached, or when one of its paths lies inside a reached source's
                    // folder.
                    bool touches = paths.Any(reach.Paths.Contains)
                        || (!string.IsNullOrWhiteSpace(document.EmbeddedSourceId) && reach.SourceIds.Contains(document.EmbeddedSourceId))
                        || paths.Any(p => EmbeddedSourceLayout.TryParseSourceIdFromPathTail(p, out string id) && reach.SourceIds.Contains(id));
                    if (!touches)
                    {
                        continue;
                    }
                    reach.Documents.Add(document);
                    reach.AddSourceId(document.EmbeddedSourceId);
                    foreach (string path in paths)
                    {
                        reach.AddPath(path);
                    }
                    grew = true;
                }
            }
            return reach;
        }

        /// <summary>A document's identifying paths, resolved against the folder the workbook travelled from.</summary>
        private static IEnumerable<string> PathsOf(StoredDocument document, string workbookDirectory)
        {
            // Absolute and relative forms are all normalized. Blanks are dropped and duplicates
            // under the identity comparer collapse.
            return new[]
            {
                document.OriginalPath, document.WorkingPath,
                DocumentPathIdentity.ResolveRelative(workbookDirectory, document.RelativeOriginalPath),
                DocumentPathIdentity.ResolveRelative(workbookDirectory, document.RelativeWorkingPath),
            }.Select(p => DocumentPathIdentity.Normalize(p)).Where(p => p.Length > 0).Distinct(DocumentPathIdentity.Comparer);
        }

        private static IEnumerable<string> ViewerPaths(ViewerDocument document)
        {
            // A null document contributes nothing. Raw paths are returned, and AddPath normalizes
            // them and discards blanks.
            return document == null ? Array.Empty<string>() : new[] { document.OriginalPath, document.WorkingPath };
        }

        /// <summary>
        /// A task entry counts as naming a removed file only by identity, never as text.
        /// </summary>
        private static bool NamesRemovedFile(string taskPath, Reach removed)
        {
            // Relative or unparseable entries never count as naming a removed file.
            return DocumentPathIdentity.IsAbsolute(taskPath) && removed.Paths.Contains(DocumentPathIdentity.Normalize(taskPath));
        }

        private static string TrimSeparators(string path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private sealed class Reach
        {
            public HashSet<string> Paths { get; } = new HashSet<string>(DocumentPathIdentity.Comparer);

            public HashSet<string> SourceIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public HashSet<StoredDocument> Documents { get; } = new HashSet<StoredDocument>();

            public HashSet<EmbeddedSourceRow> Rows { get; } = new HashSet<EmbeddedSourceRow>();

            /// <summary>Adds a path and, when it is a managed embedded copy, its source's id.</summary>
            public bool AddPath(string path)
            {
                string normalized = DocumentPathIdentity.Normalize(path);
                if (normalized.Length == 0)
                {
                    return false;
                }
                // True when either the path or a newly parsed source id was new.
                bool added = Paths.Add(normalized);
                if (EmbeddedSourceLayout.TryParseSourceIdFromPathTail(normalized, out string id))
                {
                    added |= SourceIds.Add(id);
                }
                return added;
            }

            public bool AddSourceId(string id)
            {
                // Ids that fail IsSourceId, including blank ones, are ignored and report false.
                return EmbeddedSourceLayout.IsSourceId(id) && SourceIds.Add(id);
            }
        }
    }
}
