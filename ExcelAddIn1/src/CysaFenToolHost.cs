/*
 * Lets a local MCP client drive this Excel instance over authenticated loopback HTTP. Start
 * generates a bearer token, binds a free loopback port, starts the accept thread and writes the
 * connection files. Each accepted request goes to the thread pool, where HandleRequest checks the
 * caller and token, parses the JSON body and dispatches through Route. Route marshals the work
 * onto the add-in's UI thread with OnUi or OnUiAsync and blocks until it finishes. Agent runs live
 * in _sessions, are written into workbook state through Persist, and hold the shared write gate
 * from prepare or resume until commit, cancel, lease expiry or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Loopback HTTP host that lets the CysaFen MCP server drive this Excel instance. It listens
    /// on 127.0.0.1 at a free port and announces itself through
    /// %TEMP%\cysafen-tool-host-&lt;pid&gt;.json (and the legacy cysafen-tool-host.json) holding
    /// {pid, baseUrl, token}. Every request must carry "Authorization: Bearer &lt;token&gt;".
    /// Request bodies and replies are JSON with snake_case names; a failure answers
    /// {"error": message, "code": code} with a 4xx/5xx status. Workbook and viewer work runs on
    /// the add-in's UI thread; the listener loop runs on a background thread.
    /// </summary>
    internal sealed class CysaFenToolHost : IDisposable
    {
        /// <summary>
        /// The per-process connection file is this prefix, the process id and ".json". For process
        /// 4120 it is cysafen-tool-host-4120.json in the temp folder, so several Excel instances
        /// can each advertise their own host.
        /// </summary>
        private const string ConnectionFilePrefix = "cysafen-tool-host-";
        /// <summary>
        /// A single shared file name. The instance that starts last overwrites it, which is why
        /// Dispose checks the file holds its own token before deleting it.
        /// </summary>
        private const string LegacyConnectionFileName = "cysafen-tool-host.json";
        /// <summary>
        /// Sets how often the timer sweeps for expired leases. Requests also check the lease
        /// through CheckLease, so the timer mainly bounds how long an idle, abandoned run keeps the
        /// gate: roughly one interval.
        /// </summary>
        private static readonly TimeSpan LeaseCheckInterval = TimeSpan.FromMinutes(1);

        private readonly ThisAddIn _addIn;
        // Frozen agent runs of this Excel session, keyed by RunId.
        private readonly Dictionary<string, CysaFenToolHostSession> _sessions =
            new Dictionary<string, CysaFenToolHostSession>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until Start succeeds. A non-null value makes a second Start call return at
        /// once.
        /// </summary>
        private HttpListener _listener;
        private Thread _listenerThread;
        private System.Threading.Timer _leaseTimer;
        /// <summary>
        /// Set to 1 while a lease sweep runs, through Interlocked.Exchange, so a slow sweep is
        /// never overlapped by the next timer tick.
        /// </summary>
        private int _leaseCheckRunning;
        /// <summary>
        /// The URL-safe token Start creates. IsAuthorized compares it against the Authorization
        /// header of every request.
        /// </summary>
        private string _token;
        private string _connectionFile;
        private string _legacyConnectionFile;
        /// <summary>
        /// Volatile because the listener thread and the timer thread read it while Dispose sets it
        /// on another thread.
        /// </summary>
        private volatile bool _disposed;

        public CysaFenToolHost(ThisAddIn addIn)
        {
            _addIn = addIn ?? throw new ArgumentNullException(nameof(addIn));
        }

        public string BaseUrl { get; private set; }

        /// <summary>
        /// The environment variable CYSAFEN_TOOL_HOST takes precedence over the CysaFen.ToolHost
        /// app setting. Only "1", "true" or "yes" turn the host on; unset means off.
        /// </summary>
        public static bool IsEnabledFromConfig()
        {
            // The environment variable is read first. An unset or whitespace-only value falls
            // through to the app setting.
            string value = (Environment.GetEnvironmentVariable("CYSAFEN_TOOL_HOST") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                // Any failure reading configuration leaves the value empty, which means off.
                try
                {
                    value = (ConfigurationManager.AppSettings["CysaFen.ToolHost"] ?? string.Empty).Trim();
                }
                catch
                {
                    value = string.Empty;
                }
            }

            // The match ignores case after trimming. " TRUE " turns the host on, while "on" or "2"
            // leave it off.
            return value.Equals("1", StringComparison.OrdinalIgnoreCase)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(CysaFenToolHost));
            // Start is idempotent: once the listener exists, later calls do nothing.
            if (_listener != null)
                return;

            // 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming the
            // padding and mapping '+' to '-' and '/' to '_' gives a 43-character base64url token
            // that needs no escaping in a header or in JSON.
            byte[] secret = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(secret);
            _token = Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            string baseUrl;
            // The listener and its thread are running before any connection file is written, so a
            // client that finds a file always finds a live URL.
            _listener = StartListener(out baseUrl);
            BaseUrl = baseUrl;
            _listenerThread = new Thread(ListenLoop) { IsBackground = true, Name = "CysaFen tool host" };
            _listenerThread.Start();

            int pid = Process.GetCurrentProcess().Id;
            // The pid goes into the JSON as well as the file name, so a client that reads the
            // shared file can tell which instance it names.
            string json = CysaFenToolHostSession.Serialize(new { pid, baseUrl = BaseUrl, token = _token });
            _connectionFile = Path.Combine(Path.GetTempPath(), ConnectionFilePrefix + pid.ToString(CultureInfo.InvariantCulture) + ".json");
            _legacyConnectionFile = Path.Combine(Path.GetTempPath(), LegacyConnectionFileName);
            // Written as UTF-8 without a byte-order mark, so JSON readers see plain text. The same
            // content goes to both files.
            File.WriteAllText(_connectionFile, json, new UTF8Encoding(false));
            File.WriteAllText(_legacyConnectionFile, json, new UTF8Encoding(false));

            // The first sweep happens one interval after Start, then once per interval.
            _leaseTimer = new System.Threading.Timer(_ => ExpireLeases(), null, LeaseCheckInterval, LeaseCheckInterval);
            CysaFenDebugLog.Log("ToolHost", "Listening on " + BaseUrl + "; connection file " + _connectionFile);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Set before anything is torn down. ListenLoop then treats the GetContext failure
            // caused by Stop as shutdown, and ExpireLeases returns early.
            _disposed = true;

            // The timer goes first, so no new lease sweep can start while the listener and
            // sessions are being torn down.
            try { _leaseTimer?.Dispose(); } catch { }
            try
            {
                if (_listener != null)
                {
                    // Stop makes the blocked GetContext on the listener thread throw. The loop
                    // then sees _disposed and returns.
                    _listener.Stop();
                    _listener.Close();
                }
            }
            catch
            {
            }

            try
            {
                if (_connectionFile != null && File.Exists(_connectionFile))
                    File.Delete(_connectionFile);
            }
            catch
            {
            }

            // The legacy file is shared by every instance; it is removed only while it still
            // names this host.
            try
            {
                if (_legacyConnectionFile != null && File.Exists(_legacyConnectionFile)
                    && File.ReadAllText(_legacyConnectionFile).Contains(_token))
                    File.Delete(_legacyConnectionFile);
            }
            catch
            {
            }

            // Every held gate is released, so Autopilot and the Excel Agent are not left blocked
            // by runs of a host that no longer answers.
            lock (_sessions)
            {
                foreach (CysaFenToolHostSession session in _sessions.Values)
                    ReleaseGate(session);
                _sessions.Clear();
            }
        }

        /// <summary>
        /// Takes a free loopback port. 127.0.0.1 is tried first; where the HTTP stack refuses
        /// that prefix to a non-elevated user, "localhost" (also loopback only) is used.
        /// </summary>
        private static HttpListener StartListener(out string baseUrl)
        {
            // The last bind failure is kept so the final exception can carry it as its inner
            // exception.
            HttpListenerException last = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int port;
                // Port 0 asks the OS for any free loopback port. The probe is stopped before
                // HttpListener binds that port, so the port can be taken in between. A failed
                // Start moves on to the next host name and then to a fresh port, for up to five
                // ports and ten attempts.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                try { port = ((IPEndPoint)probe.LocalEndpoint).Port; }
                finally { probe.Stop(); }

                foreach (string host in new[] { "127.0.0.1", "localhost" })
                {
                    HttpListener listener = new HttpListener();
                    try
                    {
                        // HttpListener prefixes must end with '/'.
                        listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/", host, port));
                        listener.Start();
                        // The advertised base URL has no trailing slash, so clients append paths
                        // such as "/v1/workbooks" directly.
                        baseUrl = string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}", host, port);
                        return listener;
                    }
                    catch (HttpListenerException ex)
                    {
                        last = ex;
                        // A listener that failed to start is closed so it does not keep its prefix
                        // registered.
                        try { listener.Close(); } catch { }
                    }
                }
            }

            throw new InvalidOperationException("The tool host could not listen on a loopback port.", last);
        }

        private void ListenLoop()
        {
            // The loop only accepts connections. The work itself is serialized later on the UI
            // thread, so a slow request never blocks accepting the next one.
            while (!_disposed)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives or the listener is stopped.
                    context = _listener.GetContext();
                }
                catch (Exception ex)
                {
                    // A failure after Stop, or once the listener is no longer listening, ends the
                    // thread. Any other accept failure is logged and the loop keeps accepting.
                    if (_disposed || !_listener.IsListening)
                        return;
                    CysaFenDebugLog.Log("ToolHost", "Accept failed: " + ex.Message);
                    continue;
                }

                // context is declared inside the loop, so each queued closure captures its own
                // request.
                ThreadPool.QueueUserWorkItem(_ => HandleRequest(context));
            }
        }

        private void HandleRequest(HttpListenerContext context)
        {
            // Stays 200 unless the catch block replaces it with the status of the mapped error.
            int status = 200;
            string json;
            try
            {
                HttpListenerRequest request = context.Request;
                // The loopback check runs before the token check, so a non-loopback caller gets
                // 403 even with a valid token.
                if (request.RemoteEndPoint == null || !IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                    throw new ToolHostException(403, "forbidden", "The tool host only answers loopback callers.");
                if (!IsAuthorized(request.Headers["Authorization"]))
                    throw new ToolHostException(401, "unauthorized", "A valid bearer token is required.");

                // The raw target is split before unescaping, so an id holding an escaped '/'
                // stays one segment (Mono's Url.AbsolutePath is already unescaped).
                string[] segments = (request.RawUrl ?? string.Empty).Split('?')[0]
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString)
                    .ToArray();
                // A missing or empty body becomes an empty object, so the handlers can always
                // index into it.
                JsonObject body = ReadBody(request);
                // GET routes normally carry no body, so the workbook can be named in the query
                // instead. GET /v1/tasks?workbook_id=Book1.xlsx yields a body of
                // {"work_id":"Book1.xlsx"}. A work_id already in the body wins over the query.
                string workbookId = request.QueryString["workbook_id"] ?? request.QueryString["work_id"];
                if (!string.IsNullOrWhiteSpace(workbookId) && body["work_id"] == null)
                    body["work_id"] = workbookId;
                // Whatever Route returns, whether an anonymous object, manifest or JsonObject, is
                // serialized here while still inside the try, so a serialization failure also
                // becomes an error reply.
                json = CysaFenToolHostSession.Serialize(Route(request.HttpMethod, segments, body));
            }
            catch (Exception ex)
            {
                ToolHostException hostError = ex as ToolHostException;
                if (hostError == null)
                {
                    // One level of AggregateException is unwrapped, so a ToolHostException wrapped
                    // by a task still keeps its own status and code.
                    Exception inner = ex is AggregateException ? ex.InnerException ?? ex : ex;
                    hostError = inner as ToolHostException ?? MapException(inner);
                }

                status = hostError.StatusCode;
                json = CysaFenToolHostSession.Serialize(new { error = hostError.Message, code = hostError.Code });
                // Only 5xx failures are logged, with the full exception. Client errors are
                // reported only in the reply.
                if (status >= 500)
                    CysaFenDebugLog.Log("ToolHost", "Request failed: " + ex);
            }

            // The reply is written outside the main try. A client that disconnected only causes a
            // log line, and no second reply is attempted.
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json ?? "{}");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                // The length is set before writing, so the response is sent with a known length
                // instead of chunked.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("ToolHost", "Reply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps untyped failures to statuses. Argument, format and JSON errors become 400
        /// bad_request, InvalidOperationException becomes 409 invalid_state, and everything else
        /// becomes 500 host_error.
        /// </summary>
        private static ToolHostException MapException(Exception ex)
        {
            if (ex is ArgumentException || ex is FormatException || ex is System.Text.Json.JsonException)
                return new ToolHostException(400, "bad_request", ex.Message);
            if (ex is InvalidOperationException)
                return new ToolHostException(409, "invalid_state", ex.Message);
            return new ToolHostException(500, "host_error", ex.Message);
        }

        private bool IsAuthorized(string header)
        {
            const string Scheme = "Bearer ";
            // The scheme match ignores case, so "bearer xyz" is accepted, and whitespace around
            // the token is trimmed.
            if (string.IsNullOrEmpty(header) || !header.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
                return false;
            byte[] given = Encoding.UTF8.GetBytes(header.Substring(Scheme.Length).Trim());
            byte[] expected = Encoding.UTF8.GetBytes(_token ?? string.Empty);
            // Compared in constant time, so the reply time tells nothing about the token.
            int difference = given.Length ^ expected.Length;
            // The loop walks only the shorter length. A length mismatch has already made
            // difference non-zero, so a 42-character guess against the 43-character token always
            // fails while still taking the same loop time.
            for (int i = 0; i < given.Length && i < expected.Length; i++)
                difference |= given[i] ^ expected[i];
            // Requiring a non-empty expected token means nothing is authorized before Start has
            // created one.
            return difference == 0 && expected.Length > 0;
        }

        private static JsonObject ReadBody(HttpListenerRequest request)
        {
            // Requests without an entity body get an empty object, so optional fields read as
            // null.
            if (!request.HasEntityBody)
                return new JsonObject();
            string text;
            // The request's declared charset is used when present, otherwise UTF-8.
            using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                text = reader.ReadToEnd();
            if (string.IsNullOrWhiteSpace(text))
                return new JsonObject();
            // Malformed JSON throws a JsonException, which MapException turns into 400. Valid JSON
            // that is not an object, such as an array or a number, gets an explicit 400 here.
            return JsonNode.Parse(text) as JsonObject
                ?? throw new ToolHostException(400, "bad_request", "The request body must be a JSON object.");
        }

        private object Route(string method, string[] segments, JsonObject body)
        {
            // Routes match on HTTP method, exact segment count and literal names, which are
            // compared case-sensitively. Ids in segments keep the case the client sent.
            bool get = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
            bool post = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);
            // Every route lives under "/v1/". Anything else falls through to the 404 at the end.
            if (segments.Length >= 2 && segments[0] == "v1")
            {
                string route = segments[1];
                int count = segments.Length;
                if (get && count == 2 && route == "workbooks") return OnUi(ListWorkbooks);
                if (post && count == 3 && route == "workbooks" && segments[2] == "save") return OnUi(() => SaveWorkbook(body));
                if (post && count == 3 && route == "range" && segments[2] == "read") return OnUi(() => ReadRange(body));
                if (get && count == 2 && route == "documents") return OnUi(() => ListDocuments(body));
                if (post && count == 3 && route == "documents" && segments[2] == "load") return OnUi(() => LoadDocuments(body));
                if (get && count == 2 && route == "task-types") return OnUi(ListTaskTypes);
                if (get && count == 2 && route == "tasks") return OnUi(() => ListTasks(body));
                if (post && count == 3 && route == "tasks" && segments[2] == "upsert") return OnUi(() => UpsertTask(body));
                // Run routes are /v1/agent-runs (POST, prepare), /v1/agent-runs/{run} (GET), and
                // /v1/agent-runs/{run}/{pass|resume|cancel|commit} (POST).
                if (route == "agent-runs")
                {
                    if (post && count == 2) return OnUi(() => PrepareRun(body));
                    if (get && count == 3) return OnUi(() => GetRun(segments[2], body));
                    if (post && count == 4)
                    {
                        switch (segments[3])
                        {
                            case "pass": return OnUi(() => AdvancePass(segments[2], body));
                            case "resume": return OnUi(() => ResumeRun(segments[2], body));
                            case "cancel": return OnUi(() => CancelRun(segments[2], body));
                            case "commit": return OnUi(() => CommitRun(segments[2], body));
                        }
                    }

                    // Tool calls have seven segments. For POST
                    // /v1/agent-runs/r1/tasks/t1/tools/read_cell, segments[2] is the run "r1",
                    // segments[4] is the task "t1" and segments[6] is the tool "read_cell".
                    if (post && count == 7 && segments[3] == "tasks" && segments[5] == "tools")
                        return OnUiAsync(() => RunToolAsync(segments[2], segments[4], segments[6], body));
                }
            }

            // A known path with the wrong method, or an unknown action name, also ends here as
            // 404.
            throw new ToolHostException(404, "not_found", "Unknown route: " + method + " /" + string.Join("/", segments));
        }

        private object OnUi(Func<object> work)
        {
            // Synchronous work is wrapped in a completed task, so both kinds share the same
            // marshalling and blocking path.
            return OnUiAsync(() => Task.FromResult(work()));
        }

        /// <summary>
        /// Posts the work to the add-in's UI context (or its marshal control) and blocks this
        /// request thread until it finishes. Without either, the work runs on this thread.
        /// </summary>
        private object OnUiAsync(Func<Task<object>> work)
        {
            TaskCompletionSource<object> done = new TaskCompletionSource<object>();
            // The async lambda catches everything into the completion source, so exceptions reach
            // the waiting request thread instead of escaping onto the UI message loop.
            Action run = async () =>
            {
                try
                {
                    // ConfigureAwait(true) keeps the code after each await inside the tool work on
                    // the UI context, so Excel calls made after an await stay on the UI thread.
                    done.TrySetResult(await work().ConfigureAwait(true));
                }
                catch (Exception ex)
                {
                    done.TrySetException(ex);
                }
            };

            // The UI synchronization context is preferred, then the marshal control. If neither is
            // usable, the work runs inline on the calling thread.
            SynchronizationContext context = _addIn.ToolHostUiContext;
            if (context != null)
            {
                context.Post(_ => run(), null);
            }
            else
            {
                Control control = _addIn.ToolHostUiControl;
                // When the control has no handle yet, or the caller is already on its thread,
                // InvokeRequired is false and the work runs inline.
                if (control != null && control.IsHandleCreated && control.InvokeRequired)
                    control.BeginInvoke(run);
                else
                    run();
            }

            // Blocks the request or timer thread until the UI work finishes. GetResult rethrows
            // the original exception rather than an AggregateException, so HandleRequest sees the
            // ToolHostException with its status. Callers must be off the UI thread: a post
            // followed by a block from the UI thread would wait forever.
            return done.Task.GetAwaiter().GetResult();
        }

        private object ListWorkbooks()
        {
            Excel.Application application = RequireApplication();
            // The active workbook's key is read once, so each listed workbook can be flagged by
            // comparing keys.
            string activeKey = CysaFenCellLinkService.GetWorkbookKey(application.ActiveWorkbook);
            List<object> workbooks = new List<object>();
            foreach (Excel.Workbook workbook in application.Workbooks)
            {
                if (workbook == null)
                    continue;
                string key = CysaFenCellLinkService.GetWorkbookKey(workbook);
                workbooks.Add(new
                {
                    workbook_id = key,
                    name = workbook.Name,
                    full_name = workbook.FullName,
                    active = string.Equals(key, activeKey, StringComparison.OrdinalIgnoreCase),
                    saved = workbook.Saved
                });
            }

            // The instance id is the same process id written into the connection file, so a client
            // can match a listing to the file it connected through.
            return new { excel_instance_id = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture), workbooks };
        }

        private object SaveWorkbook(JsonObject body)
        {
            Excel.Workbook workbook = RequireWorkbook(body);
            // A workbook counts as saved only when its full name is a rooted path. A new "Book1"
            // has a bare name and is refused with 409.
            string fullName = workbook.FullName;
            // A workbook that was never saved has no file yet; Save would open a Save As dialog.
            if (string.IsNullOrWhiteSpace(fullName) || !Path.IsPathRooted(fullName))
                throw new ToolHostException(409, "workbook_unsaved", "Save the workbook once in Excel before saving it through CysaFen.");

            string runId = GetString(body, "run_id");
            // run_id is optional, and an unknown id is silently ignored. No workbook is passed to
            // FindSession here, so there is no mismatch check on this path.
            CysaFenToolHostSession session = string.IsNullOrWhiteSpace(runId) ? null : FindSession(runId);
            if (session != null)
            {
                // The run manifest is synced and written into workbook state before Save, so the
                // saved file carries the run's current progress.
                session.SyncManifest();
                Persist(workbook, session);
            }

            workbook.Save();
            return new { saved = true, workbook_id = CysaFenCellLinkService.GetWorkbookKey(workbook), full_name = workbook.FullName, run_id = runId };
        }

        /// <summary>
        /// Reads a range of the workbook and reports which required cells are blank and which
        /// carry CysaFen evidence. Without required_cells, every data cell of the range (below
        /// its header row) is required.
        /// </summary>
        private object ReadRange(JsonObject body)
        {
            // Activation comes first because CaptureNamedRange reads through the active workbook.
            Excel.Workbook workbook = ActivateWorkbook(body);
            Excel.Application application = RequireApplication();
            string worksheetName = RequireString(body, "worksheet_name");
            // "address" is preferred, and "range_address" is the required fallback. If both are
            // missing, the request gets 400 for range_address.
            string address = GetString(body, "address") ?? RequireString(body, "range_address");
            ExcelAgentSelectedRangeSnapshot range = ExcelAgentToolService.CaptureNamedRange(application, worksheetName, address);

            // Cells are keyed by normalized address, so "Sheet1!$B$3" from the capture and "b3"
            // from the client both become "B3".
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ExcelAgentSelectedRow row in range?.Rows ?? new List<ExcelAgentSelectedRow>())
                foreach (ExcelAgentSelectedCell cell in row.Cells)
                    if (!string.IsNullOrWhiteSpace(cell.Address))
                        values[NormalizeAddress(cell.Address)] = cell.Value;

            // required_cells are normalized the same way, and entries that normalize to nothing
            // are dropped. If none remain, every captured cell of the range is required.
            List<string> required = GetStringArray(body, "required_cells").Select(NormalizeAddress).Where(a => a.Length > 0).ToList();
            if (required.Count == 0)
                required = values.Keys.ToList();

            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            List<string> blank = new List<string>();
            List<object> evidence = new List<object>();
            foreach (string cellAddress in required)
            {
                string value;
                // A required cell outside the captured range is read on its own. If that read also
                // fails, its value stays null and the cell is reported blank.
                if (!values.TryGetValue(cellAddress, out value))
                {
                    ExcelAgentSelectedRangeSnapshot single = ExcelAgentToolService.CaptureNamedRange(application, worksheetName, cellAddress);
                    value = single?.Rows.FirstOrDefault()?.Cells.FirstOrDefault()?.Value;
                }

                // Blank and evidenced are independent, so a cell can count in both lists.
                if (string.IsNullOrWhiteSpace(value))
                    blank.Add(cellAddress);

                CysaFenCellLink link;
                // Evidence is looked up by workbook key, sheet and normalized address.
                if (CysaFenCellLinkService.Instance.TryGetByCell(workbookKey, worksheetName, cellAddress, out link))
                {
                    evidence.Add(new
                    {
                        cell_address = cellAddress,
                        snip_id = link.SnipId,
                        document_path = link.DocumentPath,
                        page = link.Page,
                        review_status = link.ReviewStatus,
                        task_id = link.TaskId
                    });
                }
            }

            // coverage just counts the lists. With four required cells, one of them blank and two
            // carrying links, it reads required 4, blank 1, evidenced 2.
            return new
            {
                workbook_id = workbookKey,
                worksheet_name = worksheetName,
                address,
                range,
                required_cells = required,
                blank_cells = blank,
                evidence_report = evidence,
                coverage = new { required = required.Count, blank = blank.Count, evidenced = evidence.Count }
            };
        }

        private object ListDocuments(JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            // Pack mode is reported whether or not the viewer is open.
            bool packMode = CysaFenCellLinkService.Instance.IsDocumentPackMode(workbook);
            // An open viewer lists what it holds; without one, the documents kept in the
            // workbook's state are listed, so reading never opens the viewer.
            ImageViewerControl viewer = _addIn.TryGetActiveViewerForToolHost(createIfMissing: false);
            if (viewer == null)
            {
                List<object> stored = CysaFenCellLinkService.Instance.GetDocumentPaths(workbookKey)
                    .Select(path => (object)new { display_name = Path.GetFileName(path), original_path = path })
                    .ToList();
                return new { workbook_id = workbookKey, documents = stored, pack_mode = packMode };
            }

            // The viewer is first brought in line with this workbook's stored state, so it does
            // not list another workbook's documents.
            _addIn.EnsureViewerStateForWorkbook(workbook, viewer);
            return new { workbook_id = workbookKey, documents = DescribeDocuments(viewer), pack_mode = packMode };
        }

        private object LoadDocuments(JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            // Unlike listing, loading creates the viewer if it is missing.
            ImageViewerControl viewer = RequireViewer(workbook);
            List<string> loadedPaths;
            string storageMode;
            bool savedDuringImport;
            string error;
            // error has two roles. When the import fails it becomes the 422 message; when the
            // import succeeds it is returned as a warning.
            if (!viewer.ImportDocumentsHeadless(workbook, GetStringArray(body, "paths"), GetString(body, "pack_folder"),
                    out loadedPaths, out storageMode, out savedDuringImport, out error))
                throw new ToolHostException(422, "import_failed", error ?? "No document was loaded.");

            return new
            {
                workbook_id = CysaFenCellLinkService.GetWorkbookKey(workbook),
                loaded_paths = loadedPaths,
                storage_mode = storageMode,
                saved_during_import = savedDuringImport,
                warning = error,
                documents = DescribeDocuments(viewer)
            };
        }

        /// <summary>
        /// Lists the static task-type registry and needs no workbook.
        /// </summary>
        private static object ListTaskTypes()
        {
            return new
            {
                task_types = AuditTaskTypeRegistry.All.Select(type => new
                {
                    key = type.Key,
                    display_name = type.DisplayName,
                    maturity = type.Maturity.ToString(),
                    allow_excel_writes = type.AllowExcelWrites,
                    capture_row_outcomes = type.CaptureRowOutcomes,
                    requires_frozen_range = type.RequiresFrozenRange,
                    uses_sheet_document_scope = type.UsesSheetDocumentScope
                }).ToList()
            };
        }

        private object ListTasks(JsonObject body)
        {
            Excel.Workbook workbook = RequireWorkbook(body);
            return new
            {
                workbook_id = CysaFenCellLinkService.GetWorkbookKey(workbook),
                tasks = WorkProgramStore.GetTasks(workbook).Select(DescribeTask).ToList()
            };
        }

        /// <summary>Fields left out of the body keep their stored value.</summary>
        private object UpsertTask(JsonObject body)
        {
            Excel.Workbook workbook = RequireWorkbook(body);
            string taskId = GetString(body, "task_id");
            AuditTask task;
            // A new task is created when task_id is absent or unknown. An unknown id is kept as
            // the new task's id, so the client can choose ids and repeat the call as an update.
            if (string.IsNullOrWhiteSpace(taskId) || !WorkProgramStore.TryGetTask(workbook, taskId, out task))
            {
                task = AuditTask.Create(GetString(body, "task_type"), null, null);
                if (!string.IsNullOrWhiteSpace(taskId))
                    task.TaskId = taskId.Trim();
            }

            // On create, task_type is applied again here. On update, it changes the task's type
            // only when it is sent.
            task.TaskTypeKey = GetString(body, "task_type") ?? task.TaskTypeKey;
            task.Title = GetString(body, "title") ?? task.Title;
            task.WorksheetName = GetString(body, "worksheet_name") ?? task.WorksheetName;
            task.RangeAddress = GetString(body, "range_address") ?? task.RangeAddress;
            task.Instructions = GetString(body, "instructions") ?? task.Instructions;
            task.Tolerance = GetDouble(body, "tolerance") ?? task.Tolerance;
            // order is read as a number and truncated, so 2.7 is stored as 2. A non-numeric order
            // gets 400 from GetDouble.
            task.Order = (int?)GetDouble(body, "order") ?? task.Order;
            task.AllowFormulaCorrection = GetBool(body, "allow_formula_correction") ?? task.AllowFormulaCorrection;
            task.AllowHumanAuthoredChanges = GetBool(body, "allow_human_authored_changes") ?? task.AllowHumanAuthoredChanges;
            // document_paths is replaced only when sent as an array. An empty array stores an
            // explicit empty list, while an absent key keeps the stored paths and their explicit
            // flag.
            if (body["document_paths"] is JsonArray)
            {
                task.DocumentPaths = GetStringArray(body, "document_paths");
                task.DocumentPathsAreExplicit = true;
            }

            if (!WorkProgramStore.Save(workbook, task))
                throw new ToolHostException(500, "save_failed", "The task could not be stored in the workbook.");
            AuditTask saved;
            // The task is re-read so the reply shows its stored form. If the re-read fails, the
            // in-memory task is returned.
            return new { task = DescribeTask(WorkProgramStore.TryGetTask(workbook, task.TaskId, out saved) ? saved : task) };
        }

        /// <summary>
        /// Freezes the chosen tasks (all tasks when task_ids is empty) into a run owned by the MCP
        /// client and claims the write gate for it. The same request_id returns the same run.
        /// </summary>
        private object PrepareRun(JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            string workbookKey = CysaFenCellLinkService.GetWorkbookKey(workbook);
            // request_id makes prepare idempotent. Live runs of this workbook are checked first,
            // then runs stored in the workbook of any status, so a retried request can return an
            // already committed or cancelled run.
            string requestId = RequireString(body, "request_id");
            CysaFenToolHostSession existing;
            lock (_sessions)
                existing = _sessions.Values.FirstOrDefault(item =>
                    string.Equals(item.WorkbookId, workbookKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Manifest.RequestId, requestId, StringComparison.Ordinal));
            if (existing != null)
                return DescribeRun(existing.Manifest);
            CysaFenAgentRunManifest stored = CysaFenCellLinkService.Instance.GetAgentRuns(workbookKey)
                .FirstOrDefault(run => string.Equals(run.RequestId, requestId, StringComparison.Ordinal));
            if (stored != null)
                return DescribeRun(stored);

            List<string> taskIds = GetStringArray(body, "task_ids");
            IList<AuditTask> program = WorkProgramStore.GetTasks(workbook);
            // Every requested id is validated before anything is built. One unknown id fails the
            // whole request with 404.
            foreach (string taskId in taskIds)
                if (!program.Any(task => string.Equals(task.TaskId, taskId, StringComparison.OrdinalIgnoreCase)))
                    throw new ToolHostException(404, "task_not_found", "Task '" + taskId + "' does not exist in this workbook.");
            // An empty task_ids list selects the whole work program, in program order.
            List<AuditTask> tasks = program
                .Where(task => taskIds.Count == 0 || taskIds.Any(id => string.Equals(id, task.TaskId, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (tasks.Count == 0)
                throw new ToolHostException(409, "no_tasks", "The workbook's work program has no tasks to run.");

            // The viewer is obtained before the gate is taken, so a missing viewer never leaves
            // the gate held.
            ImageViewerControl viewer = RequireViewer(workbook);
            string blockedBy;
            // Only one writer may hold the gate. If Autopilot or another run holds it, the request
            // fails with 409 naming that owner.
            if (!ExcelAgentRunGate.TryEnter(ExcelAgentRunGate.OwnerMcp, out blockedBy))
                throw new ToolHostException(409, "run_blocked", ExcelAgentRunGate.DescribeOwner(blockedBy) + " is already filling in cells; try again when it has finished.");

            try
            {
                CysaFenAgentRunManifest manifest = new CysaFenAgentRunManifest
                {
                    RunId = Guid.NewGuid().ToString("N"),
                    RequestId = requestId,
                    WorkbookId = workbookKey,
                    Status = "running",
                    StatusMessage = "Prepared for the invoking MCP client.",
                    ClientName = GetString(body, "client_name"),
                    ModelLabel = GetString(body, "model_label"),
                    CreatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    MaxPasses = Math.Max(1, (int?)GetDouble(body, "max_passes") ?? 3)
                };
                // GateHeld records that this run owns the gate, so ReleaseGate later exits it
                // exactly once.
                CysaFenToolHostSession session = new CysaFenToolHostSession(viewer, manifest) { GateHeld = true };
                foreach (AuditTask task in tasks)
                    session.AddTask(BuildTaskSession(viewer, task, null));
                // The lease is renewed before the first Persist, so the stored manifest starts
                // with a live lease.
                session.RenewLease();
                session.SyncManifest();
                Persist(workbook, session);
                // The run is registered last, so a run that failed part-way is never visible to
                // later requests.
                lock (_sessions)
                    _sessions[manifest.RunId] = session;
                return DescribeRun(manifest);
            }
            catch
            {
                ExcelAgentRunGate.Exit(ExcelAgentRunGate.OwnerMcp);
                throw;
            }
        }

        /// <summary>
        /// A live run has its lease checked first, so an expired run reads as interrupted. A run
        /// only stored in the workbook is returned as stored, without being rebuilt.
        /// </summary>
        private object GetRun(string runId, JsonObject body)
        {
            Excel.Workbook workbook = RequireWorkbook(body);
            CysaFenToolHostSession session = FindSession(runId, workbook);
            if (session != null)
            {
                CheckLease(workbook, session);
                session.SyncManifest();
                return DescribeRun(session.Manifest);
            }

            CysaFenAgentRunManifest stored;
            if (!CysaFenCellLinkService.Instance.TryGetAgentRun(workbook, runId, out stored))
                throw new ToolHostException(404, "run_not_found", "Agent run '" + runId + "' does not exist.");
            return DescribeRun(stored);
        }

        /// <summary>
        /// Starts one research pass on the named task, or on every task of the run when no
        /// task_id is given.
        /// </summary>
        private object AdvancePass(string runId, JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            CysaFenToolHostSession session = RequireRunningSession(workbook, runId);
            string taskId = GetString(body, "task_id");
            bool allowExtension = GetBool(body, "allow_extension") ?? false;
            // The scope is copied to a list before any pass is advanced.
            IEnumerable<CysaFenToolHostTaskSession> scope = string.IsNullOrWhiteSpace(taskId)
                ? session.Tasks.ToList()
                : new List<CysaFenToolHostTaskSession> { session.RequireTask(taskId) };
            List<object> passes = new List<object>();
            foreach (CysaFenToolHostTaskSession task in scope)
            {
                string message;
                // A refused pass is not an error. It is reported with granted false and the task's
                // message, and the other tasks are still advanced.
                bool granted = task.AdvanceResearchPass(session.Manifest.MaxPasses, allowExtension, out message);
                passes.Add(new { task_id = task.TaskId, granted, message, pass_count = task.Manifest.PassCount });
            }

            session.RenewLease();
            Persist(workbook, session);
            return new { run_id = runId, passes, run = session.Manifest };
        }

        private object ResumeRun(string runId, JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            // RequireSession may rebuild a stored run, which comes back interrupted. The lease
            // check and open check come next, so a committed or cancelled run cannot be resumed.
            CysaFenToolHostSession session = RequireSession(workbook, runId);
            CheckLease(workbook, session);
            RequireOpen(session);
            // The gate is taken only if this run does not hold it. Resuming a run that already
            // holds it just renews the lease and updates the labels.
            if (!session.GateHeld)
            {
                string blockedBy;
                if (!ExcelAgentRunGate.TryEnter(ExcelAgentRunGate.OwnerMcp, out blockedBy))
                    throw new ToolHostException(409, "run_blocked", ExcelAgentRunGate.DescribeOwner(blockedBy) + " is already filling in cells; try again when it has finished.");
                session.GateHeld = true;
            }

            session.Manifest.ClientName = GetString(body, "client_name") ?? session.Manifest.ClientName;
            session.Manifest.ModelLabel = GetString(body, "model_label") ?? session.Manifest.ModelLabel;
            session.RenewLease();
            Persist(workbook, session);
            return DescribeRun(session.Manifest);
        }

        /// <summary>
        /// A run not held by this Excel session is cancelled in the workbook state directly, so
        /// cancelling never needs its documents loaded.
        /// </summary>
        private object CancelRun(string runId, JsonObject body)
        {
            const string Message = "Cancelled by the invoking MCP client; pending proposals were not committed.";
            Excel.Workbook workbook = RequireWorkbook(body);
            // A live run of another workbook fails here with 409 workbook_mismatch.
            CysaFenToolHostSession session = FindSession(runId, workbook);
            CysaFenAgentRunManifest manifest = session?.Manifest;
            if (manifest == null && !CysaFenCellLinkService.Instance.TryGetAgentRun(workbook, runId, out manifest))
                throw new ToolHostException(404, "run_not_found", "Agent run '" + runId + "' does not exist.");
            // Cancelling a cancelled run returns it unchanged, so retries are harmless. A
            // committed run gets 409.
            if (string.Equals(manifest.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                return DescribeRun(manifest);
            if (!IsOpen(manifest))
                throw new ToolHostException(409, "run_closed", "Agent run '" + runId + "' is " + manifest.Status + ".");
            // A run that is not live holds no gate in this session, so marking it cancelled in
            // workbook state is all that remains.
            if (session == null)
            {
                MarkClosed(manifest, "cancelled", Message);
                if (!CysaFenCellLinkService.Instance.UpsertAgentRun(workbook, manifest))
                    throw new ToolHostException(500, "save_failed", "The agent run could not be stored in the workbook state.");
                return DescribeRun(manifest);
            }

            // The manifest is synced from its task sessions before closing, so the stored run
            // keeps the progress reached before the cancel.
            session.SyncManifest();
            Close(workbook, session, "cancelled", Message);
            return DescribeRun(session.Manifest);
        }

        /// <summary>
        /// Commits every task's proposals into the workbook's cells and the viewer's snips, the
        /// way Autopilot does, and records each result on its task. The workbook is not saved.
        /// </summary>
        private object CommitRun(string runId, JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            CysaFenToolHostSession session = RequireRunningSession(workbook, runId);
            string summary = GetString(body, "summary");
            ExcelAgentCommitService commitService = new ExcelAgentCommitService();
            List<object> results = new List<object>();
            int cellsWritten = 0, snipsCreated = 0, skippedTargets = 0, failures = 0;
            List<string> needsHuman = new List<string>();
            // The task list is copied first. Each task commits on its own, and a task that throws
            // is marked Failed and counted while the others still commit.
            foreach (CysaFenToolHostTaskSession task in session.Tasks.ToList())
            {
                try
                {
                    ExcelAgentRunResult runResult = task.BuildRunResult(summary);
                    ExcelAgentCommitResult commit = commitService.Commit(session.Viewer, runResult, workbook, true);
                    string message = string.Format(CultureInfo.InvariantCulture, "{0} cells written, {1} snips, {2} held for review (MCP commit).",
                        commit.CellsWritten, commit.SnipsCreated, commit.NeedsHumanCount);
                    WorkProgramStore.RecordRunResult(workbook, task.TaskId, runResult, commit.CellsWritten, commit.SnipsCreated, commit.NeedsHumanCount, message);
                    task.SyncManifest();
                    task.Manifest.CommitJson = CysaFenToolHostSession.Serialize(commit);
                    // A target counts as committed unless its "Sheet!Cell" key, such as
                    // "Sheet1!B3", appears in the needs-human list, compared without case.
                    foreach (CysaFenAgentTargetDisposition disposition in task.Manifest.TargetDispositions.Where(item => item != null))
                    {
                        disposition.AgentAuthored = true;
                        disposition.Committed = !commit.NeedsHumanCells.Contains(
                            disposition.WorksheetName + "!" + disposition.CellAddress, StringComparer.OrdinalIgnoreCase);
                    }

                    // Run totals add up only the tasks that committed. Failed tasks appear in
                    // results with their error and add nothing to the totals.
                    cellsWritten += commit.CellsWritten;
                    snipsCreated += commit.SnipsCreated;
                    skippedTargets += commit.SkippedTargets;
                    needsHuman.AddRange(commit.NeedsHumanCells);
                    results.Add(new
                    {
                        task_id = task.TaskId,
                        cells_written = commit.CellsWritten,
                        snips_created = commit.SnipsCreated,
                        skipped_targets = commit.SkippedTargets,
                        needs_human_cells = commit.NeedsHumanCells,
                        messages = commit.Messages
                    });
                }
                catch (Exception ex)
                {
                    failures++;
                    WorkProgramStore.SetStatus(workbook, task.TaskId, AuditTaskStatus.Failed, ex.Message);
                    results.Add(new { task_id = task.TaskId, error = ex.Message });
                }
            }

            // The run closes as committed even when tasks failed. With two failures the message
            // reads "Committed with 2 failed task(s)...". Closing also releases the gate and drops
            // the live session.
            Close(workbook, session, "committed", failures == 0
                ? "Committed by the invoking MCP client; the workbook is not saved yet."
                : string.Format(CultureInfo.InvariantCulture, "Committed with {0} failed task(s); the workbook is not saved yet.", failures));
            return new
            {
                run_id = runId,
                commit_result = new
                {
                    cells_written = cellsWritten,
                    snips_created = snipsCreated,
                    skipped_targets = skippedTargets,
                    needs_human_cells = needsHuman,
                    saved = false
                },
                tasks = results,
                run = session.Manifest
            };
        }

        /// <summary>
        /// Hands the tool name and its arguments to the task's tool session, as the in-process
        /// agent does. A tool that answers ok=false becomes a 422 carrying its error.
        /// </summary>
        private async Task<object> RunToolAsync(string runId, string taskId, string toolName, JsonObject body)
        {
            Excel.Workbook workbook = ActivateWorkbook(body);
            CysaFenToolHostSession session = RequireRunningSession(workbook, runId);
            CysaFenToolHostTaskSession task = session.RequireTask(taskId);
            // A missing or non-object "arguments" value is sent to the tool as "{}".
            JsonObject arguments = body["arguments"] as JsonObject;
            string result = await task.ExecuteToolAsync(toolName, arguments != null ? arguments.ToJsonString() : "{}", CancellationToken.None).ConfigureAwait(true);
            // The lease is renewed and the run persisted before the tool result is checked, so a
            // failing tool call still counts as client activity.
            session.RenewLease();
            Persist(workbook, session);

            // A result that is not a JSON object is replaced by a failure envelope, so it ends as
            // a 422 like any tool answering ok=false.
            JsonObject envelope = JsonNode.Parse(result) as JsonObject ?? new JsonObject { ["ok"] = false, ["error"] = "The tool returned no result." };
            if (envelope["ok"] == null || !envelope["ok"].GetValue<bool>())
                throw new ToolHostException(422, "tool_error", envelope["error"]?.ToString() ?? "The tool failed.");
            // The run, task and tool names are added to the tool's own reply, so the client can
            // match replies to calls.
            envelope["run_id"] = runId;
            envelope["task_id"] = task.TaskId;
            envelope["tool"] = toolName;
            return envelope;
        }

        /// <summary>
        /// persisted is null when a run is first prepared and non-null when a stored run is
        /// rebuilt. Its manifest is then reused, so pass counts and dispositions carry over.
        /// </summary>
        private CysaFenToolHostTaskSession BuildTaskSession(ImageViewerControl viewer, AuditTask task, CysaFenAgentTaskManifest persisted)
        {
            AuditTaskTypeDefinition taskType = task.TaskType;
            ExcelAgentSelectedRangeSnapshot capturedRange = null;
            // The range is captured when the task type demands a frozen range, or when the task
            // names both a sheet and a range. A failed capture stops the whole run with 409.
            if (taskType.RequiresFrozenRange || (!string.IsNullOrWhiteSpace(task.WorksheetName) && !string.IsNullOrWhiteSpace(task.RangeAddress)))
            {
                string error;
                if (!AuditTaskRangeCapture.TryCaptureNamedRange(taskType, task.WorksheetName, task.RangeAddress, out capturedRange, out error))
                    throw new ToolHostException(409, "range_unavailable", "Task '" + task.TaskId + "': " + (error ?? "the task range could not be read."));
            }

            AuditTaskDocumentResolver.TaskDocumentScope scope = AuditTaskDocumentResolver.ResolveForTask(viewer, task, taskType, capturedRange);
            // A task whose documents are not loaded in the viewer cannot run. The whole prepare or
            // rebuild fails with 409.
            if (scope.Documents.Count == 0)
                throw new ToolHostException(409, "no_documents", "Task '" + task.TaskId + "': none of its documents are loaded in CysaFen.");

            AuditTaskRunRequest request = AuditTaskRunRequest.FromTask(task, capturedRange, scope.Documents, scope.SheetMatchedNames, scope.ExtraNames);
            // A new manifest freezes the task's fields, range snapshot and resolved document paths
            // as of prepare. Later edits to the task do not change a running run.
            CysaFenAgentTaskManifest manifest = persisted ?? new CysaFenAgentTaskManifest
            {
                TaskId = task.TaskId,
                TaskTypeKey = task.TaskTypeKey,
                Title = task.DisplayTitle,
                WorksheetName = task.WorksheetName,
                RangeAddress = task.RangeAddress,
                Instructions = task.Instructions,
                Tolerance = task.Tolerance,
                AllowFormulaCorrection = task.AllowFormulaCorrection,
                AllowHumanAuthoredChanges = task.AllowHumanAuthoredChanges,
                FrozenRangeJson = CysaFenToolHostSession.Serialize(capturedRange),
                DocumentPaths = scope.Documents.Select(document => document.OriginalPath).ToList()
            };
            ExcelAgentToolService toolService = CysaFenToolHostTaskSession.CreateToolService(viewer, task, request, scope.Documents, persisted);
            return new CysaFenToolHostTaskSession(task, request, toolService, manifest);
        }

        /// <summary>
        /// Only live sessions are searched, and a null id looks up the empty key. When a workbook
        /// is given, a run found under another workbook's key raises 409 instead of being returned.
        /// </summary>
        private CysaFenToolHostSession FindSession(string runId, Excel.Workbook workbook = null)
        {
            CysaFenToolHostSession session;
            lock (_sessions)
                _sessions.TryGetValue(runId ?? string.Empty, out session);
            if (session != null && workbook != null
                && !string.Equals(session.WorkbookId, CysaFenCellLinkService.GetWorkbookKey(workbook), StringComparison.OrdinalIgnoreCase))
                throw new ToolHostException(409, "workbook_mismatch", "Agent run '" + runId + "' belongs to another workbook.");
            return session;
        }

        /// <summary>
        /// A run stored in the workbook but not held by this Excel session (for example after a
        /// restart) is rebuilt from its manifest; it starts interrupted until resumed.
        /// </summary>
        private CysaFenToolHostSession RequireSession(Excel.Workbook workbook, string runId)
        {
            CysaFenToolHostSession session = FindSession(runId, workbook);
            if (session != null)
                return session;

            CysaFenAgentRunManifest stored;
            if (!CysaFenCellLinkService.Instance.TryGetAgentRun(workbook, runId, out stored))
                throw new ToolHostException(404, "run_not_found", "Agent run '" + runId + "' does not exist.");
            // Committed or cancelled runs are never rebuilt, so their stored state stays final.
            if (!IsOpen(stored))
                throw new ToolHostException(409, "run_closed", "Agent run '" + runId + "' is " + stored.Status + ".");

            ImageViewerControl viewer = RequireViewer(workbook);
            IList<AuditTask> program = WorkProgramStore.GetTasks(workbook);
            session = new CysaFenToolHostSession(viewer, stored);
            foreach (CysaFenAgentTaskManifest taskManifest in stored.Tasks.ToList())
            {
                // A task deleted from the work program since the run started is rebuilt from its
                // frozen manifest, with its stored document paths marked explicit.
                AuditTask task = program.FirstOrDefault(item => string.Equals(item.TaskId, taskManifest.TaskId, StringComparison.OrdinalIgnoreCase))
                    ?? new AuditTask
                    {
                        TaskId = taskManifest.TaskId,
                        TaskTypeKey = taskManifest.TaskTypeKey,
                        Title = taskManifest.Title,
                        WorksheetName = taskManifest.WorksheetName,
                        RangeAddress = taskManifest.RangeAddress,
                        Instructions = taskManifest.Instructions,
                        Tolerance = taskManifest.Tolerance,
                        DocumentPaths = new List<string>(taskManifest.DocumentPaths ?? new List<string>()),
                        DocumentPathsAreExplicit = true
                    };
                session.AddTask(BuildTaskSession(viewer, task, taskManifest));
            }

            // A rebuilt run starts interrupted. ResumeRun is the step that takes the gate for it
            // before passes, tools or commit are allowed.
            session.MarkInterrupted();
            lock (_sessions)
                _sessions[stored.RunId] = session;
            return session;
        }

        private CysaFenToolHostSession RequireRunningSession(Excel.Workbook workbook, string runId)
        {
            CysaFenToolHostSession session = RequireSession(workbook, runId);
            CheckLease(workbook, session);
            RequireOpen(session);
            // Running status alone is not enough: the run must also hold the gate, which a run
            // rebuilt after a restart does not until it is resumed.
            if (!string.Equals(session.Manifest.Status, "running", StringComparison.OrdinalIgnoreCase) || !session.GateHeld)
                throw new ToolHostException(409, "run_interrupted", "Agent run '" + runId + "' is interrupted; resume it before continuing.");
            return session;
        }

        private static bool IsOpen(CysaFenAgentRunManifest manifest)
        {
            // Any status other than committed or cancelled counts as open, so interrupted runs can
            // still be resumed or cancelled.
            return !string.Equals(manifest.Status, "committed", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(manifest.Status, "cancelled", StringComparison.OrdinalIgnoreCase);
        }

        private static void RequireOpen(CysaFenToolHostSession session)
        {
            if (!IsOpen(session.Manifest))
                throw new ToolHostException(409, "run_closed", "Agent run '" + session.RunId + "' is " + session.Manifest.Status + ".");
        }

        private void CheckLease(Excel.Workbook workbook, CysaFenToolHostSession session)
        {
            // Only a running run can lapse. An expired one is marked interrupted, gives the gate
            // back and is persisted, and RequireRunningSession then refuses it until it is
            // resumed.
            if (string.Equals(session.Manifest.Status, "running", StringComparison.OrdinalIgnoreCase) && session.LeaseExpired)
            {
                session.MarkInterrupted();
                ReleaseGate(session);
                Persist(workbook, session);
            }
        }

        /// <summary>
        /// Runs on the lease timer: an expired run is interrupted and gives the write gate back,
        /// so Autopilot and the Excel Agent are not blocked by a client that went away.
        /// </summary>
        private void ExpireLeases()
        {
            // Returns at once when there are no runs, without posting anything to the UI thread.
            lock (_sessions)
                if (_sessions.Count == 0)
                    return;
            // Also skips the sweep after Dispose, or while a previous sweep still holds the flag.
            if (_disposed || Interlocked.Exchange(ref _leaseCheckRunning, 1) == 1)
                return;
            try
            {
                // The sweep runs on the UI thread because it persists into workbooks, and the
                // timer thread waits for it.
                OnUi(() =>
                {
                    List<CysaFenToolHostSession> sessions;
                    lock (_sessions)
                        sessions = _sessions.Values.ToList();
                    foreach (CysaFenToolHostSession session in sessions)
                    {
                        if (!string.Equals(session.Manifest.Status, "running", StringComparison.OrdinalIgnoreCase) || !session.LeaseExpired)
                            continue;
                        session.MarkInterrupted();
                        ReleaseGate(session);
                        // A run whose workbook has been closed is interrupted in memory only. Its
                        // stored state is not updated.
                        Excel.Workbook workbook = FindWorkbook(session.WorkbookId);
                        if (workbook != null)
                            Persist(workbook, session);
                    }

                    return null;
                });
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("ToolHost", "Lease check failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _leaseCheckRunning, 0);
            }
        }

        private void Close(Excel.Workbook workbook, CysaFenToolHostSession session, string status, string message)
        {
            // Order matters: the manifest is marked closed before it is persisted, the gate is
            // released, and the run leaves _sessions last.
            MarkClosed(session.Manifest, status, message);
            ReleaseGate(session);
            Persist(workbook, session);
            lock (_sessions)
                _sessions.Remove(session.RunId);
        }

        private static void MarkClosed(CysaFenAgentRunManifest manifest, string status, string message)
        {
            manifest.Status = status;
            manifest.StatusMessage = message;
            manifest.CompletedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // Clearing the lease keeps a closed run from being treated as leased.
            manifest.LeaseExpiresUtc = null;
        }

        private static void ReleaseGate(CysaFenToolHostSession session)
        {
            // The GateHeld flag makes release idempotent. Each acquisition is matched by at most
            // one Exit, even when CheckLease, Close and Dispose all reach the same run.
            if (!session.GateHeld)
                return;
            session.GateHeld = false;
            ExcelAgentRunGate.Exit(ExcelAgentRunGate.OwnerMcp);
        }

        /// <summary>
        /// Writes the run manifest into the workbook's stored state. A refused write becomes 500
        /// save_failed.
        /// </summary>
        private static void Persist(Excel.Workbook workbook, CysaFenToolHostSession session)
        {
            if (!CysaFenCellLinkService.Instance.UpsertAgentRun(workbook, session.Manifest))
                throw new ToolHostException(500, "save_failed", "The agent run could not be stored in the workbook state.");
        }

        /// <summary>
        /// Replies carry run_id and status at the top level next to the full manifest, so clients
        /// need not dig into "run".
        /// </summary>
        private static object DescribeRun(CysaFenAgentRunManifest manifest)
        {
            return new { run_id = manifest.RunId, status = manifest.Status, run = manifest };
        }

        private static object DescribeTask(AuditTask task)
        {
            return new
            {
                task_id = task.TaskId,
                task_type = task.TaskTypeKey,
                title = task.DisplayTitle,
                worksheet_name = task.WorksheetName,
                range_address = task.RangeAddress,
                document_paths = task.DocumentPaths,
                uses_all_loaded_documents = task.UsesAllLoadedDocuments,
                instructions = task.Instructions,
                tolerance = task.Tolerance,
                order = task.Order,
                allow_formula_correction = task.AllowFormulaCorrection,
                allow_human_authored_changes = task.AllowHumanAuthoredChanges,
                status = task.Status.ToString(),
                status_message = task.StatusMessage,
                last_run_utc = task.LastRunUtc,
                proposed_writes = task.ProposedWrites,
                proposed_snips = task.ProposedSnips,
                exception_count = task.ExceptionCount,
                needs_human_count = task.NeedsHumanCount,
                signed_off_utc = task.SignedOffUtc,
                signed_off_by = task.SignedOffBy
            };
        }

        private static List<object> DescribeDocuments(ImageViewerControl viewer)
        {
            List<object> documents = new List<object>();
            DocumentManager manager = viewer.DocumentManager;
            // A viewer without a document manager yields an empty list, and null entries are
            // skipped.
            for (int i = 0; manager != null && i < manager.Count; i++)
            {
                DocumentEntry document = manager.GetDocument(i);
                if (document == null)
                    continue;
                documents.Add(new
                {
                    display_name = document.DisplayName,
                    original_path = document.OriginalPath,
                    working_path = document.WorkingPath,
                    type = document.Type.ToString(),
                    page_count = document.PageCount
                });
            }

            return documents;
        }

        private Excel.Application RequireApplication()
        {
            // A missing Excel application object becomes 503 excel_unavailable.
            return _addIn.Application ?? throw new ToolHostException(503, "excel_unavailable", "Excel is not available.");
        }

        private Excel.Workbook FindWorkbook(string workbookId)
        {
            if (string.IsNullOrWhiteSpace(workbookId))
                return null;
            // The first match in Excel's workbook order wins. A full-name key such as
            // C:\Audit\Book1.xlsx matches exactly, while a bare "Book1.xlsx" matches the first
            // open workbook with that name.
            foreach (Excel.Workbook workbook in RequireApplication().Workbooks)
            {
                // The id is the workbook key (its full name); the bare name is accepted too.
                if (workbook != null
                    && (string.Equals(CysaFenCellLinkService.GetWorkbookKey(workbook), workbookId.Trim(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(workbook.Name, workbookId.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return workbook;
            }

            return null;
        }

        private Excel.Workbook RequireWorkbook(JsonObject body)
        {
            // work_id is required here, either in the body or copied from the workbook_id or
            // work_id query parameter in HandleRequest.
            string workbookId = RequireString(body, "work_id");
            Excel.Workbook workbook = FindWorkbook(workbookId)
                ?? throw new ToolHostException(404, "workbook_not_found", "No open workbook matches '" + workbookId + "'.");
            // The workbook's evidence review state is loaded before any route reads its tasks,
            // links or runs.
            _addIn.EnsureEvidenceReviewStateLoaded(workbook);
            return workbook;
        }

        /// <summary>
        /// The tool services and the viewer work on the active workbook, so the target workbook
        /// is activated first.
        /// </summary>
        private Excel.Workbook ActivateWorkbook(JsonObject body)
        {
            Excel.Workbook workbook = RequireWorkbook(body);
            // Activation is skipped when the target is already active, avoiding a needless window
            // switch.
            string activeKey = CysaFenCellLinkService.GetWorkbookKey(RequireApplication().ActiveWorkbook);
            if (!string.Equals(activeKey, CysaFenCellLinkService.GetWorkbookKey(workbook), StringComparison.OrdinalIgnoreCase))
                workbook.Activate();
            return workbook;
        }

        private ImageViewerControl RequireViewer(Excel.Workbook workbook)
        {
            // Creates the viewer if needed and syncs it to this workbook. Without a viewer the
            // request fails with 503.
            ImageViewerControl viewer = _addIn.TryGetActiveViewerForToolHost(createIfMissing: true)
                ?? throw new ToolHostException(503, "viewer_unavailable", "The CysaFen viewer is not available.");
            _addIn.EnsureViewerStateForWorkbook(workbook, viewer);
            return viewer;
        }

        /// <summary>
        /// Drops any sheet prefix up to the last '!', removes '$' and upper-cases. "'Q1 Data'!$b$3"
        /// becomes "B3".
        /// </summary>
        private static string NormalizeAddress(string address)
        {
            string value = (address ?? string.Empty).Trim();
            int bang = value.LastIndexOf('!');
            if (bang >= 0)
                value = value.Substring(bang + 1);
            return value.Replace("$", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Missing, null or whitespace-only values fail with 400 naming the field. Accepted values
        /// are returned trimmed.
        /// </summary>
        private static string RequireString(JsonObject body, string name)
        {
            string value = GetString(body, name);
            if (string.IsNullOrWhiteSpace(value))
                throw new ToolHostException(400, "bad_request", name + " is required.");
            return value.Trim();
        }

        /// <summary>
        /// A JSON string is returned as its text. Any other node comes back as its JSON text, so 5
        /// gives "5" and {"a":1} gives "{\"a\":1}". A JSON null or a missing key gives null.
        /// </summary>
        private static string GetString(JsonObject body, string name)
        {
            JsonNode node = body?[name];
            if (node == null)
                return null;
            JsonValue value = node as JsonValue;
            string text;
            return value != null && value.TryGetValue(out text) ? text : node.ToJsonString();
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string parsed with invariant culture, so 2.5 and
        /// "2.5" both give 2.5. Missing gives null, while true or "abc" fail with 400.
        /// </summary>
        private static double? GetDouble(JsonObject body, string name)
        {
            JsonValue value = body?[name] as JsonValue;
            double number;
            string text;
            if (value == null)
                return null;
            if (value.TryGetValue(out number))
                return number;
            if (value.TryGetValue(out text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number;
            throw new ToolHostException(400, "bad_request", name + " must be a number.");
        }

        /// <summary>
        /// Only JSON true or false are accepted. The string "true" fails with 400, and a missing
        /// key gives null.
        /// </summary>
        private static bool? GetBool(JsonObject body, string name)
        {
            JsonValue value = body?[name] as JsonValue;
            bool flag;
            if (value == null)
                return null;
            if (value.TryGetValue(out flag))
                return flag;
            throw new ToolHostException(400, "bad_request", name + " must be true or false.");
        }

        /// <summary>
        /// Nulls and blank entries are dropped, non-strings become their JSON text, and strings are
        /// trimmed. ["a", " b ", null, "", 3] gives ["a", "b", "3"]. A missing or non-array value
        /// gives an empty list.
        /// </summary>
        private static List<string> GetStringArray(JsonObject body, string name)
        {
            JsonArray array = body?[name] as JsonArray;
            if (array == null)
                return new List<string>();
            return array
                .Where(item => item != null)
                .Select(item => item is JsonValue && item.AsValue().TryGetValue(out string text) ? text : item.ToJsonString())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .ToList();
        }

        /// <summary>
        /// Carries the HTTP status and machine-readable code that HandleRequest copies into the
        /// reply. Failures of any other type are mapped by MapException instead.
        /// </summary>
        private sealed class ToolHostException : Exception
        {
            public ToolHostException(int statusCode, string code, string message)
                : base(message)
            {
                StatusCode = statusCode;
                Code = code;
            }

            public int StatusCode { get; }
            public string Code { get; }
        }
    }
}
