/*
 * Routes OCR and document-initialization requests from the add-in to a local Python worker over
 * one of three transports: a child process spoken to by single lines on stdin/stdout, a loopback
 * HTTP server, or named pipes. Each public request method first asks UseNamedPipeTransport, which
 * re-reads the mode environment variable on every call. It then either sends a one-line JSON
 * request over a fresh pipe connection through CallPipeAsync, or issues an HTTP request whose
 * failures come back as JSON objects or strings carrying an error. IsDocumentInitMethod splits
 * pipe methods between two pipe servers: document-initialization methods go to one and everything
 * else to the other. Worker processes are started either here, only when auto-start is enabled, or
 * by the add-in host, and a failed pipe call can ask the host to restart the matching worker.
 * Every instance is registered in a static list so ShutdownAllInstances can dispose them all,
 * killing any child processes they started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ExcelAddIn1
{
    /// <summary>
    /// OCR worker for Excel add-in. Supports three backends:
    /// 1. Process pipe (stdin/stdout with JSON lines)
    /// 2. HTTP (FastAPI worker on 127.0.0.1:8000)
    /// 3. Named pipe (production, no ports, app-managed worker lifecycle)
    /// </summary>
    public sealed class OcrWorker : IDisposable
    {
        /// <summary>
        /// Tracks all live instances so the add-in can tear them down on Excel shutdown.
        /// </summary>
        private static readonly object WorkersLock = new object();
        /// <summary>
        /// Registry of instances created and not yet disposed. The constructor adds to it and
        /// Dispose removes from it, both under WorkersLock, so ShutdownAllInstances can reach each
        /// of them.
        /// </summary>
        private static readonly List<OcrWorker> ActiveWorkers = new List<OcrWorker>();
        /// <summary>
        /// Longest wait for the single response line after a pipe request is written. It applies to
        /// each call separately and does not include the up to 90 seconds spent connecting.
        /// </summary>
        private static readonly TimeSpan PipeResponseTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Easy worker's readiness as reported by the pipe 'status' method. GetPipeStatusAsync
        /// leaves all three members at false or null when the call fails or the reply lacks an easy
        /// object.
        /// </summary>
        public sealed class PipeStatus
        {
            public bool EasyReady { get; set; }
            public bool EasyInitializing { get; set; }
            public string EasyError { get; set; }
        }

        /// <summary>
        /// Set once under _disposeLock, so Dispose runs its teardown at most once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Process-mode child with redirected stdio. _input and _output are its streams and are
        /// replaced together whenever EnsureRunning starts a new child.
        /// </summary>
        private Process _process;
        private StreamWriter _input;
        private StreamReader _output;
        /// <summary>
        /// Interpreter path used both by process mode and by pipe workers started from this class;
        /// EnsureRunning and StartPipeWorker both launch this executable.
        /// </summary>
        private string _pythonExe;
        private string _workerScript;
        private readonly string _baseUrl;
        /// <summary>
        /// Pipe worker processes started by this instance. They stay null while auto-start is off,
        /// because then only the add-in host is asked to run the workers and this class just
        /// connects to them.
        /// </summary>
        private Process _easyPipeProcess;
        private Process _docInitPipeProcess;
        /// <summary>
        /// Background start tasks. A new start is scheduled only after the previous task has
        /// completed, which prevents a second launch while StartPipeWorker is still running and the
        /// process field is not yet assigned.
        /// </summary>
        private Task _easyPipeStartTask;
        private Task _docInitPipeStartTask;
        private string _easyPipeScript;
        private string _docInitPipeScript;
        private readonly object _disposeLock = new object();
        /// <summary>
        /// Serialises the check-and-schedule in both start methods, so two concurrent callers
        /// cannot both see no process and both schedule a start.
        /// </summary>
        private readonly object _pipeStartLock = new object();
        /// <summary>
        /// Read once in the constructor, so a later change to the auto-start setting does not
        /// affect an instance that already exists.
        /// </summary>
        private readonly bool _autoStartPythonPipeWorkers;

        /// <summary>
        /// WaitNamedPipe returns false straight away when no server instance of the pipe exists
        /// yet, and after nTimeOut milliseconds when all instances are busy. The connect loop uses
        /// it as a cheap probe before calling Connect. Mono on Unix has no kernel32 (the call throws
        /// there), so the probe is skipped and Connect does the waiting on the pipe's Unix socket.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool WaitNamedPipe(string lpNamedPipeName, int nTimeOut);

        /// <summary>
        /// Resolves the interpreter and script paths relative to four directories above the
        /// add-in's base directory, so they depend on the build output layout. No file is checked
        /// for existence here.
        /// </summary>
        public OcrWorker()
        {
            _pythonExe = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\ocr-worker\venv\Scripts\python.exe"));
            _workerScript = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\ocr-worker\main.py"));
            _easyPipeScript = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\ocr-worker\src\easy-pipe.py"));
            // The document-init worker runs the same script as the easy worker. The two are told
            // apart only by the CYSAFEN_WORKER_ROLE and CYSAFEN_PIPE_NAME values set in
            // StartPipeWorker.
            _docInitPipeScript = _easyPipeScript;
            // Loopback base for HTTP mode. Every HTTP method appends its endpoint path and query
            // to it.
            _baseUrl = "http://127.0.0.1:8000";
            _autoStartPythonPipeWorkers = ShouldAutoStartPythonPipeWorkers();

            // In pipe mode, proactively start the Python workers at add-in boot
            // (before the first Python call goes out) so they are warm and ready
            // when the Python call comes in.
            try
            {
                // A failure while scheduling the early start is swallowed, so constructing the
                // worker never throws. The same start is attempted again on each later pipe call.
                if (UseNamedPipeTransport())
                {
                    EnsurePipeWorkersStarting();
                }
            }
            catch
            {
            }

            // Registration comes last, after the early start attempt, so an instance is listed
            // only once construction has finished.
            lock (WorkersLock)
            {
                ActiveWorkers.Add(this);
            }
        }

        /// <summary>
        /// Dispose every tracked worker. Called on add-in shutdown / Excel exit so no
        /// Python process is left running in the background.
        /// </summary>
        public static void ShutdownAllInstances()
        {
            // The list is copied under the lock and disposed outside it. Dispose removes the
            // instance from ActiveWorkers, which would break enumeration of the live list, and the
            // process kills then run without holding the shared lock.
            OcrWorker[] snapshot;
            lock (WorkersLock)
            {
                snapshot = ActiveWorkers.ToArray();
            }

            foreach (OcrWorker worker in snapshot)
            {
                // Each Dispose is isolated, so one failing worker does not stop the rest from
                // being torn down.
                try
                {
                    worker.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The environment variable is read first and the application setting second; a failure
        /// reading configuration counts as unset. Only 1, true or yes, in any case, enable
        /// auto-start, so for example 'on', '0' or an unset value all leave it off.
        /// </summary>
        private static bool ShouldAutoStartPythonPipeWorkers()
        {
            string value = (Environment.GetEnvironmentVariable("CYSAFEN_PIPE_PY_AUTOSTART") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    value = (System.Configuration.ConfigurationManager.AppSettings["CysaFen.PipePythonAutoStart"] ?? string.Empty).Trim();
                }
                catch
                {
                    value = string.Empty;
                }
            }

            return value.Equals("1", StringComparison.OrdinalIgnoreCase)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The environment variable CYSAFEN_MODE takes precedence over the CysaFen.Mode setting.
        /// Only "fastapi" or "http" select HTTP; "pipe", "exe", an empty value and any unrecognised
        /// value all select the named pipe.
        /// </summary>
        private bool UseNamedPipeTransport()
        {
            // Re-read on every call, so each public method picks its transport at the moment it
            // runs rather than once at construction.
            string mode = (Environment.GetEnvironmentVariable("CYSAFEN_MODE") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(mode))
            {
                try
                {
                    mode = (System.Configuration.ConfigurationManager.AppSettings["CysaFen.Mode"] ?? string.Empty).Trim();
                }
                catch
                {
                    mode = string.Empty;
                }
            }

            if (!string.IsNullOrWhiteSpace(mode))
            {
                if (mode.Equals("fastapi", StringComparison.OrdinalIgnoreCase)
                    || mode.Equals("http", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (mode.Equals("pipe", StringComparison.OrdinalIgnoreCase)
                    || mode.Equals("exe", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Default: pipe mode.
            return true;
        }

        /// <summary>
        /// Reduces a configured pipe name to the bare name NamedPipeClientStream expects. Traces:
        /// '\\.\pipe\EasyOcrWorker' loses the prefix and gives 'EasyOcrWorker'; 'a\b' keeps the
        /// part after the last backslash, 'b'; 'abc\' is returned unchanged because nothing follows
        /// the slash; null, blank, or a name that becomes blank gives the fallback.
        /// </summary>
        private static string NormalizePipeName(string raw, string fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            raw = raw.Trim();
            if (raw.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring(@"\\.\pipe\".Length);
            }

            int slash = raw.LastIndexOf('\\');
            if (slash >= 0 && slash + 1 < raw.Length)
            {
                raw = raw.Substring(slash + 1);
            }

            return string.IsNullOrWhiteSpace(raw) ? fallback : raw;
        }

        /// <summary>
        /// Client-side easy pipe name: environment variable, then application setting, then the
        /// default 'EasyOcrWorker', all passed through NormalizePipeName. StartPipeWorker hands the
        /// same resolved name to the worker it launches, so both ends agree while the setting stays
        /// unchanged.
        /// </summary>
        private static string GetEasyPipeNameForClient()
        {
            string pipe = Environment.GetEnvironmentVariable("CYSAFEN_EASY_PIPE_NAME");
            if (string.IsNullOrWhiteSpace(pipe))
            {
                try
                {
                    pipe = (System.Configuration.ConfigurationManager.AppSettings["CysaFen.EasyPipeName"] ?? string.Empty).Trim();
                }
                catch
                {
                    pipe = string.Empty;
                }
            }

            return NormalizePipeName(pipe, "EasyOcrWorker");
        }

        /// <summary>
        /// Same lookup order as GetEasyPipeNameForClient, with 'DocumentInitWorker' as the default.
        /// </summary>
        private static string GetDocumentInitPipeNameForClient()
        {
            string pipe = Environment.GetEnvironmentVariable("CYSAFEN_DOC_INIT_PIPE_NAME");
            if (string.IsNullOrWhiteSpace(pipe))
            {
                try
                {
                    pipe = (System.Configuration.ConfigurationManager.AppSettings["CysaFen.DocumentInitPipeName"] ?? string.Empty).Trim();
                }
                catch
                {
                    pipe = string.Empty;
                }
            }

            return NormalizePipeName(pipe, "DocumentInitWorker");
        }

        /// <summary>
        /// Decides which worker serves a method. These names go to the document-init pipe and
        /// worker; every other name, including initialize_image, warmup, status, ocr_easy and
        /// detect_table_easyocr, goes to the easy one. Comparison ignores case, and null or blank
        /// is not a document-init method. A new document-init method must be added here or it will
        /// be sent to the easy worker.
        /// </summary>
        private static bool IsDocumentInitMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method))
            {
                return false;
            }

            return method.Equals("initialize_pdf", StringComparison.OrdinalIgnoreCase)
                || method.Equals("initialize_pdf_pages", StringComparison.OrdinalIgnoreCase)
                || method.Equals("initialize_document_image", StringComparison.OrdinalIgnoreCase)
                || method.Equals("start_document_init", StringComparison.OrdinalIgnoreCase)
                || method.Equals("get_next_initialized_page", StringComparison.OrdinalIgnoreCase)
                || method.Equals("document_init_status", StringComparison.OrdinalIgnoreCase)
                || method.Equals("cancel_document_init", StringComparison.OrdinalIgnoreCase)
                || method.Equals("initialize_images_in_pdf", StringComparison.OrdinalIgnoreCase)
                || method.Equals("start_pdf_image_ocr", StringComparison.OrdinalIgnoreCase)
                || method.Equals("pdf_ocr_status", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used by CallPipeAsync; CallPipeOnPipeAsync takes the pipe name from its caller instead.
        /// </summary>
        private static string GetPipeNameForMethod(string method)
        {
            return IsDocumentInitMethod(method)
                ? GetDocumentInitPipeNameForClient()
                : GetEasyPipeNameForClient();
        }

        /// <summary>
        /// Forwards to the shared debug log under the Backend category.
        /// </summary>
        private static void LogBackend(string message)
        {
            CysaFenDebugLog.Log("Backend", message);
        }

        /// <summary>
        /// Keeps log lines bounded. A 1,500-character body is logged as its first 1,200 characters
        /// plus the truncation marker; null or empty gives an empty string.
        /// </summary>
        private static string TruncateForLog(string value, int maxChars = 1200)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if (value.Length <= maxChars)
            {
                return value;
            }

            return value.Substring(0, maxChars) + "...(truncated)";
        }

        /// <summary>
        /// Serialises request parameters for logging. Null logs as an empty object, and a
        /// serialisation failure logs a placeholder instead of throwing into the caller.
        /// </summary>
        private static string ToLogString(JsonObject node)
        {
            if (node == null)
            {
                return "{}";
            }

            try
            {
                return TruncateForLog(node.ToJsonString());
            }
            catch
            {
                return "{<unserializable>}";
            }
        }

        /// <summary>
        /// Races the task against a delay and throws TimeoutException if the delay wins. The
        /// original task is not cancelled and keeps running; only this wait ends.
        /// </summary>
        private static async Task<T> AwaitWithTimeoutAsync<T>(Task<T> task, TimeSpan timeout, string timeoutMessage)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            Task delayTask = Task.Delay(timeout);
            Task completed = await Task.WhenAny(task, delayTask).ConfigureAwait(false);
            if (ReferenceEquals(completed, task))
            {
                // Awaiting the finished task again rethrows its own exception directly rather than
                // wrapped in an AggregateException.
                return await task.ConfigureAwait(false);
            }

            // Drain late exceptions so cancelled waits do not surface as unobserved task errors.
            task.ContinueWith(
                delegate(Task<T> t) { var _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            throw new TimeoutException(timeoutMessage);
        }

        /// <summary>
        /// Chooses which failures mean the worker itself is unhealthy. Connect and response
        /// timeouts and pipe I/O errors qualify, as do the empty-response and invalid-response
        /// errors, whose messages contain 'named pipe worker'. An error the worker reports with ok
        /// false throws 'Pipe worker error: ...', which lacks that phrase, so it does not trigger a
        /// restart, and neither does a JSON parse exception.
        /// </summary>
        private static bool ShouldRestartEasyPipeWorker(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is TimeoutException || ex is IOException)
            {
                return true;
            }

            InvalidOperationException invalidOp = ex as InvalidOperationException;
            return invalidOp != null
                && invalidOp.Message.IndexOf("named pipe worker", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Asks the add-in host to restart the worker that serves the method. Nothing happens when
        /// there is no host instance, and any exception is swallowed so the original pipe failure
        /// is what the caller sees.
        /// </summary>
        private static void TryRestartManagedPipeWorker(string method, string reason)
        {
            try
            {
                if (IsDocumentInitMethod(method))
                {
                    Globals.ThisAddIn?.RestartDocumentInitPipeWorker(reason);
                }
                else
                {
                    Globals.ThisAddIn?.RestartEasyPipeWorker(reason);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Schedules a background start of the easy worker only when pipe mode and auto-start are
        /// both on, no started process is alive, and no earlier start task is still running. Only
        /// the easy worker is started here; the document-init worker is started on first use by
        /// EnsurePipeWorkerStartingForMethod.
        /// </summary>
        private void EnsurePipeWorkersStarting()
        {
            if (!UseNamedPipeTransport())
            {
                return;
            }

            if (!_autoStartPythonPipeWorkers)
            {
                // Do not spawn Python directly unless explicitly enabled.
                return;
            }

            lock (_pipeStartLock)
            {
                if (_easyPipeProcess == null || _easyPipeProcess.HasExited)
                {
                    if (_easyPipeStartTask == null || _easyPipeStartTask.IsCompleted)
                    {
                        // The process field is assigned from inside the task, so until
                        // StartPipeWorker returns, the IsCompleted check is what blocks a second
                        // launch. An exception in the task only faults it, which counts as
                        // completed and lets the next call schedule another attempt.
                        _easyPipeStartTask = Task.Run(delegate
                        {
                            _easyPipeProcess = StartPipeWorker(_easyPipeScript, GetEasyPipeNameForClient(), "easy");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Per-call variant. Non-document-init methods defer to EnsurePipeWorkersStarting;
        /// document-init methods get the same check-and-schedule against the document-init fields.
        /// </summary>
        private void EnsurePipeWorkerStartingForMethod(string method)
        {
            if (!UseNamedPipeTransport())
            {
                return;
            }

            if (!_autoStartPythonPipeWorkers)
            {
                return;
            }

            if (!IsDocumentInitMethod(method))
            {
                EnsurePipeWorkersStarting();
                return;
            }

            lock (_pipeStartLock)
            {
                if (_docInitPipeProcess == null || _docInitPipeProcess.HasExited)
                {
                    if (_docInitPipeStartTask == null || _docInitPipeStartTask.IsCompleted)
                    {
                        _docInitPipeStartTask = Task.Run(delegate
                        {
                            // Same script as the easy worker, launched with its own pipe name and
                            // the document-init role.
                            _docInitPipeProcess = StartPipeWorker(_docInitPipeScript, GetDocumentInitPipeNameForClient(), "document-init");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Asks the add-in host to make sure the matching managed worker is running, tagged with a
        /// reason string. With no host instance this does nothing, and exceptions are swallowed so
        /// the pipe call still goes ahead and its connect loop does the waiting.
        /// </summary>
        private static void EnsureManagedWorkerRunningFromAddIn(string method, string reason)
        {
            try
            {
                if (IsDocumentInitMethod(method))
                {
                    Globals.ThisAddIn?.EnsureDocumentInitPipeWorkerRunning(reason);
                }
                else
                {
                    Globals.ThisAddIn?.EnsureEasyPipeWorkerRunning(reason);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Launches one pipe worker. The worker receives its pipe in full '\\.\pipe\name' form
        /// through an environment variable, while the client connects with the bare name; the role
        /// defaults to easy. No stream is redirected, so the worker's output is not captured here,
        /// and the working directory is the script's folder so relative paths in the script resolve
        /// there.
        /// </summary>
        private Process StartPipeWorker(string scriptPath, string pipeName, string workerRole)
        {
            string pipePath = @"\\.\pipe\" + pipeName;
            string workingDirectory = System.IO.Path.GetDirectoryName(scriptPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _pythonExe,
                    Arguments = "\"" + scriptPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    WorkingDirectory = workingDirectory
                }
            };
            // A failure setting these variables is swallowed, and the process then starts without
            // its pipe name and role.
            try
            {
                process.StartInfo.EnvironmentVariables["CYSAFEN_PIPE_NAME"] = pipePath;
                process.StartInfo.EnvironmentVariables["CYSAFEN_WORKER_ROLE"] = workerRole ?? "easy";
            }
            catch
            {
            }

            LogBackend("Starting python pipe worker script=" + scriptPath + " pipe=" + pipeName + " role=" + workerRole);
            // Start exceptions are not caught here; they fault the start task that called this
            // method.
            process.Start();

            // Reading Id is guarded, so a failure there only loses the log line and the started
            // process is still returned.
            try
            {
                LogBackend(string.Format(
                    "Python pipe worker started pid={0} pipe={1} role={2}",
                    process.Id,
                    pipeName,
                    workerRole));
            }
            catch
            {
            }

            return process;
        }

        /// <summary>
        /// Sends one request to the pipe worker that serves the method and returns its 'result'
        /// node, or null when the reply has none. Every call opens a new connection, writes exactly
        /// one JSON line and reads exactly one line back, so concurrent calls never share a stream.
        /// Failures throw: connect and read timeouts, worker-reported errors, and empty or
        /// non-object replies; some of them restart the worker before the exception is rethrown.
        /// </summary>
        private async Task<JsonNode> CallPipeAsync(string method, JsonObject @params)
        {
            // Local auto-start comes first and is a no-op unless enabled, then the add-in host is
            // asked, then the pipe name is resolved. Both starts only schedule work, and the
            // connect loop below absorbs the startup delay.
            EnsurePipeWorkerStartingForMethod(method);
            EnsureManagedWorkerRunningFromAddIn(method, "pipe-call:" + method);
            string pipeName = GetPipeNameForMethod(method);

            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous))
                {
                    // Connection budget of 90 seconds in total. Each pass probes for the pipe for
                    // up to 500 ms and sleeps 200 ms when no server instance exists, or tries
                    // Connect with a 2-second limit and sleeps 500 ms after a failure. A worker
                    // that takes 10 seconds to create its pipe is therefore reached on one of the
                    // first passes after the pipe appears.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                    Exception lastConnectError = null;
                    while (DateTime.UtcNow < deadline)
                    {
                        try
                        {
                            string fullPipeName = @"\\.\pipe\" + pipeName;
                            // On Unix the probe is skipped and Connect does the waiting. Elsewhere
                            // the blocking WaitNamedPipe call runs on the thread pool so it does
                            // not hold the caller's thread.
                            bool pipeAvailable = Environment.OSVersion.Platform == PlatformID.Unix
                                || await Task.Run(() => WaitNamedPipe(fullPipeName, 500)).ConfigureAwait(false);
                            if (!pipeAvailable)
                            {
                                await Task.Delay(200).ConfigureAwait(false);
                                continue;
                            }
                            await Task.Run(() => pipe.Connect(2000)).ConfigureAwait(false);
                            // A success clears any earlier attempt's error, so the check below
                            // sees only the final state.
                            lastConnectError = null;
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastConnectError = ex;
                            await Task.Delay(500).ConfigureAwait(false);
                        }
                    }

                    // Connection failed if the last attempt threw, or if the deadline passed while
                    // only probes were failing, in which case no error was recorded. Both cases
                    // throw TimeoutException, which also triggers a restart in the catch below.
                    if (lastConnectError != null || !pipe.IsConnected)
                    {
                        LogBackend("Pipe connect timeout pipe=" + pipeName + " method=" + method + " err=" + (lastConnectError != null ? lastConnectError.Message : "pipe not available"));
                        throw new TimeoutException(
                            "Timed out connecting to named pipe '" + pipeName + "'. The pipe worker may not be running or may have failed to start.",
                            lastConnectError);
                    }

                    // UTF-8 without a byte-order mark, so the request line begins directly with
                    // its JSON. Reader and writer are created with leaveOpen, so their disposal
                    // leaves the pipe to the outer using.
                    var utf8NoBom = new UTF8Encoding(false);
                    using (StreamReader reader = new StreamReader(pipe, utf8NoBom, false, 4096, true))
                    using (StreamWriter writer = new StreamWriter(pipe, utf8NoBom, 4096, true)
                    {
                        NewLine = "\n",
                        AutoFlush = true
                    })
                    {
                        // Wire format: one object with a fresh 32-hex-digit id, the method name,
                        // and params, which becomes an empty object when null. The reply's id is
                        // not compared with it, since each connection carries only this one
                        // request.
                        var request = new JsonObject
                        {
                            ["id"] = Guid.NewGuid().ToString("N"),
                            ["method"] = method,
                            ["params"] = @params ?? new JsonObject()
                        };

                        LogBackend("Pipe request pipe=" + pipeName + " method=" + method + " payload=" + ToLogString(@params));
                        // AutoFlush and the '\n' NewLine put the whole request and its single LF
                        // terminator on the pipe before the read starts. Without the flush the
                        // worker would not see the request and the read would run into its
                        // timeout.
                        await writer.WriteLineAsync(request.ToJsonString()).ConfigureAwait(false);
                        // The worker only answers once the whole result is ready, which can
                        // legitimately take minutes. Cap the wait so a hung worker cannot
                        // block the add-in indefinitely.
                        string line = await AwaitWithTimeoutAsync(
                            reader.ReadLineAsync(),
                            PipeResponseTimeout,
                            "Timed out waiting for a response from named pipe '" + pipeName + "' for method '" + method + "'.").ConfigureAwait(false);
                        // A null line means the worker closed the connection without answering. It
                        // and a blank line both throw an error whose message makes
                        // ShouldRestartEasyPipeWorker restart the worker.
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            LogBackend("Pipe response empty pipe=" + pipeName + " method=" + method);
                            throw new InvalidOperationException("Empty response from named pipe worker.");
                        }

                        LogBackend("Pipe response pipe=" + pipeName + " method=" + method + " body=" + TruncateForLog(line));
                        // JsonNode.Parse throws on malformed text; a valid reply that is not an
                        // object, such as an array, yields null here and is rejected.
                        var parsed = JsonNode.Parse(line) as JsonObject;
                        if (parsed == null)
                        {
                            throw new InvalidOperationException("Invalid JSON response from named pipe worker.");
                        }

                        // Only a JSON boolean true counts as success. A missing ok, false, or a
                        // non-boolean such as the string "true" (GetValue throws and is caught)
                        // all take the error path.
                        bool ok = false;
                        try
                        {
                            ok = parsed["ok"]?.GetValue<bool>() == true;
                        }
                        catch
                        {
                            ok = false;
                        }

                        if (!ok)
                        {
                            // The worker's error value is used as given, or a generic text when
                            // absent. This exception does not restart the worker.
                            string err = parsed["error"]?.ToString() ?? "Unknown pipe error";
                            LogBackend("Pipe response error pipe=" + pipeName + " method=" + method + " err=" + err);
                            throw new InvalidOperationException("Pipe worker error: " + err);
                        }

                        return parsed["result"];
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure from the block above is logged, may restart the worker, and is
                // rethrown unchanged with its original stack trace.
                LogBackend("Pipe call failed pipe=" + pipeName + " method=" + method + " err=" + ex.Message);
                if (ShouldRestartEasyPipeWorker(ex))
                {
                    LogBackend("Restarting managed pipe worker after failure. pipe=" + pipeName + " method=" + method);
                    TryRestartManagedPipeWorker(method, "pipe failure:" + method);
                }
                throw;
            }
        }

        /// <summary>
        /// Same one-request exchange as CallPipeAsync, but on a pipe chosen by the caller and
        /// without the local auto-start. The method name still decides which managed worker the
        /// host is asked to ensure or restart, so 'warmup' and 'status' map to the easy worker.
        /// </summary>
        private async Task<JsonNode> CallPipeOnPipeAsync(string pipeName, string method, JsonObject @params)
        {
            EnsureManagedWorkerRunningFromAddIn(method, "pipe-call:" + method);
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous))
                {
                    // Same 90-second connect loop and timings as in CallPipeAsync.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                    Exception lastConnectError = null;
                    while (DateTime.UtcNow < deadline)
                    {
                        try
                        {
                            string fullPipeName = @"\\.\pipe\" + pipeName;
                            bool pipeAvailable = Environment.OSVersion.Platform == PlatformID.Unix
                                || await Task.Run(() => WaitNamedPipe(fullPipeName, 500)).ConfigureAwait(false);
                            if (!pipeAvailable)
                            {
                                await Task.Delay(200).ConfigureAwait(false);
                                continue;
                            }
                            await Task.Run(() => pipe.Connect(2000)).ConfigureAwait(false);
                            lastConnectError = null;
                            break;
                        }
                        catch (Exception ex)
                        {
                            lastConnectError = ex;
                            await Task.Delay(500).ConfigureAwait(false);
                        }
                    }

                    if (lastConnectError != null || !pipe.IsConnected)
                    {
                        LogBackend("Pipe connect timeout pipe=" + pipeName + " method=" + method + " err=" + (lastConnectError != null ? lastConnectError.Message : "pipe not available"));
                        throw new TimeoutException(
                            "Timed out connecting to named pipe '" + pipeName + "'. The pipe worker may not be running or may have failed to start.",
                            lastConnectError);
                    }

                    var utf8NoBom = new UTF8Encoding(false);
                    using (StreamReader reader = new StreamReader(pipe, utf8NoBom, false, 4096, true))
                    using (StreamWriter writer = new StreamWriter(pipe, utf8NoBom, 4096, true)
                    {
                        NewLine = "\n",
                        AutoFlush = true
                    })
                    {
                        var request = new JsonObject
                        {
                            ["id"] = Guid.NewGuid().ToString("N"),
                            ["method"] = method,
                            ["params"] = @params ?? new JsonObject()
                        };

                        LogBackend("Pipe request pipe=" + pipeName + " method=" + method + " payload=" + ToLogString(@params));
                        await writer.WriteLineAsync(request.ToJsonString()).ConfigureAwait(false);
                        // See CallPipeAsync: cap the read so a hung worker cannot block
                        // the add-in indefinitely.
                        string line = await AwaitWithTimeoutAsync(
                            reader.ReadLineAsync(),
                            PipeResponseTimeout,
                            "Timed out waiting for a response from named pipe '" + pipeName + "' for method '" + method + "'.").ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            LogBackend("Pipe response empty pipe=" + pipeName + " method=" + method);
                            throw new InvalidOperationException("Empty response from named pipe worker.");
                        }

                        LogBackend("Pipe response pipe=" + pipeName + " method=" + method + " body=" + TruncateForLog(line));
                        var parsed = JsonNode.Parse(line) as JsonObject;
                        if (parsed == null)
                        {
                            throw new InvalidOperationException("Invalid JSON response from named pipe worker.");
                        }

                        bool ok = false;
                        try
                        {
                            ok = parsed["ok"]?.GetValue<bool>() == true;
                        }
                        catch
                        {
                            ok = false;
                        }

                        if (!ok)
                        {
                            string err = parsed["error"]?.ToString() ?? "Unknown pipe error";
                            LogBackend("Pipe response error pipe=" + pipeName + " method=" + method + " err=" + err);
                            throw new InvalidOperationException("Pipe worker error: " + err);
                        }

                        return parsed["result"];
                    }
                }
            }
            catch (Exception ex)
            {
                LogBackend("Pipe call failed pipe=" + pipeName + " method=" + method + " err=" + ex.Message);
                if (ShouldRestartEasyPipeWorker(ex))
                {
                    LogBackend("Restarting managed pipe worker after failure. pipe=" + pipeName + " method=" + method);
                    TryRestartManagedPipeWorker(method, "pipe failure:" + method);
                }
                throw;
            }
        }

        /// <summary>
        /// Does nothing in HTTP mode. In pipe mode it schedules the easy worker start and sends
        /// 'warmup' to the easy pipe; the await can last the 90-second connect budget plus the
        /// three-minute response cap, and every failure, including those timeouts, is swallowed.
        /// </summary>
        public async Task WarmUpModelsAsync()
        {
            if (!UseNamedPipeTransport())
            {
                return;
            }

            EnsurePipeWorkersStarting();
            Task<JsonNode> warmupTask = CallPipeOnPipeAsync(
                GetEasyPipeNameForClient(),
                "warmup",
                new JsonObject());
            try
            {
                await warmupTask.ConfigureAwait(false);
            }
            catch
            {
                // Warmup is best-effort.
            }
        }

        /// <summary>
        /// Returns null in HTTP mode, meaning no pipe status exists. In pipe mode it always returns
        /// an object, because every failure is caught and leaves the defaults.
        /// </summary>
        public async Task<PipeStatus> GetPipeStatusAsync()
        {
            if (!UseNamedPipeTransport())
            {
                return null;
            }

            EnsurePipeWorkersStarting();
            PipeStatus status = new PipeStatus();

            try
            {
                // The 'status' reply is read as an object holding an 'easy' object with ready,
                // initializing and error. A non-object result or a missing 'easy' entry leaves the
                // defaults.
                JsonObject pipeStatus = await CallPipeOnPipeAsync(
                    GetEasyPipeNameForClient(),
                    "status",
                    new JsonObject()).ConfigureAwait(false) as JsonObject;
                JsonObject easy = pipeStatus?["easy"] as JsonObject;
                if (easy != null)
                {
                    // These reads sit inside the try, so a non-boolean ready value throws, is
                    // swallowed, and leaves the later fields at their defaults.
                    status.EasyReady = easy["ready"]?.GetValue<bool>() == true;
                    status.EasyInitializing = easy["initializing"]?.GetValue<bool>() == true;
                    status.EasyError = easy["error"]?.ToString();
                }
            }
            catch
            {
            }

            return status;
        }

        /// <summary>
        /// Starts the stdin/stdout worker only when none is running. After the child exits, the
        /// next call starts a fresh one and replaces both streams.
        /// </summary>
        public void EnsureRunning()
        {
            if (_process != null && !_process.HasExited) return;

            _process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _pythonExe,
                    Arguments = "\"" + _workerScript + "\"",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            LogBackend("Starting process OCR worker script=" + _workerScript);
            // Standard error is read asynchronously and discarded, so the child cannot stall on a
            // full stderr buffer. BeginErrorReadLine has to follow Start.
            _process.ErrorDataReceived += delegate { };
            _process.Start();
            _process.BeginErrorReadLine();
            _input = _process.StandardInput;
            _output = _process.StandardOutput;
        }

        /// <summary>
        /// Process-mode round trip: one image path per line out, one JSON line back, and the
        /// reply's 'text' is returned. Replies are matched to requests only by their order on the
        /// shared streams. An empty reply yields an error string rather than an exception, while
        /// malformed JSON makes Parse throw.
        /// </summary>
        public async Task<string> SendViaProcessAsync(string imagePath)
        {
            EnsureRunning();
            LogBackend("Process request image_path=" + imagePath);

            await _input.WriteLineAsync(imagePath);
            await _input.FlushAsync();

            string response = await _output.ReadLineAsync();
            if (string.IsNullOrWhiteSpace(response))
            {
                LogBackend("Process response empty");
                return "[Error: Empty OCR response]";
            }
            LogBackend("Process response body=" + TruncateForLog(response));

            var json = JsonNode.Parse(response);
            return json?["text"]?.ToString() ?? "[Error]";
        }

        /// <summary>
        /// HTTP-mode OCR. Posts a JSON object with image_path to the base URL plus the endpoint and
        /// returns the reply's 'text'. A timeout, a failure with no response, or an empty body come
        /// back as bracketed error strings instead of exceptions.
        /// </summary>
        public async Task<string> SendViaHttpAsync(string imagePath, string endpoint = "/ocr")
        {
            var payload = new JsonObject { ["image_path"] = imagePath };

            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";

            var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
            // The body is written and the request stream closed before GetResponseAsync, which
            // completes the request and waits for the reply.
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await requestStream.WriteAsync(body, 0, body.Length);
            }

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    return "[Error: OCR request timed out]";
                }

                // For a non-success status code the WebException carries the error response. Its
                // body goes through the same parsing as a normal reply, so an error reply that
                // contains 'text' is returned like a success.
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return "[Error: Empty OCR response]";
                }
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return "[Error: Empty OCR response]";
            }

            // Non-JSON text makes Parse throw; valid JSON without 'text' gives the generic error
            // string.
            var jsonNode = JsonNode.Parse(json);
            return jsonNode?["text"]?.ToString() ?? "[Error]";
        }

        /// <summary>
        /// OCR entry point that picks the transport on each call. HTTP mode uses the endpoint as
        /// given. Pipe mode maps an endpoint containing detect_table anywhere, in any case, to
        /// detect_table_easyocr, and anything else, including null, to ocr_easy; '/ocr' gives
        /// ocr_easy. Pipe-mode failures surface as exceptions from the returned task, whereas the
        /// HTTP path returns error strings.
        /// </summary>
        public Task<string> SendAsync(string imagePath, string endpoint = "/ocr")
        {
            if (!UseNamedPipeTransport())
            {
                return SendViaHttpAsync(imagePath, endpoint);
            }

            string method = endpoint != null && endpoint.IndexOf("detect_table", StringComparison.OrdinalIgnoreCase) >= 0
                ? "detect_table_easyocr"
                : "ocr_easy";

            // Each OCR dispatch runs its pipe request off the caller thread.
            return Task.Run(async delegate
            {
                LogBackend("Backend dispatch transport=pipe endpoint=" + endpoint + " method=" + method + " image_path=" + imagePath);
                JsonNode resultNode = await CallPipeAsync(method, new JsonObject
                {
                    ["image_path"] = imagePath
                }).ConfigureAwait(false);

                // Both pipe methods are read the same way: the result's 'text', or the generic
                // error string when the result or its text is missing.
                return resultNode?["text"]?.ToString() ?? "[Error]";
            });
        }

        /// <summary>
        /// initialize_image is not a document-init method, so in pipe mode it goes to the easy
        /// worker. The pipe path returns the worker's result node and throws on failure; the HTTP
        /// path returns the parsed body or an object whose 'error' names the failure, with a
        /// separate message for a timeout.
        /// </summary>
        public async Task<JsonNode> InitializeImageAsync(string imagePath)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=initialize_image image_path=" + imagePath);
                return await CallPipeAsync("initialize_image", new JsonObject { ["image_path"] = imagePath }).ConfigureAwait(false);
            }

            var payload = new JsonObject { ["image_path"] = imagePath };
            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + "/initialize_image");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";

            var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await requestStream.WriteAsync(body, 0, body.Length);
            }

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    return new JsonObject { ["error"] = "OCR request timed out" };
                }
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty response" };
            }

            // A body of literal null parses to null and is replaced by the invalid-response
            // object.
            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Pipe mode sends the path to the document-init worker. HTTP mode puts every value in the
        /// query string of a POST with no body; the path is escaped with EscapeDataString, so a
        /// space becomes %20.
        /// </summary>
        public async Task<JsonNode> InitializePdfAsync(string documentPath, bool startBackgroundImageOcr = true)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=initialize_pdf path=" + documentPath);
                return await CallPipeAsync("initialize_pdf", new JsonObject { ["path"] = documentPath }).ConfigureAwait(false);
            }

            // Build URL with parameters
            string url = $"{_baseUrl}/initialize_pdf?path={Uri.EscapeDataString(documentPath)}&start_image_ocr={(startBackgroundImageOcr ? "true" : "false")}";

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                // There is no separate timeout branch here, so a timeout or any other failure
                // without a response yields the 'Empty response' object.
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Pipe mode sends to the document-init worker; HTTP mode has no separate endpoint and
        /// reuses InitializeImageAsync.
        /// </summary>
        public async Task<JsonNode> InitializeDocumentImageAsync(string imagePath)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=initialize_document_image image_path=" + imagePath);
                return await CallPipeAsync(
                    "initialize_document_image",
                    new JsonObject { ["image_path"] = imagePath }).ConfigureAwait(false);
            }

            return await InitializeImageAsync(imagePath).ConfigureAwait(false);
        }

        /// <summary>
        /// Page numbers are 1-based and clamped before either transport: startPage 0 becomes 1 and
        /// count -3 becomes 1, so at least one page is always requested.
        /// </summary>
        public async Task<JsonNode> InitializePdfPagesAsync(string documentPath, int startPage, int count)
        {
            startPage = Math.Max(1, startPage);
            count = Math.Max(1, count);

            if (UseNamedPipeTransport())
            {
                LogBackend(string.Format(
                    "Backend dispatch transport=pipe method=initialize_pdf_pages path={0} start={1} count={2}",
                    documentPath,
                    startPage,
                    count));
                return await CallPipeAsync(
                    "initialize_pdf_pages",
                    new JsonObject
                    {
                        ["path"] = documentPath,
                        ["start_page"] = startPage,
                        ["count"] = count
                    }).ConfigureAwait(false);
            }

            // HTTP sends the same three values as query parameters on a POST with no body.
            string url = string.Format(
                "{0}/initialize_pdf_pages?path={1}&start_page={2}&count={3}",
                _baseUrl,
                Uri.EscapeDataString(documentPath),
                startPage,
                count);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Starts a background initialization job on the document-init worker. startPage is clamped
        /// to at least 1. A null count leaves the count parameter out entirely, which the log shows
        /// as 'all', while a supplied count is clamped so that 0 becomes 1. The reply is returned
        /// unchanged.
        /// </summary>
        public async Task<JsonNode> StartDocumentInitAsync(
            string documentPath,
            int startPage = 1,
            int? count = null,
            bool includeImageOcr = false)
        {
            startPage = Math.Max(1, startPage);

            if (UseNamedPipeTransport())
            {
                var pipeParams = new JsonObject
                {
                    ["path"] = documentPath,
                    ["start_page"] = startPage,
                    ["include_image_ocr"] = includeImageOcr
                };
                if (count.HasValue)
                {
                    pipeParams["count"] = Math.Max(1, count.Value);
                }

                LogBackend(string.Format(
                    "Backend dispatch transport=pipe method=start_document_init path={0} start={1} count={2} include_image_ocr={3}",
                    documentPath,
                    startPage,
                    count.HasValue ? count.Value.ToString() : "all",
                    includeImageOcr));
                return await CallPipeAsync("start_document_init", pipeParams).ConfigureAwait(false);
            }

            // The HTTP query mirrors the pipe parameters and appends count only when one is
            // supplied.
            string url = string.Format(
                "{0}/start_document_init?path={1}&start_page={2}&include_image_ocr={3}",
                _baseUrl,
                Uri.EscapeDataString(documentPath),
                startPage,
                includeImageOcr ? "true" : "false");
            if (count.HasValue)
            {
                url += string.Format("&count={0}", Math.Max(1, count.Value));
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Asks for the next finished page of a job and lets the worker wait up to timeoutMs for
        /// it; negative values become 0. In HTTP mode a null job id is sent as an empty value, and
        /// the fallback objects set status to error and done to true, so they read as a finished
        /// job with an error.
        /// </summary>
        public async Task<JsonNode> GetNextInitializedPageAsync(string jobId, int timeoutMs = 1000)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=get_next_initialized_page job=" + jobId);
                return await CallPipeAsync(
                    "get_next_initialized_page",
                    new JsonObject
                    {
                        ["job_id"] = jobId,
                        ["timeout_ms"] = Math.Max(0, timeoutMs)
                    }).ConfigureAwait(false);
            }

            string url = string.Format(
                "{0}/get_next_initialized_page?job_id={1}&timeout_ms={2}",
                _baseUrl,
                Uri.EscapeDataString(jobId ?? string.Empty),
                Math.Max(0, timeoutMs));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["status"] = "error", ["done"] = true, ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["status"] = "error", ["done"] = true, ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject
            {
                ["status"] = "error",
                ["done"] = true,
                ["error"] = "Invalid JSON response"
            };
        }

        /// <summary>
        /// Pipe mode sends the job id to the document-init worker. HTTP failures return status
        /// error with a message but, unlike GetNextInitializedPageAsync, no done flag.
        /// </summary>
        public async Task<JsonNode> GetDocumentInitStatusAsync(string jobId)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=document_init_status job=" + jobId);
                return await CallPipeAsync(
                    "document_init_status",
                    new JsonObject { ["job_id"] = jobId }).ConfigureAwait(false);
            }

            string url = _baseUrl + "/document_init_status?job_id=" + Uri.EscapeDataString(jobId ?? string.Empty);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["status"] = "error", ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["status"] = "error", ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject
            {
                ["status"] = "error",
                ["error"] = "Invalid JSON response"
            };
        }

        /// <summary>
        /// Cancellation request with the same routing and fallback objects as
        /// GetDocumentInitStatusAsync, sent as a POST in HTTP mode.
        /// </summary>
        public async Task<JsonNode> CancelDocumentInitAsync(string jobId)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=cancel_document_init job=" + jobId);
                return await CallPipeAsync(
                    "cancel_document_init",
                    new JsonObject { ["job_id"] = jobId }).ConfigureAwait(false);
            }

            string url = _baseUrl + "/cancel_document_init?job_id=" + Uri.EscapeDataString(jobId ?? string.Empty);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["status"] = "error", ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["status"] = "error", ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject
            {
                ["status"] = "error",
                ["error"] = "Invalid JSON response"
            };
        }

        /// <summary>
        /// Routes to the document-init worker in pipe mode; HTTP sends path and process_images as
        /// query values on a POST. Its fallback error text is 'Empty OCR response'.
        /// </summary>
        public async Task<JsonNode> InitializeImagesInPdfAsync(string documentPath, bool processImages = true)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend(string.Format(
                    "Backend dispatch transport=pipe method=initialize_images_in_pdf path={0} process_images={1}",
                    documentPath,
                    processImages));
                return await CallPipeAsync(
                    "initialize_images_in_pdf",
                    new JsonObject
                    {
                        ["path"] = documentPath,
                        ["process_images"] = processImages
                    }).ConfigureAwait(false);
            }

            string url = _baseUrl + "/initialize_images_in_pdf?path=" + Uri.EscapeDataString(documentPath) + "&process_images=" + (processImages ? "true" : "false");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty OCR response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty OCR response" };
            }

            var jsonNode = JsonNode.Parse(json);
            return jsonNode ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Starts image OCR for a document on the document-init worker, or POSTs the escaped path
        /// in HTTP mode.
        /// </summary>
        public async Task<JsonNode> StartPdfImageOcrAsync(string documentPath)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=start_pdf_image_ocr path=" + documentPath);
                return await CallPipeAsync("start_pdf_image_ocr", new JsonObject { ["path"] = documentPath }).ConfigureAwait(false);
            }

            string url = _baseUrl + "/start_pdf_image_ocr?path=" + Uri.EscapeDataString(documentPath);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Status query for that image OCR, keyed by document path rather than a job id; HTTP mode
        /// uses GET.
        /// </summary>
        public async Task<JsonNode> GetPdfOcrStatusAsync(string documentPath)
        {
            if (UseNamedPipeTransport())
            {
                LogBackend("Backend dispatch transport=pipe method=pdf_ocr_status path=" + documentPath);
                return await CallPipeAsync("pdf_ocr_status", new JsonObject { ["path"] = documentPath }).ConfigureAwait(false);
            }

            string url = _baseUrl + "/pdf_ocr_status?path=" + Uri.EscapeDataString(documentPath);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";

            string json;
            HttpWebResponse response;
            StreamReader reader;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Table detection. Pipe mode always calls detect_table_easyocr on the easy worker and uses
        /// the endpoint only in the log line; HTTP mode posts the image path to the endpoint.
        /// Unlike SendAsync, the whole reply is returned, not just its text.
        /// </summary>
        public async Task<JsonNode> SendTableDetectionAsync(string imagePath, string endpoint = "/detect_table")
        {
            if (UseNamedPipeTransport())
            {
                string method = "detect_table_easyocr";
                LogBackend("Backend dispatch transport=pipe endpoint=" + endpoint + " method=" + method + " image_path=" + imagePath);
                return await CallPipeAsync(method, new JsonObject { ["image_path"] = imagePath }).ConfigureAwait(false);
            }

            var payload = new JsonObject { ["image_path"] = imagePath };

            var request = (HttpWebRequest)WebRequest.Create(_baseUrl + endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";

            var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await requestStream.WriteAsync(body, 0, body.Length);
            }

            string json;
            HttpWebResponse response;
            try
            {
                using (response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                {
                    json = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (response = (HttpWebResponse)ex.Response)
                    using (var responseStream = response.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        json = await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return new JsonObject { ["error"] = "Empty OCR response" };
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new JsonObject { ["error"] = "Empty OCR response" };
            }

            return JsonNode.Parse(json) ?? new JsonObject { ["error"] = "Invalid JSON response" };
        }

        /// <summary>
        /// Teardown runs once even when Dispose is called concurrently or repeatedly: the first
        /// caller sets _disposed under _disposeLock and later callers return at once. The instance
        /// leaves the registry before its children are killed, and each kill has its own try, so
        /// one failure does not leave the others running.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_disposed) return;
                _disposed = true;
            }

            lock (WorkersLock)
            {
                ActiveWorkers.Remove(this);
            }

            // Kill spawned children and their descendants.
            try
            {
                if (_process != null)
                {
                    WorkerProcessShutdown.TryKillProcessTree(_process);
                    // Clearing the field after the kill means a later EnsureRunning call would see
                    // no process and start a new one.
                    _process = null;
                }
            }
            catch
            {
            }

            try
            {
                if (_easyPipeProcess != null)
                {
                    WorkerProcessShutdown.TryKillProcessTree(_easyPipeProcess);
                    // Clearing this field makes a later EnsurePipeWorkersStarting call see no
                    // process.
                    _easyPipeProcess = null;
                }
            }
            catch
            {
            }

            try
            {
                if (_docInitPipeProcess != null)
                {
                    WorkerProcessShutdown.TryKillProcessTree(_docInitPipeProcess);
                    _docInitPipeProcess = null;
                }
            }
            catch
            {
            }
        }
    }
}
