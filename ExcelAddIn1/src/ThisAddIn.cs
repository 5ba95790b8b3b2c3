using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Configuration;
using CysaFen.Core;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using OfficeCore = Microsoft.Office.Core;
using WinForms = System.Windows.Forms;
using DiagProcess = System.Diagnostics.Process;
using Action = System.Action;
using Rectangle = System.Drawing.Rectangle;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace ExcelAddIn1
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        private const long MaxCellsToScanOnSheetChange = 5000;
        private readonly DocumentStateMapper _documentStateMapper = new DocumentStateMapper();
        private readonly Dictionary<string, CysaFenWorkbookState> _workbookStateCache =
            new Dictionary<string, CysaFenWorkbookState>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _pendingCloseWorkbookKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConditionalWeakTable<ImageViewerControl, ViewerBindingState> _viewerBindingStates =
            new ConditionalWeakTable<ImageViewerControl, ViewerBindingState>();
        private string _lastSelectionNavigationKey = string.Empty;
        private const int SelectionNavigateDebounceMs = 100;
        private WinForms.Timer _selectionNavigateTimer;
        private Action _pendingSelectionNavigateAction;
        private OfficeCore.CommandBarButton goToHighlightBtn;
        private OfficeCore.CommandBarButton removeCutBtn;
        private OfficeCore.CommandBarPopup reviewPopup;
        private OfficeCore.CommandBarButton reviewStatusBtn;
        private OfficeCore.CommandBarButton reviewReadyBtn;
        private OfficeCore.CommandBarButton reviewAcceptBtn;
        private OfficeCore.CommandBarButton reviewDeclineBtn;
        private OfficeCore.CommandBarButton reviewCommentBtn;
        private OfficeCore.CommandBarButton reviewViewCommentsBtn;
        private OfficeCore.CommandBarButton reviewClearBtn;

        private string _pendingSaveAsOldKey;
        private string _pathBeforeSave;
        private DiagProcess _pipeWorkerProcess;
        private readonly object _easyPipeWorkerSync = new object();
        private readonly object _documentInitPipeWorkerSync = new object();
        private DiagProcess _easyPipeWorkerProcess;
        private DiagProcess _documentInitPipeWorkerProcess;
        private DateTime _lastEasyWorkerRestartAttemptUtc = DateTime.MinValue;
        private DateTime _lastDocumentInitWorkerRestartAttemptUtc = DateTime.MinValue;
        private bool _isShuttingDown;
        private bool _isApplyingState;
        private bool _suppressSheetChange;
        private int _suppressSheetChangeDepth;
        private static readonly TimeSpan EasyWorkerRestartThrottle = TimeSpan.FromSeconds(3);
        private SynchronizationContext _uiContext;
        private WinForms.Control _toolHostMarshalControl;
        private CysaFenToolHost _toolHost;
        private readonly object _installedDistSync = new object();
        private bool _installedDistReady;
        private string _installedDistReadyMarker;
        private readonly Dictionary<string, Color> _cellColorCache = new Dictionary<string, Color>();

        internal void BeginSuppressSheetChange()
        {
            _suppressSheetChangeDepth++;
        }

        internal void EndSuppressSheetChange()
        {
            if (_suppressSheetChangeDepth > 0)
                _suppressSheetChangeDepth--;
        }

        private bool IsSheetChangeSuppressed
        {
            get { return _suppressSheetChange || _suppressSheetChangeDepth > 0; }
        }

        internal SynchronizationContext ToolHostUiContext
        {
            get { return _uiContext; }
        }

        internal WinForms.Control ToolHostUiControl
        {
            get
            {
                try
                {
                    if (_toolHostMarshalControl != null && !_toolHostMarshalControl.IsDisposed)
                        return _toolHostMarshalControl;
                    return TryGetActiveViewerForToolHost(createIfMissing: false);
                }
                catch { return null; }
            }
        }

        internal SynchronizationContext AgentUiContext
        {
            get { return _uiContext; }
        }

        internal WinForms.Control AgentUiControl
        {
            get
            {
                try { return FindExistingViewer(); }
                catch { return null; }
            }
        }

        internal ImageViewerControl TryGetActiveViewerForToolHost(bool createIfMissing = true)
        {
            try
            {
                Ribbon1 ribbons = Globals.Ribbons != null ? Globals.Ribbons.Ribbon1 : null;
                if (ribbons == null)
                {
                    CysaFenDebugLog.Log("ToolHost", "Ribbon1 unavailable when resolving viewer.");
                    return null;
                }
                if (createIfMissing)
                    return ribbons.GetOrCreateImageViewer(createIfMissing: true, applyState: true);
                return ribbons.GetViewerForActiveWindow(
                    createIfMissing: false,
                    ensureVisible: false,
                    applyState: false);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("ToolHost", "TryGetActiveViewerForToolHost failed: " + ex);
                return null;
            }
        }

        private void ShowStartupMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            CysaFenDebugLog.Log("Startup", message);
        }
        internal static bool HasUsableExtractedDist(string distDir)
        {
            if (string.IsNullOrWhiteSpace(distDir) || !Directory.Exists(distDir))
                return false;
            return File.Exists(Path.Combine(distDir, "easy", "easy.exe"))
                   || File.Exists(Path.Combine(distDir, "easy-pipe", "easy-pipe.exe"))
                   || File.Exists(Path.Combine(distDir, "easy.exe"));
        }

        private static bool IsExtractedDistInUse(string distDir)
        {
            if (!HasUsableExtractedDist(distDir))
                return false;
            foreach (string exePath in new[]
            {
                Path.Combine(distDir, "easy", "easy.exe"),
                Path.Combine(distDir, "easy-pipe", "easy-pipe.exe"),
                Path.Combine(distDir, "easy.exe")
            })
            {
                if (!File.Exists(exePath))
                    continue;
                try
                {
                    using (new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return true;
                }
            }
            return false;
        }

        private bool TryReuseExistingExtractedDist(string distDir, string reason)
        {
            if (!HasUsableExtractedDist(distDir))
                return false;
            ShowStartupMessage("exe: reusing existing deploy/dist (" + reason + ").");
            _installedDistReady = true;
            return true;
        }

        private bool EnsureInstalledDistExtracted(string installRoot, string runtimeRoot)
        {
            lock (_installedDistSync)
            {
                try
                {
                    string zipPath = Path.Combine(Path.Combine(installRoot, "deploy"), "dist.zip");
                    string deployRuntimeRoot = Path.Combine(runtimeRoot, "deploy");
                    string runtimeDistRoot = Path.Combine(deployRuntimeRoot, "dist");
                    string stampPath = Path.Combine(runtimeDistRoot, ".cysafen-source");

                    ShowStartupMessage("exe: ensure installed dist extracted: " + zipPath);

                    if (!File.Exists(zipPath))
                    {
                        if (TryReuseExistingExtractedDist(runtimeDistRoot, "add-in-only update"))
                            return true;
                        ShowStartupMessage("exe: OCR files are missing. Repair with the full installer from https://vendor.example/downloads.");
                        return false;
                    }

                    FileInfo zipInfo = new FileInfo(zipPath);
                    string sourceStamp = zipInfo.Length + "|" + zipInfo.LastWriteTimeUtc.Ticks;

                    if (_installedDistReady)
                        return true;

                    if (Directory.Exists(runtimeDistRoot) &&
                        File.Exists(stampPath) &&
                        string.Equals(File.ReadAllText(stampPath).Trim(), sourceStamp, StringComparison.Ordinal))
                    {
                        _installedDistReady = true;
                        _installedDistReadyMarker = sourceStamp;
                        return true;
                    }

                    if (IsExtractedDistInUse(runtimeDistRoot))
                    {
                        if (TryReuseExistingExtractedDist(runtimeDistRoot, "in use; skipped re-extract"))
                            return true;
                    }

                    Directory.CreateDirectory(deployRuntimeRoot);
                    string tempExtractRoot = Path.Combine(deployRuntimeRoot, ".extract-" + Guid.NewGuid().ToString("N"));
                    string backupRoot = Path.Combine(deployRuntimeRoot, ".backup-" + Guid.NewGuid().ToString("N"));

                    ShowStartupMessage("exe: extracting runtime from read-only install folder:\n" + zipPath);

                    try
                    {
                        ZipFile.ExtractToDirectory(zipPath, tempExtractRoot);
                        string extractedDist = Path.Combine(tempExtractRoot, "dist");
                        if (!Directory.Exists(extractedDist))
                        {
                            ShowStartupMessage("exe: dist extraction completed but the zip did not contain a dist folder.");
                            return TryReuseExistingExtractedDist(runtimeDistRoot, "zip missing dist folder");
                        }

                        try
                        {
                            if (Directory.Exists(runtimeDistRoot))
                                Directory.Move(runtimeDistRoot, backupRoot);
                            Directory.Move(extractedDist, runtimeDistRoot);
                            File.WriteAllText(stampPath, sourceStamp);
                        }
                        catch
                        {
                            if (Directory.Exists(backupRoot) && !Directory.Exists(runtimeDistRoot))
                            {
                                try { Directory.Move(backupRoot, runtimeDistRoot); } catch { }
                            }
                            if (TryReuseExistingExtractedDist(runtimeDistRoot, "replace blocked"))
                                return true;
                            throw;
                        }
                        if (Directory.Exists(backupRoot))
                        {
                            try { Directory.Delete(backupRoot, recursive: true); }
                            catch (Exception cleanupEx)
                            {
                                ShowStartupMessage("exe: runtime backup cleanup deferred: " + cleanupEx.Message);
                            }
                        }
                    }
                    finally
                    {
                        if (Directory.Exists(tempExtractRoot))
                        {
                            try { Directory.Delete(tempExtractRoot, recursive: true); } catch { }
                        }
                    }

                    ShowStartupMessage("exe: extracted deploy/dist successfully.");
                    _installedDistReady = true;
                    _installedDistReadyMarker = sourceStamp;
                    return true;
                }
                catch (Exception ex)
                {
                    ShowStartupMessage("exe: failed extracting deploy/dist.zip:\n" + ex);
                    string runtimeDistRoot = Path.Combine(runtimeRoot, "deploy", "dist");
                    return TryReuseExistingExtractedDist(runtimeDistRoot, "after extract failure");
                }
            }
        }

        private static string ResolveInstalledRoot()
        {
            // Prefer the CysaFen install next to the running add-in files.
            string baseDir = (AppDomain.CurrentDomain.BaseDirectory ?? string.Empty)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(baseDir)
                && (File.Exists(Path.Combine(baseDir, "CysaFen.vsto"))
                    || File.Exists(Path.Combine(baseDir, "deploy", "dist.zip"))))
            {
                return baseDir;
            }

            string localInstall = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CysaFen");
            if (Directory.Exists(localInstall))
                return localInstall;

            string programFilesInstall = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "CysaFen");
            return Directory.Exists(programFilesInstall) ? programFilesInstall : localInstall;
        }

        private string ResolveRuntimeRoot(string installRoot)
        {
            string localRuntimeRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CysaFen");
            EnsureInstalledDistExtracted(installRoot, localRuntimeRoot);
            return localRuntimeRoot;
        }

        private static string ResolveRunMode()
        {
            string mode = (Environment.GetEnvironmentVariable("CYSAFEN_MODE") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(mode))
                mode = (ConfigurationManager.AppSettings["CysaFen.Mode"] ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(mode))
                mode = "exe";
            return mode;
        }

        private static bool IsPipeTransportMode(string runMode)
        {
            return runMode.Equals("exe", StringComparison.OrdinalIgnoreCase)
                   || runMode.Equals("debug-exe", StringComparison.OrdinalIgnoreCase)
                   || runMode.Equals("pipe", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldStartManagedEasyWorker(string runMode)
        {
            return runMode.Equals("exe", StringComparison.OrdinalIgnoreCase)
                   || runMode.Equals("debug-exe", StringComparison.OrdinalIgnoreCase);
        }

        private static string FindFirstExisting(params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                }
            }
            return string.Empty;
        }

        internal void EnsureEasyPipeWorkerRunning(string reason = null)
        {
            string runMode = ResolveRunMode();
            if (!ShouldStartManagedEasyWorker(runMode))
                return;

            lock (_easyPipeWorkerSync)
            {
                if (_isShuttingDown)
                    return;
                try
                {
                    if (_easyPipeWorkerProcess != null && !_easyPipeWorkerProcess.HasExited)
                        return;
                }
                catch
                {
                }

                DateTime now = DateTime.UtcNow;
                if (now - _lastEasyWorkerRestartAttemptUtc < EasyWorkerRestartThrottle)
                    return;
                _lastEasyWorkerRestartAttemptUtc = now;
                try
                {
                    if (_easyPipeWorkerProcess != null)
                    {
                        try
                        {
                            _easyPipeWorkerProcess.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                _easyPipeWorkerProcess = null;

                string easyExePath;
                if (runMode.Equals("debug-exe", StringComparison.OrdinalIgnoreCase))
                {
                    string localRepoRoot = AppDomain.CurrentDomain.BaseDirectory;
                    string repoRoot = Path.GetFullPath(Path.Combine(
                        localRepoRoot,
                        "..",
                        "..",
                        "..",
                        "..",
                        ".."));
                    easyExePath = FindFirstExisting(
                        Path.Combine(repoRoot, "deploy", "dist", "easy", "easy.exe"),
                        Path.Combine(repoRoot, "deploy", "dist", "easy-pipe", "easy-pipe.exe"),
                        Path.Combine(repoRoot, "deploy", "dist", "easy.exe"));

                    if (string.IsNullOrWhiteSpace(easyExePath))
                    {
                        ShowStartupMessage(
                            "debug-exe: easy worker exe not found under deploy/dist.\n" +
                            "Looked for:\n" +
                            "- deploy/dist/easy/easy.exe\n" +
                            "- deploy/dist/easy-pipe/easy-pipe.exe\n" +
                            "- deploy/dist/easy.exe");
                        return;
                    }
                }
                else
                {
                    string installRoot = ResolveInstalledRoot();
                    string runtimeRoot = ResolveRuntimeRoot(installRoot);
                    easyExePath = FindFirstExisting(
                        Path.Combine(runtimeRoot, "deploy", "dist", "easy", "easy.exe"),
                        Path.Combine(runtimeRoot, "deploy", "dist", "easy-pipe", "easy-pipe.exe"),
                        Path.Combine(runtimeRoot, "deploy", "dist", "easy.exe"),
                        Path.Combine(installRoot, "deploy", "dist", "easy", "easy.exe"),
                        Path.Combine(installRoot, "deploy", "dist", "easy-pipe", "easy-pipe.exe"),
                        Path.Combine(installRoot, "deploy", "dist", "easy.exe"));

                    if (string.IsNullOrWhiteSpace(easyExePath))
                    {
                        ShowStartupMessage(
                            "exe: easy worker exe not found under install folder.\n" +
                            "Looked for:\n" +
                            "- deploy/dist/easy/easy.exe\n" +
                            "- deploy/dist/easy-pipe/easy-pipe.exe\n" +
                            "- deploy/dist/easy.exe");
                        return;
                    }
                }

                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = easyExePath,
                        Arguments = "",
                        WorkingDirectory = Path.GetDirectoryName(easyExePath),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false
                    };
                    psi.EnvironmentVariables["CYSAFEN_PIPE_NAME"] = "\\\\.\\pipe\\EasyOcrWorker";

                    string runReason = string.IsNullOrWhiteSpace(reason) ? "startup" : reason;
                    ShowStartupMessage("Starting Easy pipe worker (" + runReason + "):\n" + easyExePath);
                    _easyPipeWorkerProcess = DiagProcess.Start(psi);
                    try
                    {
                        if (_easyPipeWorkerProcess != null)
                            ShowStartupMessage("Easy worker started. PID=" + _easyPipeWorkerProcess.Id);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    ShowStartupMessage("Failed starting Easy worker exe:\n" + ex);
                }
            }
        }

        internal void RestartEasyPipeWorker(string reason = null)
        {
            string runMode = ResolveRunMode();
            if (!ShouldStartManagedEasyWorker(runMode))
                return;

            lock (_easyPipeWorkerSync)
            {
                if (_isShuttingDown)
                    return;
                try
                {
                    if (_easyPipeWorkerProcess != null)
                    {
                        try
                        {
                            if (!_easyPipeWorkerProcess.HasExited)
                                _easyPipeWorkerProcess.Kill();
                        }
                        catch
                        {
                        }
                        try
                        {
                            _easyPipeWorkerProcess.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                _easyPipeWorkerProcess = null;
                _lastEasyWorkerRestartAttemptUtc = DateTime.MinValue;
            }

            EnsureEasyPipeWorkerRunning(string.IsNullOrWhiteSpace(reason) ? "restart" : "restart:" + reason);
        }

        internal void EnsureDocumentInitPipeWorkerRunning(string reason = null)
        {
            string runMode = ResolveRunMode();
            if (!ShouldStartManagedEasyWorker(runMode))
                return;

            lock (_documentInitPipeWorkerSync)
            {
                if (_isShuttingDown)
                    return;
                try
                {
                    if (_documentInitPipeWorkerProcess != null && !_documentInitPipeWorkerProcess.HasExited)
                        return;
                }
                catch
                {
                }

                DateTime now = DateTime.UtcNow;
                if (now - _lastDocumentInitWorkerRestartAttemptUtc < EasyWorkerRestartThrottle)
                    return;
                _lastDocumentInitWorkerRestartAttemptUtc = now;
                try
                {
                    if (_documentInitPipeWorkerProcess != null)
                    {
                        try
                        {
                            _documentInitPipeWorkerProcess.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                _documentInitPipeWorkerProcess = null;

                string easyExePath;
                if (runMode.Equals("debug-exe", StringComparison.OrdinalIgnoreCase))
                {
                    string localRepoRoot = AppDomain.CurrentDomain.BaseDirectory;
                    string repoRoot = Path.GetFullPath(Path.Combine(
                        localRepoRoot,
                        "..",
                        "..",
                        "..",
                        "..",
                        ".."));
                    easyExePath = FindFirstExisting(
                        Path.Combine(repoRoot, "deploy", "dist", "easy", "easy.exe"),
                        Path.Combine(repoRoot, "deploy", "dist", "easy-pipe", "easy-pipe.exe"),
                        Path.Combine(repoRoot, "deploy", "dist", "easy.exe"));

                    if (string.IsNullOrWhiteSpace(easyExePath))
                    {
                        ShowStartupMessage(
                            "debug-exe: document init worker exe not found under deploy/dist.\n" +
                            "Looked for:\n" +
                            "- deploy/dist/easy/easy.exe\n" +
                            "- deploy/dist/easy-pipe/easy-pipe.exe\n" +
                            "- deploy/dist/easy.exe");
                        return;
                    }
                }
                else
                {
                    string installRoot = ResolveInstalledRoot();
                    string runtimeRoot = ResolveRuntimeRoot(installRoot);
                    easyExePath = FindFirstExisting(
                        Path.Combine(runtimeRoot, "deploy", "dist", "easy", "easy.exe"),
                        Path.Combine(runtimeRoot, "deploy", "dist", "easy-pipe", "easy-pipe.exe"),
                        Path.Combine(runtimeRoot, "deploy", "dist", "easy.exe"),
                        Path.Combine(installRoot, "deploy", "dist", "easy", "easy.exe"),
                        Path.Combine(installRoot, "deploy", "dist", "easy-pipe", "easy-pipe.exe"),
                        Path.Combine(installRoot, "deploy", "dist", "easy.exe"));

                    if (string.IsNullOrWhiteSpace(easyExePath))
                    {
                        ShowStartupMessage(
                            "exe: document init worker exe not found under install folder.\n" +
                            "Looked for:\n" +
                            "- deploy/dist/easy/easy.exe\n" +
                            "- deploy/dist/easy-pipe/easy-pipe.exe\n" +
                            "- deploy/dist/easy.exe");
                        return;
                    }
                }

                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = easyExePath,
                        Arguments = "",
                        WorkingDirectory = Path.GetDirectoryName(easyExePath),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false
                    };
                    psi.EnvironmentVariables["CYSAFEN_PIPE_NAME"] = "\\\\.\\pipe\\DocumentInitWorker";
                    psi.EnvironmentVariables["CYSAFEN_WORKER_ROLE"] = "document-init";

                    string runReason = string.IsNullOrWhiteSpace(reason) ? "startup" : reason;
                    ShowStartupMessage("Starting document init pipe worker (" + runReason + "):\n" + easyExePath);
                    _documentInitPipeWorkerProcess = DiagProcess.Start(psi);
                    try
                    {
                        if (_documentInitPipeWorkerProcess != null)
                            ShowStartupMessage("Document init worker started. PID=" + _documentInitPipeWorkerProcess.Id);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    ShowStartupMessage("Failed starting document init worker exe:\n" + ex);
                }
            }
        }

        internal void RestartDocumentInitPipeWorker(string reason = null)
        {
            string runMode = ResolveRunMode();
            if (!ShouldStartManagedEasyWorker(runMode))
                return;

            lock (_documentInitPipeWorkerSync)
            {
                if (_isShuttingDown)
                    return;
                try
                {
                    if (_documentInitPipeWorkerProcess != null)
                    {
                        try
                        {
                            if (!_documentInitPipeWorkerProcess.HasExited)
                                _documentInitPipeWorkerProcess.Kill();
                        }
                        catch
                        {
                        }
                        try
                        {
                            _documentInitPipeWorkerProcess.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                _documentInitPipeWorkerProcess = null;
                _lastDocumentInitWorkerRestartAttemptUtc = DateTime.MinValue;
            }

            EnsureDocumentInitPipeWorkerRunning(
                string.IsNullOrWhiteSpace(reason) ? "restart" : "restart:" + reason);
        }

        private void TryStartToolHost()
        {
            try
            {
                if (!CysaFenToolHost.IsEnabledFromConfig())
                    return;
                if (_toolHost != null)
                {
                    _toolHost.Dispose();
                    _toolHost = null;
                }
                _toolHost = new CysaFenToolHost(this);
                _toolHost.Start();
                ShowStartupMessage(
                    "CysaFen tool host listening (MCP). Connection: %TEMP%\\cysafen-tool-host.json");
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("ToolHost", "Failed to start: " + ex);
                ShowStartupMessage("CysaFen tool host failed to start:\n" + ex.Message);
            }
        }

        private void TryStopToolHost()
        {
            try
            {
                if (_toolHost != null)
                {
                    _toolHost.Dispose();
                    _toolHost = null;
                }
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("ToolHost", "Failed to stop: " + ex);
            }
        }

        private void DisposeToolHostMarshalControl()
        {
            try
            {
                if (_toolHostMarshalControl != null)
                {
                    _toolHostMarshalControl.Dispose();
                    _toolHostMarshalControl = null;
                }
            }
            catch
            {
            }
        }

        private void ClearReviewContextMenuControls()
        {
            try { if (reviewStatusBtn != null) { reviewStatusBtn.Delete(false); reviewStatusBtn = null; } } catch { }
            try { if (reviewReadyBtn != null) { reviewReadyBtn.Delete(false); reviewReadyBtn = null; } } catch { }
            try { if (reviewAcceptBtn != null) { reviewAcceptBtn.Delete(false); reviewAcceptBtn = null; } } catch { }
            try { if (reviewDeclineBtn != null) { reviewDeclineBtn.Delete(false); reviewDeclineBtn = null; } } catch { }
            try { if (reviewCommentBtn != null) { reviewCommentBtn.Delete(false); reviewCommentBtn = null; } } catch { }
            try { if (reviewViewCommentsBtn != null) { reviewViewCommentsBtn.Delete(false); reviewViewCommentsBtn = null; } } catch { }
            try { if (reviewClearBtn != null) { reviewClearBtn.Delete(false); reviewClearBtn = null; } } catch { }
            try { if (reviewPopup != null) { reviewPopup.Delete(false); reviewPopup = null; } } catch { }
        }

        private void GoToHighlightBtn_Click(OfficeCore.CommandBarButton ctrl, ref bool cancelDefault)
        {
            Range selection = null;
            try { selection = Application.Selection as Range; }
            catch { }
            string tip;
            if (!TryGetHighlightTip(selection, out tip))
                return;
            NavigateToHighlight(tip, selection);
        }

        private void RemoveCutBtn_Click(OfficeCore.CommandBarButton ctrl, ref bool cancelDefault)
        {
            Range selection = null;
            try { selection = Application.Selection as Range; }
            catch { }
            string tip;
            if (!TryGetHighlightTip(selection, out tip))
                return;
            ImageViewerControl viewer = FindExistingViewer();
            if (viewer == null)
                return;
            RemoveSnipsForHighlightTipWithClear(viewer, tip);
        }

        private static string ResolveReviewStatusForLink(CysaFenCellLink link)
        {
            if (link == null)
                return "Open";
            try
            {
                if (!string.IsNullOrWhiteSpace(link.ReviewStatus))
                    return SnipReviewStatus.FromLegacyReviewed(link.IsReviewed, link.ReviewStatus);

                Workbook activeWorkbook = null;
                try { activeWorkbook = Globals.ThisAddIn?.Application?.ActiveWorkbook; }
                catch { }
                if (activeWorkbook != null && !string.IsNullOrWhiteSpace(link.SnipId))
                {
                    string workbookKey = CysaFenCellLinkService.GetWorkbookKey(activeWorkbook);
                    CysaFenWorkbookState state = CysaFenCellLinkService.Instance.GetCachedState(workbookKey);
                    if (state?.Documents != null)
                    {
                        foreach (CysaFenDocumentState doc in state.Documents)
                        {
                            if (doc?.Highlights == null)
                                continue;
                            foreach (CysaFenHighlightState highlightState in doc.Highlights)
                            {
                                if (highlightState != null && string.Equals(
                                        highlightState.SnipId,
                                        link.SnipId,
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    return SnipReviewStatus.FromLegacyReviewed(
                                        highlightState.IsReviewed,
                                        highlightState.ReviewStatus);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return SnipReviewStatus.FromLegacyReviewed(link.IsReviewed, link.ReviewStatus);
        }

        private void ApplyCellReviewStatus(string snipId, string status, bool requireComment)
        {
            try
            {
                Workbook workbook = null;
                try { workbook = Application.ActiveWorkbook; }
                catch { }
                if (workbook == null || string.IsNullOrWhiteSpace(snipId))
                    return;
                string comment = null;
                if (requireComment && !SnipReviewPrompt.TryGetComment(
                        "Decline cut",
                        "Reason (required):",
                        out comment))
                {
                    return;
                }
                if (requireComment && string.IsNullOrWhiteSpace(comment))
                    return;
                if (!CysaFenCellLinkService.Instance.SetReviewStatus(
                        workbook,
                        snipId,
                        status,
                        comment,
                        requireComment))
                {
                    MessageBox.Show("Unable to update review status for this cut.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Review update failed: " + ex.Message);
            }
        }

        private void ApplyCellReviewComment(string snipId)
        {
            try
            {
                Workbook workbook = null;
                try { workbook = Application.ActiveWorkbook; }
                catch { }
                if (workbook == null || string.IsNullOrWhiteSpace(snipId))
                    return;
                string comment;
                if (!SnipReviewPrompt.TryGetComment("Add review comment", "Comment:", out comment)
                    || string.IsNullOrWhiteSpace(comment))
                {
                    return;
                }
                if (!CysaFenCellLinkService.Instance.AddReviewComment(workbook, snipId, comment))
                    MessageBox.Show("Unable to add review comment for this cut.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Review comment failed: " + ex.Message);
            }
        }

        private void ShowCellReviewComments(string snipId)
        {
            try
            {
                Workbook workbook = null;
                try { workbook = Application.ActiveWorkbook; }
                catch { }
                if (workbook == null || string.IsNullOrWhiteSpace(snipId))
                    return;
                IList<SnipReviewComment> entries;
                if (!CysaFenCellLinkService.Instance.TryGetReviewComments(workbook, snipId, out entries))
                {
                    MessageBox.Show("Unable to load review comments for this cut.");
                    return;
                }
                SnipReviewPrompt.ShowCommentHistory("Review comments", entries);
            }
            catch (Exception ex)
            {
                MessageBox.Show("View comments failed: " + ex.Message);
            }
        }

        private Color GetColorForCellFromRange(Range cell)
        {
            return Utils.DeterministicColorForCell(cell, _cellColorCache);
        }

        private void Application_SheetSelectionChange(object Sh, Range Target)
        {
            try
            {
                ImageViewerControl cached = FindExistingViewer();
                cached?.ClearNavigationFlash();

                Range firstCell = null;
                try { firstCell = (Target != null ? Target.Cells[1, 1] : null) as Range; }
                catch { }
                if (firstCell == null)
                    return;

                string workbookKey;
                string sheetName;
                string cellAddress;
                if (!TryCaptureCellIdentity(firstCell, out workbookKey, out sheetName, out cellAddress))
                    return;

                string tip;
                if (TryGetHighlightTip(firstCell, out tip))
                {
                    string navigationKey = BuildSelectionNavigationKey(workbookKey, sheetName, cellAddress, tip);
                    if (string.Equals(navigationKey, _lastSelectionNavigationKey, StringComparison.Ordinal))
                        return;

                    ScheduleSelectionNavigation(navigationKey, () =>
                    {
                        Range liveCell = TryResolveCell(workbookKey, sheetName, cellAddress) ?? firstCell;
                        NavigateToHighlight(tip, liveCell);
                    });
                    return;
                }

                CysaFenCellLink link;
                if (CysaFenCellLinkService.Instance.TryGetByCell(firstCell, out link))
                {
                    string navigationKey = BuildSelectionNavigationKey(workbookKey, sheetName, cellAddress, "linked");
                    if (string.Equals(navigationKey, _lastSelectionNavigationKey, StringComparison.Ordinal))
                        return;

                    ScheduleSelectionNavigation(navigationKey, () =>
                    {
                        Range liveCell = TryResolveCell(workbookKey, sheetName, cellAddress) ?? firstCell;
                        NavigateToLinkedCellHighlight(liveCell);
                    });
                }
            }
            catch
            {
            }
        }

        private void EnsureSelectionNavigateTimer()
        {
            if (_selectionNavigateTimer != null)
                return;
            _selectionNavigateTimer = new WinForms.Timer
            {
                Interval = SelectionNavigateDebounceMs
            };
            _selectionNavigateTimer.Tick += SelectionNavigateTimer_Tick;
        }

        private void SelectionNavigateTimer_Tick(object sender, EventArgs e)
        {
            _selectionNavigateTimer?.Stop();
            var action = _pendingSelectionNavigateAction;
            _pendingSelectionNavigateAction = null;
            try
            {
                action?.Invoke();
            }
            catch
            {
            }
        }

        private void ScheduleSelectionNavigation(string navigationKey, Action navigate)
        {
            if (navigate == null)
                return;

            EnsureSelectionNavigateTimer();
            _pendingSelectionNavigateAction = () =>
            {
                _lastSelectionNavigationKey = navigationKey;
                navigate();
            };
            _selectionNavigateTimer.Stop();
            _selectionNavigateTimer.Start();
        }

        private static string BuildSelectionNavigationKey(
            string workbookKey,
            string sheetName,
            string cellAddress,
            string suffix)
        {
            return string.Join("|", new string[]
            {
                workbookKey ?? string.Empty,
                sheetName ?? string.Empty,
                cellAddress ?? string.Empty,
                suffix ?? string.Empty
            });
        }

        private static bool TryCaptureCellIdentity(
            Range cell,
            out string workbookKey,
            out string sheetName,
            out string cellAddress)
        {
            workbookKey = null;
            sheetName = null;
            cellAddress = null;
            if (cell == null)
                return false;

            try
            {
                Workbook workbook = cell.Worksheet?.Parent as Workbook;
                string path = workbook?.FullName ?? workbook?.Name;
                workbookKey = NormalizeWorkbookPath(path);
            }
            catch
            {
            }

            try
            {
                sheetName = cell.Worksheet?.Name;
            }
            catch
            {
            }

            try
            {
                cellAddress = cell.get_Address(
                    false,
                    false,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
            }
            catch
            {
            }

            return !string.IsNullOrWhiteSpace(sheetName) && !string.IsNullOrWhiteSpace(cellAddress);
        }

        private Range TryResolveCell(string workbookKey, string sheetName, string cellAddress)
        {
            try
            {
                Workbook workbook = null;
                foreach (Workbook candidate in Application.Workbooks)
                {
                    try
                    {
                        string path = candidate?.FullName ?? candidate?.Name;
                        if (StringsEqual(NormalizeWorkbookPath(path), workbookKey))
                        {
                            workbook = candidate;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                if (workbook == null)
                    return null;

                Worksheet worksheet = null;
                foreach (Worksheet candidate in workbook.Worksheets)
                {
                    try
                    {
                        if (string.Equals(
                                candidate?.Name,
                                sheetName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            worksheet = candidate;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                return worksheet?.Range[cellAddress];
            }
            catch
            {
                return null;
            }
        }

        private bool TryGetHighlightTip(Range cell, out string tip)
        {
            tip = null;
            if (cell == null)
                return false;

            string workbookPath;
            string worksheetName;
            string cellAddress;
            if (CysaFenCellLinkService.TryCaptureCellIdentity(
                    cell,
                    out workbookPath,
                    out worksheetName,
                    out cellAddress))
            {
                CysaFenCellLink link;
                if (CysaFenCellLinkService.Instance.TryGetByCell(workbookPath, worksheetName, cellAddress, out link))
                {
                    tip = BuildTipFromLink(link);
                    if (!string.IsNullOrWhiteSpace(tip))
                        return true;
                }
            }

            Comment comment = null;
            try { comment = cell.Comment; }
            catch { }
            if (comment == null)
                return false;

            string commentText = null;
            try { commentText = comment.Text(); }
            catch { }
            return TryExtractHighlightTip(commentText, out tip);
        }

        private static string BuildTipFromLink(CysaFenCellLink link)
        {
            if (link == null || link.Rect.Width <= 0 || link.Rect.Height <= 0)
                return null;
            string color = Utils.ToHex(link.Color);
            Rectangle r = link.Rect;
            return string.Format(
                "highlight:{0}|{1}|{2},{3},{4},{5}|{6}",
                link.DocumentPath,
                Math.Max(1, link.Page),
                r.X,
                r.Y,
                r.Width,
                r.Height,
                color);
        }

        private static bool TryExtractHighlightTip(string commentText, out string tip)
        {
            tip = null;
            if (string.IsNullOrWhiteSpace(commentText))
                return false;

            int snipIndex = commentText.IndexOf("#snip:", StringComparison.OrdinalIgnoreCase);
            if (snipIndex < 0)
                return false;

            string tail = commentText.Substring(snipIndex + "#snip:".Length).Trim();
            int lineBreak = tail.IndexOfAny(new[] { '\r', '\n' });
            if (lineBreak >= 0)
                tail = tail.Substring(0, lineBreak).Trim();

            if (!tail.StartsWith("highlight:", StringComparison.OrdinalIgnoreCase))
                return false;

            tip = tail;
            return true;
        }

        private void Application_SheetChange(object Sh, Range Target)
        {
            if (IsSheetChangeSuppressed)
                return;
            if (ExcelService.IsProgrammaticTableWriteActive)
                return;
            if (ExcelService.IsProgrammaticSnipWriteActive)
                return;
            ImageViewerControl viewer = FindExistingViewer();
            if (viewer == null || Target == null)
                return;
            if (GetChangedCellCount(Target) > MaxCellsToScanOnSheetChange)
            {
                HandleLargeSheetChange(viewer, Sh as Worksheet, Target);
                return;
            }

            try
            {
                foreach (Range cell in Target.Cells)
                {
                    if (cell == null)
                        continue;

                    string commentTip = null;
                    bool hadLink = CysaFenCellLinkService.Instance.TryGetByCell(cell, out _);
                    TryGetHighlightTip(cell, out commentTip);
                    bool hadHighlightMetadata = hadLink || !string.IsNullOrWhiteSpace(commentTip);

                    object value = null;
                    try { value = cell.Value2; }
                    catch { }
                    bool isEmpty = value == null || (value is string && string.IsNullOrWhiteSpace((string)value));
                    if (!isEmpty)
                        continue;

                    string sheetName = null;
                    try { sheetName = cell.Worksheet?.Name; }
                    catch { }

                    string address = null;
                    try
                    {
                        address = cell.get_Address(
                            false,
                            false,
                            Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                    }
                    catch
                    {
                    }
                    if (string.IsNullOrWhiteSpace(address))
                        continue;

                    string workbookPath = null;
                    try
                    {
                        Workbook workbook = cell.Worksheet?.Parent as Workbook;
                        workbookPath = workbook?.FullName;
                        if (string.IsNullOrWhiteSpace(workbookPath))
                            workbookPath = workbook?.Name;
                    }
                    catch
                    {
                    }

                    if (hadLink)
                        CysaFenCellLinkService.Instance.RemoveByCell(cell, true);

                    int removed = viewer.RemoveHighlightsForCell(
                        workbookPath,
                        sheetName,
                        address);
                    if (removed == 0 && !string.IsNullOrWhiteSpace(commentTip))
                        removed = RemoveHighlightsForTip(viewer, commentTip);

                    if (removed > 0 || hadHighlightMetadata)
                    {
                        try
                        {
                            _suppressSheetChange = true;
                            ClearCellMetadata(cell);
                        }
                        finally
                        {
                            _suppressSheetChange = false;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void HandleLargeSheetChange(
            ImageViewerControl viewer,
            Worksheet worksheet,
            Range target)
        {
            if (viewer == null || worksheet == null || target == null)
                return;

            string workbookPath = string.Empty;
            string worksheetName = worksheet.Name ?? string.Empty;
            Workbook workbookForScope = null;
            try
            {
                workbookForScope = worksheet.Parent as Workbook;
                workbookPath = workbookForScope?.FullName ?? workbookForScope?.Name ?? string.Empty;
            }
            catch
            {
            }

            if (IsWholeWorksheetRange(worksheet, target))
            {
                RemoveWorksheetSnips(workbookForScope, worksheetName, workbookPath, viewer);
                return;
            }

            if (RemoveHighlightsForChangedRange(viewer, worksheet, target, workbookPath, worksheetName) > 0)
            {
                try { viewer.RequestHighlightGeometryRefresh(); }
                catch { }
                try { viewer.Invalidate(); }
                catch { }
            }
        }

        private int RemoveWorksheetSnips(
            Workbook workbook,
            string worksheetName,
            string workbookPath,
            ImageViewerControl viewer = null)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(worksheetName))
                return 0;

            EnsureWorkbookRuntimeLoaded(workbook);
            int removedMetadata =
                CysaFenCellLinkService.Instance.RemoveByWorksheet(workbook, worksheetName);

            if (string.IsNullOrWhiteSpace(workbookPath))
            {
                try { workbookPath = workbook.FullName ?? workbook.Name; }
                catch { }
            }

            viewer = viewer
                ?? FindViewerForWorkbook(GetWorkbookKey(workbook))
                ?? FindExistingViewer();
            int removedHighlights = RemoveHighlightsForWorksheet(
                viewer,
                workbookPath,
                worksheetName);

            if (removedHighlights > 0)
            {
                try { viewer.RequestHighlightGeometryRefresh(); }
                catch { }
                try { viewer.Invalidate(); }
                catch { }
            }

            return removedMetadata + removedHighlights;
        }

        private static long GetChangedCellCount(Range target)
        {
            if (target == null)
                return 0;

            try
            {
                return Convert.ToInt64(target.CountLarge);
            }
            catch
            {
                try { return Convert.ToInt64(target.Cells?.Count ?? 0); }
                catch { return 0; }
            }
        }

        private static bool IsWholeWorksheetRange(Worksheet worksheet, Range target)
        {
            if (worksheet == null || target == null)
                return false;

            try
            {
                long firstRow = Convert.ToInt64(target.Row);
                long firstColumn = Convert.ToInt64(target.Column);
                long rowCount = Convert.ToInt64(target.Rows.Count);
                long columnCount = Convert.ToInt64(target.Columns.Count);
                long worksheetRows = Convert.ToInt64(worksheet.Rows.Count);
                long worksheetColumns = Convert.ToInt64(worksheet.Columns.Count);
                return firstRow == 1
                    && firstColumn == 1
                    && rowCount == worksheetRows
                    && columnCount == worksheetColumns;
            }
            catch
            {
                return false;
            }
        }

        private static int RemoveHighlightsForWorksheet(
            ImageViewerControl viewer,
            string workbookPath,
            string worksheetName)
        {
            if (viewer?.DocumentManager == null || viewer.DocumentManager.Count == 0)
                return 0;

            int removed = 0;
            string normalizedWorkbookPath = NormalizeWorkbookPath(workbookPath);
            for (int index = 0; index < viewer.DocumentManager.Count; index++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(index);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;

                for (int highlightIndex = doc.Highlights.Count - 1;
                     highlightIndex >= 0;
                     highlightIndex--)
                {
                    HighlightEntry highlight = doc.Highlights[highlightIndex];
                    if (highlight == null
                        || !highlight.HasLinkedCell
                        || !StringsEqual(
                            NormalizeWorkbookPath(highlight.WorkbookPath),
                            normalizedWorkbookPath)
                        || !StringsEqual(highlight.WorksheetName, worksheetName))
                    {
                        continue;
                    }

                    doc.Highlights.RemoveAt(highlightIndex);
                    removed++;
                }
            }
            return removed;
        }

        private static int RemoveHighlightsForChangedRange(
            ImageViewerControl viewer,
            Worksheet worksheet,
            Range target,
            string workbookPath,
            string worksheetName)
        {
            if (viewer?.DocumentManager == null
                || viewer.DocumentManager.Count == 0
                || worksheet == null
                || target == null)
            {
                return 0;
            }

            int removed = 0;
            string normalizedWorkbookPath = NormalizeWorkbookPath(workbookPath);
            for (int docIndex = 0; docIndex < viewer.DocumentManager.Count; docIndex++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(docIndex);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;

                for (int highlightIndex = doc.Highlights.Count - 1;
                     highlightIndex >= 0;
                     highlightIndex--)
                {
                    HighlightEntry highlight = doc.Highlights[highlightIndex];
                    if (highlight == null
                        || !highlight.HasLinkedCell
                        || !StringsEqual(
                            NormalizeWorkbookPath(highlight.WorkbookPath),
                            normalizedWorkbookPath)
                        || !StringsEqual(highlight.WorksheetName, worksheetName))
                    {
                        continue;
                    }

                    Range linkedCell = null;
                    Range intersection = null;
                    try
                    {
                        linkedCell = worksheet.Range[highlight.CellAddress];
                        if (linkedCell == null)
                            continue;
                        intersection = target.Application.Intersect(
                            target,
                            linkedCell);
                        if (intersection == null || !IsBlankCell(linkedCell))
                            continue;

                        ClearCellMetadata(linkedCell);
                        doc.Highlights.RemoveAt(highlightIndex);
                        removed++;
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        if (intersection != null)
                        {
                            try { Marshal.ReleaseComObject(intersection); }
                            catch { }
                        }
                        if (linkedCell != null)
                        {
                            try { Marshal.ReleaseComObject(linkedCell); }
                            catch { }
                        }
                    }
                }
            }

            return removed;
        }

        private static bool IsBlankCell(Range cell)
        {
            if (cell == null)
                return true;

            object value = null;
            try { value = cell.Value2; }
            catch { }
            return value == null || (value is string && string.IsNullOrWhiteSpace((string)value));
        }

        private static int RemoveHighlightsForTip(ImageViewerControl viewer, string tip)
        {
            if (viewer?.DocumentManager == null || viewer.DocumentManager.Count == 0)
                return 0;
            string imagePath;
            int page;
            Rectangle rect;
            Color color;
            if (!TryParseHighlightTip(tip, out imagePath, out page, out rect, out color))
                return 0;

            string normalizedPath = NormalizeWorkbookPath(imagePath);
            int removed = 0;
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;
                string docPath = NormalizeWorkbookPath(doc.OriginalPath);
                string workingPath = NormalizeWorkbookPath(doc.WorkingPath);
                if (!StringsEqual(docPath, normalizedPath) && !StringsEqual(workingPath, normalizedPath))
                    continue;

                for (int j = doc.Highlights.Count - 1; j >= 0; j--)
                {
                    HighlightEntry highlight = doc.Highlights[j];
                    if (highlight == null || highlight.IsSearchHighlight)
                        continue;
                    if (highlight.Page != page)
                        continue;
                    if (highlight.Rect != rect)
                        continue;
                    doc.Highlights.RemoveAt(j);
                    removed++;
                }
            }
            if (removed > 0)
            {
                try { viewer.Invalidate(); }
                catch { }
            }
            return removed;
        }

        private static int RemoveSnipsForHighlightTipWithClear(ImageViewerControl viewer, string tip)
        {
            if (viewer?.DocumentManager == null || viewer.DocumentManager.Count == 0)
                return 0;
            string imagePath;
            int page;
            Rectangle rect;
            Color color;
            if (!TryParseHighlightTip(tip, out imagePath, out page, out rect, out color))
                return 0;

            string normalizedPath = NormalizeWorkbookPath(imagePath);
            int removed = 0;
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;
                string docPath = NormalizeWorkbookPath(doc.OriginalPath);
                string workingPath = NormalizeWorkbookPath(doc.WorkingPath);
                if (!StringsEqual(docPath, normalizedPath) && !StringsEqual(workingPath, normalizedPath))
                    continue;

                for (int j = doc.Highlights.Count - 1; j >= 0; j--)
                {
                    HighlightEntry highlight = doc.Highlights[j];
                    if (highlight == null || highlight.IsSearchHighlight)
                        continue;
                    if (highlight.Page != page)
                        continue;
                    if (highlight.Rect != rect)
                        continue;
                    doc.Highlights.RemoveAt(j);
                    viewer.ClearLinkedCellForHighlight(highlight);
                    removed++;
                }
            }
            if (removed > 0)
            {
                try { viewer.Invalidate(); }
                catch { }
                try { viewer.RequestHighlightGeometryRefresh(); }
                catch { }
            }
            return removed;
        }

        private static bool StringsEqual(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeWorkbookPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        private static void ClearCellMetadata(Range cell)
        {
            if (cell == null)
                return;

            CysaFenCellLinkService.Instance.RemoveByCell(cell, true);
            try
            {
                Comment comment = null;
                try { comment = cell.Comment; }
                catch { }

                if (comment != null)
                {
                    string commentText = null;
                    try { commentText = comment.Text(); }
                    catch { }
                    if (!string.IsNullOrWhiteSpace(commentText)
                        && (commentText.IndexOf("#snip:", StringComparison.OrdinalIgnoreCase) >= 0
                            || commentText.IndexOf("#snipTable:", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        cell.ClearComments();
                    }
                }
            }
            catch
            {
            }

            try
            {
                cell.Interior.ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexNone;
            }
            catch
            {
            }
        }

        private void NavigateToHighlight(string tip, Range sourceCell)
        {
            string imagePath;
            int page;
            Rectangle rect;
            Color highlightColor;
            if (!TryParseHighlightTip(tip, out imagePath, out page, out rect, out highlightColor))
                return;

            string status;
            NavigateToHighlightCore(imagePath, page, rect, highlightColor, sourceCell, out status);
        }

        internal bool TryNavigateEvidenceReview(EvidenceReviewItem item, out string status)
        {
            status = null;
            if (item == null)
            {
                status = "No cut selected.";
                return false;
            }

            Workbook workbook = null;
            try { workbook = Application?.ActiveWorkbook; }
            catch { workbook = null; }
            if (workbook != null)
                EnsureWorkbookRuntimeLoaded(workbook);
            Range linkedCell = null;
            try
            {
                if (item.HasLinkedCell && !item.IsStandalone && workbook != null)
                {
                    linkedCell = ResolveLinkedCell(workbook, new HighlightEntry
                    {
                        WorksheetName = item.SheetName,
                        CellAddress = item.CellAddress,
                        WorkbookPath = null
                    });
                    if (linkedCell != null)
                    {
                        try
                        {
                            Worksheet ws = linkedCell.Worksheet;
                            workbook?.Activate();
                            ws?.Activate();
                            linkedCell.Select();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        status = "Linked cell not found.";
                    }
                }

                if (string.IsNullOrWhiteSpace(item.DocumentPath)
                    || item.Rect.Width <= 0
                    || item.Rect.Height <= 0)
                {
                    if (string.IsNullOrWhiteSpace(status))
                        status = item.HasLinkedCell ? "Excel cell selected (no PDF geometry)." : "Document not open.";
                    return linkedCell != null;
                }

                string navStatus;
                bool pdfOk = NavigateToHighlightCore(
                    item.DocumentPath,
                    Math.Max(1, item.Page),
                    item.Rect,
                    item.Color,
                    linkedCell,
                    out navStatus);
                if (!pdfOk)
                {
                    status = string.IsNullOrWhiteSpace(navStatus) ? "Document not open." : navStatus;
                    return linkedCell != null;
                }

                if (string.IsNullOrWhiteSpace(status))
                    status = item.IsStandalone ? "Jumped to PDF highlight." : "Jumped to Excel cell and PDF highlight.";
                return true;
            }
            finally
            {
                if (linkedCell != null)
                {
                    try { Marshal.ReleaseComObject(linkedCell); }
                    catch { }
                }
            }
        }

        private bool NavigateToHighlightCore(
            string imagePath,
            int page,
            Rectangle rect,
            Color highlightColor,
            Range sourceCell,
            out string status)
        {
            status = null;
            string navigationPath = imagePath;
            Workbook workbookForScope = null;
            try
            {
                workbookForScope = sourceCell?.Worksheet?.Parent as Workbook;
                if (workbookForScope == null)
                {
                    try { workbookForScope = Application?.ActiveWorkbook; }
                    catch { workbookForScope = null; }
                }
                if (workbookForScope != null && !string.IsNullOrWhiteSpace(imagePath))
                {
                    EmbeddedSourceStore embeddedStore = new EmbeddedSourceStore();
                    var resolved = embeddedStore.ResolveLoadPathsFromEmbeddedMetadata(
                        workbookForScope,
                        new[] { imagePath });
                    if (resolved != null && resolved.Count > 0 && !string.IsNullOrWhiteSpace(resolved[0]))
                        navigationPath = resolved[0];
                }
            }
            catch
            {
            }

            ImageViewerControl viewer = FindExistingViewer();
            if (viewer == null)
            {
                try
                {
                    Ribbon1 ribbons = Globals.Ribbons?.Ribbon1;
                    viewer = ribbons?.GetViewerForActiveWindow(
                        createIfMissing: true,
                        ensureVisible: false,
                        applyState: true);
                    if (viewer == null)
                        viewer = ribbons?.GetOrCreateImageViewer(createIfMissing: true, applyState: false);
                    if (viewer != null && workbookForScope != null)
                        EnsureViewerStateForWorkbook(workbookForScope, viewer);
                }
                catch
                {
                }
            }

            CustomTaskPane pane = GetPaneForViewer(viewer);
            if (viewer == null)
            {
                status = "Document not open.";
                return false;
            }
            if (pane != null && !pane.Visible)
            {
                try { pane.Visible = true; }
                catch { }
            }

            int docIndex = viewer.DocumentManager?.GetDocumentIndex(navigationPath) ?? -1;
            if (docIndex < 0 && workbookForScope != null)
                LoadWorkbookHighlightDocumentsIntoViewer(viewer, workbookForScope, navigationPath);

            docIndex = viewer.DocumentManager?.GetDocumentIndex(navigationPath) ?? -1;
            int displayPage = ResolveDisplayPageForDocumentIndex(viewer, docIndex, page);
            viewer.SuppressNextZoomOnce();
            bool focused = docIndex >= 0 && viewer.TryFocusDocument(navigationPath, displayPage);
            if (!focused)
            {
                focused = TryFocusDocumentByHighlightGeometry(viewer, page, rect, displayPage)
                    || TryFocusDocumentByLinkedCell(viewer, sourceCell, displayPage);
            }
            if (!focused && !string.IsNullOrWhiteSpace(navigationPath))
            {
                viewer.LoadDocuments(new List<string> { navigationPath }, true);
                docIndex = viewer.DocumentManager?.GetDocumentIndex(navigationPath) ?? -1;
                displayPage = ResolveDisplayPageForDocumentIndex(viewer, docIndex, page);
                viewer.TryFocusDocument(navigationPath, displayPage);
                if (workbookForScope != null)
                {
                    SyncHighlightsFromRuntimeState(viewer, workbookForScope);
                    viewer.RefreshHighlightsFromState();
                }
            }

            docIndex = viewer.DocumentManager?.GetDocumentIndex(navigationPath) ?? -1;
            if (docIndex < 0)
            {
                status = "Document not open.";
                return false;
            }

            TryNavigateLoadedSnip(
                viewer,
                navigationPath,
                docIndex,
                page,
                rect,
                highlightColor,
                sourceCell);

            try { viewer.Invalidate(); }
            catch { }
            return true;
        }

        private static bool TryNavigateLoadedSnip(
            ImageViewerControl viewer,
            string navigationPath,
            int docIndex,
            int sourcePage,
            Rectangle rect,
            Color highlightColor,
            Range sourceCell)
        {
            if (viewer?.DocumentManager == null || docIndex < 0 || docIndex != viewer.CurrentDocumentIndex)
                return false;

            int displayPage = ResolveDisplayPageForSourcePage(viewer, sourcePage);
            viewer.SuppressNextZoomOnce();
            if (viewer.CurrentPage != displayPage)
                viewer.GoToPage(displayPage);

            if (rect == Rectangle.Empty)
                return true;

            HighlightEntry tableAnchor;
            if (TryFindContainingTableAnchor(viewer, displayPage, rect, out tableAnchor))
            {
                viewer.FlashDocumentHighlight(
                    displayPage,
                    rect,
                    tableAnchor.Color,
                    durationMs: 120);
            }
            else
            {
                EnsurePersistentHighlight(
                    viewer,
                    sourceCell,
                    displayPage,
                    rect,
                    highlightColor);
                viewer.FlashDocumentHighlight(
                    displayPage,
                    rect,
                    highlightColor,
                    durationMs: 120);
            }
            return true;
        }

        private static int ResolveDisplayPageForSourcePage(
            ImageViewerControl viewer,
            int sourcePage)
        {
            if (viewer?.DocumentManager == null)
                return sourcePage;
            return ResolveDisplayPageForDocumentIndex(
                viewer,
                viewer.CurrentDocumentIndex,
                sourcePage);
        }

        private static int ResolveDisplayPageForDocumentIndex(
            ImageViewerControl viewer,
            int docIndex,
            int sourcePage)
        {
            if (viewer?.DocumentManager == null
                || docIndex < 0
                || docIndex >= viewer.DocumentManager.Count)
            {
                return sourcePage;
            }

            try
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(docIndex);
                return viewer.DocumentManager.GetDisplayPageForSourcePage(doc, sourcePage);
            }
            catch
            {
                return sourcePage;
            }
        }

        private bool TryFocusDocumentByLinkedCell(
            ImageViewerControl viewer,
            Range sourceCell,
            int? pageOverride = null)
        {
            if (viewer?.DocumentManager == null || sourceCell == null)
                return false;

            string worksheetName = null;
            string cellAddress = null;
            string workbookPath = null;
            try
            {
                Workbook workbook = sourceCell.Worksheet?.Parent as Workbook;
                workbookPath = workbook?.FullName ?? workbook?.Name;
            }
            catch
            {
            }
            try { worksheetName = sourceCell.Worksheet?.Name; }
            catch { }
            try
            {
                cellAddress = sourceCell.get_Address(
                    false,
                    false,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(worksheetName) || string.IsNullOrWhiteSpace(cellAddress))
                return false;

            string normalizedWorkbook = NormalizeWorkbookPath(workbookPath);
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;
                HighlightEntry match = doc.Highlights.FirstOrDefault(h =>
                    h != null
                    && !h.IsSearchHighlight
                    && h.HasLinkedCell
                    && StringsEqual(NormalizeWorkbookPath(h.WorkbookPath), normalizedWorkbook)
                    && string.Equals(h.WorksheetName ?? string.Empty, worksheetName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(h.CellAddress ?? string.Empty, cellAddress, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    int page = pageOverride ?? match.Page;
                    if (!string.IsNullOrWhiteSpace(doc.OriginalPath)
                        && viewer.TryFocusDocument(doc.OriginalPath, page))
                    {
                        return true;
                    }
                    if (!string.IsNullOrWhiteSpace(doc.WorkingPath)
                        && viewer.TryFocusDocument(doc.WorkingPath, page))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool TryFocusDocumentByHighlightGeometry(
            ImageViewerControl viewer,
            int page,
            Rectangle rect,
            int? pageOverride = null)
        {
            if (viewer?.DocumentManager == null || rect == Rectangle.Empty)
                return false;

            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;

                int displayPageForDoc = ResolveDisplayPageForDocumentIndex(viewer, i, page);
                bool hasMatch = doc.Highlights.Any(h =>
                    h != null
                    && !h.IsSearchHighlight
                    && h.Page == displayPageForDoc
                    && h.Rect == rect);
                if (!hasMatch)
                    continue;

                int resolvedPage = pageOverride ?? displayPageForDoc;
                if (!string.IsNullOrWhiteSpace(doc.OriginalPath)
                    && viewer.TryFocusDocument(doc.OriginalPath, resolvedPage))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(doc.WorkingPath)
                    && viewer.TryFocusDocument(doc.WorkingPath, resolvedPage))
                {
                    return true;
                }
            }
            return false;
        }

        private void NavigateToLinkedCellHighlight(Range sourceCell)
        {
            ImageViewerControl viewer = FindExistingViewer();
            if (viewer?.DocumentManager == null || sourceCell == null)
                return;

            string worksheetName = null;
            string cellAddress = null;
            string workbookPath = null;
            try
            {
                Workbook workbook = sourceCell.Worksheet?.Parent as Workbook;
                workbookPath = workbook?.FullName ?? workbook?.Name;
            }
            catch
            {
            }
            try { worksheetName = sourceCell.Worksheet?.Name; }
            catch { }
            try
            {
                cellAddress = sourceCell.get_Address(
                    false,
                    false,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(worksheetName) || string.IsNullOrWhiteSpace(cellAddress))
                return;

            string normalizedWorkbook = NormalizeWorkbookPath(workbookPath);
            HighlightEntry match = null;
            DocumentEntry matchingDoc = null;
            string documentPath = null;
            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;
                HighlightEntry candidate = doc.Highlights.FirstOrDefault(h =>
                    h != null
                    && !h.IsSearchHighlight
                    && h.HasLinkedCell
                    && StringsEqual(NormalizeWorkbookPath(h.WorkbookPath), normalizedWorkbook)
                    && string.Equals(h.WorksheetName ?? string.Empty, worksheetName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(h.CellAddress ?? string.Empty, cellAddress, StringComparison.OrdinalIgnoreCase));
                if (candidate != null)
                {
                    match = candidate;
                    matchingDoc = doc;
                    documentPath = !string.IsNullOrWhiteSpace(doc.OriginalPath)
                        ? doc.OriginalPath
                        : doc.WorkingPath;
                    break;
                }
            }
            if (match == null)
                return;

            if (!string.IsNullOrWhiteSpace(documentPath))
                viewer.TryFocusDocument(documentPath, match.Page);
            else if (viewer.CurrentPage != match.Page)
                viewer.GoToPage(match.Page);

            HighlightEntry headerTableAnchor = FindContainingTableAnchor(
                matchingDoc,
                match.Page,
                match.Rect);
            if (headerTableAnchor != null)
            {
                viewer.FlashDocumentHighlight(
                    match.Page,
                    match.Rect,
                    headerTableAnchor.Color,
                    durationMs: 120);
            }
            else
            {
                EnsurePersistentHighlight(
                    viewer,
                    sourceCell,
                    match.Page,
                    match.Rect,
                    match.Color);
                viewer.FlashDocumentHighlight(
                    match.Page,
                    match.Rect,
                    match.Color,
                    durationMs: 120);
            }
            try { viewer.Invalidate(); }
            catch { }
        }

        private static bool TryFindContainingTableAnchor(
            ImageViewerControl viewer,
            int page,
            Rectangle rect,
            out HighlightEntry tableAnchor)
        {
            tableAnchor = null;
            if (viewer?.DocumentManager == null || rect == Rectangle.Empty)
                return false;

            int docIndex = viewer.CurrentDocumentIndex;
            if (docIndex < 0 || docIndex >= viewer.DocumentManager.Count)
                return false;

            tableAnchor = FindContainingTableAnchor(
                viewer.DocumentManager.GetDocument(docIndex),
                page,
                rect);
            return tableAnchor != null;
        }

        private static HighlightEntry FindContainingTableAnchor(
            DocumentEntry doc,
            int page,
            Rectangle rect)
        {
            if (doc?.Highlights == null || rect == Rectangle.Empty)
                return null;

            for (int i = doc.Highlights.Count - 1; i >= 0; i--)
            {
                HighlightEntry highlight = doc.Highlights[i];
                if (!IsTableAnchorHighlight(highlight)
                    || highlight.Page != page
                    || (highlight.Rect != rect && !highlight.Rect.Contains(rect)))
                {
                    continue;
                }
                return highlight;
            }
            return null;
        }

        private static bool IsTableAnchorHighlight(HighlightEntry highlight)
        {
            if (highlight == null
                || highlight.IsSearchHighlight
                || highlight.IsTableCellReferenceOverlay)
            {
                return false;
            }
            return (highlight.SnipEndpoint ?? string.Empty).IndexOf(
                "detect_table",
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void LoadWorkbookHighlightDocumentsIntoViewer(
            ImageViewerControl viewer,
            Workbook workbook,
            string preferredPath,
            List<string> knownResolvedPaths = null)
        {
            if (viewer?.DocumentManager == null || workbook == null)
                return;

            var paths = knownResolvedPaths ?? GetHighlightDocumentPathsFromWorkbook(workbook, preferredPath);
            if (paths == null || paths.Count == 0)
                return;

            var toLoad = new List<string>();
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                if (viewer.DocumentManager.GetDocumentIndex(path) >= 0)
                    continue;
                toLoad.Add(path);
            }

            if (toLoad.Count > 0)
            {
                viewer.LoadDocuments(toLoad, true);
                SyncHighlightsFromRuntimeState(viewer, workbook);
                viewer.RefreshHighlightsFromState();
            }

            if (!string.IsNullOrWhiteSpace(preferredPath))
            {
                int preferredIndex = viewer.DocumentManager.GetDocumentIndex(preferredPath);
                if (preferredIndex >= 0 && preferredIndex != viewer.CurrentDocumentIndex)
                    viewer.TryFocusDocument(preferredPath);
            }
        }

        private List<string> GetHighlightDocumentPathsFromWorkbook(Workbook workbook, string preferredPath = null)
        {
            List<string> paths = new List<string>();
            if (workbook == null)
                return paths;

            EmbeddedSourceStore embeddedStore = new EmbeddedSourceStore();
            if (!string.IsNullOrWhiteSpace(preferredPath))
                AddResolvedHighlightPath(paths, workbook, embeddedStore, preferredPath);

            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            foreach (string path in CysaFenCellLinkService.Instance.GetDocumentPaths(workbookKey))
                AddResolvedHighlightPath(paths, workbook, embeddedStore, path);

            CysaFenWorkbookState state = CysaFenCellLinkService.Instance.GetCachedState(workbookKey);
            if (state == null)
            {
                string cacheKey = GetWorkbookKey(workbook);
                _workbookStateCache.TryGetValue(cacheKey, out state);
            }
            if (state != null)
            {
                string workbookPath = null;
                try { workbookPath = workbook.FullName; }
                catch { }
                foreach (string path in _documentStateMapper.GetDocumentPaths(state, workbookPath))
                    AddResolvedHighlightPath(paths, workbook, embeddedStore, path);
            }

            bool hasPendingLegacyWork = CysaFenCellLinkService.Instance.IsLegacyMigrationPending(workbookKey);
            bool hasLegacyFile = LegacyCysaFenStateImporter.HasLegacyArtifacts(workbook);
            if (hasPendingLegacyWork || hasLegacyFile)
                AppendCommentHighlightPaths(paths, workbook, embeddedStore);
            return paths;
        }

        private void AppendCommentHighlightPaths(
            List<string> paths,
            Workbook workbook,
            EmbeddedSourceStore embeddedStore)
        {
            if (workbook == null || paths == null)
                return;

            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                Comments comments = null;
                try
                {
                    comments = worksheet.Comments;
                    int count = comments?.Count ?? 0;
                    for (int i = 1; i <= count; i++)
                    {
                        Comment commentItem = null;
                        try
                        {
                            commentItem = comments.Item(i);
                            string commentText = null;
                            try { commentText = commentItem?.Text(); }
                            catch { }
                            string tip;
                            if (!TryExtractHighlightTip(commentText, out tip))
                                continue;
                            string imagePath;
                            int page;
                            Rectangle rect;
                            Color color;
                            if (!TryParseHighlightTip(tip, out imagePath, out page, out rect, out color))
                                continue;
                            AddResolvedHighlightPath(paths, workbook, embeddedStore, imagePath);
                        }
                        finally
                        {
                            if (commentItem != null)
                            {
                                try { Marshal.ReleaseComObject(commentItem); }
                                catch { }
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (comments != null)
                    {
                        try { Marshal.ReleaseComObject(comments); }
                        catch { }
                    }
                }
            }
        }

        private static void AddResolvedHighlightPath(
            List<string> paths,
            Workbook workbook,
            EmbeddedSourceStore embeddedStore,
            string path)
        {
            if (paths == null || string.IsNullOrWhiteSpace(path))
                return;

            string resolvedPath = path;
            try
            {
                var resolved = embeddedStore?.ResolveLoadPathsFromEmbeddedMetadata(
                    workbook,
                    new[] { path });
                if (resolved != null && resolved.Count > 0 && !string.IsNullOrWhiteSpace(resolved[0]))
                    resolvedPath = resolved[0];
            }
            catch
            {
            }

            if (!paths.Any(p => string.Equals(p, resolvedPath, StringComparison.OrdinalIgnoreCase)))
                paths.Add(resolvedPath);
        }

        private static void EnsurePersistentHighlight(
            ImageViewerControl viewer,
            Range sourceCell,
            int page,
            Rectangle rect,
            Color color)
        {
            if (viewer?.DocumentManager == null || rect == Rectangle.Empty)
                return;

            int docIndex = viewer.CurrentDocumentIndex;
            if (docIndex < 0 || docIndex >= viewer.DocumentManager.Count)
                return;
            DocumentEntry doc = viewer.DocumentManager.GetDocument(docIndex);
            if (doc?.Highlights == null)
                return;

            string worksheetName = null;
            string cellAddress = null;
            string workbookPath = null;
            if (sourceCell != null)
            {
                try { worksheetName = sourceCell.Worksheet?.Name; }
                catch { }
                try
                {
                    cellAddress = sourceCell.get_Address(
                        false,
                        false,
                        Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                }
                catch
                {
                }
                try
                {
                    Workbook workbook = sourceCell.Worksheet?.Parent as Workbook;
                    workbookPath = workbook?.FullName;
                    if (string.IsNullOrWhiteSpace(workbookPath))
                        workbookPath = workbook?.Name;
                }
                catch
                {
                }
            }

            for (int i = 0; i < doc.Highlights.Count; i++)
            {
                HighlightEntry existing = doc.Highlights[i];
                if (existing == null || existing.IsSearchHighlight)
                    continue;
                if (existing.Page != page || existing.Rect != rect)
                    continue;
                if (!string.Equals(existing.WorksheetName ?? string.Empty, worksheetName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.Equals(existing.CellAddress ?? string.Empty, cellAddress ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.Equals(existing.WorkbookPath ?? string.Empty, workbookPath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (existing.Color == default(Color) || existing.Color.IsEmpty)
                    existing.Color = color;
                return;
            }

            doc.Highlights.Add(new HighlightEntry
            {
                Page = page,
                Rect = rect,
                Color = color,
                WorkbookPath = workbookPath,
                WorksheetName = worksheetName,
                CellAddress = cellAddress,
                IsSearchHighlight = false
            });
        }

        private void HydrateHighlightsFromWorkbookComments(ImageViewerControl viewer, Workbook workbook)
        {
            SyncHighlightsFromRuntimeState(viewer, workbook);
        }

        private void SyncHighlightsFromRuntimeState(ImageViewerControl viewer, Workbook workbook)
        {
            if (viewer?.DocumentManager == null || workbook == null)
                return;

            CysaFenWorkbookState state = EnsureWorkbookRuntimeLoaded(workbook);
            if (state == null || state.Documents == null || state.Documents.Count == 0)
                return;

            string workbookPath = null;
            try { workbookPath = workbook.FullName; }
            catch { }
            _documentStateMapper.Apply(state, viewer.DocumentManager, workbookPath);
        }

        private static bool TryParseHighlightTip(
            string tip,
            out string imagePath,
            out int page,
            out Rectangle rect,
            out Color highlightColor)
        {
            imagePath = null;
            page = 1;
            rect = Rectangle.Empty;
            highlightColor = Color.FromArgb(255, 214, 102);

            if (string.IsNullOrWhiteSpace(tip) ||
                !tip.StartsWith("highlight:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string[] parts = tip.Substring("highlight:".Length).Split('|');
            if (parts.Length < 1)
                return false;

            imagePath = parts[0];
            int nextField = 1;
            int parsedPage;
            if (parts.Length > 1
                && !parts[1].Contains(",")
                && int.TryParse(parts[1], out parsedPage))
            {
                page = Math.Max(1, parsedPage);
                nextField = 2;
            }

            if (parts.Length > nextField)
            {
                string rectText = parts[nextField].TrimEnd('/');
                string[] r = rectText.Split(',');
                int rx;
                int ry;
                int rw;
                int rh;
                if (r.Length == 4
                    && int.TryParse(r[0], out rx)
                    && int.TryParse(r[1], out ry)
                    && int.TryParse(r[2], out rw)
                    && int.TryParse(r[3], out rh))
                {
                    rect = new Rectangle(rx, ry, rw, rh);
                }
            }

            int colorPartIndex = nextField + 1;
            if (parts.Length > colorPartIndex)
            {
                Color c;
                if (Utils.TryParseHex(parts[colorPartIndex], out c))
                    highlightColor = c;
            }

            return !string.IsNullOrWhiteSpace(imagePath) && rect != Rectangle.Empty;
        }

        private void Application_WorkbookBeforeClose(Workbook Wb, ref bool Cancel)
        {
            if (Wb == null)
                return;

            string key = GetWorkbookKey(Wb);
            if (!string.IsNullOrWhiteSpace(key))
                _pendingCloseWorkbookKeys.Add(key);

            try
            {
                Control uiControl = ToolHostUiControl;
                if (uiControl != null && uiControl.IsHandleCreated)
                    uiControl.BeginInvoke((Action)EvictClosedWorkbookRuntimes);
            }
            catch
            {
            }
        }

        private void Application_WorkbookDeactivate(Workbook Wb)
        {
            // A navigation still waiting for its debounce belongs to the workbook being left; run
            // later, it would open that workbook's document in the next workbook's viewer.
            _pendingSelectionNavigateAction = null;
            EvictClosedWorkbookRuntimes();
        }

        private void Application_WorkbookNewSheet(Workbook Wb, object Sh)
        {
            try
            {
                Worksheet newSheet = Sh as Worksheet;
                if (newSheet == null || Wb == null)
                    return;

                CloneLinksForCopiedSheet(Wb, newSheet);
            }
            catch
            {
            }
        }

        private void Application_SheetBeforeDelete(object Sh)
        {
            Worksheet sheet = Sh as Worksheet;
            if (sheet == null)
                return;

            Workbook workbook = null;
            string worksheetName = null;
            string workbookPath = null;
            try
            {
                workbook = sheet.Parent as Workbook;
                worksheetName = sheet.Name;
                workbookPath = workbook?.FullName ?? workbook?.Name;
            }
            catch
            {
                return;
            }

            if (workbook == null || string.IsNullOrWhiteSpace(worksheetName))
                return;

            int removed = RemoveWorksheetSnips(workbook, worksheetName, workbookPath);
            if (removed > 0)
            {
                CysaFenDebugLog.Log(
                    "ThisAddIn",
                    "SheetBeforeDelete removed worksheet snips sheet=" + worksheetName + " count=" + removed);
            }
        }

        private void CloneLinksForCopiedSheet(Workbook workbook, Worksheet newSheet)
        {
            if (workbook == null || newSheet == null)
                return;

            string newSheetName = null;
            try { newSheetName = newSheet.Name; }
            catch { return; }
            if (string.IsNullOrWhiteSpace(newSheetName))
                return;

            string sourceSheetName = TryDetectCopySourceSheetName(workbook, newSheetName);
            if (string.IsNullOrWhiteSpace(sourceSheetName))
                return;

            EnsureWorkbookRuntimeLoaded(workbook);
            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            List<CysaFenCellLink> sourceLinks = CysaFenCellLinkService.Instance
                .GetLinksForWorkbook(workbookKey)
                .Where(link => link != null
                    && string.Equals(link.WorksheetName, sourceSheetName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (sourceLinks.Count == 0)
                return;

            Worksheet sourceSheet = null;
            try
            {
                sourceSheet = workbook.Worksheets[sourceSheetName] as Worksheet;
                if (sourceSheet == null)
                    return;

                foreach (CysaFenCellLink link in sourceLinks)
                {
                    Range cell = null;
                    try
                    {
                        cell = newSheet.Range[link.CellAddress];
                        CysaFenCellLinkService.Instance.Upsert(
                            cell,
                            link.DocumentPath,
                            link.Page,
                            link.Rect,
                            link.Color,
                            link.Note,
                            link.SnipEndpoint,
                            link.TableSnipEndpoint,
                            link.NormalizedColumnBoundaries,
                            link.LinkedTableRowCount,
                            link.LinkedTableColumnCount,
                            link.IsTableCellReferenceOverlay,
                            null,
                            null,
                            null,
                            link.NormalizedColumnSeparators);
                    }
                    finally
                    {
                        if (cell != null)
                        {
                            try { Marshal.ReleaseComObject(cell); }
                            catch { }
                        }
                    }
                }
            }
            finally
            {
                if (sourceSheet != null)
                {
                    try { Marshal.ReleaseComObject(sourceSheet); }
                    catch { }
                }
            }
        }

        private static string TryDetectCopySourceSheetName(Workbook workbook, string newSheetName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(newSheetName))
                return null;

            int parenIndex = newSheetName.LastIndexOf(" (", StringComparison.Ordinal);
            if (parenIndex <= 0)
                return null;

            string suffix = newSheetName.Substring(parenIndex + 2);
            if (!suffix.EndsWith(")", StringComparison.Ordinal))
                return null;

            int copyNumber;
            if (!int.TryParse(suffix.Substring(0, suffix.Length - 1), out copyNumber))
                return null;

            string candidateBaseName = newSheetName.Substring(0, parenIndex);
            try
            {
                foreach (Worksheet worksheet in workbook.Worksheets)
                {
                    try
                    {
                        if (string.Equals(worksheet.Name, candidateBaseName, StringComparison.OrdinalIgnoreCase))
                            return worksheet.Name;
                    }
                    finally
                    {
                        try { Marshal.ReleaseComObject(worksheet); }
                        catch { }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        internal void EnsureEvidenceReviewStateLoaded(Workbook workbook)
        {
            EnsureWorkbookRuntimeLoaded(workbook);
        }

        private CysaFenWorkbookState EnsureWorkbookRuntimeLoaded(Workbook workbook)
        {
            if (workbook == null)
                return null;

            string key = GetWorkbookKey(workbook);
            if (string.IsNullOrWhiteSpace(key))
                return null;

            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            CysaFenWorkbookState hydratedState;
            if (CysaFenCellLinkService.Instance.TryGetHydratedState(workbookKey, out hydratedState)
                && hydratedState != null)
            {
                _workbookStateCache[key] = hydratedState;
                return hydratedState;
            }

            if (CysaFenCellLinkService.Instance.LoadFromWorkbook(workbook))
            {
                CysaFenWorkbookState loadedState = CysaFenCellLinkService.Instance.GetCachedState(workbookKey);
                if (loadedState != null)
                {
                    _workbookStateCache[key] = loadedState;
                    return loadedState;
                }
            }

            CysaFenWorkbookState imported = LegacyCysaFenStateImporter.TryImport(workbook);
            if (imported != null)
            {
                CysaFenCellLinkService.Instance.SetRuntimeState(workbook, imported, legacyMigrationPending: true);
                _workbookStateCache[key] = imported;
                return imported;
            }

            if (!CysaFenCellLinkService.HasLegacyArtifacts(workbook))
            {
                CysaFenWorkbookState empty = CysaFenCellLinkService.Instance.GetCachedState(workbookKey);
                if (empty == null)
                {
                    empty = new CysaFenWorkbookState();
                    CysaFenCellLinkService.Instance.SetRuntimeState(workbook, empty, legacyMigrationPending: false);
                }
                else
                {
                    CysaFenCellLinkService.Instance.MarkHydrated(workbookKey);
                }
                _workbookStateCache[key] = empty;
                return empty;
            }

            _workbookStateCache.Remove(key);
            return null;
        }

        private void Application_WorkbookOpen(Workbook Wb)
        {
            TraceStateRouting("Application_WorkbookOpen", Wb);
            CacheWorkbookState(Wb);
            try
            {
                string workbookKey = GetWorkbookKey(Wb);
                ImageViewerControl boundViewer = FindExistingViewer();
                if (boundViewer != null &&
                    string.Equals(GetViewerWorkbookKey(boundViewer), workbookKey, StringComparison.OrdinalIgnoreCase))
                    SetViewerWorkbookKey(boundViewer, null);
            }
            catch { }

            ApplyStateToViewer(Wb);
        }

        private void Application_WorkbookActivate(Workbook Wb)
        {
            EvictClosedWorkbookRuntimes();
            TraceStateRouting("Application_WorkbookActivate", Wb);
            CacheWorkbookState(Wb);
            ApplyStateToViewer(Wb);
        }

        private void Application_WorkbookBeforeSave(Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            try
            {
                _pathBeforeSave = Wb != null ? Wb.FullName : null;
            }
            catch
            {
                _pathBeforeSave = null;
            }

            if (SaveAsUI)
            {
                try { _pendingSaveAsOldKey = GetWorkbookKey(Wb); }
                catch { _pendingSaveAsOldKey = null; }
            }
            else
            {
                _pendingSaveAsOldKey = null;
            }

            try
            {
                if (Wb != null && CysaFenCellLinkService.Instance.IsDocumentPackMode(Wb))
                {
                    string folder;
                    string warning;
                    new DocumentPackService().TryEnsurePackFolder(Wb, out folder, out warning);
                    if (!string.IsNullOrWhiteSpace(warning))
                        CysaFenDebugLog.Log("ThisAddIn", "Pack folder ensure on save: " + warning);
                }
            }
            catch (Exception packEx)
            {
                CysaFenDebugLog.Log("ThisAddIn", "Pack folder ensure on save failed: " + packEx.Message);
            }

            SaveViewerStateForWorkbook(Wb);
        }

        private void Application_WorkbookAfterSave(Workbook Wb, bool Success)
        {
            string pathBeforeSave = _pathBeforeSave;
            _pathBeforeSave = null;

            if (!Success || Wb == null)
            {
                _pendingSaveAsOldKey = null;
                return;
            }

            try
            {
                string newKey = GetWorkbookKey(Wb);
                if (!string.IsNullOrWhiteSpace(_pendingSaveAsOldKey) &&
                    !string.IsNullOrWhiteSpace(newKey) &&
                    !string.Equals(_pendingSaveAsOldKey, newKey, StringComparison.OrdinalIgnoreCase))
                {
                    CysaFenCellLinkService.Instance.Rekey(_pendingSaveAsOldKey, newKey);
                    CysaFenSnipUndoService.Instance.RekeyWorkbook(_pendingSaveAsOldKey, newKey);
                    CysaFenWorkbookState oldState;
                    if (_workbookStateCache.TryGetValue(_pendingSaveAsOldKey, out oldState))
                    {
                        _workbookStateCache.Remove(_pendingSaveAsOldKey);
                        _workbookStateCache[newKey] = oldState;
                    }

                    if (CysaFenCellLinkService.Instance.RewriteRelativePaths(Wb))
                    {
                        bool flushed = CysaFenCellLinkService.Instance.Flush(Wb);
                        CysaFenDebugLog.Log(
                            "ThisAddIn",
                            "SaveAs path rewrite flushed=" + flushed + " newKey=" + newKey);
                        CysaFenWorkbookState rewrittenState =
                            CysaFenCellLinkService.Instance.GetCachedState(
                                CysaFenCellLinkService.GetWorkbookKey(Wb));
                        if (rewrittenState != null)
                            _workbookStateCache[newKey] = rewrittenState;
                    }
                }

                DeleteRemovedPackFiles(Wb, WasSavedInPlace(pathBeforeSave, Wb));
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("ThisAddIn", "WorkbookAfterSave failed: " + ex.Message);
            }
            finally
            {
                _pendingSaveAsOldKey = null;
            }
        }

        private void EvictClosedWorkbookRuntimes()
        {
            if (_pendingCloseWorkbookKeys.Count == 0)
                return;

            foreach (string key in _pendingCloseWorkbookKeys.ToList())
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    _pendingCloseWorkbookKeys.Remove(key);
                    continue;
                }

                Workbook stillOpen = TryFindOpenWorkbookByKey(key);
                if (stillOpen != null)
                {
                    continue;
                }

                CysaFenCellLinkService.Instance.Evict(key);
                CysaFenSnipUndoService.Instance.ClearForWorkbookKey(key);
                _workbookStateCache.Remove(key);
                _pendingCloseWorkbookKeys.Remove(key);

                try
                {
                    foreach (ImageViewerControl viewer in EnumerateOpenViewers())
                    {
                        if (viewer == null || viewer.IsDisposed)
                            continue;
                        if (!string.Equals(
                                GetViewerWorkbookKey(viewer),
                                key,
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        SetViewerWorkbookKey(viewer, null);
                        TraceStateRouting(
                            "EvictClosedWorkbookRuntimes:cleared-viewer-binding",
                            viewer: viewer);
                    }
                }
                catch
                {
                }
            }
        }

        private IEnumerable<ImageViewerControl> EnumerateOpenViewers()
        {
            HashSet<ImageViewerControl> seen = new HashSet<ImageViewerControl>();
            foreach (Form form in WinForms.Application.OpenForms)
            {
                ImageViewerControl viewer = FindViewerInControl(form);
                if (viewer == null || viewer.IsDisposed || !seen.Add(viewer))
                    continue;
                yield return viewer;
            }

            foreach (CustomTaskPane pane in Globals.ThisAddIn.CustomTaskPanes)
            {
                ImageViewerControl viewer = FindViewerInControl(pane.Control);
                if (viewer == null || viewer.IsDisposed || !seen.Add(viewer))
                    continue;
                yield return viewer;
            }
        }

        private ImageViewerControl FindViewerForWorkbook(string workbookKey)
        {
            if (string.IsNullOrWhiteSpace(workbookKey))
                return null;

            foreach (ImageViewerControl viewer in EnumerateOpenViewers())
            {
                if (string.Equals(
                        GetViewerWorkbookKey(viewer),
                        workbookKey,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return viewer;
                }
            }
            return null;
        }

        private ImageViewerControl FindExistingViewer()
        {
            // The viewer is created by an interactive Ribbon/Controls action. Core tools
            // may read or mutate the active workbook, but must never instantiate a task pane.
            try
            {
                Ribbon1 ribbon = Globals.Ribbons?.Ribbon1;
                var activeViewer = ribbon?.GetViewerForActiveWindow(
                    createIfMissing: false,
                    ensureVisible: false,
                    applyState: false);
                if (activeViewer != null && !activeViewer.IsDisposed)
                {
                    TraceStateRouting("FindExistingViewer:active-window", Application?.ActiveWorkbook, activeViewer);
                    return activeViewer;
                }
            }
            catch
            {
            }

            foreach (Form form in WinForms.Application.OpenForms)
            {
                ImageViewerControl viewer = FindViewerInControl(form);
                if (viewer != null && !viewer.IsDisposed)
                {
                    TraceStateRouting("FindExistingViewer:open-form-fallback", Application?.ActiveWorkbook, viewer);
                    return viewer;
                }
            }

            int activeHwnd = 0;
            try { activeHwnd = Application?.ActiveWindow?.Hwnd ?? 0; }
            catch { }

            foreach (CustomTaskPane pane in Globals.ThisAddIn.CustomTaskPanes)
            {
                if (activeHwnd != 0)
                {
                    try
                    {
                        int paneHwnd = (pane.Window as Window)?.Hwnd ?? 0;
                        if (paneHwnd != 0 && paneHwnd != activeHwnd)
                            continue;
                    }
                    catch
                    {
                    }
                }

                ImageViewerControl viewer = FindViewerInControl(pane.Control);
                if (viewer != null && !viewer.IsDisposed)
                {
                    TraceStateRouting("FindExistingViewer:pane-fallback", Application?.ActiveWorkbook, viewer);
                    return viewer;
                }
            }

            return null;
        }

        internal void EnsureViewerState(ImageViewerControl viewer)
        {
            Workbook workbook = Application?.ActiveWorkbook;
            if (viewer == null || workbook == null)
                return;
            ApplyStateToViewer(workbook, viewer);
        }

        internal void EnsureViewerStateForWorkbook(Workbook workbook, ImageViewerControl viewer)
        {
            if (viewer == null || workbook == null)
                return;
            ApplyStateToViewer(workbook, viewer);
        }

        internal void PersistViewerStateForWorkbook(ImageViewerControl viewer, Workbook workbook)
        {
            if (viewer == null || workbook == null)
                return;

            string workbookKey = GetWorkbookKey(workbook);
            if (string.IsNullOrWhiteSpace(workbookKey))
                return;

            SetViewerWorkbookKey(viewer, workbookKey);
            SaveViewerStateForWorkbook(workbook);
        }

        internal void ReloadViewerStateForWorkbook(ImageViewerControl viewer, Workbook workbook)
        {
            if (viewer == null || workbook == null)
                return;

            string workbookKey = GetWorkbookKey(workbook);
            if (string.IsNullOrWhiteSpace(workbookKey))
                return;

            SetViewerWorkbookKey(viewer, workbookKey);
            CacheWorkbookState(workbook);
            ApplyStateToViewer(workbook, viewer);
        }

        internal void EnsureActiveWorkbookViewerState()
        {
            Workbook workbook = Application?.ActiveWorkbook;
            if (workbook == null)
                return;

            CacheWorkbookState(workbook);
            ApplyStateToViewer(workbook);
        }

        private void TraceStateRouting(
            string tag,
            Workbook workbook = null,
            ImageViewerControl viewer = null)
        {
            try
            {
                string newWb = "<null>";
                try
                {
                    if (workbook != null)
                    {
                        newWb = !string.IsNullOrWhiteSpace(workbook.FullName)
                            ? workbook.FullName
                            : (workbook.Name ?? "<unnamed>");
                    }
                }
                catch
                {
                }
                string byApp = "<null>";
                try
                {
                    Workbook activeWorkbook = Application?.ActiveWorkbook;
                    if (activeWorkbook != null)
                    {
                        byApp = !string.IsNullOrWhiteSpace(activeWorkbook.FullName)
                            ? activeWorkbook.FullName
                            : (activeWorkbook.Name ?? "<unnamed>");
                    }
                }
                catch
                {
                }
                int docs = -1;
                try { docs = viewer?.DocumentManager?.Count ?? -1; }
                catch { }
                string boundKey = "<unbound>";
                try { boundKey = GetViewerWorkbookKey(viewer) ?? "<unbound>"; }
                catch { }

            }
            catch
            {
            }
        }

        private static string GetRangeWorkbookLabel(Range cell)
        {
            if (cell == null)
                return "<null>";
            try
            {
                Workbook workbook = cell.Worksheet?.Parent as Workbook;
                if (workbook == null)
                    return "<null>";
                return !string.IsNullOrWhiteSpace(workbook.FullName)
                    ? workbook.FullName
                    : (workbook.Name ?? "<unnamed>");
            }
            catch
            {
                return "<range-workbook:error>";
            }
        }

        private string GetViewerWorkbookKey(ImageViewerControl viewer)
        {
            if (viewer == null)
                return null;
            ViewerBindingState state;
            return _viewerBindingStates.TryGetValue(viewer, out state)
                ? state?.WorkbookKey
                : null;
        }

        private void SetViewerWorkbookKey(ImageViewerControl viewer, string workbookKey)
        {
            if (viewer == null)
                return;
            ViewerBindingState state = _viewerBindingStates.GetValue(
                viewer,
                _ => new ViewerBindingState());
            state.WorkbookKey = workbookKey;
        }

        private sealed class ViewerBindingState
        {
            public string WorkbookKey { get; set; }
        }

        private ImageViewerControl FindViewerInControl(Control control)
        {
            if (control == null)
                return null;
            try
            {
                if (control.IsDisposed)
                    return null;
                if (control is ImageViewerControl viewer)
                    return viewer.IsDisposed ? null : viewer;

                foreach (Control child in control.Controls)
                {
                    ImageViewerControl found = FindViewerInControl(child);
                    if (found != null)
                        return found;
                }
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
            catch
            {
                return null;
            }
            return null;
        }

        private CustomTaskPane GetPaneForViewer(ImageViewerControl viewer)
        {
            if (viewer == null)
                return null;
            foreach (CustomTaskPane pane in Globals.ThisAddIn.CustomTaskPanes)
            {
                if (ReferenceEquals(pane.Control, viewer))
                    return pane;
                Control ctl = pane.Control;
                if (ctl != null && ReferenceEquals(FindViewerInControl(ctl), viewer))
                    return pane;
            }
            return null;
        }

        private void CacheWorkbookState(Workbook workbook)
        {
            if (workbook == null)
                return;
            EnsureWorkbookRuntimeLoaded(workbook);
        }

        private void ApplyStateToViewer(Workbook workbook, ImageViewerControl targetViewer = null)
        {
            if (workbook == null || _isApplyingState)
                return;

            string key = GetWorkbookKey(workbook);
            if (string.IsNullOrWhiteSpace(key))
                return;

            CysaFenWorkbookState state = GetOrLoadState(workbook, key);
            List<string> workbookDocumentPaths = GetHighlightDocumentPathsFromWorkbook(workbook);
            ImageViewerControl viewer = targetViewer;
            if (viewer == null)
            {
                try
                {
                    Ribbon1 ribbon = Globals.Ribbons?.Ribbon1;
                    bool shouldCreate = (state?.Documents?.Count ?? 0) > 0
                        || (workbookDocumentPaths?.Count ?? 0) > 0;
                    viewer = ribbon?.GetViewerForActiveWindow(
                        createIfMissing: shouldCreate,
                        ensureVisible: false,
                        applyState: shouldCreate);
                    if (viewer == null && shouldCreate)
                        viewer = ribbon?.GetOrCreateImageViewer(createIfMissing: true, applyState: false);
                }
                catch
                {
                    viewer = null;
                }
            }

            TraceStateRouting("ApplyStateToViewer:resolved", workbook, viewer);
            if (viewer == null)
                return;

            _isApplyingState = true;
            try
            {
                string sourceWorkbookKey = GetViewerWorkbookKey(viewer);
                if (string.Equals(sourceWorkbookKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    TraceStateRouting("ApplyStateToViewer:already-bound", workbook, viewer);
                    return;
                }

                if (!string.IsNullOrEmpty(sourceWorkbookKey)
                    && viewer.DocumentManager != null
                    && viewer.DocumentManager.Count > 0)
                {
                    CysaFenWorkbookState sourceState = viewer.CaptureState(sourceWorkbookKey);
                    if (sourceState != null)
                        _workbookStateCache[sourceWorkbookKey] = sourceState;
                }

                viewer.ApplyPersistedState(state, workbook);
                bool viewerEmptyAfterApply = (viewer.DocumentManager?.Count ?? 0) == 0;
                if (viewerEmptyAfterApply
                    && workbookDocumentPaths != null
                    && workbookDocumentPaths.Count > 0)
                {
                    LoadWorkbookHighlightDocumentsIntoViewer(
                        viewer,
                        workbook,
                        null,
                        workbookDocumentPaths);
                }
                viewer.RefreshHighlightsFromState();
                SetViewerWorkbookKey(viewer, key);
                TraceStateRouting("ApplyStateToViewer:applied", workbook, viewer);
            }
            finally
            {
                _isApplyingState = false;
            }
        }

        internal void EnsureUndoWorkbookRuntimeLoaded(Workbook workbook)
        {
            EnsureWorkbookRuntimeLoaded(workbook);
        }

        private void SaveViewerStateForWorkbook(Workbook workbook)
        {
            if (workbook == null)
                return;

            string key = GetWorkbookKey(workbook);
            if (string.IsNullOrWhiteSpace(key))
                return;

            EnsureWorkbookRuntimeLoaded(workbook);
            ImageViewerControl targetViewer = FindViewerForWorkbook(key);
            if (targetViewer == null)
            {
                try
                {
                    targetViewer = Globals.Ribbons?.Ribbon1?.GetViewerForActiveWindow(
                        createIfMissing: false,
                        ensureVisible: false,
                        applyState: false);
                }
                catch
                {
                }
                if (targetViewer == null)
                    targetViewer = FindExistingViewer();
            }
            string viewerWorkbookKey = targetViewer != null
                ? GetViewerWorkbookKey(targetViewer)
                : null;

            bool captureFromViewer = targetViewer != null
                && string.Equals(viewerWorkbookKey, key, StringComparison.OrdinalIgnoreCase);
            if (captureFromViewer)
            {
                ReconcileViewerHighlightsWithWorkbook(targetViewer, workbook);
                List<DocumentEntry> documents = new List<DocumentEntry>();
                if (targetViewer.DocumentManager != null)
                {
                    for (int index = 0; index < targetViewer.DocumentManager.Count; index++)
                    {
                        DocumentEntry doc = targetViewer.DocumentManager.GetDocument(index);
                        if (doc != null)
                            documents.Add(doc);
                    }
                }

                CysaFenCellLinkService.Instance.ReplaceViewerHighlights(
                    workbook,
                    documents,
                    targetViewer.CurrentDocumentIndex,
                    targetViewer.CurrentPage);
            }
            else
            {
                if (!CysaFenCellLinkService.Instance.IsLegacyMigrationPending(
                        CysaFenCellLinkService.GetWorkbookKey(workbook))
                    && CysaFenCellLinkService.Instance.GetCachedState(
                        CysaFenCellLinkService.GetWorkbookKey(workbook)) == null)
                {
                    // Viewer belongs to another workbook; do not import beforesave with empty
                    // viewer state — that can wipe customXml-era runtime state on the next session.
                    return;
                }
            }

            CysaFenCellLinkService.Instance.Flush(workbook);

            string cacheKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            CysaFenWorkbookState savedState = CysaFenCellLinkService.Instance.GetCachedState(cacheKey);
            if (savedState == null || savedState.Documents == null || savedState.Documents.Count == 0)
                _workbookStateCache.Remove(key);
            else
                _workbookStateCache[key] = savedState;
        }

        internal void PersistViewerStateForViewer(ImageViewerControl viewer)
        {
            if (viewer == null)
                return;
            Workbook workbook = ResolveViewerWorkbook(viewer);
            if (workbook != null)
                SaveViewerStateForWorkbook(workbook);
        }

        private Workbook ResolveViewerWorkbook(ImageViewerControl viewer)
        {
            string boundKey = GetViewerWorkbookKey(viewer);
            Workbook workbook = null;
            if (!string.IsNullOrWhiteSpace(boundKey))
                workbook = TryFindOpenWorkbookByKey(boundKey);

            if (workbook == null)
            {
                try { workbook = Application?.ActiveWorkbook; }
                catch { workbook = null; }
            }

            if (workbook == null)
                return null;

            if (string.IsNullOrWhiteSpace(GetViewerWorkbookKey(viewer)))
            {
                string key = GetWorkbookKey(workbook);
                if (!string.IsNullOrWhiteSpace(key))
                    SetViewerWorkbookKey(viewer, key);
            }
            return workbook;
        }

        internal DocumentRemovalResult RemoveDocuments(
            ImageViewerControl viewer,
            IReadOnlyCollection<DocumentEntry> documents,
            IReadOnlyCollection<HighlightEntry> droppedHighlights = null)
        {
            DocumentManager manager = viewer?.DocumentManager;
            if (manager == null || documents == null || (documents.Count == 0 && (droppedHighlights?.Count ?? 0) == 0))
                return DocumentRemovalResult.None;

            Workbook workbook = ResolveViewerWorkbook(viewer);
            if (workbook != null)
                EnsureWorkbookRuntimeLoaded(workbook);

            viewer.CancelSnipOperations();

            var removing = new HashSet<DocumentEntry>(documents.Where(d => d != null));
            var loaded = Enumerable.Range(0, manager.Count)
                .Select(index => manager.GetDocument(index))
                .ToList();
            var indicesToRemove = Enumerable.Range(0, loaded.Count)
                .Where(index => loaded[index] != null && removing.Contains(loaded[index]))
                .ToList();
            var removedInfo = indicesToRemove
                .Select(index => DocumentAuditInfo.FromDocument(loaded[index]))
                .Where(info => info != null)
                .ToList();

            DocumentRemovalPlan plan = null;
            if (workbook != null)
            {
                var request = new DocumentRemovalRequest(
                    removing.Select(ViewerDocumentOf).ToList(),
                    loaded.Where(d => d != null && !removing.Contains(d))
                        .Select(ViewerDocumentOf)
                        .ToList(),
                    ReadEmbeddedSourceRows(workbook),
                    CollectPathsInUse(viewer, workbook),
                    CysaFenSnipUndoService.Instance.DescribeHistory(workbook),
                    droppedHighlights?.Select(h => h.SnipId).ToList());
                plan = CysaFenCellLinkService.Instance.RemoveDocuments(workbook, request);
            }

            int removed = viewer.RemoveDocumentsAt(indicesToRemove);
            if (plan == null)
                return new DocumentRemovalResult(removed, 0);

            new EmbeddedSourceStore().RemoveEmbeddedSources(
                workbook,
                plan.EmbeddedSourceIds);
            foreach (string directory in plan.DirectoriesToDelete)
                TryDeleteMaterializedDirectory(directory);
            LegacyCysaFenStateImporter.StripSnipLinesForDocuments(
                workbook,
                plan.RefersToRemovedDocument);

            if (removedInfo.Count > 0)
                CysaFenAuditSheet.LogDeletedDocuments(workbook, removedInfo);

            SaveViewerStateForWorkbook(workbook);
            Globals.Ribbons?.Ribbon1?.RefreshTaskAndReviewPanes();
            return new DocumentRemovalResult(removed, plan.ReferenceCount);
        }

        private static ViewerDocument ViewerDocumentOf(DocumentEntry document)
        {
            return new ViewerDocument(document.OriginalPath, document.WorkingPath);
        }

        private static IReadOnlyList<EmbeddedSourceRow> ReadEmbeddedSourceRows(Workbook workbook)
        {
            return new EmbeddedSourceStore().ListEmbeddedSources(workbook)
                .Where(item => !string.IsNullOrWhiteSpace(item?.SourceId))
                .Select(item => new EmbeddedSourceRow(item.SourceId.Trim(), item.OriginalPath))
                .ToList();
        }

        private IReadOnlyCollection<string> CollectPathsInUse(
            ImageViewerControl except,
            Workbook workbook)
        {
            List<string> paths = new List<string>(
                CysaFenCellLinkService.Instance.DocumentPathsOfOtherWorkbooks(
                    CysaFenCellLinkService.GetWorkbookKey(workbook)));
            foreach (ImageViewerControl viewer in EnumerateOpenViewers())
            {
                DocumentManager other = viewer?.DocumentManager;
                if (other == null)
                    continue;
                if (except != null && (ReferenceEquals(viewer, except)
                    || ReferenceEquals(other, except.DocumentManager)))
                {
                    continue;
                }
                for (int index = 0; index < other.Count; index++)
                {
                    DocumentEntry document = other.GetDocument(index);
                    if (document == null)
                        continue;
                    paths.Add(document.OriginalPath);
                    paths.Add(document.WorkingPath);
                }
            }
            return paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        }

        private static void TryDeleteMaterializedDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log(
                    "ThisAddIn",
                    "Removed embed copy kept: " + directory + " " + ex.Message);
            }
        }

        private static bool WasSavedInPlace(string pathBeforeSave, Workbook workbook)
        {
            string newPath;
            try { newPath = workbook?.FullName; }
            catch { return false; }
            return DocumentPathIdentity.IsAbsolute(pathBeforeSave)
                && DocumentPathIdentity.IsAbsolute(newPath)
                && DocumentPathIdentity.Comparer.Equals(
                    DocumentPathIdentity.Normalize(pathBeforeSave),
                    DocumentPathIdentity.Normalize(newPath));
        }

        private void DeleteRemovedPackFiles(Workbook workbook, bool savedInPlace)
        {
            foreach (string path in CysaFenCellLinkService.Instance.TakeDeletablePackFiles(
                         workbook,
                         savedInPlace,
                         CollectPathsInUse(null, workbook)))
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception ex)
                {
                    CysaFenDebugLog.Log("ThisAddIn", "Removed pack file kept: " + path + " " + ex.Message);
                }
            }
        }

        private Workbook TryFindOpenWorkbookByKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || Application?.Workbooks == null)
                return null;

            try
            {
                foreach (Workbook wb in Application.Workbooks)
                {
                    try
                    {
                        if (string.Equals(GetWorkbookKey(wb), key, StringComparison.OrdinalIgnoreCase))
                            return wb;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private void ReconcileViewerHighlightsWithWorkbook(
            ImageViewerControl viewer,
            Workbook workbook)
        {
            if (viewer?.DocumentManager == null || workbook == null)
                return;

            bool changed = false;
            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            bool hasPendingLegacyWork = CysaFenCellLinkService.Instance.IsLegacyMigrationPending(workbookKey);

            for (int i = 0; i < viewer.DocumentManager.Count; i++)
            {
                DocumentEntry doc = viewer.DocumentManager.GetDocument(i);
                if (doc?.Highlights == null || doc.Highlights.Count == 0)
                    continue;

                for (int h = doc.Highlights.Count - 1; h >= 0; h--)
                {
                    HighlightEntry highlight = doc.Highlights[h];
                    if (highlight == null
                        || highlight.IsSearchHighlight
                        || !highlight.HasLinkedCell)
                    {
                        continue;
                    }

                    bool stillBound = CysaFenCellLinkService.Instance.TryGetByCell(
                        workbookKey,
                        highlight.WorksheetName,
                        highlight.CellAddress,
                        out _);

                    if (!stillBound && !string.IsNullOrWhiteSpace(highlight.SnipId))
                    {
                        CysaFenCellLink linkById;
                        if (CysaFenCellLinkService.Instance.TryGetBySnipId(
                                workbookKey,
                                highlight.SnipId,
                                out linkById))
                        {
                            stillBound = true;
                        }
                    }

                    if (!stillBound && hasPendingLegacyWork)
                    {
                        Range cell = null;
                        try
                        {
                            cell = ResolveLinkedCell(workbook, highlight);
                            string tip;
                            if (cell != null && TryGetHighlightTip(cell, out tip))
                                stillBound = true;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (cell != null)
                            {
                                try { Marshal.ReleaseComObject(cell); }
                                catch { }
                            }
                        }
                    }

                    if (!stillBound)
                    {
                        doc.Highlights.RemoveAt(h);
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                try { viewer.Invalidate(); }
                catch { }
            }
        }

        private static Range ResolveLinkedCell(Workbook workbook, HighlightEntry highlight)
        {
            if (workbook == null || highlight == null)
                return null;
            if (string.IsNullOrWhiteSpace(highlight.WorksheetName)
                || string.IsNullOrWhiteSpace(highlight.CellAddress))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(highlight.WorkbookPath))
            {
                bool matchesWorkbook = false;
                try
                {
                    matchesWorkbook = string.Equals(
                        workbook.FullName,
                        highlight.WorkbookPath,
                        StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }
                if (!matchesWorkbook)
                {
                    try
                    {
                        matchesWorkbook = string.Equals(
                            workbook.Name,
                            highlight.WorkbookPath,
                            StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                    }
                }
                if (!matchesWorkbook)
                    return null;
            }

            Worksheet worksheet = null;
            try
            {
                try { worksheet = workbook.Worksheets[highlight.WorksheetName] as Worksheet; }
                catch { worksheet = null; }
                if (worksheet == null)
                    return null;

                return worksheet.Range[highlight.CellAddress];
            }
            catch
            {
                return null;
            }
            finally
            {
                if (worksheet != null)
                {
                    try { Marshal.ReleaseComObject(worksheet); }
                    catch { }
                }
            }
        }

        private CysaFenWorkbookState GetOrLoadState(Workbook workbook, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;
            CysaFenWorkbookState cached;
            if (_workbookStateCache.TryGetValue(key, out cached))
                return cached;
            return EnsureWorkbookRuntimeLoaded(workbook);
        }

        private static string GetWorkbookKey(Workbook workbook)
        {
            if (workbook == null)
                return null;
            try
            {
                string fullName = workbook.FullName;
                if (!string.IsNullOrWhiteSpace(fullName))
                    return fullName.ToLowerInvariant();
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(workbook.Name))
                    return workbook.Name.ToLowerInvariant();
            }
            catch
            {
            }

            return null;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // The marshal control is created first: creating a control installs the WinForms
            // synchronization context on this thread, and the tool host posts to both.
            _toolHostMarshalControl = new WinForms.Control();
            _ = _toolHostMarshalControl.Handle;
            _uiContext = SynchronizationContext.Current ?? new WinForms.WindowsFormsSynchronizationContext();

            Application.SheetSelectionChange += Application_SheetSelectionChange;
            Application.SheetChange += Application_SheetChange;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            Application.WorkbookDeactivate += Application_WorkbookDeactivate;
            Application.WorkbookNewSheet += Application_WorkbookNewSheet;
            Application.SheetBeforeDelete += Application_SheetBeforeDelete;
            Application.WorkbookOpen += Application_WorkbookOpen;
            Application.WorkbookActivate += Application_WorkbookActivate;
            Application.WorkbookBeforeSave += Application_WorkbookBeforeSave;
            Application.WorkbookAfterSave += Application_WorkbookAfterSave;

            AddCellContextMenuControls();

            // Finding (and, once per install, extracting) the OCR workers can take a while, so it
            // runs off the UI thread; both helpers lock and throttle themselves.
            System.Threading.Tasks.Task.Run(() =>
            {
                EnsureEasyPipeWorkerRunning("startup");
                EnsureDocumentInitPipeWorkerRunning("startup");
            });
            TryStartToolHost();

            // A workbook opened before the add-in loaded raised its WorkbookOpen unseen.
            try { EnsureActiveWorkbookViewerState(); }
            catch (Exception ex) { CysaFenDebugLog.Log("Startup", "Active workbook state failed: " + ex.Message); }
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            _isShuttingDown = true;
            TryStopToolHost();
            OcrWorker.ShutdownAllInstances();
            lock (_easyPipeWorkerSync)
            {
                WorkerProcessShutdown.TryKillProcessTree(_easyPipeWorkerProcess);
                _easyPipeWorkerProcess = null;
            }
            lock (_documentInitPipeWorkerSync)
            {
                WorkerProcessShutdown.TryKillProcessTree(_documentInitPipeWorkerProcess);
                _documentInitPipeWorkerProcess = null;
            }
            DisposeToolHostMarshalControl();
            ClearReviewContextMenuControls();
            try { if (goToHighlightBtn != null) { goToHighlightBtn.Delete(false); goToHighlightBtn = null; } } catch { }
            try { if (removeCutBtn != null) { removeCutBtn.Delete(false); removeCutBtn = null; } } catch { }
        }

        /// <summary>
        /// Adds the CysaFen commands to the cell right-click menu. They are temporary, so Excel drops
        /// them when it closes. The review commands act on the cut linked to the selected cell.
        /// </summary>
        private void AddCellContextMenuControls()
        {
            try
            {
                OfficeCore.CommandBar cellMenu = Application.CommandBars["Cell"];

                goToHighlightBtn = (OfficeCore.CommandBarButton)cellMenu.Controls.Add(
                    OfficeCore.MsoControlType.msoControlButton, missing, missing, missing, true);
                goToHighlightBtn.Caption = "Go to CysaFen highlight";
                goToHighlightBtn.Tag = "CysaFen.GoToHighlight";
                goToHighlightBtn.BeginGroup = true;
                goToHighlightBtn.Click += GoToHighlightBtn_Click;

                removeCutBtn = (OfficeCore.CommandBarButton)cellMenu.Controls.Add(
                    OfficeCore.MsoControlType.msoControlButton, missing, missing, missing, true);
                removeCutBtn.Caption = "Remove CysaFen cut";
                removeCutBtn.Tag = "CysaFen.RemoveCut";
                removeCutBtn.Click += RemoveCutBtn_Click;

                reviewPopup = (OfficeCore.CommandBarPopup)cellMenu.Controls.Add(
                    OfficeCore.MsoControlType.msoControlPopup, missing, missing, missing, true);
                reviewPopup.Caption = "CysaFen review";
                reviewPopup.Tag = "CysaFen.Review";

                reviewStatusBtn = AddReviewMenuButton("Show review status", "CysaFen.Review.Status",
                    snipId => MessageBox.Show(
                        "Review status: " + SnipReviewStatus.DisplayLabel(ResolveReviewStatusForLink(GetSelectedCellLink())),
                        "CysaFen review"));
                reviewReadyBtn = AddReviewMenuButton("Ready for sign-off", "CysaFen.Review.Ready",
                    snipId => ApplyCellReviewStatus(snipId, SnipReviewStatus.ReadyForSignOff, false));
                reviewAcceptBtn = AddReviewMenuButton("Accept", "CysaFen.Review.Accept",
                    snipId => ApplyCellReviewStatus(snipId, SnipReviewStatus.Accepted, false));
                reviewDeclineBtn = AddReviewMenuButton("Decline...", "CysaFen.Review.Decline",
                    snipId => ApplyCellReviewStatus(snipId, SnipReviewStatus.Declined, true));
                reviewCommentBtn = AddReviewMenuButton("Add comment...", "CysaFen.Review.Comment",
                    ApplyCellReviewComment);
                reviewViewCommentsBtn = AddReviewMenuButton("View comments", "CysaFen.Review.ViewComments",
                    ShowCellReviewComments);
                reviewClearBtn = AddReviewMenuButton("Clear review status", "CysaFen.Review.Clear",
                    snipId => ApplyCellReviewStatus(snipId, SnipReviewStatus.Open, false));
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("Startup", "Cell context menu could not be added: " + ex.Message);
            }
        }

        private OfficeCore.CommandBarButton AddReviewMenuButton(string caption, string tag, Action<string> onSnip)
        {
            var button = (OfficeCore.CommandBarButton)reviewPopup.Controls.Add(
                OfficeCore.MsoControlType.msoControlButton, missing, missing, missing, true);
            button.Caption = caption;
            button.Tag = tag;
            button.Click += (OfficeCore.CommandBarButton ctrl, ref bool cancelDefault) =>
            {
                string snipId = GetSelectedCellLink()?.SnipId;
                if (string.IsNullOrWhiteSpace(snipId))
                {
                    MessageBox.Show("The selected cell is not linked to a CysaFen cut.", "CysaFen review");
                    return;
                }
                onSnip(snipId);
            };
            return button;
        }

        private CysaFenCellLink GetSelectedCellLink()
        {
            try
            {
                Range cell = (Application.Selection as Range)?.Cells[1, 1] as Range;
                CysaFenCellLink link;
                return cell != null && CysaFenCellLinkService.Instance.TryGetByCell(cell, out link) ? link : null;
            }
            catch
            {
                return null;
            }
        }

        #region VSTO generated code

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        internal Microsoft.Office.Interop.Excel.Application Application;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        private object missing = Type.Missing;

        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            Application = this.GetHostItem<Microsoft.Office.Interop.Excel.Application>(
                typeof(Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeCachedData();
            InitializeControls();
            InitializeComponents();
            InitializeData();
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            InternalStartup();
            OnStartup();
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            BeginInitialization();
            BindToData();
            EndInitialization();
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            if (DataHost == null) return;
            if (DataHost.IsCacheInitialized)
                DataHost.FillCachedData(this);
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeData() { }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void BindToData() { }

        [DebuggerNonUserCode,
         EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            DataHost.StartCaching(this, MemberName);
        }

        [DebuggerNonUserCode,
         EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            DataHost.StopCaching(this, MemberName);
        }

        [DebuggerNonUserCode,
         EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return DataHost.IsCached(this, MemberName);
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            BeginInit();
            CustomTaskPanes.BeginInit();
            VstoSmartTags.BeginInit();
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            VstoSmartTags.EndInit();
            CustomTaskPanes.EndInit();
            EndInit();
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeComponents() { }

        [DebuggerNonUserCode,
         EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return DataHost.NeedsFill(this, MemberName);
        }

        [DebuggerNonUserCode,
         System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"),
         EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            ((IDisposable)VstoSmartTags).Dispose();
            ((IDisposable)CustomTaskPanes).Dispose();
            base.OnShutdown();
        }

        #endregion
    }
}
