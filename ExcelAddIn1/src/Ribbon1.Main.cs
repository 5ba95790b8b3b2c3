/*
 * Shared state and helpers of the Excel ribbon: snip-mode keys, localized labels, fields that
 * track the viewers, task panes and windows the ribbon opens, and code that draws or loads its
 * icons. Ribbon1_Load stores the UI synchronization context, applies the labels, icons and current
 * licence state, and subscribes to licence, Windows preference, and Excel window and workbook
 * events. Find Sums results go through two steps. HighlightFindSumsResults marks each sum on its
 * document and records the marks in _findSumsHighlights so the next run can remove them.
 * ShowFloatingFindSumsResultsForm then lists the sums and can write them to a sheet.
 * WindowPlacement centres such windows over Excel's main window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace ExcelAddIn1
{
    /// <summary>
    /// The ribbon's state, constants and drawing helpers, and Ribbon1_Load, which hooks the ribbon to
    /// Excel, the licence and the Windows theme.
    /// </summary>
    public partial class Ribbon1
    {
        /// <summary>
        /// Each snip mode has its own key; two modes with the same value could not be told apart by
        /// anything that looks modes up by key.
        /// </summary>
        private const string SnipTextKey = "snip_text";
        private const string SnipTableKey = "snip_table";
        private const string SnipErrorKey = "snip_error";
        private const string SnipTickKey = "snip_tick";
        private const string SnipSumKey = "snip_sum";
        private const string SnipOmitKey = "snip_omit";
        private const string SnipNoteKey = "snip_note";
        private const string SnipRedactKey = "snip_redact";

        /// <summary>Read by the OCR service and the viewer: the snip is read from the image, not from embedded PDF text.</summary>
        private const string ForceOcrQuery = "force_ocr=1";

        /// <summary>
        /// Edge length in pixels of the square images drawn here and of resized large ribbon
        /// images; the switch and undo/redo icons below are drawn at this size.
        /// </summary>
        private const int RibbonLargeIconPx = 64;
        private const int ExternalSnipIconPx = 48;

        /// <summary>The AI Extract button stays hidden (ApplyIcons) and its click does nothing.</summary>
        private const bool AiExtractRibbonEnabled = false;

        private SynchronizationContext _uiContext;
        private bool _useDarkIcons;
        private volatile bool _themeChecksRunning;
        private bool _isLicensed;
        private RibbonControl[] _licensedControls;
        private TemplateManager _templateManager;

        // Internal viewer of the active window (see SetActiveInternalContext).
        private ImageViewerControl _viewer;
        private CustomTaskPane _viewerPane;
        private UserControl _paneHost;
        private Panel _paneViewerContainer;
        private bool _suppressPaneClosePrompt;

        // External viewer window and its snip toolbar.
        private ImageViewerControl _externalViewer;
        private Form _externalViewerForm;
        private Panel _externalViewerHost;
        private Panel _externalViewerContainer;
        private Panel _externalSnipToolbar;
        private ToolTip _externalSnipToolTip;
        private Label _externalProcessImagesLabel;
        private ToggleSwitchControl _externalProcessImagesToggle;
        private Button _externalCancelSnipButton;
        private bool _isExternalViewerActive;
        private bool _suppressExternalClosePrompt;

        // Snip modes without a per-window context and the captures still running per mode.
        private bool _snipTextActive;
        private bool _snipTableActive;
        private bool _sumSnipActive;
        private int _snipTextPendingRequests;
        private int _snipTablePendingRequests;
        private int _errorSnipPendingRequests;
        private int _tickSnipPendingRequests;
        private int _sumSnipPendingRequests;
        private bool _syncingProcessImagesToggleState;

        // Panes and windows opened from the ribbon.
        private CustomTaskPane _agentPane;
        private AgentTaskPaneControl _agentPaneControl;
        private int _agentPaneWindowHwnd;
        private CustomTaskPane _workProgramPane;
        private WorkProgramTaskPaneControl _workProgramPaneControl;
        private int _workProgramPaneWindowHwnd;
        private WorkProgramForm _workProgramForm;
        private bool _suppressWorkProgramFloatingClosePreferenceUpdate;
        private CustomTaskPane _evidenceReviewPane;
        private EvidenceReviewTaskPaneControl _evidenceReviewPaneControl;
        private int _evidenceReviewPaneWindowHwnd;
        private Form _evidenceReviewFloatingForm;
        private CustomTaskPane _docSyncPane;
        private DocSyncTaskPaneControl _docSyncPaneControl;
        private int _docSyncPaneWindowHwnd;
        private DocSyncForm _docSyncForm;
        private bool _suppressDocSyncFloatingClosePreferenceUpdate;
        private AiExtractionForm _aiExtractionForm;
        private LearnForm _learnForm;
        private MultiDocExtractForm _multiDocExtractForm;
        private Form _findSumsResultsForm;
        /// <summary>
        /// Each pair records a highlight that HighlightFindSumsResults added and the document it
        /// went to. The next run then removes exactly those objects and leaves the documents' other
        /// highlights alone.
        /// </summary>
        private readonly List<KeyValuePair<DocumentEntry, HighlightEntry>> _findSumsHighlights = new List<KeyValuePair<DocumentEntry, HighlightEntry>>();

        /// <summary>
        /// These are properties rather than fields, so each read asks UiLocalization again, and a
        /// changed UI language shows the next time the labels are applied.
        /// </summary>
        private static string LabelImport => T("Import", "Importieren", "Importeren");
        private static string LabelToggleViewer => T("Toggle Viewer", "Viewer ein/aus", "Viewer aan/uit");
        private static string LabelTextCut => T("Text Cut", "Text Cut", "Tekst snede");
        private static string LabelTableCut => T("Table Cut", "Tabelle Cut", "Tabel snede");
        private static string LabelErrorCut => T("Error Cut", "Fehler Cut", "Fout snede");
        private static string LabelTickCut => T("Tick Cut", "Pruef Cut", "Vink snede");
        private static string LabelSumCut => T("Sum Cut", "Summe Cut", "Som snede");
        private static string LabelOmitCut => T("Remove Cut", "Entfern. Cut", "Verwijder snede");
        private static string LabelNoteCut => T("Add Note", "Notiz", "Notitie");
        private static string LabelRedactCut => T("Redact Doc", "Schwaerzen", "Redigeren");
        private static string LabelUndoCysaFen => T("Undo Cut", "Cut rueckg.", "Snede ongedaan");
        private static string LabelRedoCysaFen => T("Redo Cut", "Cut wiederh.", "Snede opnieuw");
        private static string LabelCancelCut => T("Cancel Cut", "Abbrechen", "Annuleren");
        private static string LabelRemove => T("Remove", "Entfernen", "Verwijderen");
        private static string LabelRemoveChoose => T("Choose document to remove..", "Dokument zum Entfernen waehlen..", "Document kiezen om te verwijderen..");
        private static string LabelRemoveNoSnips => T("Remove pages without cuts", "Seiten ohne Schnitte entfernen", "Pagina's zonder snedes verwijderen");
        private static string LabelRemoveNoExceptionSnips => T("Remove pages without error cuts", "Seiten ohne Fehler-Schnitte entfernen", "Pagina's zonder fout-snedes verwijderen");
        private static string LabelDocSync => T("Doc Sync", "Dok.-Sync", "Doc-sync");
        private static string LabelFindSums => T("Find Sums", "Summen finden", "Sommen zoeken");
        private static string LabelMultiDocExtract => T("Multi-Doc Extract", "Multi-Dok.-Export", "Multi-doc extractie");
        private static string LabelAiExtract => T("AI Extract", "AI-Extraktion", "AI-extractie");
        private static string LabelExcelAgent => T("Excel Agent", "Excel-Assistent", "Excel-agent");
        private static string LabelWorkProgram => T("Autopilot", "Autopilot", "Autopilot");
        private static string LabelEvidenceReview => T("Evidence Review", "Evidenz-Review", "Bewijsreview");
        private static string LabelExport => T("Export", "Exportieren", "Exporteren");
        private static string LabelLearn => T("Learn", "Lernen", "Leren");
        private static string LabelSettings => T("Settings", "Einstellungen", "Instellingen");
        private static string LabelLicenseActivate => T("Activate License", "Lizenz aktivieren", "Licentie activeren");
        private static string LabelLicenseManage => T("Manage License", "Lizenz verwalten", "Licentie beheren");
        private static string ExtViewerLabel => T("Ext. Viewer", "Ext. Viewer", "Ext. viewer");
        private static string LabelAutoMode => T("Auto", "Auto", "Auto");
        private static string LabelImagesOnlyMode => T("Images Only", "Nur Bilder", "Alleen afbeeldingen");

        private static string T(string english, string german, string dutch)
        {
            return UiLocalization.T(english, german, dutch);
        }

        private void Ribbon1_Load(object sender, RibbonUIEventArgs e)
        {
            // Excel raises its events on the UI thread; work posted from the theme checks and the
            // licence timer comes back here.
            _uiContext = SynchronizationContext.Current ?? _uiContext;

            // The theme is read once here and passed to ApplyIcons; later Windows theme changes
            // arrive through HandleThemeChange, which is subscribed below.
            ApplyLocalizedRibbonLabels();
            _useDarkIcons = ShouldUseDarkIcons();
            ApplyIcons(_useDarkIcons);
            SyncProcessImagesToggleState();

            // The ribbon follows the licence as it is now and as it changes; nothing here grants one.
            _licenseService.LicenseChanged += LicenseService_LicenseChanged;
            // Subscribing before reading IsLicensed means that a change raised just after the read
            // still reaches the ribbon.
            ApplyLicenseState(_licenseService.IsLicensed);
            UpdateSnipRunningLabels();

            // Any exception from subscribing is swallowed, so the ribbon still loads, only without
            // following Windows preference changes.
            try
            {
                SystemEvents.UserPreferenceChanged += HandleThemeChange;
            }
            catch
            {
            }

            // Without an Excel application object, none of the window and workbook events are
            // subscribed; the labels, icons and licence state above are still applied.
            Excel.Application app = Globals.ThisAddIn?.Application;
            if (app != null)
            {
                app.WindowActivate += Application_WindowActivate;
                app.WorkbookActivate += Application_WorkbookActivate;
                app.WorkbookOpen += Application_WorkbookOpen;
                app.NewWorkbook += Application_NewWorkbook;
                app.SheetActivate += Application_SheetActivate;
            }
        }

        /// <summary>
        /// The dark variant is an image embedded under the given file name; without one, or when
        /// the light theme is in use, the light icon is kept.
        /// </summary>
        private static Bitmap GetIcon(bool useDark, Bitmap lightIcon, string darkFileName)
        {
            if (!useDark || string.IsNullOrWhiteSpace(darkFileName))
                return lightIcon;

            try
            {
                var assembly = typeof(Ribbon1).Assembly;
                // Matched by suffix with a leading dot, so 'undo.png' matches
                // 'Root.Images.undo.png' but not 'redo_undo.png'. If several names end the same
                // way, the first one listed wins.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("." + darkFileName, StringComparison.Ordinal));
                if (resourceName != null)
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    using (Image image = Image.FromStream(stream))
                    {
                        // Copied into a new Bitmap because an image read with FromStream needs its
                        // stream, which is disposed when this block ends; the caller owns the
                        // copy.
                        return new Bitmap(image);
                    }
                }
            }
            catch
            {
            }

            // Reached when no resource matches or when reading or decoding fails; in both cases
            // the light icon is returned.
            return lightIcon;
        }

        /// <summary>Fits the image into a transparent square of the given size, keeping its proportions.</summary>
        private static Image ResizeForRibbon(Image source, int size)
        {
            // A null source or a non-positive size returns the source itself, not a copy;
            // otherwise the caller gets a new bitmap to dispose.
            if (source == null || size <= 0)
                return source;

            var result = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Scales by the tighter side. A 128x64 image fitted into 64 gives min(0.5, 1.0) =
                // 0.5, so it is drawn at 64x32 with 16 px of transparency above and below. Max(1,
                // …) avoids dividing by a zero width or height.
                float scale = Math.Min((float)size / Math.Max(1, source.Width), (float)size / Math.Max(1, source.Height));
                float width = source.Width * scale;
                float height = source.Height * scale;
                g.DrawImage(source, (size - width) / 2f, (size - height) / 2f, width, height);
            }

            return result;
        }

        /// <summary>The Auto / Images Only switch drawn as a toggle: on is the accent color with the thumb on the right.</summary>
        private static Image CreateRibbonSwitchImage(bool isOn, bool useDark)
        {
            int size = RibbonLargeIconPx;
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // At 64 px the track is 28.8 px tall and 57.6 px wide, starts 3.2 px from the left
                // and 17.6 px from the top, and has half-circle ends of radius 14.4.
                float trackHeight = size * 0.45f;
                var track = new RectangleF(size * 0.05f, (size - trackHeight) / 2f, size * 0.9f, trackHeight);
                Color trackColor = isOn
                    ? ColorTranslator.FromHtml("#93E4C6")
                    : (useDark ? Color.FromArgb(68, 68, 68) : Color.FromArgb(200, 200, 200));
                Color borderColor = useDark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(120, 120, 120);
                using (GraphicsPath path = CreateRoundedPath(track, trackHeight / 2f))
                using (var fill = new SolidBrush(trackColor))
                using (var pen = new Pen(borderColor, Math.Max(1f, size / 32f)))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }

                // The inset is 3.456 px and the thumb is 21.888 px across. When on, the thumb's
                // left edge sits at 60.8 − 3.456 − 21.888 ≈ 35.46; when off, it sits at 3.2 +
                // 3.456 = 6.656.
                float inset = trackHeight * 0.12f;
                float thumbSize = trackHeight - inset * 2f;
                float thumbX = isOn ? track.Right - inset - thumbSize : track.Left + inset;
                using (var thumb = new SolidBrush(useDark ? Color.FromArgb(245, 255, 252) : Color.White))
                using (var pen = new Pen(borderColor, Math.Max(1f, size / 32f)))
                {
                    g.FillEllipse(thumb, thumbX, track.Top + inset, thumbSize, thumbSize);
                    g.DrawEllipse(pen, thumbX, track.Top + inset, thumbSize, thumbSize);
                }
            }

            return bitmap;
        }

        /// <summary>A curved arrow: pointing left for undo, right for redo.</summary>
        private static Bitmap CreateSnipHistoryIcon(bool redo, bool useDark)
        {
            int size = RibbonLargeIconPx;
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color color = useDark ? Color.WhiteSmoke : Color.FromArgb(64, 64, 64);
                using (var pen = new Pen(color, size / 10f))
                {
                    pen.StartCap = LineCap.Round;
                    // The arrow head is on the end cap, so it sits where the sweep stops. For redo
                    // that is 20° below the right side (180 + 200 = 380); for undo it is 20° below
                    // the left side (0 − 200 = −200, the same as 160°).
                    pen.EndCap = LineCap.ArrowAnchor;
                    // At 64 px the arc's box runs from 12.8,16 to 51.2,51.2, and the pen is 6.4 px
                    // wide.
                    var arc = new RectangleF(size * 0.2f, size * 0.25f, size * 0.6f, size * 0.55f);
                    // The arc runs over the top from one side to the other, ending in the arrow head.
                    if (redo)
                        g.DrawArc(pen, arc, 180f, 200f);
                    else
                        g.DrawArc(pen, arc, 0f, -200f);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// The left arc runs from the bottom (90°) up to the top (270°). Adding the right arc joins
        /// it with the top edge, and CloseFigure adds the bottom edge back to the start. The ends
        /// are full half circles, so the result is a clean capsule only when the radius is half the
        /// height, as CreateRibbonSwitchImage passes. The caller owns the path and must dispose it.
        /// </summary>
        private static GraphicsPath CreateRoundedPath(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            // Max keeps the diameter at 1 or more, so a zero or negative radius still gives arcs
            // with a positive size.
            float diameter = Math.Max(1f, radius * 2f);
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 90f, 180f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 180f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Office UI theme values: 0 Colorful, 3 Dark Gray, 4 Black, 5 White, 6 follow Windows.
        /// Only Black, or Windows set to dark apps under 6, gets the dark icons.
        /// </summary>
        private static bool MapThemeValue(int themeValue)
        {
            switch (themeValue)
            {
                case 4:
                    return true;
                case 6:
                    int? appsUseLightTheme = GetThemePreferenceSetting(new[]
                    {
                        (@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme")
                    });
                    // Only a stored 0 counts as dark. A missing or unreadable value gives null,
                    // which is not equal to 0, so the light icons are kept.
                    return appsUseLightTheme == 0;
                default:
                    return false;
            }
        }

        /// <summary>The value from the current user first, then from the machine; null when neither holds a number.</summary>
        private static int? ReadRegistryValueFromHives(string subKey, string valueName)
        {
            // A hive is skipped when the key or value is missing, when the value is not a number,
            // or when opening it throws. The machine hive is therefore consulted only when the
            // user hive yields no number.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(subKey))
                    {
                        object value = key?.GetValue(valueName);
                        // A DWORD value reads back as an int; a string such as "1" is also
                        // accepted and parsed with the invariant culture.
                        if (value is int intValue)
                            return intValue;
                        if (value is string text && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                            return parsed;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Marks every sum and its terms on the documents as temporary search highlights, replacing
        /// the marks of the previous run. Writing the sums to Excel adds the linked highlights.
        /// </summary>
        private void HighlightFindSumsResults(ImageViewerControl viewer, IList<FindSumsDocumentResults> results)
        {
            // Old marks are removed even when results is null, so a call with null just clears the
            // previous run.
            foreach (var entry in _findSumsHighlights)
            {
                entry.Key?.Highlights?.Remove(entry.Value);
            }

            _findSumsHighlights.Clear();

            if (results != null)
            {
                foreach (FindSumsDocumentResults documentResult in results)
                {
                    DocumentEntry document = documentResult?.Document;
                    if (document?.Highlights == null || documentResult.Sums == null)
                        continue;

                    foreach (SumResult sum in documentResult.Sums)
                    {
                        // Each sum gives up to two highlights, one for its sum box and one for its
                        // terms box. A missing or empty rectangle is skipped, and a null sum gives
                        // two nulls, so sum.Page is never read for it.
                        foreach (Rectangle? rect in new[] { sum?.SumRect, sum?.TermRect })
                        {
                            if (!rect.HasValue || rect.Value.IsEmpty)
                                continue;

                            var highlight = new HighlightEntry
                            {
                                Page = sum.Page,
                                Rect = rect.Value,
                                Color = SnipColors.Sum,
                                IsSearchHighlight = true
                            };
                            document.Highlights.Add(highlight);
                            _findSumsHighlights.Add(new KeyValuePair<DocumentEntry, HighlightEntry>(document, highlight));
                        }
                    }
                }
            }

            // With a null viewer, the documents still change but nothing is redrawn here.
            viewer?.RefreshHighlightsFromState();
        }

        /// <summary>
        /// Lists the sums found in a window beside Excel. Double-clicking a row shows it in the
        /// viewer; Write to Excel puts all of them on a new sheet with linked cells.
        /// </summary>
        private void ShowFloatingFindSumsResultsForm(ImageViewerControl viewer, IList<FindSumsDocumentResults> results, FindSumsOptions options)
        {
            // Only one results window is open at a time; an open one is closed before the new one
            // is built.
            if (_findSumsResultsForm != null && !_findSumsResultsForm.IsDisposed)
            {
                _findSumsResultsForm.Close();
            }

            // Flattened to one row per non-null sum, each paired with its document. A null
            // document result adds no rows because its Sums are read as null.
            var rows = new List<KeyValuePair<DocumentEntry, SumResult>>();
            foreach (FindSumsDocumentResults documentResult in results ?? new List<FindSumsDocumentResults>())
            {
                foreach (SumResult sum in documentResult?.Sums ?? new List<SumResult>())
                {
                    if (sum != null)
                        rows.Add(new KeyValuePair<DocumentEntry, SumResult>(documentResult.Document, sum));
                }
            }

            Color? themeColor = GetNavigationThemeColor(_useDarkIcons);
            var form = new Form
            {
                Text = LabelFindSums,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(620, 460),
                MinimumSize = new Size(420, 300),
                ShowIcon = false,
                ShowInTaskbar = false,
                BackColor = themeColor ?? SystemColors.Control,
                ForeColor = _useDarkIcons ? Color.WhiteSmoke : SystemColors.ControlText
            };

            // Single selection lets the activation handler read only SelectedItems[0]. With
            // HideSelection off, the row stays marked while focus is in the viewer.
            var list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            list.Columns.Add(T("Document", "Dokument", "Document"), 200);
            list.Columns.Add(T("Page", "Seite", "Pagina"), 60);
            list.Columns.Add(T("Sum", "Summe", "Som"), 110);
            list.Columns.Add(T("Terms", "Summanden", "Termen"), 220);
            foreach (var row in rows)
            {
                // Terms are joined with ' + ' in G15 format and the current culture, so 1.5 and 2
                // show as '1.5 + 2', or as '1,5 + 2' where the comma is the decimal mark.
                string terms = string.Join(" + ", (row.Value.TermValues ?? new List<double>()).Select(v => v.ToString("G15", CultureInfo.CurrentCulture)));
                var item = new ListViewItem(new[]
                {
                    row.Key?.DisplayName ?? string.Empty,
                    row.Value.Page.ToString(CultureInfo.CurrentCulture),
                    row.Value.SumValue.ToString("G15", CultureInfo.CurrentCulture),
                    terms
                })
                {
                    // The row travels with the item, so an activation can find its document, page
                    // and rectangle again.
                    Tag = row
                };
                list.Items.Add(item);
            }

            list.ItemActivate += (s, e) =>
            {
                // Does nothing when no row is selected or when the viewer was disposed after this
                // window opened.
                if (list.SelectedItems.Count == 0 || !(list.SelectedItems[0].Tag is KeyValuePair<DocumentEntry, SumResult> row) || viewer == null || viewer.IsDisposed)
                    return;

                // The sum's box is marked only if the viewer could bring up that document and page
                // and the sum has a rectangle.
                if (row.Key != null && viewer.TryFocusDocument(row.Key.OriginalPath, row.Value.Page) && row.Value.SumRect.HasValue)
                {
                    viewer.HighlightRegion(row.Value.SumRect.Value);
                }
            };

            var writeButton = new Button
            {
                Text = T("Write to Excel", "Nach Excel schreiben", "Naar Excel schrijven"),
                AutoSize = true,
                Dock = DockStyle.Right
            };
            writeButton.Click += (s, e) =>
            {
                // The workbook is read at click time, so the sums go to whichever workbook is
                // active then, not the one active when the window opened.
                Excel.Workbook workbook = Globals.ThisAddIn?.Application?.ActiveWorkbook;
                if (workbook == null)
                {
                    RibbonAction.ShowWarning("Open a workbook first.", LabelFindSums);
                    return;
                }

                try
                {
                    // Writes every result, not only the selected row, using the options the search
                    // ran with; the viewer is then redrawn to show what the write changed.
                    new ExcelService().WriteAllSumsSheetAcrossDocuments(workbook, results, options);
                    viewer?.RefreshHighlightsFromState();
                }
                catch (Exception ex)
                {
                    RibbonAction.ShowWarning("Could not write the sums to Excel: " + ex.Message, LabelFindSums);
                }
            };

            var closeButton = new Button
            {
                Text = T("Close", "Schliessen", "Sluiten"),
                AutoSize = true,
                Dock = DockStyle.Right,
                DialogResult = DialogResult.Cancel
            };
            // The form is shown modeless, and a button's DialogResult does not close a modeless
            // form, so the click closes it explicitly. CancelButton below maps Escape to this
            // button.
            closeButton.Click += (s, e) => form.Close();

            var buttons = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Padding = new Padding(8)
            };
            // Docking is applied from the last-added control, so Close takes the far right and
            // Write to Excel sits to its left.
            buttons.Controls.Add(writeButton);
            buttons.Controls.Add(closeButton);

            // The list is added first and the button panel second, so the panel claims the bottom
            // strip and the list fills the rest.
            form.Controls.Add(list);
            form.Controls.Add(buttons);
            form.CancelButton = closeButton;
            form.FormClosed += (s, e) =>
            {
                // The field is cleared only if it still points at this form, so a window that
                // closes after a newer one opened does not clear the newer one's reference.
                if (ReferenceEquals(_findSumsResultsForm, form))
                    _findSumsResultsForm = null;
            };
            _findSumsResultsForm = form;

            // The form is owned by the active Excel window when that window's handle is known, so
            // it stays above that window; with a handle of 0 it opens unowned.
            int hwnd = GetWindowHwndSafe(GetActiveExcelWindow());
            if (hwnd != 0)
                form.Show(new NativeWindowOwner(new IntPtr(hwnd)));
            else
                form.Show();
            // Runs after Show; when it succeeds, the CenterScreen position is replaced by one
            // centred over Excel.
            WindowPlacement.TryPositionFormSafely(form);
        }

        /// <summary>Message boxes for ribbon commands.</summary>
        private static class RibbonAction
        {
            public static void ShowWarning(string message, string title)
            {
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            public static void ShowInfo(string message, string title)
            {
                MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>Places dialogs over the Excel window that opened them.</summary>
        private static class WindowPlacement
        {
            /// <summary>
            /// Mirrors the Win32 RECT layout; the field order Left, Top, Right, Bottom must stay as
            /// it is for GetWindowRect to fill the struct.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct RECT
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

            /// <summary>
            /// Centers the form over the Excel main window and keeps it on that window's screen.
            /// Returns false, leaving the form where it is, when the window cannot be found or
            /// measured.
            /// </summary>
            public static bool TryPositionFormSafely(Form form)
            {
                if (form == null || form.IsDisposed)
                    return false;

                try
                {
                    int hwnd = Globals.ThisAddIn?.Application?.Hwnd ?? 0;
                    if (hwnd == 0 || !GetWindowRect(new IntPtr(hwnd), out RECT rect))
                        return false;

                    var excelBounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                    if (excelBounds.Width <= 0 || excelBounds.Height <= 0)
                        return false;

                    // FromRectangle picks the screen that holds the largest part of Excel, so the
                    // form lands on the screen showing most of it.
                    Rectangle workingArea = Screen.FromRectangle(excelBounds).WorkingArea;
                    // Example: with Excel at 0,0 sized 1920x1040 and a 620x460 form, x = 650 and y
                    // = 290. The clamps below then pull the point inside the working area.
                    int x = excelBounds.Left + (excelBounds.Width - form.Width) / 2;
                    int y = excelBounds.Top + (excelBounds.Height - form.Height) / 2;
                    // If the form is wider than the working area, Max wins and the form's left
                    // edge sits on the area's left; height and top work the same way.
                    x = Math.Max(workingArea.Left, Math.Min(x, workingArea.Right - form.Width));
                    y = Math.Max(workingArea.Top, Math.Min(y, workingArea.Bottom - form.Height));
                    // Manual stops a later first display from overriding this Location. For a form
                    // that is already shown, as in ShowFloatingFindSumsResultsForm, setting
                    // Location simply moves it.
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(x, y);
                    return true;
                }
                catch
                {
                    // Any exception leaves the form where it was and returns false.
                    return false;
                }
            }
        }
    }
}
