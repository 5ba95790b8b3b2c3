/*
 * Exports pages of a host-supplied document as PNG files, drawing the chosen highlights onto each
 * page. Every public entry point ends up in the range overload of ExportDocumentWithOptions. That
 * overload finds the document, works out and checks a 1-based page range, then shows a save dialog
 * for a single page or a folder dialog for several pages. Each page goes through
 * RenderPageWithHighlights, which draws the host's page bitmap onto a white canvas and then adds
 * the highlights that IsMatchingFilter accepts. Results and failures are reported in message
 * boxes; only a null host at construction throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Coordinates page/document image export (PNG) using <see cref="IImageViewerExportHost"/>.
    /// </summary>
    internal sealed class ImageViewerExportController
    {
        /// <summary>
        /// The host is read again on every export, so the current document, current page and
        /// document manager are taken as they are at the time of the call.
        /// </summary>
        private readonly IImageViewerExportHost _host;

        public ImageViewerExportController(IImageViewerExportHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Legacy export helper for page current. Redirects to ExportCurrentPage(ExportSnipFilter).
        /// </summary>
        public void ExportCurrentPage(bool includeHighlights, bool redactionsOnly)
        {
            // The redaction flag takes priority: (true, true) maps to RedactionsOnly, (true,
            // false) to All and (false, false) to None.
            ExportCurrentPage(MapLegacyExportFilter(includeHighlights, redactionsOnly));
        }

        /// <summary>
        /// Legacy export helper for document. Redirects to ExportCurrentDocument(ExportSnipFilter).
        /// </summary>
        public void ExportCurrentDocument(bool includeHighlights, bool redactionsOnly)
        {
            ExportCurrentDocument(MapLegacyExportFilter(includeHighlights, redactionsOnly));
        }

        public void ExportCurrentPage(ExportSnipFilter snipFilter)
        {
            // The current page becomes both the start and the end of the range, so this always
            // uses the save-file dialog path.
            ExportDocumentWithOptions(_host.CurrentDocumentIndex, _host.CurrentPage, snipFilter);
        }

        public void ExportCurrentDocument(ExportSnipFilter snipFilter)
        {
            // A null page exports the whole document, but a one-page document still gets the
            // single-file dialog because its start and end are both 1.
            ExportDocumentWithOptions(_host.CurrentDocumentIndex, null, snipFilter);
        }

        /// <summary>
        /// Exports a document with specific options: 
        /// If pageIndex is null, exports entire document. 
        /// If exporting a single page, prompts for save path. 
        /// If exporting multiple pages, forces user to select a destination folder and exports sequential PNG files.
        /// </summary>
        public void ExportDocumentWithOptions(int documentIndex, int? pageIndex, ExportSnipFilter snipFilter)
        {
            // The same value is passed as start and end, so null gives pages 1 to PageCount and a
            // number gives only that page.
            ExportDocumentWithOptions(documentIndex, pageIndex, pageIndex, snipFilter);
        }

        public void ExportDocumentWithOptions(int documentIndex, int? startPage, int? endPage, ExportSnipFilter snipFilter)
        {
            // A null DocumentManager and a document that GetDocument returns as null both lead to
            // the same "No document" message.
            var doc = _host.DocumentManager?.GetDocument(documentIndex);
            if (doc == null)
            {
                MessageBox.Show("No document to export.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Pages are 1-based. For example, with PageCount 5, start 3 and end null, pages 3 to 5
            // are exported, while start 4 with end 2 is rejected. A document with zero pages
            // always fails the check because start 1 is greater than 0.
            int actualStartPage = startPage ?? 1;
            int actualEndPage = endPage ?? doc.PageCount;

            if (actualStartPage < 1 || actualStartPage > doc.PageCount ||
                actualEndPage < 1 || actualEndPage > doc.PageCount ||
                actualStartPage > actualEndPage)
            {
                MessageBox.Show("The selected page range is out of bounds.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (actualStartPage == actualEndPage)
            {
                // Prompt SaveFileDialog for single page
                ExportSinglePage(doc, actualStartPage, snipFilter);
            }
            else
            {
                // Multiple pages: prompt user to select destination FolderDialog
                using (var folderDialog = new FolderBrowserDialog())
                {
                    folderDialog.Description = "Select folder to export pages";
                    if (folderDialog.ShowDialog() == DialogResult.OK)
                    {
                        // The extension is removed from the display name, so "report.pdf" gives
                        // report_p1.png, report_p2.png and so on, and a blank name gives
                        // document_p1.png.
                        string baseName = string.IsNullOrWhiteSpace(doc.DisplayName) ? "document" : Path.GetFileNameWithoutExtension(doc.DisplayName);
                        try
                        {
                            // A page that renders as null is skipped with a warning and the loop
                            // goes on. An exception from rendering or saving ends the whole loop,
                            // and pages already written stay on disk.
                            for (int p = actualStartPage; p <= actualEndPage; p++)
                            {
                                using (var pageBmp = RenderPageWithHighlights(doc, p, snipFilter))
                                {
                                    if (pageBmp == null)
                                    {
                                        MessageBox.Show($"Page {p} could not be rendered.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        continue;
                                    }

                                    string filePath = Path.Combine(folderDialog.SelectedPath, $"{baseName}_p{p}.png");
                                    // The using block disposes each composed page after saving, so
                                    // only one composite bitmap is held at a time.
                                    pageBmp.Save(filePath, ImageFormat.Png);
                                }
                            }
                            // This message appears even when some pages were skipped as
                            // unrenderable.
                            MessageBox.Show("Export completed.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        private void ExportSinglePage(DocumentEntry doc, int pageIndex, ExportSnipFilter snipFilter)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "PNG Image|*.png";
                string baseName = string.IsNullOrWhiteSpace(doc.DisplayName) ? "document" : Path.GetFileNameWithoutExtension(doc.DisplayName);
                // The suggested name uses the same pattern as the multi-page export; the user may
                // change it before confirming.
                dlg.FileName = $"{baseName}_p{pageIndex}.png";

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        using (var pageBmp = RenderPageWithHighlights(doc, pageIndex, snipFilter))
                        {
                            if (pageBmp == null)
                            {
                                MessageBox.Show("Page could not be rendered.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                // Returning inside the using block still disposes the bitmap, and
                                // it skips the "Export completed" message.
                                return;
                            }
                            pageBmp.Save(dlg.FileName, ImageFormat.Png);
                        }
                        MessageBox.Show("Export completed.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private static ExportSnipFilter MapLegacyExportFilter(bool includeHighlights, bool redactionsOnly)
        {
            if (redactionsOnly) return ExportSnipFilter.RedactionsOnly;
            return includeHighlights ? ExportSnipFilter.All : ExportSnipFilter.None;
        }

        private Bitmap RenderPageWithHighlights(DocumentEntry doc, int pageIndex, ExportSnipFilter snipFilter)
        {
            // The page bitmap is only read here; the returned composite is a separate bitmap that
            // the caller disposes.
            var baseBmp = _host.DocumentManager.GetOrRenderPage(doc, pageIndex);
            if (baseBmp == null) return null;

            var combined = new Bitmap(baseBmp.Width, baseBmp.Height);
            using (var g = Graphics.FromImage(combined))
            {
                // Filling with white first makes any transparent areas of the rendered page appear
                // white in the PNG.
                g.Clear(Color.White);
                g.DrawImage(baseBmp, 0, 0, baseBmp.Width, baseBmp.Height);

                // None skips the highlight loop entirely, which avoids walking the highlights when
                // IsMatchingFilter would reject every one anyway.
                if (snipFilter != ExportSnipFilter.None)
                {
                    foreach (var hl in doc.Highlights)
                    {
                        // Highlights are matched on the same 1-based page number used for
                        // rendering.
                        if (hl.Page == pageIndex && IsMatchingFilter(hl, snipFilter))
                        {
                            HighlightManager.DrawHighlightOverlay(g, hl.Rect, hl, combined.Size, false);
                        }
                    }
                }
            }
            return combined;
        }

        private static bool IsMatchingFilter(HighlightEntry hl, ExportSnipFilter snipFilter)
        {
            switch (snipFilter)
            {
                case ExportSnipFilter.None:
                    return false;
                case ExportSnipFilter.RedactionsOnly:
                    return hl.IsRedaction;
                case ExportSnipFilter.ErrorsOnly:
                    // Colors are compared by ARGB value, so a named color and an equal-valued
                    // color built from ARGB still match, which Color equality alone would treat as
                    // different.
                    return hl.Color.ToArgb() == SnipColors.Error.ToArgb();
                case ExportSnipFilter.TicksOnly:
                    return hl.Color.ToArgb() == SnipColors.Tick.ToArgb();
                default:
                    // All, and any other enum value, draws every highlight on the page.
                    return true;
            }
        }
    }
}
