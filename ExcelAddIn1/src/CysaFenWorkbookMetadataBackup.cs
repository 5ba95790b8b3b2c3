/*
 * Serializes a validated CysaFenWorkbookState to XML and writes it as a timestamped backup file.
 * TryCreateCanonicalBackup validates the state, builds the XML text, parses it back and validates
 * the result. It then asks TryResolveBackupLocation for a folder and base name, and
 * SanitizeFileName for a usable file name. The folder is the workbook's own folder when a probe
 * file can be written there, otherwise a folder under the user's Documents folder. Failures come
 * back through the bool result and the error out value, and exceptions inside the main try are
 * caught and logged.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    internal static class CysaFenWorkbookMetadataBackup
    {
        /// <summary>
        /// Writes a canonical sidecar backup of the current CysaFen workbook state, next to the
        /// workbook when its folder is writable, otherwise into a "CysaFen Backups" folder under
        /// the user's Documents folder.
        /// </summary>
        /// <remarks>
        /// The state is validated, serialized and round-tripped through the parser before the
        /// backup file is written.
        /// </remarks>
        public static bool TryCreateCanonicalBackup(Excel.Workbook workbook, CysaFenWorkbookState state, string reason, out string backupPath, out string error)
        {
            // Outputs start as null so early failures report no path.
            backupPath = null;
            error = null;
            if (state == null)
            {
                error = "State is null.";
                return false;
            }

            if (!state.Validate(out var validateError))
            {
                error = validateError;
                return false;
            }

            try
            {
                // bumpUpdatedUtc false keeps the state's own UpdatedUtc, though ToXDocument may
                // still fill an empty CreatedUtc on the state object.
                var doc = state.ToXDocument(bumpUpdatedUtc: false);
                // When the state has no update stamp, only the written XML gets the current UTC
                // time in round-trip "O" format; the state object keeps its empty UpdatedUtc. An
                // empty createdUtc attribute is filled with the same instant.
                if (string.IsNullOrWhiteSpace(state.UpdatedUtc))
                {
                    var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    doc.Root?.SetAttributeValue("updatedUtc", now);
                    if (string.IsNullOrWhiteSpace((string)doc.Root?.Attribute("createdUtc")))
                        doc.Root?.SetAttributeValue("createdUtc", now);
                }

                // XDocument.ToString drops the XML declaration, so it is prepended by hand.
                // Formatting is disabled, so the file holds the same single-line markup that the
                // round-trip check parses.
                var xml = doc.Declaration != null
                    ? doc.Declaration + Environment.NewLine + doc.ToString(SaveOptions.DisableFormatting)
                    : doc.ToString(SaveOptions.DisableFormatting);

                // Parsing the exact text about to be written shows that the backup reads back and
                // still passes Validate before anything touches disk.
                var roundTrip = CysaFenWorkbookState.FromXDocument(XDocument.Parse(xml));
                if (roundTrip == null || !roundTrip.Validate(out validateError))
                {
                    // validateError is null here when FromXDocument returned null, because the
                    // first Validate succeeded, so the generic message is used.
                    error = validateError ?? "Backup round-trip validation failed.";
                    return false;
                }

                if (!TryResolveBackupLocation(workbook, out var directory, out var baseName, out error))
                    return false;

                // Needed for the Documents fallback folder, which TryResolveBackupLocation names
                // but does not create; it has no effect when the folder already exists.
                Directory.CreateDirectory(directory);
                // The name uses UTC to the second, for example
                // "Book1.cysafen-backup-20240131T142500Z.xml"; two backups within one second
                // overwrite each other.
                var fileName = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}.cysafen-backup-{1:yyyyMMdd'T'HHmmss'Z'}.xml",
                    SanitizeFileName(baseName),
                    DateTime.UtcNow);

                backupPath = Path.Combine(directory, fileName);
                File.WriteAllText(backupPath, xml);
                CysaFenDebugLog.Log("MetadataBackup", "Created canonical backup reason=" + (reason ?? "unspecified") + " path=" + backupPath);
                return true;
            }
            catch (Exception ex)
            {
                // Parse, I/O and permission errors all end here; backupPath stays set when the
                // failure happens during the write itself.
                error = ex.Message;
                CysaFenDebugLog.Log("MetadataBackup", "Failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Chooses the backup folder and base file name. A saved, writable workbook gives its own
        /// folder and its name without extension; otherwise the result is a "CysaFen Backups"
        /// folder under Documents, named after the workbook's title. Returns false only if that
        /// Documents path cannot be resolved.
        /// </summary>
        private static bool TryResolveBackupLocation(Excel.Workbook workbook, out string directory, out string baseName, out string error)
        {
            directory = null;
            baseName = "workbook";
            error = null;

            string fullName = null;
            // Reading these COM properties can throw, so each read is guarded and a failure is
            // treated as an unknown value.
            try { fullName = workbook?.FullName; } catch { fullName = null; }

            string workbookTitle = null;
            try { workbookTitle = workbook?.Name; } catch { workbookTitle = null; }

            // A FullName without a directory separator, as Excel reports for a never-saved
            // workbook such as "Book1", goes straight to the fallback.
            if (!string.IsNullOrWhiteSpace(fullName) && fullName.IndexOf(Path.DirectorySeparatorChar) >= 0)
            {
                try
                {
                    var wbDir = Path.GetDirectoryName(fullName);
                    if (!string.IsNullOrWhiteSpace(wbDir) && Directory.Exists(wbDir))
                    {
                        // Writes and deletes a uniquely named file to prove the folder accepts
                        // writes; any exception, such as access denied, drops to the fallback.
                        var probe = Path.Combine(wbDir, ".cysafen-write-probe-" + Guid.NewGuid().ToString("N"));
                        File.WriteAllText(probe, "ok");
                        File.Delete(probe);
                        directory = wbDir;
                        baseName = Path.GetFileNameWithoutExtension(fullName);
                        if (string.IsNullOrWhiteSpace(baseName)) baseName = "workbook";
                        return true;
                    }
                }
                catch
                {
                    // Fall through to the Documents backup folder for unsaved/unwritable workbooks.
                }
            }

            try
            {
                // SpecialFolder.Personal is the user's Documents folder.
                var tempRoot = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                directory = Path.Combine(tempRoot, "CysaFen Backups");
                baseName = !string.IsNullOrWhiteSpace(workbookTitle)
                    ? Path.GetFileNameWithoutExtension(workbookTitle)
                    : "workbook";
                // Guards names that are all extension: GetFileNameWithoutExtension(".xlsx")
                // returns an empty string, which becomes "workbook".
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "workbook";
                return true;
            }
            catch (Exception ex)
            {
                error = "Unable to resolve backup directory: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Trims the name and replaces each character that Path.GetInvalidFileNameChars reports
        /// with '_', so on Windows "Q1:Plan" becomes "Q1_Plan"; a blank name becomes "workbook".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var safe = string.IsNullOrWhiteSpace(value) ? "workbook" : value.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            return safe;
        }
    }

}
