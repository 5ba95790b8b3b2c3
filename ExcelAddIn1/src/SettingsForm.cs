/*
 * Builds the add-in's settings dialog. It reads the stored user settings into controls and writes
 * them back only when Save succeeds. The constructor fills a three-column table, one row per
 * setting. Stored values that are out of range or not recognised are clamped or replaced with
 * defaults, so every control starts in a valid state. AddColorRow registers each colour swatch in
 * _colorPanels by its setting key, and SaveSettings reads the swatches back through those same
 * keys. The Shown handler sizes the window to its content and centres it. The ChatGPT connect
 * button runs a blocking call in the background, and the _connectingChatGpt flag allows only one
 * such call at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Passes the three translations to UiLocalization.T, which picks one of them. Only the
        /// ChatGPT-related strings in this form go through it; the other labels are plain English
        /// literals.
        /// </summary>
        static string T(string english, string german, string dutch) =>
            UiLocalization.T(english, german, dutch);

        /// <summary>
        /// A property, not a field, so it is looked up again on each read. Resetting the button
        /// text after a connection attempt therefore uses whatever language is current at that
        /// moment.
        /// </summary>
        static string LabelConnectChatGpt =>
            T("Connect to ChatGPT", "Mit ChatGPT verbinden", "Verbinden met ChatGPT");

        /// <summary>
        /// Maps each setting key to its preview panel, filled by AddColorRow. SaveSettings indexes
        /// it with the exact keys used in the AddColorRow calls, so renaming one side without the
        /// other throws KeyNotFoundException. The Save handler catches that exception and shows it.
        /// ApplyTheme also uses these panels, to leave them uncoloured.
        /// </summary>
        readonly Dictionary<string, Panel> _colorPanels = new Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase);
        readonly NumericUpDown _zoomSensitivityUpDown;
        readonly NumericUpDown _zoomSmoothnessUpDown;
        readonly NumericUpDown _continuousScrollSpeedUpDown;
        readonly ComboBox _iconThemeOverrideCombo;
        readonly ComboBox _uiLanguageCombo;
        readonly ComboBox _defaultSnipAutoMoveCombo;
        readonly CheckBox _pdfImageOcrCheckBox;
        readonly CheckBox _confirmOverwriteCheckBox;
        readonly CheckBox _checkForUpdatesCheckBox;
        readonly CheckBox _alwaysUseDocumentPackCheckBox;
        readonly NumericUpDown _documentPackThresholdUpDown;
        /// <summary>
        /// Created only in the personal-AI branch of the constructor and left null otherwise.
        /// SaveSettings treats null as "do not touch the stored key".
        /// </summary>
        readonly TextBox _personalAiApiKeyTextBox;
        readonly Button _connectChatGptButton;
        /// <summary>
        /// Set when a connection attempt starts and cleared only on the UI thread once its result
        /// is shown. While it is set, further clicks return at once.
        /// </summary>
        bool _connectingChatGpt;

        /// <summary>
        /// Raised by the package button. The form does no packaging itself; whoever subscribes does
        /// the work.
        /// </summary>
        public event EventHandler PackageDocumentsRequested;

        /// <summary>
        /// Every control is loaded once from Properties.Settings.Default here. Edits stay in the
        /// controls until SaveSettings runs, so Cancel simply discards them.
        /// </summary>
        public SettingsForm()
        {
            Text = "Settings";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            // Both sizes come from the primary screen's working area, because the window is not
            // yet placed on a screen. FitWindowToContent refines them later, on the actual screen.
            MinimumSize = GetResponsiveMinimumSize();
            ClientSize = GetResponsiveClientSize();
            WindowIconHelper.Apply(this);

            // This panel fills the form and scrolls. The table inside is docked to the top and
            // auto-sizes to its full height, so on a short screen the panel shows a scrollbar
            // instead of clipping rows.
            var page = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Margin = Padding.Empty
            };
            Controls.Add(page);

            // Rows are addressed by fixed indices. 0–4 are colours, 5–10 are theme, language and
            // toggles, 11–13 are zoom and scroll, 14–16 are document pack, 17–18 are the AI key or
            // managed notice, 19–20 are ChatGPT, and 21 holds the buttons. Inserting a row means
            // shifting every later index.
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                RowCount = 22,
                Padding = new Padding(10),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty
            };
            // Column 0 (45%) holds labels and the 80-pixel column 1 holds colour swatches. Column
            // 2 (55%) holds the Change buttons. Single inputs start in column 1 and span columns
            // 1–2.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            page.Controls.Add(mainLayout);

            // The setting keys passed here must match the names SaveSettings reads from
            // _colorPanels.
            AddColorRow(mainLayout, "Text Snip Color", "TextSnipColor", SnipColors.Text, 0);
            AddColorRow(mainLayout, "Error Snip Color", "ErrorSnipColor", SnipColors.Error, 1);
            AddColorRow(mainLayout, "Tick Snip Color", "TickSnipColor", SnipColors.Tick, 2);
            AddColorRow(mainLayout, "Table Snip Color", "TableSnipColor", SnipColors.Table, 3);
            AddColorRow(mainLayout, "Sum Snip Color", "SumSnipColor", SnipColors.Sum, 4);

            // Icon theme selector
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var iconLabel = new Label
            {
                Text = "Icon Theme",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(iconLabel, 0, 5);

            _iconThemeOverrideCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Width = 160
            };
            _iconThemeOverrideCombo.Items.AddRange(new object[] { "Auto", "Dark", "Light" });
            // A null setting becomes "Auto" and whitespace is trimmed. Items.Contains uses string
            // equality, which is case-sensitive, so a stored "dark" falls back to "Auto".
            var currentTheme = (ExcelAddIn1.Properties.Settings.Default.IconThemeOverride ?? "Auto").Trim();
            if (!_iconThemeOverrideCombo.Items.Contains(currentTheme)) currentTheme = "Auto";
            _iconThemeOverrideCombo.SelectedItem = currentTheme;
            mainLayout.Controls.Add(_iconThemeOverrideCombo, 1, 5);
            mainLayout.SetColumnSpan(_iconThemeOverrideCombo, 2);

            // UI language selector
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var uiLanguageLabel = new Label
            {
                Text = "Language",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(uiLanguageLabel, 0, 6);

            _uiLanguageCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Width = 160
            };
            _uiLanguageCombo.Items.AddRange(new object[] { "English", "Deutsch", "Nederlands" });
            // The setting stores a language code, not the display name. Matching is by prefix, so
            // "de-DE" selects Deutsch, and anything else, including an empty string, selects
            // English. On save it is written back as the bare two-letter code.
            var currentUiLanguage = (ExcelAddIn1.Properties.Settings.Default.UiLanguage ?? "en").Trim();
            if (currentUiLanguage.StartsWith("de", StringComparison.OrdinalIgnoreCase)) _uiLanguageCombo.SelectedItem = "Deutsch";
            else if (currentUiLanguage.StartsWith("nl", StringComparison.OrdinalIgnoreCase)) _uiLanguageCombo.SelectedItem = "Nederlands";
            else _uiLanguageCombo.SelectedItem = "English";
            mainLayout.Controls.Add(_uiLanguageCombo, 1, 6);
            mainLayout.SetColumnSpan(_uiLanguageCombo, 2);

            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _pdfImageOcrCheckBox = new CheckBox
            {
                Text = "Process PDF images asynchronously",
                AutoSize = true,
                Checked = ExcelAddIn1.Properties.Settings.Default.EnablePdfImageOcrAsync,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(_pdfImageOcrCheckBox, 0, 7);
            mainLayout.SetColumnSpan(_pdfImageOcrCheckBox, 3);

            // Default auto-move direction for new snips
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var autoMoveLabel = new Label
            {
                Text = "Def. Auto Move",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(autoMoveLabel, 0, 8);

            _defaultSnipAutoMoveCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Width = 160
            };
            _defaultSnipAutoMoveCombo.Items.AddRange(new object[] { "Down", "Up", "Left", "Right", "Off" });
            // Same fallback as the theme combo: null, or a value not among the five items, shows
            // "Down".
            var currentAutoMove = (ExcelAddIn1.Properties.Settings.Default.DefaultSnipAutoMoveDirection ?? "Down").Trim();
            if (!_defaultSnipAutoMoveCombo.Items.Contains(currentAutoMove)) currentAutoMove = "Down";
            _defaultSnipAutoMoveCombo.SelectedItem = currentAutoMove;
            mainLayout.Controls.Add(_defaultSnipAutoMoveCombo, 1, 8);
            mainLayout.SetColumnSpan(_defaultSnipAutoMoveCombo, 2);

            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _confirmOverwriteCheckBox = new CheckBox
            {
                Text = "Ask before overwriting existing cell data",
                AutoSize = true,
                Checked = ExcelAddIn1.Properties.Settings.Default.ConfirmOverwriteBeforeSnipWrite,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(_confirmOverwriteCheckBox, 0, 9);
            mainLayout.SetColumnSpan(_confirmOverwriteCheckBox, 3);

            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _checkForUpdatesCheckBox = new CheckBox
            {
                Text = "Check for new versions",
                AutoSize = true,
                Checked = ExcelAddIn1.Properties.Settings.Default.CheckForUpdates,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(_checkForUpdatesCheckBox, 0, 10);
            mainLayout.SetColumnSpan(_checkForUpdatesCheckBox, 3);

            // 🔎 Zoom sensitivity
            var zoomSensLabel = new Label
            {
                Text = "Zoom Sensitivity",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(zoomSensLabel, 0, 11);

            // Object initializers assign in source order, so Minimum and Maximum are in place
            // before Value. Value is clamped first because NumericUpDown throws
            // ArgumentOutOfRangeException outside its range. For example, a stored 7.5 shows as
            // 5.00 and 0.1 shows as 0.20.
            _zoomSensitivityUpDown = new NumericUpDown
            {
                Minimum = new decimal(0.20),
                Maximum = new decimal(5.00),
                DecimalPlaces = 2,
                Increment = new decimal(0.10),
                Anchor = AnchorStyles.Left,
                Width = 100,
                Value = (decimal)Math.Max(0.2, Math.Min(5.0, ExcelAddIn1.Properties.Settings.Default.ZoomSensitivity))
            };
            mainLayout.SetColumnSpan(_zoomSensitivityUpDown, 2);
            mainLayout.Controls.Add(_zoomSensitivityUpDown, 1, 11);

            // 🎚️ Zoom smoothness
            var zoomSmoothnessLabel = new Label
            {
                Text = "Zoom Smoothness",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(zoomSmoothnessLabel, 0, 12);

            // Limited to 0.00–0.95 in steps of 0.05, with the stored value clamped the same way. A
            // stored 1.2 opens as 0.95.
            _zoomSmoothnessUpDown = new NumericUpDown
            {
                Minimum = new decimal(0.00),
                Maximum = new decimal(0.95),
                DecimalPlaces = 2,
                Increment = new decimal(0.05),
                Anchor = AnchorStyles.Left,
                Width = 100,
                Value = (decimal)Math.Max(0.0, Math.Min(0.95, ExcelAddIn1.Properties.Settings.Default.ZoomSmoothness))
            };
            mainLayout.SetColumnSpan(_zoomSmoothnessUpDown, 2);
            mainLayout.Controls.Add(_zoomSmoothnessUpDown, 1, 12);

            // 📜 Continuous scroll speed
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var contScrollLabel = new Label
            {
                Text = "PDF scroll speed",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(contScrollLabel, 0, 13);

            // Clamped to 0.25–4.00 before assignment, for the same reason as the zoom sensitivity
            // control.
            _continuousScrollSpeedUpDown = new NumericUpDown
            {
                Minimum = new decimal(0.25),
                Maximum = new decimal(4.00),
                DecimalPlaces = 2,
                Increment = new decimal(0.10),
                Anchor = AnchorStyles.Left,
                Width = 100,
                Value = (decimal)Math.Max(0.25, Math.Min(4.0, ExcelAddIn1.Properties.Settings.Default.ContinuousScrollSpeed))
            };
            mainLayout.SetColumnSpan(_continuousScrollSpeedUpDown, 2);
            mainLayout.Controls.Add(_continuousScrollSpeedUpDown, 1, 13);

            // Document pack settings
            _alwaysUseDocumentPackCheckBox = new CheckBox
            {
                Text = "Always use folder-based document storage",
                AutoSize = true,
                Checked = ExcelAddIn1.Properties.Settings.Default.AlwaysUseDocumentPack,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(_alwaysUseDocumentPackCheckBox, 0, 14);
            mainLayout.SetColumnSpan(_alwaysUseDocumentPackCheckBox, 3);

            var packThresholdLabel = new Label
            {
                Text = "Prompt after this many documents",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            mainLayout.Controls.Add(packThresholdLabel, 0, 15);

            // No DecimalPlaces is set, so the value is a whole number from 1 to 500. A stored 0
            // opens as 1 and 1000 as 500.
            _documentPackThresholdUpDown = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 500,
                Increment = 1,
                Anchor = AnchorStyles.Left,
                Width = 100,
                Value = (decimal)Math.Max(1, Math.Min(500, ExcelAddIn1.Properties.Settings.Default.DocumentPackThreshold))
            };
            // The threshold only applies when folder storage is not forced, so its enabled state
            // follows the checkbox. The lambda keeps the two in sync after edits. A disabled
            // threshold is still saved.
            _documentPackThresholdUpDown.Enabled = !_alwaysUseDocumentPackCheckBox.Checked;
            _alwaysUseDocumentPackCheckBox.CheckedChanged += (s, e) => _documentPackThresholdUpDown.Enabled = !_alwaysUseDocumentPackCheckBox.Checked;
            mainLayout.SetColumnSpan(_documentPackThresholdUpDown, 2);
            mainLayout.Controls.Add(_documentPackThresholdUpDown, 1, 15);

            var packageButton = new Button
            {
                Text = "Package workbook and documents...",
                AutoSize = true,
                Padding = new Padding(12, 4, 12, 4),
                Margin = new Padding(0, 8, 0, 4)
            };
            // The null-conditional call makes the button a no-op when nothing has subscribed.
            packageButton.Click += (s, e) => PackageDocumentsRequested?.Invoke(this, EventArgs.Empty);
            mainLayout.Controls.Add(packageButton, 0, 16);
            mainLayout.SetColumnSpan(packageButton, 3);

            // Row 17 holds either the managed-settings notice or the API key box. The key box's
            // explanation uses row 18.
            const int personalAiApiKeyRow = 17;

            // Managed configuration is checked first. A licence that is both managed and has
            // personalAI shows only the notice, so no key box is built and SaveSettings leaves the
            // stored key alone.
            if (LicenseService.Instance.IsLicensed && LicenseService.Instance.IsManagedConfigurationEnabled)
            {
                var managedInfo = new Label
                {
                    Text = "Company AI settings are managed in the CysaFen company portal.",
                    AutoSize = true,
                    MaximumSize = new Size(420, 0),
                    ForeColor = SystemColors.GrayText,
                    Margin = new Padding(0, 8, 0, 6)
                };
                mainLayout.Controls.Add(managedInfo, 0, personalAiApiKeyRow);
                mainLayout.SetColumnSpan(managedInfo, 3);
            }
            else if (LicenseService.Instance.IsLicensed && LicenseService.Instance.HasFeature("personalAI"))
            {
                var apiKeyLabel = new Label
                {
                    Text = "Company OpenAI API key",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Padding = new Padding(0, 8, 0, 0)
                };
                mainLayout.Controls.Add(apiKeyLabel, 0, personalAiApiKeyRow);

                // Masked with the system password character and prefilled from PersonalAiKeyStore.
                // Whatever is in the box is passed to SaveApiKey on save, including an empty
                // string.
                _personalAiApiKeyTextBox = new TextBox
                {
                    Width = 260,
                    Anchor = AnchorStyles.Left | AnchorStyles.Right,
                    UseSystemPasswordChar = true,
                    Text = PersonalAiKeyStore.GetApiKey()
                };
                mainLayout.Controls.Add(_personalAiApiKeyTextBox, 1, personalAiApiKeyRow);
                mainLayout.SetColumnSpan(_personalAiApiKeyTextBox, 2);

                var apiKeyInfo = new Label
                {
                    Text = "Personal AI only. Stored encrypted for this Windows user and sent directly to OpenAI, never to CysaFen.",
                    AutoSize = true,
                    MaximumSize = new Size(420, 0),
                    ForeColor = SystemColors.GrayText,
                    Margin = new Padding(0, 0, 0, 6)
                };
                mainLayout.Controls.Add(apiKeyInfo, 0, personalAiApiKeyRow + 1);
                mainLayout.SetColumnSpan(apiKeyInfo, 3);
            }

            // Enabled is computed once here. The click handler checks the licence again, because
            // it can change while the dialog is open.
            _connectChatGptButton = new Button
            {
                Name = "connectChatGptButton",
                Text = LabelConnectChatGpt,
                AutoSize = true,
                Padding = new Padding(12, 4, 12, 4),
                Margin = new Padding(0, 8, 0, 4),
                Enabled = LicenseService.Instance.IsLicensed && LicenseService.Instance.HasFeature("mcp")
            };
            _connectChatGptButton.Click += ConnectChatGptButton_Click;
            mainLayout.Controls.Add(_connectChatGptButton, 0, 19);
            mainLayout.SetColumnSpan(_connectChatGptButton, 3);

            var chatGptInfo = new Label
            {
                Text = T(
                    "Set up CysaFen in the ChatGPT desktop app. Requires an active license with MCP access.",
                    "CysaFen in der ChatGPT-Desktop-App einrichten. Eine aktive Lizenz mit MCP-Freigabe ist erforderlich.",
                    "Stel CysaFen in de ChatGPT-desktopapp in. Een actieve licentie met MCP-toegang is vereist."),
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 0, 0, 6)
            };
            mainLayout.Controls.Add(chatGptInfo, 0, 20);
            mainLayout.SetColumnSpan(chatGptInfo, 3);

            // RightToLeft flow places the first added control at the far right. Cancel therefore
            // sits rightmost with Save to its left.
            var buttonFlow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true
            };
            mainLayout.Controls.Add(buttonFlow, 0, 21);
            mainLayout.SetColumnSpan(buttonFlow, 3);

            // Setting DialogResult means a click closes a modal dialog with Cancel, with no
            // handler needed.
            var cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = GetButtonMinimumSize("Cancel"),
                Padding = new Padding(12, 4, 12, 4)
            };
            buttonFlow.Controls.Add(cancelButton);

            var saveButton = new Button
            {
                Text = "Save",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = GetButtonMinimumSize("Save"),
                Padding = new Padding(12, 4, 12, 4)
            };
            // Save has no DialogResult of its own, so the dialog only closes after SaveSettings
            // returns. If it throws, the message is shown and the form stays open with the edits
            // intact.
            saveButton.Click += (s, e) =>
            {
                try
                {
                    SaveSettings();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            buttonFlow.Controls.Add(saveButton);

            // Enter triggers Save's click handler, and Escape triggers Cancel.
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            // Sizing waits until Shown, when the handle exists and the form is on its real screen.
            // Fitting runs before the working-area check so that centring uses the final size.
            Shown += (s, e) =>
            {
                FitWindowToContent(mainLayout);
                EnsureWindowFitsWorkingArea();
            };

            DialogWindowStateManager.Attach(this);
        }

        /// <summary>
        /// Rechecks the licence and disables the button. It then runs
        /// ChatGptConnectionService.Connect on a pool thread and marshals the outcome back to the
        /// UI thread for display.
        /// </summary>
        void ConnectChatGptButton_Click(object sender, EventArgs e)
        {
            if (_connectingChatGpt)
            {
                return;
            }

            // The licence may have changed since the button was enabled. In that case the licence
            // message is shown and no background work starts.
            if (!LicenseService.Instance.IsLicensed || !LicenseService.Instance.HasFeature("mcp"))
            {
                ShowChatGptConnectionResult(ChatGptConnectionStatus.LicenseRequired);
                return;
            }

            _connectingChatGpt = true;
            _connectChatGptButton.Enabled = false;
            _connectChatGptButton.Text = T("Connecting...", "Verbindung wird eingerichtet...", "Verbinden...");

            // Run the synchronous Connect() call on a worker thread so it cannot
            // freeze the settings window.
            System.Threading.Tasks.Task.Run(() => ChatGptConnectionService.Connect()).ContinueWith(completed =>
            {
                try
                {
                    // BeginInvoke needs a live window handle. If the form was closed during the
                    // call, the result is dropped and no message appears.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    // BeginInvoke queues the delegate on the UI thread without waiting. The form
                    // can still close between the check above and this call, which throws
                    // InvalidOperationException and is caught below.
                    BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        // Checked again because the form may be disposed after the delegate was
                        // queued but before it runs.
                        if (IsDisposed)
                        {
                            return;
                        }
                        _connectingChatGpt = false;
                        _connectChatGptButton.Text = LabelConnectChatGpt;
                        // Re-evaluates the licence instead of simply re-enabling, so a licence
                        // lost during the attempt leaves the button off.
                        _connectChatGptButton.Enabled = LicenseService.Instance.IsLicensed && LicenseService.Instance.HasFeature("mcp");
                        // Result is read only after RanToCompletion, so a faulted or cancelled
                        // task never rethrows here. Any such task, including an exception inside
                        // Connect, is reported as Failed.
                        ShowChatGptConnectionResult(
                            completed.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                                ? completed.Result
                                : ChatGptConnectionStatus.Failed);
                    }));
                }
                catch (System.InvalidOperationException)
                {
                    // The settings window was closed while connecting.
                }
            });
        }

        /// <summary>
        /// Chooses one localized message for the status and shows it owned by this form. Only
        /// Connected gets the information icon; every other status gets a warning.
        /// </summary>
        void ShowChatGptConnectionResult(ChatGptConnectionStatus status)
        {
            string message;
            switch (status)
            {
                case ChatGptConnectionStatus.Connected:
                    message = T(
                        "CysaFen is configured for ChatGPT and the server check passed.\n\nRestart the ChatGPT desktop app, then start a local Work chat and ask it to use CysaFen.",
                        "CysaFen ist für ChatGPT eingerichtet und der Server wurde erfolgreich geprüft.\n\nStarten Sie die ChatGPT-Desktop-App neu. Öffnen Sie danach einen lokalen Arbeitschat (Work) und bitten Sie ChatGPT, CysaFen zu verwenden.",
                        "CysaFen is ingesteld voor ChatGPT en de servercontrole is geslaagd.\n\nStart de ChatGPT-desktopapp opnieuw en vraag in een lokale Work-chat om CysaFen te gebruiken.");
                    break;
                case ChatGptConnectionStatus.LicenseRequired:
                    message = T(
                        "Activate or refresh your CysaFen license in Excel. Your license must include MCP access.",
                        "Aktivieren Sie Ihre CysaFen-Lizenz in Excel erneut. Ihre Lizenz muss die MCP-Freigabe enthalten.",
                        "Activeer uw CysaFen-licentie opnieuw in Excel. Uw licentie moet MCP-toegang bevatten.");
                    break;
                case ChatGptConnectionStatus.MissingServer:
                    message = T(
                        "The CysaFen connection component is missing. Reinstall the latest CysaFen installer, then try again.",
                        "Die CysaFen-Verbindungskomponente fehlt. Installieren Sie CysaFen mit dem aktuellen Installer erneut und versuchen Sie es noch einmal.",
                        "Het CysaFen-verbindingsonderdeel ontbreekt. Installeer de nieuwste CysaFen-versie opnieuw en probeer het nogmaals.");
                    break;
                case ChatGptConnectionStatus.ConfigurationInvalid:
                    message = T(
                        "ChatGPT settings could not be updated safely. They were left unchanged. Check the MCP connections in ChatGPT settings or contact CysaFen support.",
                        "Die ChatGPT-Einstellungen konnten nicht sicher aktualisiert werden und bleiben unverändert. Prüfen Sie die MCP-Verbindungen in ChatGPT oder wenden Sie sich an den CysaFen-Support.",
                        "De ChatGPT-instellingen konden niet veilig worden bijgewerkt en zijn ongewijzigd. Controleer de MCP-verbindingen of neem contact op met CysaFen-support.");
                    break;
                // Covers Failed and any other status value not listed above.
                default:
                    message = T(
                        "CysaFen could not complete the connection setup. Make sure ChatGPT is installed and its settings are writable, then try again. Contact CysaFen support if this continues.",
                        "CysaFen konnte die Verbindung nicht fertig einrichten. Prüfen Sie, ob ChatGPT installiert ist und seine Einstellungen geändert werden dürfen. Versuchen Sie es erneut oder wenden Sie sich an den CysaFen-Support.",
                        "CysaFen kon de verbinding niet instellen. Controleer of ChatGPT is geïnstalleerd en de instellingen gewijzigd mogen worden. Probeer opnieuw of neem contact op met CysaFen-support.");
                    break;
            }

            // Passing this as owner keeps the message box modal to the settings window, not to
            // Excel's main window.
            MessageBox.Show(this, message, LabelConnectChatGpt, MessageBoxButtons.OK, status == ChatGptConnectionStatus.Connected ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Measures the caption in the message-box font without padding, then adds 36 pixels of
        /// width and 16 of height, with a floor of 96×36. For example, a 30×15 text gives 96×36,
        /// and an 80-pixel text gives 116 wide.
        /// </summary>
        static Size GetButtonMinimumSize(string text)
        {
            var textSize = TextRenderer.MeasureText(
                text ?? string.Empty,
                SystemFonts.MessageBoxFont,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            return new Size(
                Math.Max(96, textSize.Width + 36),
                Math.Max(36, textSize.Height + 16));
        }

        /// <summary>
        /// Clamps the working area minus 80 into 380–460 wide and 460–540 tall. A 1366×728 area
        /// gives 460×540, and a 400-pixel-wide area gives 380 wide.
        /// </summary>
        static Size GetResponsiveMinimumSize()
        {
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(460, Math.Max(380, workingArea.Width - 80)),
                Math.Min(540, Math.Max(460, workingArea.Height - 80)));
        }

        /// <summary>
        /// Same pattern for the starting client size: area minus 120 clamped to 440–560 wide, and
        /// minus 160 clamped to 620–760 tall. A 728-pixel-high area gives 620.
        /// </summary>
        static Size GetResponsiveClientSize()
        {
            var workingArea = GetSafeWorkingArea();
            return new Size(
                Math.Min(560, Math.Max(440, workingArea.Width - 120)),
                Math.Min(760, Math.Max(620, workingArea.Height - 160)));
        }

        /// <summary>
        /// Finds how tall the table wants to be at a width that fits the screen, then sets the
        /// client area to that size plus margins. The result never drops below the minimums or
        /// exceeds the working area.
        /// </summary>
        void FitWindowToContent(Control content)
        {
            if (content == null)
            {
                return;
            }

            Rectangle workingArea;
            try
            {
                // Uses the screen holding most of the form. If that lookup throws, it falls back
                // to the primary screen or a fixed rectangle.
                workingArea = Screen.FromControl(this).WorkingArea;
            }
            catch
            {
                workingArea = GetSafeWorkingArea();
            }
            // For example, a 1040-pixel-high area with a 23-pixel caption and 4-pixel borders
            // gives 1040 − 23 − 8 − 48 = 961, with a floor of 360.
            var maximumHeight = Math.Max(
                360,
                workingArea.Height - SystemInformation.CaptionHeight - SystemInformation.FrameBorderSize.Height * 2 - 48);
            var maximumWidth = Math.Max(
                360,
                workingArea.Width - SystemInformation.FrameBorderSize.Width * 2 - 48);
            // MinimumSize is an outer size, so the frame and caption thickness are subtracted to
            // compare it with client dimensions.
            var chromeHeight = Math.Max(0, Height - ClientSize.Height);
            var chromeWidth = Math.Max(0, Width - ClientSize.Width);
            var minimumClientHeight = Math.Max(420, MinimumSize.Height - chromeHeight);
            var minimumClientWidth = Math.Max(380, MinimumSize.Width - chromeWidth);
            // The width passed to the layout query: the current client width less 16, capped at
            // the screen maximum and never below the minimum client width.
            var clientWidth = Math.Max(minimumClientWidth, Math.Min(ClientSize.Width - 16, maximumWidth));

            // Forces a layout pass so the preferred size reflects the controls as they are now.
            content.PerformLayout();
            var preferred = content.GetPreferredSize(new Size(clientWidth, 0));
            // Adds 28 and 24 pixels around the table's preferred size. The outer Min runs last, so
            // the screen limit wins if the minimum would exceed it.
            ClientSize = new Size(
                Math.Min(Math.Max(minimumClientWidth, preferred.Width + 28), maximumWidth),
                Math.Min(Math.Max(minimumClientHeight, preferred.Height + 24), maximumHeight));
        }

        /// <summary>
        /// Shrinks the window to 24 pixels less than the working area, but not below MinimumSize,
        /// then centres it. For example, a 600×800 window on a 1920×1040 area at the origin is
        /// placed at (660, 120).
        /// </summary>
        void EnsureWindowFitsWorkingArea()
        {
            Rectangle workingArea;
            try
            {
                workingArea = Screen.FromControl(this).WorkingArea;
            }
            catch
            {
                workingArea = GetSafeWorkingArea();
            }
            Size = new Size(
                Math.Max(MinimumSize.Width, Math.Min(Width, workingArea.Width - 24)),
                Math.Max(MinimumSize.Height, Math.Min(Height, workingArea.Height - 24)));
            // Math.Max(0, …) pins the window to the top-left corner of the area when it is still
            // larger than the area after the size clamp.
            Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2));
        }

        /// <summary>
        /// Used wherever a screen lookup can fail. It returns 1024×768 at the origin when the
        /// primary screen cannot be read.
        /// </summary>
        static Rectangle GetSafeWorkingArea()
        {
            try
            {
                return Screen.PrimaryScreen.WorkingArea;
            }
            catch
            {
                return new Rectangle(0, 0, 1024, 768);
            }
        }

        /// <summary>
        /// Recolours the whole control tree recursively. Containers get the panel colour, and
        /// combos, spinners, buttons and checkboxes get the input colour. Everything else,
        /// including the form, labels and the key text box, gets the background, which
        /// customBackColor overrides.
        /// </summary>
        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            var back = customBackColor ?? (useDark ? ColorTranslator.FromHtml("#212121") : SystemColors.Control);
            var fore = useDark ? Color.WhiteSmoke : SystemColors.ControlText;
            var panel = useDark ? ColorTranslator.FromHtml("#2b2b2b") : SystemColors.Control;
            var boxBack = useDark ? Color.FromArgb(45, 45, 45) : Color.White;
            void Apply(Control ctl)
            {
                // Swatch panels keep their BackColor because it holds the chosen colour that
                // SaveSettings writes out; theming it would overwrite the user's pick. They still
                // get the foreground colour.
                if (!(ctl is Panel p) || !_colorPanels.Values.Contains(p))
                {
                    if (ctl is TableLayoutPanel || ctl is FlowLayoutPanel || ctl is Panel)
                        ctl.BackColor = panel;
                    else if (ctl is ComboBox || ctl is NumericUpDown || ctl is Button || ctl is CheckBox)
                        ctl.BackColor = boxBack;
                    else
                        ctl.BackColor = back;
                }
                ctl.ForeColor = fore;
                foreach (Control child in ctl.Controls) Apply(child);
            }
            Apply(this);
        }

        /// <summary>
        /// Adds one colour row: the label in column 0, the swatch in column 1 and the Change button
        /// in column 2. Reusing a settingKey replaces the earlier swatch in the dictionary.
        /// </summary>
        void AddColorRow(TableLayoutPanel layout, string labelText, string settingKey, Color initialColor, int rowIndex)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 0, 0)
            };
            layout.Controls.Add(label, 0, rowIndex);

            var previewPanel = new Panel
            {
                BackColor = initialColor,
                Width = 48,
                Height = 24,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 6, 0, 0)
            };
            layout.Controls.Add(previewPanel, 1, rowIndex);
            _colorPanels[settingKey] = previewPanel;

            var changeButton = new Button
            {
                Text = "Change…",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(8, 2, 0, 0)
            };
            // The dialog starts from the swatch's current colour, and the swatch changes only on
            // OK. The choice lives only in the panel until Save.
            changeButton.Click += (s, e) =>
            {
                using (var dlg = new ColorDialog())
                {
                    dlg.Color = previewPanel.BackColor;
                    dlg.FullOpen = true;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        previewPanel.BackColor = dlg.Color;
                }
            };
            layout.Controls.Add(changeButton, 2, rowIndex);
        }

        /// <summary>
        /// Copies every control value into Properties.Settings.Default, stores the personal AI key
        /// if its box exists, then calls Save. Exceptions propagate to the Save button handler,
        /// which keeps the dialog open.
        /// </summary>
        void SaveSettings()
        {
            var settings = ExcelAddIn1.Properties.Settings.Default;
            // Colours are stored as HTML colour strings produced by ColorTranslator.ToHtml, which
            // ignores alpha.
            settings.TextSnipColor = ColorTranslator.ToHtml(_colorPanels["TextSnipColor"].BackColor);
            settings.ErrorSnipColor = ColorTranslator.ToHtml(_colorPanels["ErrorSnipColor"].BackColor);
            settings.TickSnipColor = ColorTranslator.ToHtml(_colorPanels["TickSnipColor"].BackColor);
            settings.TableSnipColor = ColorTranslator.ToHtml(_colorPanels["TableSnipColor"].BackColor);
            settings.SumSnipColor = ColorTranslator.ToHtml(_colorPanels["SumSnipColor"].BackColor);

            // Zoom settings
            settings.ZoomSensitivity = (double)_zoomSensitivityUpDown.Value;
            settings.ZoomSmoothness = (double)_zoomSmoothnessUpDown.Value;

            // Continuous scroll settings
            settings.ContinuousScrollSpeed = (double)_continuousScrollSpeedUpDown.Value;

            // Icon theme setting
            settings.IconThemeOverride = (_iconThemeOverrideCombo.SelectedItem as string) ?? "Auto";

            // Turns the display name back into the code that the constructor reads. A null or
            // unrecognised selection stores "en".
            var selectedLanguage = _uiLanguageCombo.SelectedItem as string;
            if (string.Equals(selectedLanguage, "Deutsch", StringComparison.OrdinalIgnoreCase)) settings.UiLanguage = "de";
            else if (string.Equals(selectedLanguage, "Nederlands", StringComparison.OrdinalIgnoreCase)) settings.UiLanguage = "nl";
            else settings.UiLanguage = "en";

            settings.EnablePdfImageOcrAsync = _pdfImageOcrCheckBox.Checked;
            // The null fallback mirrors the constructor's default of "Down".
            settings.DefaultSnipAutoMoveDirection = (_defaultSnipAutoMoveCombo.SelectedItem as string) ?? "Down";
            settings.ConfirmOverwriteBeforeSnipWrite = _confirmOverwriteCheckBox.Checked;
            settings.CheckForUpdates = _checkForUpdatesCheckBox.Checked;

            // Document pack
            settings.DocumentPackThreshold = (int)_documentPackThresholdUpDown.Value;
            settings.AlwaysUseDocumentPack = _alwaysUseDocumentPackCheckBox.Checked;

            // Null when the key row was never built, as for managed or non-personal-AI licences,
            // so the stored key is left unchanged.
            if (_personalAiApiKeyTextBox != null)
            {
                PersonalAiKeyStore.SaveApiKey(_personalAiApiKeyTextBox.Text);
            }

            // Runs last, so only a pass that completed every assignment is persisted.
            settings.Save();
        }
    }
}
