/*
 * Chooses light or dark ribbon icons and theme colors from the Office theme value in the registry
 * or from an IconThemeOverride setting, and also holds the ribbon handlers for removing documents
 * or pages from the active viewer and for opening Multi-Doc Extract. Theme checks start from
 * user-preference events and from Excel window, workbook and sheet events. Each check goes through
 * RefreshThemeIfChanged, which redraws only when the light/dark decision differs from the stored
 * _useDarkIcons. ScheduleThemeChecks repeats that check a few times on a background task.
 * ShouldUseDarkIcons stores the raw theme number in _uiThemeValue, and the color helpers and the
 * remove dialog read it to pick navigation and toolbar colors, so a check must run before those
 * colors are meaningful.
 */
using ExcelAddIn1.Properties;
using Cyotek.Windows.Forms;
using Docnet.Core;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Microsoft.Office.Tools.Ribbon;
using CysaFen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaskPane = Microsoft.Office.Tools.CustomTaskPane;



namespace ExcelAddIn1
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Rebuilds every ribbon image for the given theme, then pushes the same theme to viewers,
        /// the external snip toolbar and tooltips, and finally invalidates the ribbon so Office
        /// asks for the new images. When RefreshThemeIfChanged has a _uiContext, its calls arrive
        /// here through that context rather than from the background task's thread.
        /// </summary>
        private void ApplyIcons(bool useDark)
        {
            var importIcon = Properties.Resources.ImportIcon;
            // GetObject looks the resource up by name and the "as Bitmap" cast yields null when it
            // is absent or not a bitmap, so the typed resource after ?? is used instead. The same
            // pattern is repeated for the other by-name lookups below.
            var textSnipIcon = Properties.Resources.ResourceManager.GetObject("TSymbol") as Bitmap ?? Properties.Resources.TextSnipIconNoBackground;
            var tableSnipIcon = Properties.Resources.ResourceManager.GetObject("tableSnipnoBackgroundEnhanced1") as Bitmap ?? Properties.Resources.tableSnipnoBackgroundEnhanced;
            var errorSnipIcon = Properties.Resources.XSnipIconNoBackground;
            var tickSnipIcon = Properties.Resources.TickSnipIconNoBackground;
            var sumSnipIcon = Properties.Resources.SumIconNoBackground;
            var removeSnipIcon = Properties.Resources.ResourceManager.GetObject("RemoveCut") as Bitmap ?? Properties.Resources.RemoveSnipIcon;
            var commentIcon = Properties.Resources.CommentIcon2;
            var docSyncIcon = Properties.Resources.DocSyncIcon;
            var findSumsIcon = Properties.Resources.FindSums;
            var multiDocIcon = Properties.Resources.MultiDocumentExtract4;
            var multiDocAiIcon = Properties.Resources.ResourceManager.GetObject("AiExtractIcon") as Bitmap ?? Properties.Resources.MultiDocumentExtract4;
            var chatAgentIcon = Properties.Resources.ResourceManager.GetObject("AiAgentIcon") as Bitmap ?? Properties.Resources.DocSyncIcon;
            // This falls back to chatAgentIcon, which may itself already be the DocSyncIcon
            // fallback, so a build without either agent image shows the doc-sync image on both
            // buttons.
            var numberedAgentIcon = Properties.Resources.ResourceManager.GetObject("WorkProgramIcon") as Bitmap ?? chatAgentIcon;
            var evidenceReviewIcon = Properties.Resources.ResourceManager.GetObject("EvidenceReviewIcon") as Bitmap ?? Properties.Resources.DocSyncIcon;
            var removeSplitIcon = Properties.Resources.RemoveIcon1;
            var exportSplitIcon = Properties.Resources.ExportIcon;
            var viewerIcon = Properties.Resources.ExtViewerIcon;
            var viewerToggleIcon = Properties.Resources.ResourceManager.GetObject("ChevronNoBack") as Bitmap ?? Properties.Resources.ExtViewerIcon;
            var infoIcon = Properties.Resources.InformationIcon;
            var settingsIcon = Properties.Resources.SettingsIcon;
            var redactIcon = Properties.Resources.RedactIcon;
            var licenseIcon = Properties.Resources.LicenseIcon;

            // GetIcon receives the theme flag, the light image chosen above and the file name of
            // that icon's dark-mode variant, and its result replaces the variable. Every later
            // ResizeForRibbon call uses these replaced images.
            importIcon = GetIcon(useDark, importIcon, "ImportIconDM.png");
            textSnipIcon = GetIcon(useDark, textSnipIcon, "TSymbolDM.png");
            tableSnipIcon = GetIcon(useDark, tableSnipIcon, "tableSnipnoBackgroundEnhanced1DM.png");
            errorSnipIcon = GetIcon(useDark, errorSnipIcon, "XSnipIconNoBackgroundDM.png");
            tickSnipIcon = GetIcon(useDark, tickSnipIcon, "TickSnipIconNoBackgroundDM.png");
            sumSnipIcon = GetIcon(useDark, sumSnipIcon, "SumIconNoBackgroundDM.png");
            removeSnipIcon = GetIcon(useDark, removeSnipIcon, "RemoveCutDM.png");
            commentIcon = GetIcon(useDark, commentIcon, "commentIcon2DM.png");
            docSyncIcon = GetIcon(useDark, docSyncIcon, "DocSyncIconDM.png");
            findSumsIcon = GetIcon(useDark, findSumsIcon, "FindSumsDM.png");
            multiDocIcon = GetIcon(useDark, multiDocIcon, "MultiDocumentExtract4DM.png");
            multiDocAiIcon = GetIcon(useDark, multiDocAiIcon, "AiExtractIconDM.png");
            chatAgentIcon = GetIcon(useDark, chatAgentIcon, "AiAgentIconDM.png");
            numberedAgentIcon = GetIcon(useDark, numberedAgentIcon, "WorkProgramIconDM.png");
            evidenceReviewIcon = GetIcon(useDark, evidenceReviewIcon, "EvidenceReviewIconDM.png");
            removeSplitIcon = GetIcon(useDark, removeSplitIcon, "RemoveIcon1DM.png");
            exportSplitIcon = GetIcon(useDark, exportSplitIcon, "ExportIconDM.png");
            viewerIcon = GetIcon(useDark, viewerIcon, "ExtViewerIconDM.png");
            viewerToggleIcon = GetIcon(useDark, viewerToggleIcon, "ChevronNoBackDM.png");
            infoIcon = GetIcon(useDark, infoIcon, "InformationIconDM.png");
            settingsIcon = GetIcon(useDark, settingsIcon, "SettingsIconDM.png");
            redactIcon = GetIcon(useDark, redactIcon, "RedactIconDM.png");
            licenseIcon = GetIcon(useDark, licenseIcon, "LicenseIconDM.png");

            import.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            import.ShowImage = true;
            import.ShowLabel = false;
            import.Image = ResizeForRibbon(importIcon, RibbonLargeIconPx);

            // Unlike the other large buttons, import and toggleViewer hide their labels and show
            // only the image.
            toggleViewer.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            toggleViewer.ShowImage = true;
            toggleViewer.ShowLabel = false;
            toggleViewer.Image = ResizeForRibbon(viewerToggleIcon, RibbonLargeIconPx);

            snipText.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            snipText.ShowImage = true;
            snipText.ShowLabel = true;
            snipText.Image = ResizeForRibbon(textSnipIcon, RibbonLargeIconPx);

            snipTable.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            snipTable.ShowImage = true;
            snipTable.ShowLabel = true;
            snipTable.Image = ResizeForRibbon(tableSnipIcon, RibbonLargeIconPx);

            errorSnip.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            errorSnip.ShowImage = true;
            errorSnip.ShowLabel = true;
            errorSnip.Image = ResizeForRibbon(errorSnipIcon, RibbonLargeIconPx);

            tickSnip.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            tickSnip.ShowImage = true;
            tickSnip.ShowLabel = true;
            tickSnip.Image = ResizeForRibbon(tickSnipIcon, RibbonLargeIconPx);
            // The undo and redo images are not resources but are drawn by CreateSnipHistoryIcon
            // for the current theme. The first argument is false for undo and true for redo.
            undoCysaFen.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            undoCysaFen.ShowImage = true;
            undoCysaFen.ShowLabel = true;
            undoCysaFen.Image = ResizeForRibbon(CreateSnipHistoryIcon(false, useDark), RibbonLargeIconPx);
            redoCysaFen.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            redoCysaFen.ShowImage = true;
            redoCysaFen.ShowLabel = true;
            redoCysaFen.Image = ResizeForRibbon(CreateSnipHistoryIcon(true, useDark), RibbonLargeIconPx);

            sumSnip.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            sumSnip.ShowImage = true;
            sumSnip.ShowLabel = true;
            sumSnip.Image = ResizeForRibbon(sumSnipIcon, RibbonLargeIconPx);

            omitSnip.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            omitSnip.ShowImage = true;
            omitSnip.ShowLabel = true;
            omitSnip.Image = ResizeForRibbon(removeSnipIcon, RibbonLargeIconPx);

            addNote.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            addNote.ShowImage = true;
            addNote.ShowLabel = true;
            addNote.Image = ResizeForRibbon(commentIcon, RibbonLargeIconPx);

            // Only the split button itself is large. Its three menu items get the same remove
            // image at a fixed 32 pixels instead of RibbonLargeIconPx.
            removeSplit.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            removeSplit.Image = ResizeForRibbon(removeSplitIcon, RibbonLargeIconPx);
            removeChoose.Image = ResizeForRibbon(removeSplitIcon, 32);
            removeNoSnips.Image = ResizeForRibbon(removeSplitIcon, 32);
            removeNoExceptionSnips.Image = ResizeForRibbon(removeSplitIcon, 32);

            docSync.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            docSync.ShowImage = true;
            docSync.ShowLabel = true;
            docSync.Image = ResizeForRibbon(docSyncIcon, RibbonLargeIconPx);
            findSums.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            findSums.ShowImage = true;
            findSums.ShowLabel = true;
            findSums.Image = ResizeForRibbon(findSumsIcon, RibbonLargeIconPx);
            exportSplit.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            exportSplit.ShowImage = true;
            exportSplit.ShowLabel = true;
            exportSplit.Image = ResizeForRibbon(exportSplitIcon, RibbonLargeIconPx);
            learnButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            learnButton.ShowImage = true;
            learnButton.ShowLabel = true;
            learnButton.Image = ResizeForRibbon(infoIcon, RibbonLargeIconPx);

            settingsButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            settingsButton.ShowImage = true;
            settingsButton.ShowLabel = true;
            settingsButton.Image = ResizeForRibbon(settingsIcon, RibbonLargeIconPx);

            processImagesRibbon.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            processImagesRibbon.ShowImage = true;
            processImagesRibbon.ShowLabel = true;
            // The label and the switch image both follow _processImagesForSnips, so this control's
            // look is refreshed on every theme pass, not only when the toggle flips.
            processImagesRibbon.Label = GetProcessImagesModeLabel();
            processImagesRibbon.Image = CreateRibbonSwitchImage(_processImagesForSnips, useDark);

            redactSnip.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            redactSnip.ShowImage = true;
            redactSnip.ShowLabel = true;
            redactSnip.Image = ResizeForRibbon(redactIcon, RibbonLargeIconPx);

            extViewer.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            extViewer.ShowImage = true;
            extViewer.ShowLabel = true;
            extViewer.Image = ResizeForRibbon(viewerIcon, RibbonLargeIconPx);
            multiDocExtract.ControlSize = RibbonControlSize.RibbonControlSizeLarge;

            multiDocExtract.ShowImage = true;
            multiDocExtract.ShowLabel = true;
            multiDocExtract.Image = ResizeForRibbon(multiDocIcon, RibbonLargeIconPx);
            multiDocExtract.ScreenTip = "Multi-Doc Extract";
            multiDocExtract.SuperTip = GetMultiDocExtractToolTip();
            aiExtractButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            aiExtractButton.ShowImage = true;
            aiExtractButton.ShowLabel = true;
            aiExtractButton.Image = ResizeForRibbon(multiDocAiIcon, RibbonLargeIconPx);
            aiExtractButton.ScreenTip = "AI Extract";
            aiExtractButton.SuperTip = "Extract structured values from loaded documents, review the evidence, and export the results back into Excel.";
            // The AI Extract button is fully configured but then hidden.
            aiExtractButton.Visible = false;
            workProgramButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            workProgramButton.ShowImage = true;
            workProgramButton.ShowLabel = true;
            workProgramButton.Image = ResizeForRibbon(numberedAgentIcon, RibbonLargeIconPx);
            workProgramButton.ScreenTip = LabelWorkProgram;
            workProgramButton.SuperTip = "Run Autopilot task by task: the agent prepares evidence-backed results, you review exceptions and sign off.";
            excelAgentButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            excelAgentButton.ShowImage = true;
            excelAgentButton.ShowLabel = true;
            excelAgentButton.Image = ResizeForRibbon(chatAgentIcon, RibbonLargeIconPx);
            excelAgentButton.ScreenTip = "Excel Agent";
            excelAgentButton.SuperTip = "Use a chat-style agent to inspect Excel, search the loaded documents, and prepare writes and snips for approval.";
            evidenceReviewButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            evidenceReviewButton.ShowImage = true;
            evidenceReviewButton.ShowLabel = true;
            evidenceReviewButton.Image = ResizeForRibbon(evidenceReviewIcon, RibbonLargeIconPx);
            evidenceReviewButton.ScreenTip = "Evidence Review";
            evidenceReviewButton.SuperTip = "Review snips across the workbook, jump to Excel and PDF evidence, and mark items reviewed.";
            licenseButton.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            licenseButton.ShowImage = true;
            licenseButton.ShowLabel = true;
            // When the license resource is null, the settings icon is used in its place.
            licenseButton.Image = ResizeForRibbon(licenseIcon ?? settingsIcon, RibbonLargeIconPx);



            // Viewers, forms and the external toolbar are re-themed after the ribbon images are
            // set, so a failure inside them cannot leave the ribbon half-updated.
            ApplyNavigationThemeToViewers(useDark);
            UpdateExternalSnipToolbarIcons();
            UpdateExternalSnipToolbarState();
            ApplyRibbonToolTips();
            // Invalidate makes Office re-query every ribbon control. Errors are swallowed so that
            // a failed redraw does not undo the icon work above.
            try
            {
                RibbonUI?.Invalidate();
            }
            catch
            {
                // ignore invalidation errors
            }
        }

        /// <summary>
        /// Handles Microsoft.Win32 user-preference changes. Only General and Color changes can
        /// alter the theme, so other categories return at once. The immediate refresh catches a
        /// registry value that is already written, and the scheduled checks catch one written
        /// later.
        /// </summary>
        private void HandleThemeChange(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category != UserPreferenceCategory.General
                && e.Category != UserPreferenceCategory.Color)
            {
                return;
            }

            RefreshThemeIfChanged();
            ScheduleThemeChecks();
        }

        /// <summary>
        /// Reads the Office theme into _uiThemeValue before looking at the override, so the color
        /// helpers see the current value even when the setting forces Dark or Light. When no
        /// registry key is found the value is -1. The override is trimmed and compared
        /// case-insensitively, and null counts as "Auto". Anything other than Dark or Light,
        /// including "Auto" or a typo, falls through to MapThemeValue.
        /// </summary>
        private bool ShouldUseDarkIcons()
        {
            _uiThemeValue = ReadOfficeThemeValue() ?? -1;

            string overrideValue = (Properties.Settings.Default.IconThemeOverride ?? "Auto").Trim();
            if (overrideValue.Equals("Dark", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (overrideValue.Equals("Light", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return MapThemeValue(_uiThemeValue);
        }

        /// <summary>
        /// Tries each key and value name in the order listed and returns the first one found, so an
        /// earlier entry wins over a later one that is also set. ReadRegistryValueFromHives does
        /// the lookup for each pair. Null means none of the pairs produced a value.
        /// </summary>
        private int? ReadOfficeThemeValue()
        {
            var candidates = new[]
            {
                (subKey: @"Software\Microsoft\Office\16.0\Common", name: "UI Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Common", name: "Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Common\Theme", name: "Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Common\UI Theme", name: "UI Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Common\General", name: "UI Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Common\Preferences", name: "UI Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Excel\Options", name: "UI Theme"),
                (subKey: @"Software\Microsoft\Office\16.0\Excel\Options", name: "Theme")
            };

            foreach (var (subKey, name) in candidates)
            {
                int? value = ReadRegistryValueFromHives(subKey, name);
                if (value.HasValue)
                {
                    return value.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares the new decision with _useDarkIcons and does nothing when they match. This
        /// makes the repeated checks from ScheduleThemeChecks cheap when the theme is unchanged.
        /// The field is updated before the redraw is queued, so a check that runs while the redraw
        /// is still pending does not queue a second one.
        /// </summary>
        private void RefreshThemeIfChanged()
        {
            bool useDark = ShouldUseDarkIcons();
            if (useDark == _useDarkIcons)
            {
                return;
            }

            _useDarkIcons = useDark;
            if (_uiContext != null)
            {
                // Post queues ApplyIcons on the captured UI context, because this method is also
                // called from the Task.Run loop in ScheduleThemeChecks. Without a context the
                // icons are applied on the calling thread.
                _uiContext.Post(_ => ApplyIcons(useDark), null);
            }
            else
            {
                ApplyIcons(useDark);
            }
        }

        /// <summary>
        /// Computes one navigation color and hands it, with the dark flag, to every internal viewer
        /// context and to each viewer, form or pane that currently exists. The null-conditional
        /// calls skip any that were never opened. Only the loop over internal contexts is guarded,
        /// so an exception from one of the later forms still propagates.
        /// </summary>
        private void ApplyNavigationThemeToViewers(bool useDark)
        {
            Color? navigationColor = GetNavigationThemeColor(useDark);
            try
            {
                foreach (var context in _internalViewerContexts.Values)
                {
                    context?.Viewer?.ApplyNavigationTheme(useDark, navigationColor);
                }
            }
            catch
            {
                // ignore theme refresh failures
            }
            _viewer?.ApplyNavigationTheme(useDark, navigationColor);
            _externalViewer?.ApplyNavigationTheme(useDark, navigationColor);
            _docSyncForm?.ApplyTheme(useDark, navigationColor);
            _multiDocExtractForm?.ApplyTheme(useDark, navigationColor);
            _aiExtractionForm?.ApplyTheme(useDark, navigationColor);
            _learnForm?.ApplyTheme(useDark, navigationColor);
            _agentPaneControl?.ApplyTheme(useDark, navigationColor);
            _evidenceReviewPaneControl?.ApplyTheme(useDark, navigationColor);
            _workProgramPaneControl?.ApplyTheme(useDark, navigationColor);
            _workProgramForm?.ApplyTheme(useDark, navigationColor);
        }

        /// <summary>
        /// The Office theme number takes precedence over the dark flag. 3 gives a grey #bdbdbd, 0
        /// or 5 gives white, and otherwise dark gives #212121 and light gives null. For example, a
        /// forced Dark override with _uiThemeValue 3 still yields the grey color while the icons
        /// are dark. With _uiThemeValue -1 and useDark true, the result is #212121.
        /// </summary>
        private Color? GetNavigationThemeColor(bool useDark)
        {
            if (_uiThemeValue == 3)
            {
                return ColorTranslator.FromHtml("#bdbdbd");
            }

            if (_uiThemeValue == 0 || _uiThemeValue == 5)
            {
                return ColorTranslator.FromHtml("#ffffff");
            }

            if (useDark)
            {
                return ColorTranslator.FromHtml("#212121");
            }

            return null;
        }

        /// <summary>
        /// Uses the same precedence as GetNavigationThemeColor for the toolbar background, but
        /// falls back to SystemColors.ControlLightLight instead of null. It reads the _useDarkIcons
        /// field rather than taking a parameter, so the last RefreshThemeIfChanged decision
        /// controls button, border, text and hover colors.
        /// </summary>
        private void ApplySnipToolbarTheme(Panel toolbar, ToggleSwitchControl processImagesToggle, Button cancelSnipButton)
        {
            if (toolbar == null || toolbar.IsDisposed)
            {
                return;
            }

            Color toolbarBackColor = _uiThemeValue == 3
                ? ColorTranslator.FromHtml("#bdbdbd")
                : _uiThemeValue == 0 || _uiThemeValue == 5
                    ? ColorTranslator.FromHtml("#ffffff")
                    : _useDarkIcons
                        ? ColorTranslator.FromHtml("#212121")
                        : SystemColors.ControlLightLight;
            Color buttonBackColor = _useDarkIcons
                ? Color.FromArgb(56, 56, 56)
                : Color.White;
            Color accentSelectedColor = ColorTranslator.FromHtml("#93E4C6");
            Color borderColor = _useDarkIcons
                ? Color.FromArgb(92, 92, 92)
                : Color.FromArgb(189, 189, 189);
            Color textColor = _useDarkIcons
                ? Color.WhiteSmoke
                : SystemColors.ControlText;
            Color hoverColor = _useDarkIcons
                ? Color.FromArgb(72, 72, 72)
                : Color.FromArgb(245, 245, 245);

            toolbar.BackColor = toolbarBackColor;

            // Only the toolbar's direct children and their children are recolored. Controls nested
            // any deeper keep their own colors.
            foreach (Control child in toolbar.Controls)
            {
                child.BackColor = toolbarBackColor;
                child.ForeColor = textColor;

                foreach (Control nested in child.Controls)
                {
                    nested.BackColor = toolbarBackColor;
                    nested.ForeColor = textColor;
                }
            }

            // The "on" accent color is the same in both themes. The off, border, thumb and
            // disabled colors switch with the theme, and Invalidate repaints the toggle with them.
            if (processImagesToggle != null && !processImagesToggle.IsDisposed)
            {
                processImagesToggle.OnBackColor = accentSelectedColor;
                processImagesToggle.OffBackColor = _useDarkIcons
                    ? Color.FromArgb(68, 68, 68)
                    : Color.FromArgb(224, 224, 224);
                processImagesToggle.BorderColor = borderColor;
                processImagesToggle.ThumbColor = _useDarkIcons
                    ? Color.FromArgb(245, 255, 252)
                    : Color.WhiteSmoke;
                processImagesToggle.DisabledBackColor = _useDarkIcons
                    ? Color.FromArgb(82, 82, 82)
                    : Color.FromArgb(210, 210, 210);
                processImagesToggle.DisabledThumbColor = _useDarkIcons
                    ? Color.FromArgb(190, 190, 190)
                    : Color.FromArgb(225, 225, 225);
                processImagesToggle.Invalidate();
            }

            if (cancelSnipButton != null && !cancelSnipButton.IsDisposed)
            {
                cancelSnipButton.BackColor = buttonBackColor;
                cancelSnipButton.ForeColor = textColor;
                cancelSnipButton.FlatAppearance.BorderColor = borderColor;
                cancelSnipButton.FlatAppearance.MouseOverBackColor = hoverColor;
                cancelSnipButton.FlatAppearance.MouseDownBackColor = hoverColor;
            }
        }

        /// <summary>
        /// The _themeChecksRunning flag stops a burst of events from starting several loops. While
        /// a loop runs, further calls return at once. The loop checks at about 0, 0.8, 2.8 and 6.8
        /// seconds, because the delays add up. The flag is cleared in finally so an exception does
        /// not block later schedules.
        /// </summary>
        private void ScheduleThemeChecks()
        {
            if (_themeChecksRunning)
            {
                return;
            }

            _themeChecksRunning = true;
            Task.Run(async () =>
            {
                try
                {
                    RefreshThemeIfChanged();
                    await Task.Delay(800).ConfigureAwait(false);
                    RefreshThemeIfChanged();
                    await Task.Delay(2000).ConfigureAwait(false);
                    RefreshThemeIfChanged();
                    await Task.Delay(4000).ConfigureAwait(false);
                    RefreshThemeIfChanged();
                }
                finally
                {
                    _themeChecksRunning = false;
                }
            });
        }

        /// <summary>
        /// Brings the snip controls in line with the internal viewer context of the newly active
        /// window before scheduling theme checks.
        /// </summary>
        private void Application_WindowActivate(Microsoft.Office.Interop.Excel.Workbook Wb, Microsoft.Office.Interop.Excel.Window Wn)
        {
            SyncSnipControlsFromContext(GetActiveInternalContext());
            ScheduleThemeChecks();
        }

        /// <summary>
        /// While the internal viewer is in use, rebinds its task pane to the active window. It
        /// keeps the pane shown only if it was visible before the rebind and hides it otherwise.
        /// Snip controls and theme checks follow, as on window activation.
        /// </summary>
        private void Application_WorkbookActivate(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            TraceViewerRouting("WorkbookActivate(theme-listener)", Wb);
            if (!_isExternalViewerActive && _viewer != null && !_viewer.IsDisposed)
            {
                // Visibility is read before the rebind so the decision reflects the pane the user
                // had open.
                bool shouldShowExistingPane = _viewerPane?.Visible == true;
                EnsureViewerPaneForActiveWindow(true);
                if (shouldShowExistingPane)
                {
                    GetOrCreateImageViewer(createIfMissing: true);
                }
                else if (_viewerPane != null)
                {
                    _viewerPane.Visible = false;
                }
                TraceViewerRouting("WorkbookActivate:after-pane-rebind", Wb);
            }
            SyncSnipControlsFromContext(GetActiveInternalContext());
            ScheduleThemeChecks();
        }

        /// <summary>
        /// Opening or creating a workbook only schedules theme checks. The snip controls are synced
        /// later by the activate events.
        /// </summary>
        private void Application_WorkbookOpen(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            ScheduleThemeChecks();
        }

        private void Application_NewWorkbook(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            ScheduleThemeChecks();
        }

        private void Application_SheetActivate(object Sh)
        {
            ScheduleThemeChecks();
        }

        /// <summary>
        /// Lists the active viewer's documents in RemoveDocumentForm, themes the dialog and removes
        /// whatever the user selects. Each option's label uses DisplayName, then the file name of
        /// OriginalPath, then a 1-based "Document N". For example, index 2 with neither name nor
        /// path shows "Document 3".
        /// </summary>
        private void removeChoose_Click(object sender, RibbonControlEventArgs e)
        {
            var viewer = GetActiveViewer();
            if (viewer?.DocumentManager == null ||
                viewer.DocumentManager.Count == 0)
            {
                MessageBox.Show("No documents are currently loaded.",
                                "Remove Document",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return;
            }

            var options = new List<RemoveDocumentForm.RemoveOption>();
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                var doc = viewer.DocumentManager.GetDocument(i);
                // Null documents are skipped, but each option keeps its real manager index in
                // Index, so the indices in the list may have gaps.
                if (doc == null)
                {
                    continue;
                }

                string label = !string.IsNullOrWhiteSpace(doc.DisplayName)
                                ? doc.DisplayName
                                : !string.IsNullOrWhiteSpace(doc.OriginalPath)
                                    ? Path.GetFileName(doc.OriginalPath)
                                    : $"Document {i + 1}";

                options.Add(new RemoveDocumentForm.RemoveOption
                {
                    Index = i,
                    Label = label,
                    Path = doc.OriginalPath
                });
            }

            // This is reached when every slot in the manager returned null.
            if (options.Count == 0)
            {
                MessageBox.Show("No removable documents found.",
                                "Remove Document",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return;
            }

            using (var form = new RemoveDocumentForm(options))
            {
                // Repeats the GetNavigationThemeColor mapping inline, using the stored
                // _useDarkIcons.
                Color? navigationColor = null;
                if (_uiThemeValue == 3)
                {
                    navigationColor = ColorTranslator.FromHtml("#bdbdbd");
                }
                else if (_uiThemeValue == 0 || _uiThemeValue == 5)
                {
                    navigationColor = ColorTranslator.FromHtml("#ffffff");
                }
                else if (_useDarkIcons)
                {
                    navigationColor = ColorTranslator.FromHtml("#212121");
                }
                form.ApplyTheme(_useDarkIcons, navigationColor);

                DialogResult dialogResult = form.ShowDialog();
                if (dialogResult == DialogResult.OK)
                {
                    // Prefers the multi-selection list with duplicates removed. When that list is
                    // null or empty, it uses SelectedDocumentIndex, where a negative value means
                    // nothing was chosen.
                    var workbookIndices = form.SelectedDocumentIndices?.Distinct().ToList()
                                          ?? new List<int>();
                    if (workbookIndices.Count == 0 && form.SelectedDocumentIndex >= 0)
                    {
                        workbookIndices.Add(form.SelectedDocumentIndex);
                    }

                    if (workbookIndices.Count == 0)
                    {
                        return;
                    }

                    // Indices are re-checked against the current Count and turned into document
                    // objects before removal. Removing by object avoids later indices shifting as
                    // earlier documents are removed.
                    var documentsToRemove = workbookIndices
                        .Where(i => i >= 0 && i < viewer.DocumentManager.Count)
                        .Select(i => viewer.DocumentManager.GetDocument(i))
                        .Where(d => d != null)
                        .ToList();

                    // A result of zero removed documents is reported as an error. A non-null
                    // ReferencesRemovedMessage is shown after a successful removal.
                    var removalResult = Globals.ThisAddIn.RemoveDocuments(viewer, documentsToRemove);
                    if (removalResult.DocumentsRemoved == 0)
                    {
                        MessageBox.Show("Could not remove the selected document(s).",
                                        "Remove Document",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        return;
                    }

                    if (removalResult.ReferencesRemovedMessage != null)
                    {
                        MessageBox.Show(removalResult.ReferencesRemovedMessage,
                                        "Remove Document",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                    }
                }
            }
        }

        private void removeNoSnips_Click(object sender, RibbonControlEventArgs e)
        {
            HandleRemovePages(false);
        }

        private void removeNoExceptionSnips_Click(object sender, RibbonControlEventArgs e)
        {
            HandleRemovePages(true);
        }

        /// <summary>
        /// Removes pages that have no snips, or with exceptionsOnly true (the
        /// removeNoExceptionSnips path) pages that have no exception snips. It then reports the
        /// result. An unloaded or empty viewer only produces a warning.
        /// </summary>
        private void HandleRemovePages(bool exceptionsOnly)
        {
            var viewer = GetActiveViewer();
            var manager = viewer?.DocumentManager;
            if (viewer == null || manager == null || manager.Count == 0)
            {
                MessageBox.Show("Please load documents before removing pages.",
                                "Remove Pages",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return;
            }

            PageRemovalSummary result = manager.RemovePagesWithoutSnips(exceptionsOnly);
            // AnyChanges false means nothing was removed, and the message names the snip kind used
            // for the test.
            if (!result.AnyChanges)
            {
                var scope = exceptionsOnly ? "exception snips" : "snips";
                MessageBox.Show($"No pages were removed because every page already contains {scope}.",
                                "Remove Pages",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                return;
            }

            // Documents left with no pages after the page removal are removed as whole documents,
            // and the snips that went with removed pages lose their references the same way.
            // The viewer is refreshed only after both steps have run.
            var removalResult = Globals.ThisAddIn.RemoveDocuments(viewer, result.EmptiedDocuments, result.DroppedHighlights);
            viewer.RefreshAfterDocumentMutation();
            // For example, 4 pages removed that left 1 document empty gives "4 page(s) removed. 1
            // document(s) were removed because they no longer contained any pages.", followed by
            // any references message.
            string message = $"{result.PagesRemoved} page(s) removed.";
            if (result.EmptiedDocuments.Count > 0)
            {
                message += $" {result.EmptiedDocuments.Count} document(s) were removed because they no longer contained any pages.";
            }
            if (removalResult.ReferencesRemovedMessage != null)
            {
                message += $" {removalResult.ReferencesRemovedMessage}";
            }

            MessageBox.Show(message,
                            "Remove Pages",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }

        /// <summary>
        /// The split button's main click opens the same chooser as its "choose" menu item.
        /// </summary>
        private void removeSplit_Click(object sender, RibbonControlEventArgs e)
        {
            this.removeChoose_Click(sender, e);
        }

        /// <summary>
        /// Reuses the open Multi-Doc Extract form when it still matches the active viewer and its
        /// document manager. Otherwise it closes the old form and builds a new one for the current
        /// viewer. It then shows the form, or brings it to the front if it is already visible. An
        /// empty or missing viewer stops with a warning.
        /// </summary>
        private void multiDocExtract_Click(object sender, RibbonControlEventArgs e)
        {
            var context = GetActiveViewer();
            if (context == null || context.DocumentManager == null || context.DocumentManager.Count == 0)
            {
                MessageBox.Show("Please load at least one document before running Multi-Doc Extract.",
                    "Multi-Doc Extract", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_multiDocExtractForm == null ||
                _multiDocExtractForm.IsDisposed ||
                !_multiDocExtractForm.MatchesContext(context.DocumentManager, context))
            {
                if (_multiDocExtractForm != null && !_multiDocExtractForm.IsDisposed)
                {
                    var previousForm = _multiDocExtractForm;
                    // The old form is closed before the new one is assigned because closing it
                    // runs its FormClosed handler, which sets _multiDocExtractForm to null. Done
                    // the other way round, that handler would clear the reference to the new form.
                    previousForm.Close();
                    previousForm.Dispose();
                }

                _multiDocExtractForm = new MultiDocExtractForm(context.DocumentManager, context);
                // Clearing the field when the form closes makes the next click build a fresh form
                // instead of touching a disposed one.
                _multiDocExtractForm.FormClosed += (s, args) => _multiDocExtractForm = null;
                // The full re-theme pass is used so the new form gets the current colors, which
                // also reapplies them to every other open viewer and form.
                ApplyNavigationThemeToViewers(_useDarkIcons);
            }

            if (!_multiDocExtractForm.Visible)
            {
                _multiDocExtractForm.Show();
            }
            else
            {
                _multiDocExtractForm.BringToFront();
            }
        }

    }
}
