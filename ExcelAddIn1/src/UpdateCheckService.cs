/*
 * Checks a remote JSON manifest for a newer add-in version and shows a download prompt at most
 * once per session. NotifyApplicationInUse is the entry point: an interlocked flag lets only the
 * first call schedule a check, a hidden control is created on the calling thread for marshaling,
 * and after two seconds a background task runs CheckForUpdateAsync. That method resolves the
 * manifest URL from an environment variable, a config setting or a default. It fetches and parses
 * the version, compares it with the assembly version and the saved dismissed version, then picks a
 * download URL. The prompt is marshaled back to the UI thread, where the user's choice either
 * opens the URL or saves the version as dismissed.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace ExcelAddIn1
{
    /// <summary>
    /// CheckForUpdateAsync builds this only when an update is found and returns null otherwise, so
    /// every instance it creates has IsUpdateAvailable set to true.
    /// </summary>
    internal sealed class UpdateCheckResult
    {
        public Version InstalledVersion { get; set; }
        public Version LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public bool IsUpdateAvailable { get; set; }
    }

    internal static class UpdateCheckService
    {
        /// <summary>
        /// Used when neither the environment override nor the app setting supplies a manifest URL.
        /// </summary>
        private const string DefaultManifestUrl = "https://updates.example/product/latest.json";

        /// <summary>
        /// Wait between the first in-use notification and the network check.
        /// </summary>
        private static readonly TimeSpan InUseDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// One client for the process; CreateHttpClient enables TLS 1.2 before it is built.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();
        /// <summary>
        /// Hidden control whose window handle belongs to the thread that first called
        /// NotifyApplicationInUse, so BeginInvoke on it runs code on that thread.
        /// </summary>
        private static Control _uiMarshal;
        /// <summary>
        /// 0 or 1; it is set by the first scheduling call and never reset here, so later calls in
        /// the same process are ignored.
        /// </summary>
        private static int _checkScheduled;
        /// <summary>
        /// Same once-only pattern, so two checks can never show two dialogs.
        /// </summary>
        private static int _promptShownThisSession;

        public static void NotifyApplicationInUse(string reason = null)
        {
            // This returns before the flag is set, so a call made after the setting is turned on
            // can still schedule a check.
            if (!Properties.Settings.Default.CheckForUpdates)
            {
                CysaFenDebugLog.Log("UpdateCheck",
                    "NotifyApplicationInUse skipped (CheckForUpdates disabled). reason=" + (reason ?? "<null>"));
                return;
            }

            // Exchange returns the previous value: only the first caller sees 0 and continues.
            if (Interlocked.Exchange(ref _checkScheduled, 1) != 0)
            {
                CysaFenDebugLog.Log("UpdateCheck",
                    "NotifyApplicationInUse ignored (already scheduled). reason=" + (reason ?? "<null>"));
                return;
            }

            // This is captured on the calling thread because the thread-pool thread inside
            // Task.Run would not carry this context.
            var uiContext = SynchronizationContext.Current;

            try
            {
                // This must run on the calling thread so the control's handle is bound to it; on
                // failure the SynchronizationContext path in ShowUpdatePromptOnUiThread is used
                // instead.
                EnsureUiMarshalControl();
            }
            catch (Exception marshalEx)
            {
                CysaFenDebugLog.Log("UpdateCheck", "UI marshal control failed: " + marshalEx.Message);
            }

            CysaFenDebugLog.Log("UpdateCheck",
                "CysaFen in use — scheduling update check. reason=" + (reason ?? "<null>")
                + " log=" + GetLogPath()
                + " installed=" + FormatVersion(GetInstalledVersion())
                + " assembly=" + GetAssemblyLocation());

            // Fire-and-forget: nothing awaits this task, so every exception is caught and logged
            // inside it.
            Task.Run(async () =>
            {
                try
                {
                    // With ConfigureAwait(false), the rest of the task runs on a pool thread,
                    // which is why the prompt needs explicit marshaling.
                    await Task.Delay(InUseDelay).ConfigureAwait(false);
                    CysaFenDebugLog.Log("UpdateCheck", "Running update check...");
                    var result = await CheckForUpdateAsync(CancellationToken.None).ConfigureAwait(false);
                    if (result == null || !result.IsUpdateAvailable)
                    {
                        CysaFenDebugLog.Log("UpdateCheck", "No update prompt will be shown.");
                        return;
                    }

                    if (Interlocked.Exchange(ref _promptShownThisSession, 1) != 0)
                    {
                        CysaFenDebugLog.Log("UpdateCheck", "Prompt already shown this session; skipping.");
                        return;
                    }

                    CysaFenDebugLog.Log("UpdateCheck",
                        string.Format(CultureInfo.InvariantCulture,
                            "Showing update prompt: installed={0} latest={1} download={2}",
                            FormatVersion(result.InstalledVersion),
                            FormatVersion(result.LatestVersion),
                            result.DownloadUrl ?? "<null>"));

                    ShowUpdatePromptOnUiThread(result, uiContext);
                }
                catch (Exception ex)
                {
                    CysaFenDebugLog.Log("UpdateCheck", "In-use check failed: " + ex);
                }
            });
        }

        /// <summary>
        /// Returns null for every outcome without an update: an empty URL, a network error or
        /// non-success status, an empty body, an unparseable or non-newer version, a dismissed
        /// version, or a JSON error. Only a newer, undismissed version produces a result.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken)
        {
            var manifestUrl = ResolveManifestUrl();
            var installedVersion = GetInstalledVersion();
            CysaFenDebugLog.Log("UpdateCheck",
                "Check begin. manifestUrl=" + manifestUrl
                + " installed=" + FormatVersion(installedVersion)
                + " dismissed=" + (Properties.Settings.Default.UpdateCheckDismissedVersion ?? string.Empty).Trim());

            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                CysaFenDebugLog.Log("UpdateCheck", "Abort: empty manifest URL.");
                return null;
            }

            string body;
            try
            {
                // ORing into the process-wide protocol setting keeps any protocols already
                // enabled.
                EnsureTls12();
                using (var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl))
                {
                    // The no-cache headers ask caches along the way to return the current manifest
                    // rather than a stored copy.
                    request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                    request.Headers.TryAddWithoutValidation("Pragma", "no-cache");

                    using (var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        CysaFenDebugLog.Log("UpdateCheck",
                            "HTTP status=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));

                        if (!response.IsSuccessStatusCode)
                        {
                            CysaFenDebugLog.Log("UpdateCheck", "Abort: manifest fetch failed.");
                            return null;
                        }

                        body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "Abort: network error: " + ex);
                return null;
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                CysaFenDebugLog.Log("UpdateCheck", "Abort: empty manifest body.");
                return null;
            }

            // Only the first 240 characters go to the log, to keep large manifests out of it.
            CysaFenDebugLog.Log("UpdateCheck",
                "Manifest body (truncated): " + (body.Length > 240 ? body.Substring(0, 240) + "..." : body));

            try
            {
                using (var document = JsonDocument.Parse(body))
                {
                    var root = document.RootElement;
                    // A missing property reads as an empty string, which TryParseVersion rejects,
                    // so a manifest without a version aborts here.
                    var latestText = ReadString(root, "version");
                    if (!TryParseVersion(latestText, out var latestVersion))
                    {
                        CysaFenDebugLog.Log("UpdateCheck", "Abort: could not parse remote version '" + latestText + "'.");
                        return null;
                    }

                    CysaFenDebugLog.Log("UpdateCheck",
                        string.Format(CultureInfo.InvariantCulture,
                            "Compare versions: installed={0} remote={1} remoteRaw='{2}'",
                            FormatVersion(installedVersion), FormatVersion(latestVersion), latestText));

                    if (installedVersion == null || latestVersion <= installedVersion)
                    {
                        CysaFenDebugLog.Log("UpdateCheck", "Result: up to date (no prompt).");
                        return null;
                    }

                    var dismissedText = (Properties.Settings.Default.UpdateCheckDismissedVersion ?? string.Empty).Trim();
                    if (TryParseVersion(dismissedText, out var dismissedVersion) && latestVersion <= dismissedVersion)
                    {
                        CysaFenDebugLog.Log("UpdateCheck",
                            "Result: skipped because dismissed version " + dismissedText + " covers remote.");
                        return null;
                    }

                    // SelectDownloadUrl always returns a trimmed, non-null string, falling back to
                    // a fixed page.
                    var downloadUrl = SelectDownloadUrl(root, installedVersion, latestVersion, HasInstalledOcrRuntime(), manifestUrl);

                    CysaFenDebugLog.Log("UpdateCheck", "Result: update available.");
                    return new UpdateCheckResult
                    {
                        InstalledVersion = installedVersion,
                        LatestVersion = latestVersion,
                        DownloadUrl = downloadUrl.Trim(),
                        ReleaseNotes = ReadString(root, "releaseNotes"),
                        IsUpdateAvailable = true
                    };
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "Abort: JSON parse error: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Shows the prompt as a modal dialog. Yes opens the download URL and Ignore saves the
        /// version as dismissed. No, Esc or closing the window saves nothing, so the next session
        /// can prompt again.
        /// </summary>
        public static void ShowUpdatePrompt(UpdateCheckResult result)
        {
            if (result == null || !result.IsUpdateAvailable)
                return;

            CysaFenDebugLog.Log("UpdateCheck", "Displaying update prompt on thread " + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));

            using (var form = new UpdateAvailableForm(result))
            {
                var dialogResult = form.ShowDialog();
                CysaFenDebugLog.Log("UpdateCheck", "Update prompt result=" + dialogResult);
                if (dialogResult == DialogResult.Yes)
                {
                    OpenUrl(result.DownloadUrl);
                }
                else if (dialogResult == DialogResult.Ignore)
                {
                    DismissVersion(result.LatestVersion);
                }
            }
        }

        public static Version GetInstalledVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "GetInstalledVersion failed: " + ex.Message);
                return new Version(1, 0, 0, 0);
            }
        }

        internal static string SelectDownloadUrl(
            JsonElement root,
            Version installedVersion,
            Version latestVersion,
            bool hasOcrRuntime,
            string manifestUrl = null)
        {
            var oneTimeUpdateUrl = ReadString(root, "updateUrl");
            // Version equality compares all four components, so updateFromVersion must match the
            // installed build exactly.
            if (hasOcrRuntime &&
                Uri.TryCreate(oneTimeUpdateUrl, UriKind.Absolute, out var oneTimeUpdateUri) &&
                (oneTimeUpdateUri.Scheme == Uri.UriSchemeHttps || IsLocalTestDownload(oneTimeUpdateUri, manifestUrl)) &&
                TryParseVersion(ReadString(root, "updateFromVersion"), out var updateFromVersion) &&
                installedVersion == updateFromVersion &&
                updateFromVersion < latestVersion)
            {
                return oneTimeUpdateUrl.Trim();
            }

            var downloadUrl = ReadString(root, "downloadUrl");
            if (!string.IsNullOrWhiteSpace(downloadUrl))
                return downloadUrl.Trim();

            return "https://updates.example/downloads";
        }

        /// <summary>
        /// Accepts plain http only when both the download and the manifest are loopback http URLs
        /// with the same host and port. For example, a manifest at localhost:8080 and a download at
        /// localhost:8080 pass, but a download at localhost:8081 fails.
        /// </summary>
        private static bool IsLocalTestDownload(Uri download, string manifestUrl)
        {
            return download.Scheme == Uri.UriSchemeHttp &&
                   download.IsLoopback &&
                   Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifest) &&
                   manifest.Scheme == Uri.UriSchemeHttp &&
                   manifest.IsLoopback &&
                   download.Authority.Equals(manifest.Authority, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without an argument, the root is the product folder under LocalApplicationData; the
        /// answer is whatever ThisAddIn.HasUsableExtractedDist reports for its deploy\dist
        /// subfolder.
        /// </summary>
        internal static bool HasInstalledOcrRuntime(string installRoot = null)
        {
            if (installRoot == null)
            {
                installRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CysaFen");
            }

            return ThisAddIn.HasUsableExtractedDist(Path.Combine(installRoot, "deploy", "dist"));
        }

        /// <summary>
        /// Resolution order: the configured path with environment variables expanded, then a file
        /// in the temp folder, then a bare file name if the temp path cannot be read.
        /// </summary>
        public static string GetLogPath()
        {
            try
            {
                var configured = (ConfigurationManager.AppSettings["CysaFen.DebugLog"] ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(configured))
                    return Environment.ExpandEnvironmentVariables(configured);
            }
            catch
            {
                // Ignore config issues; use temp path fallback.
            }

            try
            {
                return Path.Combine(Path.GetTempPath(), "CysaFenStartup.log");
            }
            catch
            {
                return "CysaFenStartup.log";
            }
        }

        private static string GetAssemblyLocation()
        {
            try
            {
                return Assembly.GetExecutingAssembly().Location ?? "<unknown>";
            }
            catch
            {
                return "<unknown>";
            }
        }

        /// <summary>
        /// Reuses an existing undisposed control. Reading Handle forces the window to be created on
        /// the current thread; without that, IsHandleCreated stays false and the BeginInvoke path
        /// is skipped.
        /// </summary>
        private static void EnsureUiMarshalControl()
        {
            if (_uiMarshal != null && !_uiMarshal.IsDisposed)
                return;

            _uiMarshal = new Control();
            _ = _uiMarshal.Handle;
            CysaFenDebugLog.Log("UpdateCheck",
                "UI marshal control created. handleCreated=" + _uiMarshal.IsHandleCreated
                + " thread=" + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Tries three routes in order: BeginInvoke on the marshal control, Post to the captured
        /// context, then a direct call on the current thread.
        /// </summary>
        private static void ShowUpdatePromptOnUiThread(
            UpdateCheckResult result,
            SynchronizationContext uiContext)
        {
            // Wraps the prompt so that an exception from the dialog is logged rather than thrown
            // into the UI thread's message loop.
            void ShowOnUiThread()
            {
                try
                {
                    ShowUpdatePrompt(result);
                }
                catch (Exception ex)
                {
                    CysaFenDebugLog.Log("UpdateCheck", "Update prompt failed: " + ex);
                }
            }

            try
            {
                // BeginInvoke requires a live handle; if this throws, control falls through to the
                // context route.
                if (_uiMarshal != null && !_uiMarshal.IsDisposed && _uiMarshal.IsHandleCreated)
                {
                    CysaFenDebugLog.Log("UpdateCheck", "Marshaling prompt via Control.BeginInvoke.");
                    _uiMarshal.BeginInvoke((Action)ShowOnUiThread);
                    return;
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "BeginInvoke failed: " + ex.Message);
            }

            if (uiContext != null)
            {
                CysaFenDebugLog.Log("UpdateCheck", "Marshaling prompt via SynchronizationContext.");
                // Post is asynchronous, matching the non-blocking behavior of BeginInvoke.
                uiContext.Post(_ => ShowOnUiThread(), null);
                return;
            }

            // Last resort: the modal dialog is shown on the background pool thread that ran the
            // check.
            CysaFenDebugLog.Log("UpdateCheck", "Showing prompt on current thread (no UI marshal).");
            ShowOnUiThread();
        }

        /// <summary>
        /// Runs once, from the static field initializer; the 8-second timeout bounds each manifest
        /// request.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            EnsureTls12();
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CysaFen-UpdateCheck");
            return client;
        }

        private static void EnsureTls12()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "Could not enable TLS 1.2: " + ex.Message);
            }
        }

        /// <summary>
        /// Precedence is environment variable, then app setting, then the built-in default; both
        /// inputs are trimmed, and a config read error is logged before the default is used.
        /// </summary>
        private static string ResolveManifestUrl()
        {
            try
            {
                var overrideUrl = (Environment.GetEnvironmentVariable("CYSAFEN_UPDATE_MANIFEST_URL") ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(overrideUrl))
                {
                    CysaFenDebugLog.Log("UpdateCheck", "Using CYSAFEN_UPDATE_MANIFEST_URL override.");
                    return overrideUrl;
                }

                var configured = (ConfigurationManager.AppSettings["CysaFen.UpdateManifestUrl"] ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(configured))
                    return configured;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "ResolveManifestUrl config error: " + ex.Message);
            }

            return DefaultManifestUrl;
        }

        private static void DismissVersion(Version version)
        {
            if (version == null)
                return;

            try
            {
                Properties.Settings.Default.UpdateCheckDismissedVersion = FormatVersion(version);
                Properties.Settings.Default.Save();
                CysaFenDebugLog.Log("UpdateCheck", "Dismissed version saved: " + FormatVersion(version));
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "Could not save dismissed version: " + ex.Message);
            }
        }

        /// <summary>
        /// Shell execution opens the URL with the system's default handler. If it fails, a plain
        /// Process.Start is tried once, and its errors are swallowed.
        /// </summary>
        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                CysaFenDebugLog.Log("UpdateCheck", "Opened download URL: " + url);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("UpdateCheck", "OpenUrl failed: " + ex.Message);
                try
                {
                    Process.Start(url);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// A missing property yields an empty string. A non-string value yields its raw JSON text,
        /// so "version": 2 reads as "2".
        /// </summary>
        private static string ReadString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var value))
                return string.Empty;

            return value.ValueKind == JsonValueKind.String
                ? (value.GetString() ?? string.Empty)
                : (value.ToString() ?? string.Empty);
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var normalized = text.Trim();
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(1).Trim();

            var parts = normalized.Split('.');
            if (parts.Length == 0 || parts.Length > 4)
                return false;

            var numbers = new int[4];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 0)
                    return false;
                numbers[i] = value;
            }

            version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
            return true;
        }

        private static string FormatVersion(Version version)
        {
            if (version == null)
                return "0.0.0";

            if (version.Revision > 0)
                return version.ToString(4);

            if (version.Build > 0)
                return version.ToString(3);

            return version.ToString(2);
        }

        /// <summary>
        /// Modal prompt whose buttons close it with Yes (Download, also Enter), No (Later, also
        /// Esc) or Ignore (Don't ask again), which ShowUpdatePrompt maps to its actions.
        /// </summary>
        private sealed class UpdateAvailableForm : Form
        {
            /// <summary>
            /// Width of the single layout column; labels wrap at this width.
            /// </summary>
            private const int ContentWidth = 400;

            public UpdateAvailableForm(UpdateCheckResult result)
            {
                Text = UiLocalization.T(
                    "CysaFen update available",
                    "CysaFen-Update verfügbar",
                    "CysaFen-update beschikbaar");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterScreen;
                AutoScaleMode = AutoScaleMode.Dpi;
                Font = SystemFonts.MessageBoxFont;
                BackColor = SystemColors.Window;
                WindowIconHelper.Apply(this);

                // Starts with zero rows; each AddRow call adds one auto-sized row.
                var layout = new TableLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1,
                    RowCount = 0,
                    Location = Point.Empty,
                    Margin = Padding.Empty,
                    Padding = new Padding(22, 20, 22, 18)
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ContentWidth));
                Controls.Add(layout);

                var row = 0;
                var titleLabel = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(ContentWidth, 0),
                    Text = UiLocalization.T(
                        "A newer version of CysaFen is available.",
                        "Eine neuere Version von CysaFen ist verfügbar.",
                        "Er is een nieuwere versie van CysaFen beschikbaar."),
                    Margin = new Padding(0, 0, 0, 10),
                    Font = new Font(Font, FontStyle.Bold)
                };
                AddRow(layout, titleLabel, ref row);

                var detailsLabel = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(ContentWidth, 0),
                    Text = string.Format(
                        CultureInfo.CurrentCulture,
                        UiLocalization.T(
                            "Installed {0}  →  Latest {1}",
                            "Installiert {0}  →  Aktuell {1}",
                            "Geïnstalleerd {0}  →  Nieuwste {1}"),
                        UpdateCheckService.FormatVersion(result.InstalledVersion),
                        UpdateCheckService.FormatVersion(result.LatestVersion)),
                    Margin = new Padding(0, 0, 0, string.IsNullOrWhiteSpace(result.ReleaseNotes) ? 18 : 8),
                    ForeColor = SystemColors.GrayText
                };
                AddRow(layout, detailsLabel, ref row);

                if (!string.IsNullOrWhiteSpace(result.ReleaseNotes))
                {
                    var notesLabel = new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(ContentWidth, 80),
                        Text = result.ReleaseNotes.Trim(),
                        Margin = new Padding(0, 0, 0, 18),
                        ForeColor = SystemColors.GrayText
                    };
                    AddRow(layout, notesLabel, ref row);
                }

                var buttonPanel = new TableLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 2,
                    RowCount = 1,
                    Dock = DockStyle.Fill,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty
                };
                // The percent column takes the leftover width, which keeps the ignore button at
                // the left and pushes the action buttons to the right.
                buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                AddRow(layout, buttonPanel, ref row);

                var ignoreButton = CreateButton(
                    UiLocalization.T("Don't ask again", "Nicht mehr fragen", "Niet meer vragen"),
                    DialogResult.Ignore,
                    isPrimary: false);
                ignoreButton.Anchor = AnchorStyles.Left;
                ignoreButton.Margin = new Padding(0, 0, 8, 0);
                buttonPanel.Controls.Add(ignoreButton, 0, 0);

                var actionPanel = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty,
                    Anchor = AnchorStyles.Right
                };
                buttonPanel.Controls.Add(actionPanel, 1, 0);

                var laterButton = CreateButton(
                    UiLocalization.T("Later", "Later", "Later"),
                    DialogResult.No,
                    isPrimary: false);
                laterButton.Margin = new Padding(0, 0, 8, 0);
                laterButton.MinimumSize = new Size(88, 32);
                actionPanel.Controls.Add(laterButton);

                var downloadButton = CreateButton(
                    UiLocalization.T("Download", "Download", "Downloaden"),
                    DialogResult.Yes,
                    isPrimary: true);
                downloadButton.Margin = Padding.Empty;
                downloadButton.MinimumSize = new Size(104, 32);
                actionPanel.Controls.Add(downloadButton);

                AcceptButton = downloadButton;
                CancelButton = laterButton;
                // The preferred size is read after layout so the fixed-border dialog's client area
                // matches its content exactly.
                layout.PerformLayout();
                var preferredSize = layout.GetPreferredSize(Size.Empty);
                layout.Size = preferredSize;
                ClientSize = preferredSize;
            }

            /// <summary>
            /// Adds one auto-sized row, places the control in it and advances the caller's counter
            /// through ref.
            /// </summary>
            private static void AddRow(TableLayoutPanel layout, Control control, ref int row)
            {
                layout.RowCount = layout.RowCount + 1;
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(control, 0, row++);
            }

            /// <summary>
            /// Setting DialogResult on the button makes a click close the modal form with that
            /// result, with no click handler needed.
            /// </summary>
            private static Button CreateButton(string text, DialogResult result, bool isPrimary)
            {
                var button = new Button
                {
                    Text = text,
                    DialogResult = result,
                    AutoSize = true,
                    MinimumSize = new Size(0, 32),
                    Padding = new Padding(12, 5, 12, 5),
                    FlatStyle = FlatStyle.Flat,
                    UseVisualStyleBackColor = false,
                    Cursor = Cursors.Hand
                };

                if (isPrimary)
                {
                    var accent = ColorTranslator.FromHtml("#0b66d3");
                    button.BackColor = accent;
                    button.ForeColor = Color.White;
                    button.FlatAppearance.BorderColor = accent;
                    button.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml("#0758b8");
                    button.FlatAppearance.MouseDownBackColor = ColorTranslator.FromHtml("#064a9b");
                }
                else
                {
                    button.BackColor = SystemColors.Control;
                    button.ForeColor = SystemColors.ControlText;
                    button.FlatAppearance.BorderColor = SystemColors.ControlDark;
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 230, 230);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(215, 215, 215);
                }

                return button;
            }
        }
    }
}
