/*
 * Moves a workbook's documents out of the workbook into a folder on disk, saves the workbook in
 * that folder and switches it into document pack mode. TryCreatePack asks the user for a folder
 * and then calls TryCreatePackInFolder. That method copies each viewer document, then each
 * remaining state or embedded source, into the folder, recording old-to-new paths in one map. It
 * then saves the workbook there, remaps and flushes the link service state, and only then removes
 * embedded sources, rolling back the remap and the mode if removal fails. Afterward the viewer is
 * rebound to the pack paths and the workbook is saved without prompts, while
 * CopyImportPathsIntoPack brings newly imported files into an existing pack folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Exports embedded documents into a folder and saves the workbook there.
    /// </summary>
    public sealed class DocumentPackService
    {
        /// <summary>
        /// Shared by every pack operation of this instance: it extracts embedded sources to disk
        /// during packing and removes them from the workbook once the pack has been written and
        /// flushed.
        /// </summary>
        private readonly EmbeddedSourceStore _embeddedStore = new EmbeddedSourceStore();

        /// <summary>
        /// Pack mode is read per workbook from the link service singleton, so this service keeps no
        /// mode flag of its own and two instances always agree.
        /// </summary>
        public bool IsPackMode(Workbook workbook)
        {
            return CysaFenCellLinkService.Instance.IsDocumentPackMode(workbook);
        }

        /// <summary>
        /// Resolves and, if needed, creates the pack folder, then opens it with the shell's default
        /// handler for folders. Any exception from Process.Start is returned through error instead
        /// of being thrown, so callers only check the returned bool.
        /// </summary>
        public bool TryOpenPackFolder(Workbook workbook, out string error)
        {
            error = null;
            if (workbook == null)
            {
                error = "No active workbook.";
                return false;
            }

            // On failure TryEnsurePackFolder has already filled error, so it is passed through
            // unchanged.
            if (!TryEnsurePackFolder(workbook, out var packFolder, out error))
            {
                return false;
            }

            try
            {
                // UseShellExecute must be true to open a directory path; with it false,
                // Process.Start would try to run the folder as an executable and throw.
                Process.Start(new ProcessStartInfo
                {
                    FileName = packFolder,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolves the folder through TryResolvePackFolder (the folder stored in hydrated state
        /// first, then the workbook's own directory) and creates it when missing. packFolder is
        /// non-null only when true is returned. A workbook that was never saved has no directory,
        /// so it fails with a message asking the user to save first.
        /// </summary>
        public bool TryEnsurePackFolder(Workbook workbook, out string packFolder, out string error)
        {
            packFolder = null;
            error = null;
            if (workbook == null)
            {
                error = "No active workbook.";
                return false;
            }

            packFolder = TryResolvePackFolder(workbook);
            if (string.IsNullOrWhiteSpace(packFolder))
            {
                error = "Save the workbook into a folder before using document pack mode.";
                return false;
            }

            try
            {
                // CreateDirectory returns without error when the folder already exists, so an
                // existing pack folder passes straight through.
                Directory.CreateDirectory(packFolder);
            }
            catch (Exception ex)
            {
                error = "Could not create pack folder: " + ex.Message;
                packFolder = null;
                return false;
            }

            // Checked again after creation, so the method reports success only when a directory
            // really exists at packFolder.
            if (!Directory.Exists(packFolder))
            {
                error = "Pack folder could not be created.";
                packFolder = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Interactive entry point: picks a starting folder, shows the folder browser with a name
        /// suggested from the workbook, and hands the chosen folder to TryCreatePackInFolder. A
        /// null or blank dialog result is treated as the user canceling and reported as
        /// "Canceled.".
        /// </summary>
        public bool TryCreatePack(Workbook workbook, ImageViewerControl viewer, IWin32Window owner, out string error)
        {
            error = null;
            if (workbook == null)
            {
                error = "No active workbook.";
                return false;
            }

            if (viewer?.DocumentManager == null)
            {
                error = "Document viewer is not available.";
                return false;
            }

            // Starting directory order: the workbook's own directory if it exists, else the user's
            // Documents folder (SpecialFolder.Personal), else null, which leaves the choice of
            // start folder to the dialog.
            var initialDirectory = TryGetWorkbookDirectory(workbook);
            if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            {
                try
                {
                    initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                catch
                {
                    initialDirectory = null;
                }
            }

            var packFolder = VistaFolderBrowser.ShowDialog(
                owner,
                "Choose or create a folder for the workbook and its documents",
                initialDirectory,
                SuggestPackFolderName(workbook));

            if (string.IsNullOrWhiteSpace(packFolder))
            {
                error = "Canceled.";
                return false;
            }

            return TryCreatePackInFolder(workbook, viewer, packFolder, out error);
        }

        /// <summary>
        /// Does the packing in a fixed order: refresh viewer state, copy documents, copy remaining
        /// sources, save the workbook into the folder, rekey, remap paths, set pack mode, flush,
        /// remove embedded sources, rebind the viewer, rewrite relative paths, persist, flush and
        /// save. It returns false with error at the first failing step. Until embedded sources are
        /// removed, a failure leaves them in the workbook, so documents can still be read from
        /// there.
        /// </summary>
        public bool TryCreatePackInFolder(Workbook workbook, ImageViewerControl viewer, string packFolder, out string error)
        {
            error = null;
            if (workbook == null || viewer?.DocumentManager == null)
            {
                error = "Workbook or viewer is not available.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(packFolder))
            {
                error = "Pack folder is required.";
                return false;
            }

            try
            {
                // The dialog can return a folder name the user typed that does not exist yet, so
                // it is created here; an existing folder is left as is.
                Directory.CreateDirectory(packFolder);
            }
            catch (Exception ex)
            {
                error = "Could not create pack folder: " + ex.Message;
                return false;
            }

            // Flush live viewer state and hydrate into CysaFenCellLinkService BEFORE we remove
            // embedded sources, so LoadDocuments can fall back to that state if anything goes sideways later.
            try
            {
                Globals.ThisAddIn?.EnsureViewerStateForWorkbook(workbook, viewer);
            }
            catch
            {
                // ignore
            }

            // Persisting by workbook is tried first; if it throws, the viewer-only overload is
            // tried, and if both throw packing still continues on whatever state is already
            // hydrated.
            try
            {
                Globals.ThisAddIn?.PersistViewerStateForWorkbook(viewer, workbook);
            }
            catch
            {
                try
                {
                    Globals.ThisAddIn?.PersistViewerStateForViewer(viewer);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                // If the viewer holds no documents but hydrated state lists some, that state is
                // applied to the viewer so the copy loop below has documents to enumerate. Any
                // failure is only logged, and the later pass over state documents still picks
                // those documents up.
                if ((viewer.DocumentManager?.Count ?? 0) == 0)
                {
                    var packKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
                    if (CysaFenCellLinkService.Instance.TryGetHydratedState(packKey, out var packState)
                        && packState?.Documents != null && packState.Documents.Count > 0)
                    {
                        viewer.ApplyPersistedState(packState, workbook);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CysaFen: ensure live documents before pack failed: " + ex.Message);
            }

            // ToList takes a snapshot, so the loop works on a fixed set even if the manager's
            // contents change while files are copied.
            var documents = EnumerateDocuments(viewer.DocumentManager).ToList();
            // Keys are old paths, both as given and in full-path form, and values are pack paths;
            // case is ignored to match Windows path comparison. The map is filled here and by
            // TryCopyRemainingSourcesIntoPack, then used for the remap, the rollback and the
            // viewer rebind.
            var pathMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Captured before the workbook is saved into the pack folder, because saving to a new
            // location can change the key; it is compared with the new key after the save.
            var previousWorkbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            // Normalized once so that the folder comparisons in the copy helpers compare like with
            // like.
            var normalizedPackFolder = Path.GetFullPath(packFolder);

            // The first failing document stops the pack and returns its error; files already
            // copied stay in the folder, and the workbook and its embedded sources are not yet
            // changed.
            foreach (var document in documents)
            {
                if (!TryCopyDocumentIntoPack(workbook, document, normalizedPackFolder, out var destinationPath, out error))
                {
                    return false;
                }

                // Both the original and the working path point to the same pack file, so state
                // that refers to the document by either path is remapped.
                AddPathMap(pathMap, document.OriginalPath, destinationPath);
                AddPathMap(pathMap, document.WorkingPath, destinationPath);
            }

            if (!TryCopyRemainingSourcesIntoPack(workbook, normalizedPackFolder, pathMap, out error))
            {
                return false;
            }

            // From here on the workbook lives in the pack folder, so its FullName, its directory
            // and its key reflect the new location.
            if (!TrySaveWorkbookIntoFolder(workbook, normalizedPackFolder, out error))
            {
                return false;
            }

            try
            {
                // When the key changed (compared ignoring case), state stored under the previous
                // key is moved to the new key so later lookups find it. A failure here is only
                // logged and packing continues.
                var newKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
                if (!string.IsNullOrWhiteSpace(previousWorkbookKey)
                    && !string.IsNullOrWhiteSpace(newKey)
                    && !string.Equals(previousWorkbookKey, newKey, StringComparison.OrdinalIgnoreCase))
                {
                    CysaFenCellLinkService.Instance.Rekey(previousWorkbookKey, newKey);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CysaFen: rekey after pack save failed: " + ex.Message);
            }

            // Prefers the workbook's actual directory after the save and falls back to the
            // normalized folder when FullName yields no directory.
            var resolvedPackFolder = TryGetWorkbookDirectory(workbook) ?? normalizedPackFolder;

            // Remap while documents are still embedded so rollback remains possible.
            CysaFenCellLinkService.Instance.RemapDocumentPaths(workbook, pathMap);
            // Pack mode and folder are set before the flush below, so the written state already
            // records pack mode together with the remapped paths.
            CysaFenCellLinkService.Instance.SetDocumentPackMode(workbook, enabled: true, resolvedPackFolder);

            // Flush state to disk before removing embedded sources — otherwise a failure below leaves
            // the saved state pointing at disk paths while embedded files are already gone.
            try
            {
                // Embedded sources are still in the workbook at this point, so on a failed or
                // throwing flush pack mode is turned off again and the method returns with the
                // workbook's documents still readable from there.
                if (!CysaFenCellLinkService.Instance.Flush(workbook))
                {
                    CysaFenCellLinkService.Instance.SetDocumentPackMode(workbook, enabled: false, null);
                    error = "Could not write CysaFen state before removing embedded documents.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                CysaFenCellLinkService.Instance.SetDocumentPackMode(workbook, enabled: false, null);
                error = "Could not write CysaFen state before removing embedded documents: " + ex.Message;
                return false;
            }

            try
            {
                // On failure the path remap is reversed, pack mode is turned off and state is
                // flushed again on a best-effort basis, so saved state points back at the embedded
                // paths. The store's own message is used when it gave one.
                if (!_embeddedStore.RemoveAllEmbeddedSources(workbook, out var removeError))
                {
                    TryRollbackPackPathRemap(workbook, pathMap);
                    CysaFenCellLinkService.Instance.SetDocumentPackMode(workbook, enabled: false, null);
                    try
                    {
                        CysaFenCellLinkService.Instance.Flush(workbook);
                    }
                    catch
                    {
                        // ignore
                    }

                    error = string.IsNullOrWhiteSpace(removeError)
                        ? "Could not remove embedded documents from the workbook."
                        : removeError;
                    return false;
                }
            }
            catch (Exception ex)
            {
                TryRollbackPackPathRemap(workbook, pathMap);
                CysaFenCellLinkService.Instance.SetDocumentPackMode(workbook, enabled: false, null);
                try
                {
                    CysaFenCellLinkService.Instance.Flush(workbook);
                }
                catch
                {
                    // ignore
                }

                error = "Could not remove embedded documents from the workbook: " + ex.Message;
                return false;
            }

            // Several old paths map to one pack file (original, working and their full-path
            // forms), so values are deduplicated ignoring case; for example four keys for one
            // document yield one path.
            var packViewerPaths = pathMap.Values
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The viewer is rebound only after removal, since its current entries may still refer
            // to embedded or temporary copies rather than the pack files.
            RebindViewerToPackPaths(workbook, viewer, packViewerPaths);

            try
            {
                CysaFenCellLinkService.Instance.RewriteRelativePaths(workbook);
            }
            catch
            {
                // pack paths may still be absolute; acceptable fallback
            }

            // Persisted again so the stored viewer state now describes the documents as loaded
            // from their pack paths; the same fallback to the viewer-only overload applies.
            try
            {
                Globals.ThisAddIn?.PersistViewerStateForWorkbook(viewer, workbook);
            }
            catch
            {
                try
                {
                    Globals.ThisAddIn?.PersistViewerStateForViewer(viewer);
                }
                catch
                {
                    // ignore
                }
            }

            try
            {
                // Embedded sources are already gone here and no rollback is attempted, so failures
                // only return an error telling the user to save manually and check the documents.
                if (!CysaFenCellLinkService.Instance.Flush(workbook))
                {
                    error = "Embedded documents were removed but CysaFen state could not be written. Press Ctrl+S, then verify documents still open.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "Embedded documents were removed but CysaFen state could not be written: " + ex.Message;
                return false;
            }

            // Saves with Excel alerts off; on failure the user is told to press Ctrl+S, with the
            // save error put first when one was given.
            if (!TrySaveWorkbookQuiet(workbook, out var saveError))
            {
                if (string.IsNullOrWhiteSpace(saveError))
                {
                    error = "Document pack is ready in Excel but the file could not be written. Press Ctrl+S to save.";
                }
                else
                {
                    error = saveError + " Press Ctrl+S to save the packed workbook.";
                }

                return false;
            }

            // Key is read again for the log line because it may differ from previousWorkbookKey
            // after the save into the pack folder.
            var packedKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            System.Diagnostics.Debug.WriteLine(
                "CysaFen: Pack complete. Workbook='" + (workbook.Name ?? "?")
                + "', Key=" + (packedKey ?? "(null)")
                + ", Folder=" + (resolvedPackFolder ?? "(null)"));

            return true;
        }

        /// <summary>
        /// Pack-mode import: copy user-picked files into the pack folder and return their final paths.
        /// </summary>
        public List<string> CopyImportPathsIntoPack(Workbook workbook, IEnumerable<string> sourcePaths, out string error)
        {
            // The returned list is never null; on any early exit it is simply shorter, and error
            // tells whether the stop was a failure.
            error = null;
            var copied = new List<string>();
            // When the pack folder cannot be ensured, an empty list is returned with error set by
            // TryEnsurePackFolder.
            if (!TryEnsurePackFolder(workbook, out var packFolder, out error))
            {
                return copied;
            }

            if (sourcePaths == null)
            {
                return copied;
            }

            foreach (var raw in sourcePaths)
            {
                // Blank or missing paths are skipped without setting error, so the result can be
                // shorter than the input without any message.
                if (string.IsNullOrWhiteSpace(raw) || !File.Exists(raw))
                {
                    continue;
                }

                string sourcePath;
                try
                {
                    // If GetFullPath throws on an odd path, the raw string is kept so the file can
                    // still be copied.
                    sourcePath = Path.GetFullPath(raw);
                }
                catch
                {
                    sourcePath = raw;
                }

                // Files already inside the pack folder tree are not copied but returned once as
                // they are, ignoring case. Appending the separator to the prefix keeps a sibling
                // folder from matching: with pack "C:\P", "C:\P\sub\a.pdf" matches but
                // "C:\P2\a.pdf" does not.
                var packDirectory = Path.GetFullPath(packFolder);
                var packPrefix = packDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (sourcePath.StartsWith(packPrefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetDirectoryName(sourcePath), packDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ContainsPath(copied, sourcePath))
                    {
                        copied.Add(sourcePath);
                    }

                    continue;
                }

                // AllocateUniquePath chooses the name in the pack folder, and overwrite false
                // means a file that already exists at that path causes a throw instead of being
                // replaced.
                var destination = EmbeddedSourceStore.AllocateUniquePath(packFolder, Path.GetFileName(sourcePath));
                try
                {
                    File.Copy(sourcePath, destination, overwrite: false);
                    copied.Add(destination);
                }
                catch (Exception ex)
                {
                    // The first copy failure stops the loop; files copied before it stay in the
                    // returned list alongside the error, so callers get a partial result.
                    error = "Failed to copy '" + Path.GetFileName(sourcePath) + "': " + ex.Message;
                    return copied;
                }
            }

            return copied;
        }

        /// <summary>
        /// Undoes a remap by building the inverse map and applying it through RemapDocumentPaths.
        /// Because several old paths share one pack path, only the first old path seen for each
        /// pack path is kept: {"a.pdf"→"P\a.pdf", "C:\x\a.pdf"→"P\a.pdf"} reverses to
        /// {"P\a.pdf"→"a.pdf"}. Pairs with a blank side are skipped.
        /// </summary>
        private static void TryRollbackPackPathRemap(Workbook workbook, IDictionary<string, string> oldToNewPaths)
        {
            // A missing or empty map means nothing was remapped, so there is nothing to undo.
            if (workbook == null || oldToNewPaths == null || oldToNewPaths.Count == 0)
            {
                return;
            }

            var reverse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in oldToNewPaths)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                {
                    continue;
                }

                if (!reverse.ContainsKey(pair.Value))
                {
                    reverse[pair.Value] = pair.Key;
                }
            }

            try
            {
                CysaFenCellLinkService.Instance.RemapDocumentPaths(workbook, reverse);
            }
            catch
            {
                // best-effort; embedded sources are still present
            }
        }

        /// <summary>
        /// Writes every embedded source (and any remaining on-disk source) into <paramref name="packFolder"/>.
        /// </summary>
        private bool TryCopyRemainingSourcesIntoPack(
            Workbook workbook,
            string packFolder,
            IDictionary<string, string> pathMap,
            out string error)
        {
            error = null;

            // Hydrated state may be missing or fail to load; then only the embedded-source pass
            // below runs.
            CysaFenWorkbookState state = null;
            try
            {
                var key = CysaFenCellLinkService.GetWorkbookKey(workbook);
                CysaFenCellLinkService.Instance.TryGetHydratedState(key, out state);
            }
            catch
            {
                // ignore
            }

            if (state?.Documents != null)
            {
                string workbookFullName = null;
                try
                {
                    workbookFullName = workbook.FullName;
                }
                catch
                {
                    // ignore
                }

                // Covers documents that are in saved state but were not already mapped from the
                // viewer, for example ones the viewer never loaded; a match on either path counts
                // as already handled.
                foreach (var docState in state.Documents)
                {
                    if (docState == null || IsMapped(pathMap, docState.OriginalPath) || IsMapped(pathMap, docState.WorkingPath))
                    {
                        continue;
                    }

                    // The path is resolved with the workbook's full name; when that yields
                    // nothing, OriginalPath is used, then WorkingPath.
                    var resolved = DocumentStateMapper.ResolveDocumentPath(docState, workbookFullName);

                    if (string.IsNullOrWhiteSpace(resolved))
                    {
                        resolved = string.IsNullOrWhiteSpace(docState.OriginalPath)
                            ? docState.WorkingPath
                            : docState.OriginalPath;
                    }

                    string destination = null;
                    // A file that exists on disk is used in place when it sits directly in the
                    // pack folder, or copied there under a unique name otherwise. With no file on
                    // disk, the source is extracted from the embedded store by path and
                    // EmbeddedSourceId.
                    if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                    {
                        var directory = Path.GetDirectoryName(Path.GetFullPath(resolved));
                        // packFolder is the caller's normalized full path, so it can be compared
                        // directly with the directory of the full source path; only files directly
                        // in the folder, not in subfolders, are used in place.
                        if (string.Equals(directory, packFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            destination = Path.GetFullPath(resolved);
                        }
                        else
                        {
                            destination = EmbeddedSourceStore.AllocateUniquePath(packFolder, Path.GetFileName(resolved));
                            try
                            {
                                File.Copy(resolved, destination, overwrite: false);
                            }
                            catch (Exception ex)
                            {
                                error = "Failed to copy '" + Path.GetFileName(resolved) + "': " + ex.Message;
                                return false;
                            }
                        }
                    }
                    else
                    {
                        destination = _embeddedStore.TryMaterializeSourceToDirectory(
                            workbook,
                            resolved ?? docState.OriginalPath ?? docState.WorkingPath,
                            packFolder,
                            docState.EmbeddedSourceId);
                    }

                    // Every state document must end up as an existing file in the pack; one that
                    // can neither be found on disk nor extracted aborts the pack before the
                    // workbook is saved into the folder.
                    if (string.IsNullOrWhiteSpace(destination) || !File.Exists(destination))
                    {
                        error = "Could not locate packed source for '"
                            + (Path.GetFileName(resolved) ?? docState.DocumentId ?? "document") + "'.";
                        return false;
                    }

                    // Mapping original, working and resolved paths lets the later remap find the
                    // document under any of the paths stored in state.
                    AddPathMap(pathMap, docState.OriginalPath, destination);
                    AddPathMap(pathMap, docState.WorkingPath, destination);
                    AddPathMap(pathMap, resolved, destination);
                }
            }

            // Final pass over the embedded sources not yet mapped by their OriginalPath. Each is
            // extracted by SourceId, so that every remaining embedded source exists on disk before
            // RemoveAllEmbeddedSources deletes them from the workbook.
            foreach (var embedded in _embeddedStore.ListEmbeddedSources(workbook))
            {
                if (embedded == null || IsMapped(pathMap, embedded.OriginalPath))
                {
                    continue;
                }

                var destination = _embeddedStore.TryMaterializeSourceToDirectory(
                    workbook,
                    embedded.OriginalPath ?? embedded.FileName,
                    packFolder,
                    embedded.SourceId);

                if (string.IsNullOrWhiteSpace(destination) || !File.Exists(destination))
                {
                    error = "Could not extract embedded document '"
                        + (embedded.FileName ?? embedded.SourceId ?? "document") + "'.";
                    return false;
                }

                AddPathMap(pathMap, embedded.OriginalPath, destination);
                // The bare file name is also mapped, so state that refers to the source only by
                // its name is remapped too.
                if (!string.IsNullOrWhiteSpace(embedded.FileName))
                {
                    AddPathMap(pathMap, embedded.FileName, destination);
                }
            }

            return true;
        }

        /// <summary>
        /// Looks up the path both as given and in full-path form, the same two forms AddPathMap
        /// stores. A blank path, or one GetFullPath rejects, counts as not mapped.
        /// </summary>
        private static bool IsMapped(IDictionary<string, string> pathMap, string path)
        {
            if (pathMap == null || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (pathMap.ContainsKey(path))
            {
                return true;
            }

            try
            {
                return pathMap.ContainsKey(Path.GetFullPath(path));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies one viewer document into the pack and outputs the path the document will use
        /// there; destination is null whenever false is returned.
        /// </summary>
        private bool TryCopyDocumentIntoPack(
            Workbook workbook,
            DocumentEntry document,
            string packFolder,
            out string destination,
            out string error)
        {
            destination = null;
            error = null;

            if (document == null)
            {
                error = "Document entry was null.";
                return false;
            }

            // The source may be the original file, the working copy or a temporary extraction of
            // an embedded source; see ResolveReadableSourcePath.
            var sourcePath = ResolveReadableSourcePath(workbook, document);
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                error = "Could not locate source file for '" + (document.DisplayName ?? "document") + "'.";
                return false;
            }

            string fullSource;
            try
            {
                fullSource = Path.GetFullPath(sourcePath);
            }
            catch
            {
                fullSource = sourcePath;
            }

            string fullPack;
            try
            {
                fullPack = Path.GetFullPath(packFolder);
            }
            catch
            {
                fullPack = packFolder;
            }

            // Drag-and-drop often hands us paths already on disk (possibly next to this Excel file).
            // Do not create a second copy beside the original.
            var sourceDirectory = Path.GetDirectoryName(fullSource);
            if (!string.IsNullOrWhiteSpace(sourceDirectory)
                && string.Equals(Path.GetFullPath(sourceDirectory), fullPack, StringComparison.OrdinalIgnoreCase))
            {
                destination = fullSource;
                return true;
            }

            // The name comes from OriginalPath, so a copy extracted to the temp folder still gets
            // the document's original name in the pack; the source's own file name is the
            // fallback.
            var fileName = Path.GetFileName(document.OriginalPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileName(sourcePath);
            }

            destination = EmbeddedSourceStore.AllocateUniquePath(packFolder, fileName);
            try
            {
                var destFull = Path.GetFullPath(destination);
                // If the allocated path is the source file itself, there is nothing to copy and
                // the existing file is used.
                if (string.Equals(fullSource, destFull, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                File.Copy(sourcePath, destination, overwrite: false);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to copy '" + fileName + "': " + ex.Message;
                destination = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the first readable source: OriginalPath if the file exists, then WorkingPath,
        /// then an extraction of the embedded source into a "CysaFen\pack-migrate" folder under the
        /// temp path. The extraction passes no source id, only the path. Returns null when none of
        /// these yields an existing file.
        /// </summary>
        private string ResolveReadableSourcePath(Workbook workbook, DocumentEntry document)
        {
            if (document == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(document.OriginalPath) && File.Exists(document.OriginalPath))
            {
                return document.OriginalPath;
            }

            if (!string.IsNullOrWhiteSpace(document.WorkingPath) && File.Exists(document.WorkingPath))
            {
                return document.WorkingPath;
            }

            var extracted = _embeddedStore.TryMaterializeSourceToDirectory(
                workbook,
                document.OriginalPath ?? document.WorkingPath,
                Path.Combine(Path.GetTempPath(), "CysaFen", "pack-migrate"),
                null);

            if (!string.IsNullOrWhiteSpace(extracted) && File.Exists(extracted))
            {
                return extracted;
            }

            return null;
        }

        /// <summary>
        /// Saves with DisplayAlerts off so Excel does not stop on a prompt, and restores the
        /// previous value in finally whether the save succeeds or throws. If reading Application
        /// fails, application stays null and nothing is restored.
        /// </summary>
        private static bool TrySaveWorkbookQuiet(Workbook workbook, out string error)
        {
            error = null;
            if (workbook == null)
            {
                error = "No workbook to save.";
                return false;
            }

            Microsoft.Office.Interop.Excel.Application application = null;
            // Defaults to true and is overwritten once DisplayAlerts is read; if reading it throws
            // after Application was obtained, true is what gets restored.
            var displayAlertsBefore = true;
            try
            {
                application = workbook.Application;
                displayAlertsBefore = application.DisplayAlerts;
                application.DisplayAlerts = false;
            }
            catch
            {
                // ignore
            }

            try
            {
                workbook.Save();
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not save the packed workbook: " + ex.Message;
                return false;
            }
            finally
            {
                if (application != null)
                {
                    try
                    {
                        application.DisplayAlerts = displayAlertsBefore;
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// When the workbook already lives in the pack folder, it is saved only if it has unsaved
        /// changes. Otherwise it is saved under its own name into the folder. A name without a
        /// known Excel extension gets ".xlsx", so a never-saved "Book1" becomes "Book1.xlsx".
        /// </summary>
        private static bool TrySaveWorkbookIntoFolder(Workbook workbook, string packFolder, out string error)
        {
            error = null;
            try
            {
                var existingDir = TryGetWorkbookDirectory(workbook);
                var normalizedPack = Path.GetFullPath(packFolder);
                if (!string.IsNullOrWhiteSpace(existingDir)
                    && string.Equals(Path.GetFullPath(existingDir), normalizedPack, StringComparison.OrdinalIgnoreCase))
                {
                    if (!workbook.Saved)
                    {
                        workbook.Save();
                    }

                    return true;
                }

                var name = workbook.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = "Workbook.xlsx";
                }

                if (!name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".xlsb", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                {
                    name += ".xlsx";
                }

                // Alerts are switched off around SaveAs so no Excel dialog interrupts packing; the
                // previous setting is restored in finally even when SaveAs throws, and that
                // exception is then reported by the outer catch.
                var destination = Path.Combine(packFolder, name);

                var application = workbook.Application;
                var displayAlertsBefore = true;
                try
                {
                    displayAlertsBefore = application.DisplayAlerts;
                    application.DisplayAlerts = false;
                }
                catch
                {
                    // ignore
                }

                try
                {
                    workbook.SaveAs(destination);
                }
                finally
                {
                    try
                    {
                        application.DisplayAlerts = displayAlertsBefore;
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Could not save workbook into the pack folder: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reloads the viewer after packing. Without hydrated state it loads the pack paths, but
        /// only into an empty viewer. With state, ApplyPersistedState is tried first; if that
        /// throws, existing state paths (original before working) are loaded, or the pack paths
        /// when none exist, and the state is then applied through DocumentStateMapper.
        /// </summary>
        private static void RebindViewerToPackPaths(Workbook workbook, ImageViewerControl viewer, IList<string> packPaths)
        {
            if (viewer == null)
            {
                return;
            }

            CysaFenWorkbookState state = null;
            try
            {
                var key = CysaFenCellLinkService.GetWorkbookKey(workbook);
                CysaFenCellLinkService.Instance.TryGetHydratedState(key, out state);
            }
            catch
            {
                // ignore
            }

            if (state == null)
            {
                if ((viewer.DocumentManager?.Count ?? 0) == 0 && packPaths != null && packPaths.Count > 0)
                {
                    viewer.LoadDocuments(packPaths);
                }

                return;
            }

            try
            {
                viewer.ApplyPersistedState(state, workbook);
                return;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CysaFen: ApplyPersistedState during pack rebind failed: " + ex.Message);
            }

            var loadPaths = new List<string>();
            if (state.Documents != null)
            {
                // For each state document the original path is used if the file exists, else the
                // working path. Duplicates are dropped ignoring case, and entries with neither
                // file present are skipped.
                foreach (var doc in state.Documents)
                {
                    if (doc == null)
                    {
                        continue;
                    }

                    string path = null;
                    if (!string.IsNullOrWhiteSpace(doc.OriginalPath) && File.Exists(doc.OriginalPath))
                    {
                        path = doc.OriginalPath;
                    }
                    else if (!string.IsNullOrWhiteSpace(doc.WorkingPath) && File.Exists(doc.WorkingPath))
                    {
                        path = doc.WorkingPath;
                    }

                    if (!string.IsNullOrWhiteSpace(path)
                        && !loadPaths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        loadPaths.Add(path);
                    }
                }
            }

            // The pack paths are used only when no state path exists on disk, so state paths take
            // priority.
            if (loadPaths.Count == 0 && packPaths != null)
            {
                foreach (var path in packPaths)
                {
                    if (!string.IsNullOrWhiteSpace(path)
                        && File.Exists(path)
                        && !loadPaths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        loadPaths.Add(path);
                    }
                }
            }

            if (loadPaths.Count == 0)
            {
                return;
            }

            try
            {
                // The viewer is cleared before loading so entries tied to old or embedded paths do
                // not remain next to the reloaded ones.
                viewer.ClearDocuments();
                viewer.LoadDocuments(loadPaths);
                string workbookName = null;
                try
                {
                    workbookName = workbook?.FullName;
                }
                catch
                {
                    // ignore
                }

                // Layout and other saved details from state are applied to the freshly loaded
                // documents; any failure in this block is only logged.
                new DocumentStateMapper().Apply(state, viewer.DocumentManager, workbookName);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CysaFen: direct state load after pack save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lazily yields the manager's documents by index and skips null entries; Count is read on
        /// each iteration.
        /// </summary>
        private static IEnumerable<DocumentEntry> EnumerateDocuments(DocumentManager manager)
        {
            if (manager == null)
            {
                yield break;
            }

            for (var i = 0; i < manager.Count; i++)
            {
                var document = manager.GetDocument(i);
                if (document != null)
                {
                    yield return document;
                }
            }
        }

        /// <summary>
        /// Stores the mapping under the old path as given and under its full-path form, with later
        /// calls overwriting earlier ones for the same key. A relative old path is resolved against
        /// the process's current directory; blank inputs add nothing.
        /// </summary>
        private static void AddPathMap(IDictionary<string, string> map, string oldPath, string newPath)
        {
            if (map == null || string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            {
                return;
            }

            map[oldPath] = newPath;

            try
            {
                map[Path.GetFullPath(oldPath)] = newPath;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// The pack folder recorded in hydrated state wins over the workbook's own directory; any
        /// exception from the link service falls through to the directory, which is null for a
        /// workbook that was never saved.
        /// </summary>
        private static string TryResolvePackFolder(Workbook workbook)
        {
            if (workbook == null)
            {
                return null;
            }

            try
            {
                var workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
                if (CysaFenCellLinkService.Instance.TryGetHydratedState(workbookKey, out var state)
                    && state != null
                    && !string.IsNullOrWhiteSpace(state.DocumentPackFolder))
                {
                    return state.DocumentPackFolder;
                }
            }
            catch (Exception)
            {
                // ignore
            }

            return TryGetWorkbookDirectory(workbook);
        }

        /// <summary>
        /// Example: "Q3 Report.xlsx" becomes "Q3 Report". Invalid file-name characters are replaced
        /// with '_' and trailing dots and spaces are trimmed, because Windows rejects folder names
        /// that end in them. Falls back to "CysaFen Documents" whenever nothing usable remains.
        /// </summary>
        private static string SuggestPackFolderName(Workbook workbook)
        {
            string baseName = null;
            try
            {
                baseName = workbook?.Name;
            }
            catch
            {
                // ignore
            }

            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "CysaFen Documents";
            }

            try
            {
                // Only the last extension is removed, so "a.b.xlsx" becomes "a.b".
                baseName = Path.GetFileNameWithoutExtension(baseName);
            }
            catch
            {
                // keep raw string
            }

            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "CysaFen Documents";
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '_');
            }

            baseName = baseName.Trim().TrimEnd('.', ' ');
            if (!string.IsNullOrWhiteSpace(baseName))
            {
                return baseName;
            }

            return "CysaFen Documents";
        }

        /// <summary>
        /// Returns null for a workbook that was never saved, whose FullName is a bare name with no
        /// directory separator such as "Book1"; otherwise returns the folder containing the
        /// workbook file. Any COM or path exception also yields null.
        /// </summary>
        private static string TryGetWorkbookDirectory(Workbook workbook)
        {
            if (workbook == null)
            {
                return null;
            }

            try
            {
                var full = workbook.FullName;
                if (string.IsNullOrWhiteSpace(full) || (full.IndexOf(Path.DirectorySeparatorChar) < 0 && full.IndexOf(Path.AltDirectorySeparatorChar) < 0))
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
        /// Case-insensitive containment check used to keep the import result free of duplicate
        /// paths.
        /// </summary>
        private static bool ContainsPath(IList<string> paths, string path)
        {
            if (paths == null || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            return paths.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
