// Stand-in for the outside OCR worker (easy.exe) that the CysaFen add-in starts and calls over its
// named pipes (OcrWorker.CallPipeAsync). It serves the methods the add-in calls and hands the work
// to Debian's tesseract-ocr and poppler-utils (see Ocr.cs).
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CysaFen.OcrWorkerStandIn
{
    internal static class Program
    {
        /// <summary>
        /// The role and the pipe come from the environment the add-in sets: CYSAFEN_WORKER_ROLE
        /// ("document-init" or unset) and CYSAFEN_PIPE_NAME ("\\.\pipe\EasyOcrWorker" or
        /// "\\.\pipe\DocumentInitWorker"). Each connection carries one call.
        /// </summary>
        private static void Main()
        {
            string role = Environment.GetEnvironmentVariable("CYSAFEN_WORKER_ROLE");
            string fallback = string.Equals(role, "document-init", StringComparison.OrdinalIgnoreCase)
                ? "DocumentInitWorker"
                : "EasyOcrWorker";
            // The add-in passes the full Windows path; the pipe itself is named without its prefix.
            const string prefix = @"\\.\pipe\";
            string pipeName = (Environment.GetEnvironmentVariable("CYSAFEN_PIPE_NAME") ?? string.Empty).Trim();
            if (pipeName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                pipeName = pipeName.Substring(prefix.Length);
            }

            pipeName = pipeName.Length == 0 ? fallback : pipeName;
            var handlers = new Handlers();
            EndWithParent();

            while (true)
            {
                // The next server instance is made before the connected one is served, so the pipe
                // never goes away between calls and slow calls (page polls) run side by side.
                var server = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                server.WaitForConnection();
                Task.Run(() => Serve(server, handlers));
            }
        }

        /// <summary>
        /// The add-in kills its workers when it shuts down; when its process ends without doing so
        /// (killed, crashed), the worker, which Linux hands to another parent, ends as well.
        /// </summary>
        private static void EndWithParent()
        {
            int parent = ParentProcessId();
            if (parent <= 1)
            {
                return;
            }

            new Thread(() =>
            {
                while (ParentProcessId() == parent)
                {
                    Thread.Sleep(2000);
                }

                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        }

        private static int ParentProcessId()
        {
            try
            {
                // /proc/self/stat: "pid (name) state ppid ...".
                string stat = File.ReadAllText("/proc/self/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads one UTF-8 JSON line {id, method, params} and answers one line
        /// {id, ok: true, result} or {id, ok: false, error}.
        /// </summary>
        private static void Serve(NamedPipeServerStream server, Handlers handlers)
        {
            using (server)
            {
                try
                {
                    var utf8NoBom = new UTF8Encoding(false);
                    var reader = new StreamReader(server, utf8NoBom, false, 4096, true);
                    var writer = new StreamWriter(server, utf8NoBom, 4096, true) { NewLine = "\n", AutoFlush = true };
                    string line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        return;
                    }

                    var reply = new JsonObject();
                    try
                    {
                        var request = JsonNode.Parse(line) as JsonObject;
                        if (request == null)
                        {
                            throw new InvalidDataException("The request is not a JSON object.");
                        }

                        reply["id"] = request["id"]?.ToString();
                        string method = request["method"]?.ToString();
                        JsonNode result = handlers.Call(method, request["params"] as JsonObject ?? new JsonObject());
                        reply["ok"] = true;
                        reply["result"] = result;
                    }
                    catch (Exception ex)
                    {
                        Exception inner = ex is AggregateException agg ? agg.GetBaseException() : ex;
                        reply["ok"] = false;
                        reply["error"] = inner.Message;
                    }

                    writer.WriteLine(reply.ToJsonString());
                }
                catch (IOException)
                {
                    // The caller went away before the answer was written.
                }
            }
        }
    }
}
