/*
 * Keeps copies of source files inside an Excel workbook and writes them back to disk when their
 * recorded paths are gone. EmbedSources stores each file twice over: as one row on a very hidden
 * metadata sheet (id, name, full path, UTC time, SHA-256), and as base64 chunks keyed by the same
 * id on a very hidden payload sheet. The lookup methods read the metadata rows and rebuild
 * payloads into per-source directories from EmbeddedSourceLayout. The removal methods delete rows
 * bottom-up. Sheets and ranges are released in finally blocks, and most errors become empty, null
 * or unchanged results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Stores source files inside hidden workbook worksheets so that they can be
    /// restored after the original file paths move. Metadata lives on
    /// _embedded_sources; binary payload is chunked on _embedded_payloads.
    /// </summary>
    public sealed class EmbeddedSourceStore
    {
        /// <summary>
        /// Public row shape returned by ListEmbeddedSources. The three values are the text of the
        /// metadata sheet's first three columns. Any of them can be empty, except that a listed row
        /// has an id or an original path.
        /// </summary>
        public sealed class EmbeddedSourceListItem
        {
            public string SourceId { get; set; }
            public string FileName { get; set; }
            public string OriginalPath { get; set; }
        }

        /// <summary>
        /// Lookup record built by ResolveLoadPathsFromEmbeddedMetadata. Unlike the list item,
        /// OriginalPath here holds the path after Path.GetFullPath, or the raw cell text when that
        /// throws.
        /// </summary>
        private sealed class EmbeddedSourceEntry
        {
            public string SourceId { get; set; }
            public string FileName { get; set; }
            public string OriginalPath { get; set; }
        }

        /// <summary>
        /// One base64 cell read back from the payload sheet. Index is the parsed chunk_index, used
        /// to put chunks back in order before decoding.
        /// </summary>
        private sealed class PayloadChunk
        {
            public int Index { get; set; }
            public string Data { get; set; }
        }

        /// <summary>
        /// Column layout on this sheet: 1 source_id, 2 file_name, 3 original_path, 4 imported_utc,
        /// 5 sha256. Row 1 holds headers and data starts at row 2.
        /// </summary>
        private const string SheetName = "_embedded_sources";
        /// <summary>
        /// Column layout: 1 source_id, 2 chunk_index, 3 chunk_data, with one row per chunk. A
        /// file's chunks need not be adjacent, because readers scan every row for the id.
        /// </summary>
        private const string PayloadSheetName = "_embedded_payloads";
        /// <summary>
        /// Per-instance map from source id to the last copy written for it through
        /// ResolvePreferredPathFromEntry. An entry is reused only while its file still exists, and
        /// RemoveAllEmbeddedSources clears the map.
        /// </summary>
        private readonly Dictionary<string, string> _materializedPathCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each copy written for loading, with the original path the workbook records for it.
        private static readonly ConcurrentDictionary<string, string> RecordedOriginalPaths =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Largest base64 text per payload cell. SavePayload reads 30000 / 4 * 3 = 22500 bytes per
        /// chunk, and 22500 bytes encode to exactly 30000 base64 characters, under Excel's
        /// 32,767-character cell limit.
        /// </summary>
        private const int MaxPayloadChunkLength = 30000;

        /// <summary>
        /// Appends one metadata row and a set of payload chunks for each input file. Blank, missing
        /// and already recorded paths are skipped. A path given twice is embedded once, because the
        /// second check sees the row just written. All exceptions are swallowed, so rows written
        /// before a failure stay in the workbook.
        /// </summary>
        public void EmbedSources(Microsoft.Office.Interop.Excel.Workbook workbook, IEnumerable<string> sourcePaths)
        {
            if (workbook == null || sourcePaths == null)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                // Creates the very hidden metadata sheet on first use. The headers are rewritten
                // on every call, and their text never changes.
                sheet = GetOrCreateSheet(workbook);
                EnsureHeaders(sheet);
                // The first free row is read once; later rows come from incrementing it, so the
                // used range is not rescanned per file.
                var row = NextRow(sheet);

                foreach (var path in sourcePaths)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    string fullPath;
                    try
                    {
                        // Normalized so that the duplicate check and later lookups compare
                        // absolute paths. When GetFullPath throws, the raw text is kept and
                        // usually fails File.Exists below.
                        fullPath = Path.GetFullPath(path);
                    }
                    catch
                    {
                        fullPath = path;
                    }

                    if (!File.Exists(fullPath))
                    {
                        continue;
                    }

                    // Matches on column 3 only, case-insensitive, against the stored text as
                    // written.
                    if (HasExistingSourcePath(sheet, fullPath))
                    {
                        continue;
                    }

                    // A 32-character hex GUID without dashes ties the metadata row to its payload
                    // chunks.
                    var sourceId = Guid.NewGuid().ToString("N");
                    // Stored in column 5; nothing in this class reads it back. An unreadable file
                    // gives an empty string and is still embedded.
                    var sha256 = ComputeFileSha256(fullPath);
                    var fileName = Path.GetFileName(fullPath) ?? fullPath;
                    try { _ = new FileInfo(fullPath).Length; } catch { /* ignore */ }

                    // Metadata is written before the payload. SavePayload swallows its own errors,
                    // so a row can end up with no chunks, and materializing that row then returns
                    // null.
                    WriteMetadata(sheet, row, sourceId, fileName, fullPath, sha256);
                    SavePayload(workbook, sourceId, fullPath);
                    row++;
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
            finally
            {
                if (sheet != null)
                {
                    // Only the sheet this method obtained is released; the workbook stays with the
                    // caller.
                    try { Marshal.ReleaseComObject(sheet); } catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Removes embedded source rows (and their payload chunks) whose
        /// <c>source_id</c> is in <paramref name="sourceIds"/>.
        /// </summary>
        public void RemoveEmbeddedSources(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            IReadOnlyCollection<string> sourceIds)
        {
            if (workbook == null || sourceIds == null || sourceIds.Count == 0)
            {
                return;
            }

            // Blank ids are dropped and matching ignores case, so "ABC" and "abc" select the same
            // row. Duplicate ids in the input collapse into one.
            var idSet = new HashSet<string>(
                sourceIds.Where(id => !string.IsNullOrWhiteSpace(id)),
                StringComparer.OrdinalIgnoreCase);
            if (idSet.Count == 0)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Worksheet metaSheet = null;
            Microsoft.Office.Interop.Excel.Worksheet payloadSheet = null;
            try
            {
                // Lookup only. Unlike GetOrCreateSheet this never adds a sheet, so a workbook with
                // no embedded data is left untouched.
                metaSheet = TryGetWorksheetByName(workbook, SheetName);
                if (metaSheet == null)
                {
                    return;
                }
                // The payload sheet may be absent; then only metadata rows are removed.
                payloadSheet = TryGetWorksheetByName(workbook, PayloadSheetName);

                // NextRow returns one past the last used row, so this is the last used row, never
                // below 2. On a header-only sheet row 2 is read, found blank and skipped.
                var lastRow = Math.Max(2, NextRow(metaSheet) - 1);

                // Pass 1: collect the rows (by source_id) that must go, then
                // delete from bottom up so the indices we recorded do not
                // shift while we mutate.
                var rowsToDelete = new List<int>();
                for (int r = 2; r <= lastRow; r++)
                {
                    var candidateId = GetCellStringValue(metaSheet, r, 1);
                    if (string.IsNullOrWhiteSpace(candidateId))
                    {
                        continue;
                    }
                    // The stored id is trimmed before lookup but the ids in the set are not. An
                    // input id with surrounding spaces therefore matches no row.
                    if (idSet.Contains(candidateId.Trim()))
                    {
                        rowsToDelete.Add(r);
                    }
                }

                for (int i = rowsToDelete.Count - 1; i >= 0; i--)
                {
                    var rowIdx = rowsToDelete[i];
                    // The id is read again from the row rather than taken from the set, so payload
                    // deletion uses the stored text; DeleteExistingPayloadRows compares it
                    // ignoring case.
                    var sourceId = GetCellStringValue(metaSheet, rowIdx, 1);

                    if (payloadSheet != null && !string.IsNullOrWhiteSpace(sourceId))
                    {
                        DeleteExistingPayloadRows(payloadSheet, sourceId);
                    }

                    DeleteWorksheetRow(metaSheet, rowIdx);
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
            finally
            {
                if (payloadSheet != null)
                {
                    try { Marshal.ReleaseComObject(payloadSheet); } catch { /* ignore */ }
                }
                if (metaSheet != null)
                {
                    try { Marshal.ReleaseComObject(metaSheet); } catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Deletes every embedded source metadata row and payload chunk, the
        /// materialized copies of each source, and both embedded source sheets.
        /// </summary>
        /// <param name="error">When the return is <see langword="false"/>, a short reason for logging.</param>
        /// <returns><see langword="true"/> when the embedded sheets are gone; <see langword="false"/> on Excel/IO errors.</returns>
        public bool RemoveAllEmbeddedSources(Microsoft.Office.Interop.Excel.Workbook workbook, out string error)
        {
            error = null;
            if (workbook == null)
            {
                error = "Workbook was null.";
                return false;
            }

            Microsoft.Office.Interop.Excel.Worksheet metaSheet = null;
            Microsoft.Office.Interop.Excel.Worksheet payloadSheet = null;
            try
            {
                metaSheet = TryGetWorksheetByName(workbook, SheetName);
                // With no metadata sheet there are no ids to walk, so per-source directories are
                // left alone. Only a payload sheet without its metadata sheet is removed, and
                // success is reported without rechecking.
                if (metaSheet == null)
                {
                    TryDeleteWorksheetByName(workbook, PayloadSheetName);
                    _materializedPathCache.Clear();
                    return true;
                }

                payloadSheet = TryGetWorksheetByName(workbook, PayloadSheetName);
                // Same last-row bound as RemoveEmbeddedSources. Walking from the bottom keeps each
                // remaining row number valid after DeleteWorksheetRow shifts the rows below it up.
                var lastRow = Math.Max(2, NextRow(metaSheet) - 1);
                for (int r = lastRow; r >= 2; r--)
                {
                    // A blank id still leads to the directory and row deletion.
                    // TryDeleteMaterializedDirectory does nothing when
                    // EmbeddedSourceLayout.TryGetDirectory returns false for the id.
                    var id = GetCellStringValue(metaSheet, r, 1);
                    if (payloadSheet != null && !string.IsNullOrWhiteSpace(id))
                    {
                        DeleteExistingPayloadRows(payloadSheet, id);
                    }

                    // Deletes the copies written for this id by earlier materialization, never the
                    // file at the original path.
                    TryDeleteMaterializedDirectory(id);
                    DeleteWorksheetRow(metaSheet, r);
                }

                // The payload sheet goes first. Each delete suppresses Excel's confirmation prompt
                // and swallows its own errors, so the result is decided by the check below.
                TryDeleteWorksheetByName(workbook, PayloadSheetName);
                TryDeleteWorksheetByName(workbook, SheetName);
                // Cached paths pointed into the per-source directories removed above.
                _materializedPathCache.Clear();
                // TryDeleteWorksheetByName reports nothing, so success is confirmed by looking
                // both sheets up again.
                if (TryGetWorksheetByName(workbook, SheetName) != null
                    || TryGetWorksheetByName(workbook, PayloadSheetName) != null)
                {
                    error = "Embedded source sheets could not be fully deleted.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any Excel or IO exception ends the walk. Rows already deleted stay deleted, and
                // the message goes to the caller.
                error = ex.Message;
                return false;
            }
            finally
            {
                if (payloadSheet != null)
                {
                    try { Marshal.ReleaseComObject(payloadSheet); } catch { /* ignore */ }
                }
                if (metaSheet != null)
                {
                    try { Marshal.ReleaseComObject(metaSheet); } catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Enumerates every embedded source recorded on the _embedded_sources worksheet.
        /// </summary>
        /// <param name="workbook">Current Excel workbook.</param>
        /// <returns>Ordered list of metadata rows; empty when the sheet is missing.</returns>
        public List<EmbeddedSourceListItem> ListEmbeddedSources(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            var result = new List<EmbeddedSourceListItem>();
            if (workbook == null)
            {
                return result;
            }
            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                // Read-only lookup: a workbook with no metadata sheet yields an empty list and
                // gets no new sheet.
                sheet = TryGetWorksheetByName(workbook, SheetName);
                if (sheet == null)
                {
                    return result;
                }
                // Unlike the removal methods there is no lower bound of 2 here. On a header-only
                // sheet lastRow is 1 and the loop runs zero times.
                var lastRow = NextRow(sheet) - 1;
                for (int r = 2; r <= lastRow; r++)
                {
                    var id = GetCellStringValue(sheet, r, 1);
                    var fileName = GetCellStringValue(sheet, r, 2);
                    var orig = GetCellStringValue(sheet, r, 3);
                    // A row is listed when it has an id or an original path; its file name may be
                    // blank.
                    if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(orig))
                    {
                        continue;
                    }
                    result.Add(new EmbeddedSourceListItem
                    {
                        SourceId = id,
                        FileName = fileName,
                        OriginalPath = orig
                    });
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
            finally
            {
                if (sheet != null)
                {
                    try { Marshal.ReleaseComObject(sheet); } catch { /* ignore */ }
                }
            }
            // After an error partway through, the rows read so far are returned.
            return result;
        }

        /// <summary>
        /// Copies one embedded source to the given directory, preserving the original file name. Use
        /// <paramref name="sourceIdHint"/> to avoid duplicate original-path rows
        /// or duplicate file names from choosing the wrong
        /// payload. Returns the new full path, or <see langword="null"/> if there is no matching row, on I/O error, or
        /// embedding is missing.
        /// </summary>
        public string TryMaterializeSourceToDirectory(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            string originalPathHint,
            string destinationDirectory,
            string sourceIdHint = null)
        {
            // Precondition checks. The destination directory is created up front, so it exists
            // even when no row matches.
            if (workbook == null || string.IsNullOrWhiteSpace(destinationDirectory))
            {
                return null;
            }
            try
            {
                Directory.CreateDirectory(destinationDirectory);
            }
            catch
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                sheet = TryGetWorksheetByName(workbook, SheetName);
                if (sheet == null)
                {
                    return null;
                }

                string fullHint = null;
                if (!string.IsNullOrWhiteSpace(originalPathHint))
                {
                    try
                    {
                        // The path hint is made absolute so it can be compared with stored paths,
                        // which go through GetFullPath the same way below.
                        fullHint = Path.GetFullPath(originalPathHint);
                    }
                    catch
                    {
                        fullHint = originalPathHint;
                    }
                }

                // The name is taken from the raw hint. A hint such as old\report.xlsx therefore
                // still yields report.xlsx even when GetFullPath failed.
                var baseName = string.IsNullOrWhiteSpace(originalPathHint)
                    ? null
                    : Path.GetFileName(originalPathHint);
                var hasSourceId = !string.IsNullOrWhiteSpace(sourceIdHint);
                var hasPath = !string.IsNullOrWhiteSpace(fullHint);
                var hasName = !string.IsNullOrWhiteSpace(baseName);
                // hasAnyKey is false only when no hint of any kind was given, and only that case
                // takes the first writable row.
                var hasAnyKey = hasSourceId || hasPath || hasName;

                var lastRow = NextRow(sheet) - 1;

                // 1) Exact source GUID: unique across row copies.
                if (hasSourceId)
                {
                    // Every row carrying this id is tried in order. When writing one fails, the
                    // scan goes on, so a later row with the same id can still succeed.
                    for (int r = 2; r <= lastRow; r++)
                    {
                        var id = GetCellStringValue(sheet, r, 1);
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            continue;
                        }
                        if (!string.Equals(id, sourceIdHint, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        var materializedPath = TryWriteMaterializedRow(
                            workbook, destinationDirectory, id, GetCellStringValue(sheet, r, 2),
                            GetCellStringValue(sheet, r, 3));
                        if (!string.IsNullOrWhiteSpace(materializedPath))
                        {
                            return materializedPath;
                        }
                    }
                }

                // 2) Exact original path wins. Otherwise remember rows with the same
                // file name; exactly one such row is used below. Without any hint,
                // the first row that can be written is used.
                int? bestRow = null;
                // If the id hint matched nothing, the path and name hints still apply. With only
                // an id hint, hasPath and hasName are false but hasAnyKey is true, so the method
                // ends with null.
                bool multipleSameName = false;
                for (int r = 2; r <= lastRow; r++)
                {
                    var sid = GetCellStringValue(sheet, r, 1);
                    var embName = GetCellStringValue(sheet, r, 2);
                    var embOrig = GetCellStringValue(sheet, r, 3);
                    // Rows without an id cannot reach a payload and are ignored for every kind of
                    // match.
                    if (string.IsNullOrWhiteSpace(sid))
                    {
                        continue;
                    }
                    // The stored path is normalized the same way as the hint, so relative stored
                    // text is resolved against the current directory before comparing.
                    if (hasPath && !string.IsNullOrWhiteSpace(embOrig))
                    {
                        string full;
                        try
                        {
                            full = Path.GetFullPath(embOrig);
                        }
                        catch
                        {
                            full = embOrig;
                        }
                        if (string.Equals(full, fullHint, StringComparison.OrdinalIgnoreCase))
                        {
                            var materializedPath = TryWriteMaterializedRow(workbook, destinationDirectory, sid, embName, embOrig);
                            if (!string.IsNullOrWhiteSpace(materializedPath))
                            {
                                return materializedPath;
                            }
                            // A path match that cannot be written is skipped without counting
                            // toward the same-name candidates.
                            continue;
                        }
                    }

                    if (hasName)
                    {
                        // The stored name falls back to the name inside the stored path when
                        // column 2 is blank.
                        var sameName = string.Equals(
                            string.IsNullOrWhiteSpace(embName) ? Path.GetFileName(embOrig) : embName,
                            baseName,
                            StringComparison.OrdinalIgnoreCase);
                        if (sameName)
                        {
                            // Only the first same-name row is kept, and any second one marks the
                            // name ambiguous. Example: hint C:\old\a.txt with rows for D:\x\a.txt
                            // and E:\y\a.txt gives no path match and two name matches, so nothing
                            // is returned.
                            if (bestRow.HasValue)
                            {
                                multipleSameName = true;
                            }
                            else
                            {
                                bestRow = r;
                            }
                        }
                    }

                    // With no hints, rows are tried from the top and the first one that writes is
                    // returned.
                    if (!hasAnyKey)
                    {
                        var outNoKey = TryWriteMaterializedRow(workbook, destinationDirectory, sid, embName, embOrig);
                        if (!string.IsNullOrWhiteSpace(outNoKey))
                        {
                            return outNoKey;
                        }
                    }
                }

                // A unique name match is used only after the whole sheet has been scanned, so an
                // exact path match anywhere takes precedence over it.
                if (hasName && !multipleSameName && bestRow.HasValue)
                {
                    var r = bestRow.Value;
                    // Its result, null included, is returned directly; no other row is tried.
                    return TryWriteMaterializedRow(
                        workbook, destinationDirectory, GetCellStringValue(sheet, r, 1),
                        GetCellStringValue(sheet, r, 2), GetCellStringValue(sheet, r, 3));
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
            finally
            {
                if (sheet != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(sheet);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }

            // Reached when nothing matched or when an exception was swallowed.
            return null;
        }

        /// <summary>
        /// Writes one row's payload into destinationDirectory under its stored file name, or the
        /// name from its stored path. The payload is first decoded into its per-source directory by
        /// TryMaterializePayloadToTempFile and then copied, so two copies exist afterwards. Returns
        /// null when the id is blank or no payload exists; File.Copy exceptions reach the caller's
        /// handler.
        /// </summary>
        private string TryWriteMaterializedRow(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            string destinationDirectory,
            string sourceId,
            string fileName,
            string originalPath)
        {
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return null;
            }
            var outputName = MakeSafeFileName(
                string.IsNullOrWhiteSpace(fileName)
                    ? Path.GetFileName(originalPath)
                    : fileName);
            if (string.IsNullOrWhiteSpace(outputName))
            {
                outputName = sourceId + ".bin";
            }
            // The destination name is chosen before the payload is written. The per-source copy
            // keeps outputName even when dest received a numbered suffix.
            var dest = AllocateUniquePath(destinationDirectory, outputName);
            var payloadPath = TryMaterializePayloadToTempFile(workbook, sourceId, outputName);
            if (string.IsNullOrWhiteSpace(payloadPath) || !File.Exists(payloadPath))
            {
                return null;
            }
            // overwrite is false. AllocateUniquePath chose a name that was free when checked; if a
            // file appears there in between, Copy throws.
            File.Copy(payloadPath, dest, false);
            return dest;
        }

        /// <summary>
        /// Returns a path in directory that did not exist when checked. Example: with report.xlsx
        /// present, report (2).xlsx is tried, then report (3).xlsx, up to report (9999).xlsx; after
        /// that a GUID-named file with the same extension is used.
        /// </summary>
        internal static string AllocateUniquePath(string directory, string fileName)
        {
            var safe = MakeSafeFileName(fileName);
            if (string.IsNullOrWhiteSpace(safe))
            {
                safe = "document.bin";
            }
            var candidate = Path.Combine(directory, safe);
            if (!File.Exists(candidate))
            {
                return candidate;
            }
            var baseName = Path.GetFileNameWithoutExtension(safe);
            var ext = Path.GetExtension(safe);
            for (int i = 2; i < 10000; i++)
            {
                candidate = Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", baseName, i, ext));
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return Path.Combine(directory, Guid.NewGuid().ToString("N") + ext);
        }

        /// <summary>
        /// Deletes the named sheet if present, with Excel's delete confirmation suppressed
        /// meanwhile. DisplayAlerts is restored in finally, but only when its earlier value was
        /// read. Every error is swallowed, so callers look the sheet up again to learn the outcome.
        /// </summary>
        private static void TryDeleteWorksheetByName(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            string name)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            bool? previousDisplayAlerts = null;
            try
            {
                sheet = TryGetWorksheetByName(workbook, name);
                if (sheet == null)
                {
                    return;
                }

                try
                {
                    excelApp = workbook.Application;
                    previousDisplayAlerts = excelApp.DisplayAlerts;
                    // Worksheet.Delete asks the user to confirm while alerts are on; turning them
                    // off lets it run without a dialog.
                    excelApp.DisplayAlerts = false;
                }
                catch
                {
                    /* ignore */
                }

                try
                {
                    // The sheet is made visible before deleting. If that fails, Delete is still
                    // attempted.
                    sheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;
                }
                catch
                {
                    /* ignore */
                }

                sheet.Delete();
            }
            catch (Exception)
            {
                /* ignore */
            }
            finally
            {
                if (previousDisplayAlerts.HasValue && excelApp != null)
                {
                    try
                    {
                        excelApp.DisplayAlerts = previousDisplayAlerts.Value;
                    }
                    catch
                    {
                        /* ignore */
                    }
                }

                if (sheet != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(sheet);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive name lookup over the worksheets, returning the first match or null.
        /// Only the returned sheet is handed to the caller for release.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet TryGetWorksheetByName(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            string name)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in workbook.Worksheets)
            {
                if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return sheet;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes an entire row and shifts the rows below it up by one, which is why callers walk
        /// rows from the bottom. Failures are logged as warnings, not thrown, so the caller
        /// continues with the next row.
        /// </summary>
        private static void DeleteWorksheetRow(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            int row)
        {
            if (sheet == null || row < 1)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Range rowRange = null;
            try
            {
                rowRange = sheet.Rows[row] as Microsoft.Office.Interop.Excel.Range;
                rowRange?.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogWarning(
                    "EmbeddedSourceStore.RemoveEmbeddedSources",
                    "Could not delete worksheet row " + row + ": " + ex.Message);
            }
            finally
            {
                if (rowRange != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(rowRange);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        /// <summary>
        /// Recursively removes the per-source directory that TryMaterializePayloadToTempFile writes
        /// into. Does nothing when EmbeddedSourceLayout gives no directory for the id, and ignores
        /// IO errors.
        /// </summary>
        private static void TryDeleteMaterializedDirectory(string sourceId)
        {
            if (!EmbeddedSourceLayout.TryGetDirectory(sourceId, out var sourceDir))
            {
                return;
            }
            try
            {
                if (Directory.Exists(sourceDir))
                {
                    Directory.Delete(sourceDir, true);
                }
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Resolves each load target to an existing file when the embedded store can supply a local
        /// copy. Otherwise the requested path is kept; a path already in the result is not added twice.
        /// </summary>
        public List<string> ResolveLoadPathsFromEmbeddedMetadata(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            IEnumerable<string> requestedPaths)
        {
            var result = new List<string>();
            if (requestedPaths == null)
            {
                return result;
            }

            // Requested paths are made absolute so they match the absolute keys built from the
            // sheet. Blanks are dropped here; duplicates are removed only at the end.
            var requested = new List<string>();
            foreach (var path in requestedPaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                try
                {
                    requested.Add(Path.GetFullPath(path));
                }
                catch
                {
                    requested.Add(path);
                }
            }

            // Without a workbook the normalized list is returned as it is, duplicates included.
            if (workbook == null || requested.Count == 0)
            {
                return requested;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                // Unlike the other readers, this creates the hidden metadata sheet when it is
                // missing, without headers. An empty sheet yields no entries, and every request
                // then resolves to itself.
                sheet = GetOrCreateSheet(workbook);
                var pathToEntry =
                    new Dictionary<string, EmbeddedSourceEntry>(StringComparer.OrdinalIgnoreCase);
                var nameToEntry =
                    new Dictionary<string, EmbeddedSourceEntry>(StringComparer.OrdinalIgnoreCase);

                var lastRow = NextRow(sheet) - 1;
                for (int r = 2; r <= lastRow; r++)
                {
                    var sourceId = GetCellStringValue(sheet, r, 1);
                    var fileName = GetCellStringValue(sheet, r, 2);
                    var orig = GetCellStringValue(sheet, r, 3);
                    // Rows without an original path are not indexed at all, even when they carry
                    // an id and a name.
                    if (string.IsNullOrWhiteSpace(orig))
                    {
                        continue;
                    }

                    string full;
                    try
                    {
                        full = Path.GetFullPath(orig);
                    }
                    catch
                    {
                        full = orig;
                    }

                    var entry = new EmbeddedSourceEntry
                    {
                        SourceId = sourceId,
                        FileName = fileName,
                        OriginalPath = full
                    };
                    // The first row for a path or a name wins and later duplicates are ignored, so
                    // row order decides between copies.
                    if (!pathToEntry.ContainsKey(full))
                    {
                        pathToEntry[full] = entry;
                    }

                    // Name index key: column 2, or the name part of the stored path when column 2
                    // is blank.
                    var normalizedName = string.IsNullOrWhiteSpace(fileName)
                        ? Path.GetFileName(full) ?? string.Empty
                        : fileName;
                    if (!string.IsNullOrWhiteSpace(normalizedName)
                        && !nameToEntry.ContainsKey(normalizedName))
                    {
                        nameToEntry[normalizedName] = entry;
                    }
                }

                foreach (var req in requested)
                {
                    EmbeddedSourceEntry entry = null;
                    // An exact path match is preferred, and the name index is used only when no
                    // row has this path. Example: C:\new\a.txt with a row for D:\old\a.txt
                    // resolves through the name a.txt.
                    if (pathToEntry.TryGetValue(req, out var byPath))
                    {
                        entry = byPath;
                    }
                    else
                    {
                        var name = Path.GetFileName(req) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(name)
                            && nameToEntry.TryGetValue(name, out var byName))
                        {
                            entry = byName;
                        }
                    }

                    var resolved = req;
                    if (entry != null)
                    {
                        // Can yield the original path, a cached or newly written copy, or the
                        // stored path when no copy could be written.
                        resolved = ResolvePreferredPathFromEntry(workbook, entry);
                    }

                    // Two requests that resolve to the same path, ignoring case, produce one entry
                    // in the position of the first.
                    if (!ContainsPath(result, resolved))
                    {
                        result.Add(resolved);
                    }
                }
            }
            catch
            {
                // On any error the normalized request list is returned unchanged and partial
                // results are discarded.
                return requested;
            }
            finally
            {
                if (sheet != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(sheet);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The original path recorded for an embedded copy written for loading, so the loaded copy
        /// is known under it; any other path is returned as given.
        /// </summary>
        internal static string GetRecordedOriginalPath(string loadPath)
        {
            // A copy returned by ResolvePreferredPathFromEntry maps back to the stored original
            // path. For example, a copy under the per-source directory returns D:\old\a.txt.
            // Lookup ignores case, and a blank stored original leaves the load path as it is. The
            // map is static, so entries made by any instance are found; nothing in the class
            // removes them.
            return !string.IsNullOrWhiteSpace(loadPath) && RecordedOriginalPaths.TryGetValue(loadPath, out var original)
                && !string.IsNullOrWhiteSpace(original) ? original : loadPath;
        }

        #region Private helpers

        /// <summary>
        /// Picks the path to load for one entry in this order: the original if it still exists,
        /// then a cached copy if it still exists, then a new copy written from the payload, and
        /// last the stored original path even though it is missing. Only a new copy updates the
        /// instance cache and the static map back to the original.
        /// </summary>
        private string ResolvePreferredPathFromEntry(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            EmbeddedSourceEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(entry.OriginalPath)
                && File.Exists(entry.OriginalPath))
            {
                return entry.OriginalPath;
            }

            var sid = entry.SourceId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(sid)
                && _materializedPathCache.TryGetValue(sid, out var cached)
                && !string.IsNullOrWhiteSpace(cached)
                && File.Exists(cached))
            {
                return cached;
            }

            // Writes the per-source copy again on each cache miss, overwriting an earlier copy of
            // the same name.
            var materialized = TryMaterializePayloadToTempFile(workbook, entry.SourceId, entry.FileName);
            if (!string.IsNullOrWhiteSpace(materialized))
            {
                if (!string.IsNullOrWhiteSpace(sid))
                {
                    _materializedPathCache[sid] = materialized;
                }
                RecordedOriginalPaths[materialized] = entry.OriginalPath;
                return materialized;
            }

            return entry.OriginalPath;
        }

        /// <summary>
        /// Linear, case-insensitive membership test. A blank candidate is never reported as
        /// present, so a blank path is added each time it appears.
        /// </summary>
        private static bool ContainsPath(List<string> paths, string candidate)
        {
            if (paths == null || string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            foreach (var existing in paths)
            {
                if (string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the metadata sheet by name or adds a new one, and sets it very hidden on every
        /// call; this also hides again a sheet that was made visible. Very hidden sheets do not
        /// appear in Excel's Unhide dialog. Headers are not written here; EmbedSources adds them
        /// with EnsureHeaders.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet GetOrCreateSheet(
            Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            foreach (Microsoft.Office.Interop.Excel.Worksheet candidate in workbook.Worksheets)
            {
                if (string.Equals(
                        candidate.Name,
                        SheetName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    sheet = candidate;
                    break;
                }
            }

            if (sheet == null)
            {
                // The position of the new sheet does not matter, because every lookup goes by
                // name.
                sheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.Add();
                sheet.Name = SheetName;
            }

            sheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
            return sheet;
        }

        /// <summary>
        /// Writes the five column titles into row 1 on every call and bolds the row. Readers
        /// address columns by number, so the titles only label them.
        /// </summary>
        private static void EnsureHeaders(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            SetCellValue(sheet, 1, 1, "source_id");
            SetCellValue(sheet, 1, 2, "file_name");
            SetCellValue(sheet, 1, 3, "original_path");
            SetCellValue(sheet, 1, 4, "imported_utc");
            SetCellValue(sheet, 1, 5, "sha256");

            try
            {
                (sheet.Rows[1] as Microsoft.Office.Interop.Excel.Range).Font.Bold = true;
            }
            catch
            {
                // Header style is cosmetic; safe to ignore on partial workbook
                // types or restricted COM access.
            }
        }

        /// <summary>
        /// Returns one past the last used row, at least 2, by counting UsedRange rows. This equals
        /// the last used row number only while the used range starts at row 1, which the header row
        /// provides. Example: headers plus three data rows give 4 used rows and a result of 5; an
        /// empty sheet gives 2; any COM error also gives 2.
        /// </summary>
        private static int NextRow(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            try
            {
                var used = sheet.UsedRange?.Rows?.Count ?? 1;
                return Math.Max(2, used + 1);
            }
            catch
            {
                return 2;
            }
        }

        /// <summary>
        /// Scans column 3 of every data row. Stored paths are compared as written, ignoring case,
        /// without being normalized.
        /// </summary>
        private static bool HasExistingSourcePath(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string fullPath)
        {
            var lastRow = NextRow(sheet) - 1;
            for (int r = 2; r <= lastRow; r++)
            {
                var existing = GetCellStringValue(sheet, r, 3);
                if (string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills one metadata row in column order. imported_utc is the current UTC time in the
        /// round-trip "O" format with the invariant culture, so the text does not depend on the
        /// user's locale.
        /// </summary>
        private static void WriteMetadata(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            int row,
            string sourceId,
            string fileName,
            string fullPath,
            string sha256)
        {
            SetCellValue(sheet, row, 1, sourceId);
            SetCellValue(sheet, row, 2, fileName);
            SetCellValue(sheet, row, 3, fullPath);
            SetCellValue(
                sheet,
                row,
                4,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            SetCellValue(sheet, row, 5, sha256);
        }

        /// <summary>
        /// Streams a file into base64 chunks on the payload sheet, one row per chunk with a
        /// zero-based index. Earlier chunks for the same id are deleted first, so saving again
        /// replaces rather than appends. Errors are swallowed, and a failure partway through leaves
        /// the chunks written so far.
        /// </summary>
        private void SavePayload(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            string sourceId,
            string filePath)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(sourceId)
                || string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                sheet = GetOrCreatePayloadSheet(workbook);
                EnsurePayloadHeaders(sheet);
                DeleteExistingPayloadRows(sheet, sourceId);
                try { _ = new System.IO.FileInfo(filePath).Length; } catch { /* ignore */ }

                // 22500 bytes per chunk, a multiple of 3. Only the final chunk can carry base64
                // padding, so the chunks can be concatenated and decoded in one call.
                const int FileChunkSize = MaxPayloadChunkLength / 4 * 3;
                var buffer = new byte[FileChunkSize];
                var chunkIndex = 0;
                // New chunks start after the last used row, below other files' chunks.
                var row = NextRow(sheet);

                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    while (true)
                    {
                        // Fill the buffer completely per chunk; FileStream.Read may return fewer bytes than
                        // requested even when more data exists.
                        var n = 0;
                        while (n < buffer.Length)
                        {
                            var m = stream.Read(buffer, n, buffer.Length - n);
                            if (m == 0)
                            {
                                break;
                            }
                            n += m;
                        }
                        // Zero bytes means end of file. An empty file therefore produces no chunk
                        // rows, and TryMaterializePayloadToTempFile later returns null for it.
                        if (n == 0)
                        {
                            break;
                        }

                        // Example: a 50000-byte file gives chunks 0 and 1 of 22500 bytes, 30000
                        // characters each, and chunk 2 of 5000 bytes, 6668 characters.
                        var chunk = Convert.ToBase64String(buffer, 0, n);
                        SetCellValue(sheet, row, 1, sourceId);
                        SetCellValue(sheet, row, 2, chunkIndex);
                        // The leading apostrophe makes Excel keep the chunk as text instead of
                        // interpreting it. Value2 reads the characters back without the
                        // apostrophe.
                        SetCellValue(sheet, row, 3, "'" + chunk);
                        row++;
                        chunkIndex++;
                    }
                }
            }
            catch (Exception)
            {
                /* ignore */
            }
            finally
            {
                if (sheet != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(sheet);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds one source's bytes from its payload rows and writes them into its per-source
        /// directory from EmbeddedSourceLayout, replacing a file of the same name. Returns the
        /// written path, or null when the id is blank, no chunks exist, no directory is given, or
        /// any step throws. If the workbook has no payload sheet, calling it adds one with headers.
        /// </summary>
        private string TryMaterializePayloadToTempFile(
            Microsoft.Office.Interop.Excel.Workbook workbook,
            string sourceId,
            string fileName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(sourceId))
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                sheet = GetOrCreatePayloadSheet(workbook);
                EnsurePayloadHeaders(sheet);
                var lastRow = NextRow(sheet) - 1;

                var chunks = new List<PayloadChunk>();
                for (int r = 2; r <= lastRow; r++)
                {
                    var id = GetCellStringValue(sheet, r, 1);
                    if (!string.Equals(id, sourceId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var rawIndex = GetCellStringValue(sheet, r, 2);
                    var rawData = GetCellStringValue(sheet, r, 3);
                    // Rows with blank data are skipped and contribute no bytes.
                    if (string.IsNullOrWhiteSpace(rawData))
                    {
                        continue;
                    }
                    // chunk_index comes back as the text of an Excel number, such as "3". When it
                    // does not parse as an integer, the row takes the count of chunks collected so
                    // far.
                    if (!int.TryParse(
                            rawIndex,
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var chunkIndex))
                    {
                        chunkIndex = chunks.Count;
                    }
                    chunks.Add(new PayloadChunk { Index = chunkIndex, Data = rawData });
                }

                if (chunks.Count == 0)
                {
                    return null;
                }

                // Sorting by index restores file order even when rows were moved, and OrderBy
                // keeps sheet order for equal indices. Concatenation works because every chunk
                // except the last is an unpadded multiple of 4 characters.
                var combined = string.Concat(
                    chunks.OrderBy(c => c.Index).Select(c => c.Data));
                // Invalid base64 throws FormatException, which the catch turns into null.
                byte[] payload = Convert.FromBase64String(combined);

                var outputName = MakeSafeFileName(fileName);
                // Example: a stored name "Makefile" is written as "Makefile.bin", while
                // "report.xlsx" keeps its name.
                if (string.IsNullOrWhiteSpace(Path.GetExtension(outputName)))
                {
                    outputName += ".bin";
                }

                if (!EmbeddedSourceLayout.TryGetDirectory(sourceId, out var targetDir))
                {
                    return null;
                }

                Directory.CreateDirectory(targetDir);
                var outPath = Path.Combine(targetDir, outputName);
                File.WriteAllBytes(outPath, payload);
                return outPath;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (sheet != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(sheet);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        /// <summary>
        /// Same find-or-add and very hidden handling as GetOrCreateSheet, applied to the payload
        /// sheet.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet GetOrCreatePayloadSheet(
            Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            foreach (Microsoft.Office.Interop.Excel.Worksheet candidate in workbook.Worksheets)
            {
                if (string.Equals(
                        candidate.Name,
                        PayloadSheetName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    sheet = candidate;
                    break;
                }
            }

            if (sheet == null)
            {
                sheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.Add();
                sheet.Name = PayloadSheetName;
            }

            sheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
            return sheet;
        }

        /// <summary>
        /// Rewrites the three titles on each call. This also gives a new sheet a used row 1, so
        /// NextRow counts from the top.
        /// </summary>
        private static void EnsurePayloadHeaders(
            Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            SetCellValue(sheet, 1, 1, "source_id");
            SetCellValue(sheet, 1, 2, "chunk_index");
            SetCellValue(sheet, 1, 3, "chunk_data");
        }

        /// <summary>
        /// Deletes every row whose column 1 equals sourceId, ignoring case. Walking bottom-up keeps
        /// a deletion from renumbering rows still to be checked. Each row is deleted on its own,
        /// and a failure skips only that row.
        /// </summary>
        private static void DeleteExistingPayloadRows(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string sourceId)
        {
            var lastRow = NextRow(sheet) - 1;
            for (int r = lastRow; r >= 2; r--)
            {
                var id = GetCellStringValue(sheet, r, 1);
                if (!string.Equals(id, sourceId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    var rowRange = (sheet.Rows[r] as Microsoft.Office.Interop.Excel.Range);
                    rowRange?.Delete(System.Type.Missing);
                    if (rowRange != null)
                    {
                        Marshal.ReleaseComObject(rowRange);
                    }
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with an underscore and trims
        /// surrounding whitespace; blank input becomes "embedded.bin". Example: "dir\a:b.txt"
        /// becomes "dir_a_b.txt" on Windows.
        /// </summary>
        private static string MakeSafeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "embedded.bin";
            }

            var invalid = Path.GetInvalidFileNameChars();
            foreach (var ch in invalid)
            {
                fileName = fileName.Replace(ch, '_');
            }

            return fileName.Trim();
        }

        /// <summary>
        /// Removes the materialization root directory holding the files written from embedded payloads.
        /// The embedded sheets themselves stay inside the workbook.
        /// </summary>
        public static void CleanupMaterializedTempFiles()
        {
            try
            {
                if (!Directory.Exists(EmbeddedSourceLayout.Root))
                {
                    return;
                }

                // Recursively deletes every per-source copy. The instance cache is not cleared,
                // but ResolvePreferredPathFromEntry checks File.Exists before reusing a cached
                // path, so it writes a new copy instead.
                Directory.Delete(EmbeddedSourceLayout.Root, true);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters, two per hash byte, or an
        /// empty string when the file cannot be read.
        /// </summary>
        private static string ComputeFileSha256(string filePath)
        {
            try
            {
                using (var fs = File.OpenRead(filePath))
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(fs);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash)
                    {
                        sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                    }
                    return sb.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets Value2 of one cell and releases the cell's COM wrapper. Exceptions are not caught
        /// here, so they reach the caller's handler.
        /// </summary>
        private static void SetCellValue(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            int row,
            int column,
            object value)
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try
            {
                cell =
                    sheet.Cells[row, column]
                        as Microsoft.Office.Interop.Excel.Range;
                if (cell != null)
                {
                    cell.Value2 = value;
                }
            }
            finally
            {
                if (cell != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(cell);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        /// <summary>
        /// Returns a cell's Value2 as text, or an empty string for an empty cell. Numbers convert
        /// with the current culture, so a stored chunk index 3 reads as "3".
        /// </summary>
        private static string GetCellStringValue(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            int row,
            int column)
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try
            {
                cell =
                    sheet.Cells[row, column]
                        as Microsoft.Office.Interop.Excel.Range;
                return Convert.ToString(cell != null ? cell.Value2 : null) ?? string.Empty;
            }
            finally
            {
                if (cell != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(cell);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes < 0)
            {
                bytes = 0;
            }

            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            var order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024.0;
            }

            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }
        #endregion
    }
}
