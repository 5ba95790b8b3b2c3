// Stand-in for the OpenAI Responses API (POST /v1/responses). A language model can't be had here,
// so this loopback server answers the request shapes OpenAiResponsesClient sends with plain
// computed steps (see Conversation.cs): it calls the read tools the request offers, then records or
// proposes the value that follows each asked-for label in the text those tools returned.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ResponsesApi
{
    /// <summary>Loopback HTTP server on 127.0.0.1; tests start it in-process, the exe runs it standalone.</summary>
    public sealed class ResponsesApiStandIn : IDisposable
    {
        private readonly ConcurrentDictionary<string, Conversation> _responses = new ConcurrentDictionary<string, Conversation>(StringComparer.Ordinal);
        private HttpListener _listener;
        private long _sequence;

        /// <param name="port">0 picks a free port on Start.</param>
        public ResponsesApiStandIn(int port = 0)
        {
            Port = port;
        }

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/";
        /// <summary>The value for OPENAI_RESPONSES_URL / OpenAI.ResponsesUrl.</summary>
        public string ResponsesUrl => BaseUrl + "v1/responses";

        public ResponsesApiStandIn Start()
        {
            if (_listener != null)
            {
                return this;
            }

            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(ServeAsync);
            return this;
        }

        public void Dispose()
        {
            HttpListener listener = Interlocked.Exchange(ref _listener, null);
            if (listener != null)
            {
                listener.Close();
            }
        }

        private async Task ServeAsync()
        {
            HttpListener listener = _listener;
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || !listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            JsonObject body;
            try
            {
                body = Answer(context.Request, ref status);
            }
            catch (Exception ex)
            {
                status = 500;
                body = Error(ex.Message, "server_error");
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString(Conversation.JsonText));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away; nothing to answer.
            }
        }

        private JsonObject Answer(HttpListenerRequest request, ref int status)
        {
            // Any path ending in /responses is served here, whereas the real API exposes this
            // endpoint only at /v1/responses.
            if (!request.Url.AbsolutePath.TrimEnd('/').EndsWith("/responses", StringComparison.Ordinal))
            {
                status = 404;
                return Error("Unknown path " + request.Url.AbsolutePath + "; use POST /v1/responses.", "invalid_request_error");
            }

            if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                status = 405;
                return Error("Only POST is supported on " + request.Url.AbsolutePath + ".", "invalid_request_error");
            }

            string authorization = request.Headers["Authorization"] ?? string.Empty;
            // Any non-empty Bearer token is accepted, unlike the real API, which also checks that
            // the key is valid and answers 401 for one it does not recognise.
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Substring(7).Trim().Length == 0)
            {
                status = 401;
                return Error("No API key was sent. Send it as an Authorization: Bearer header.", "invalid_request_error");
            }

            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }

            JsonObject payload = null;
            try
            {
                payload = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
            }

            status = 400;
            if (payload == null)
            {
                return Error("The request body is not a JSON object.", "invalid_request_error");
            }

            string previousId = Conversation.Str(payload["previous_response_id"]);
            Conversation conversation;
            if (!string.IsNullOrEmpty(previousId))
            {
                Conversation previous;
                if (!_responses.TryGetValue(previousId, out previous))
                {
                    return Error("Previous response with id '" + previousId + "' not found.", "invalid_request_error");
                }

                conversation = previous.Copy();
            }
            else
            {
                conversation = new Conversation(Conversation.Str(payload["instructions"]));
            }

            string problem = conversation.TakeRequest(payload["input"], payload["tools"] as JsonArray, () => "call_" + Interlocked.Increment(ref _sequence).ToString(CultureInfo.InvariantCulture));
            if (problem != null)
            {
                return Error(problem, "invalid_request_error");
            }

            JsonArray output = conversation.NextOutput();
            string id = "resp_" + Guid.NewGuid().ToString("N");
            _responses[id] = conversation;
            status = 200;
            // The requested model name is echoed back without any check, and the status is always
            // completed. The real API rejects unknown models and can also report other states,
            // such as failed or incomplete.
            var response = new JsonObject
            {
                ["id"] = id,
                ["object"] = "response",
                ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["status"] = "completed",
                ["model"] = Conversation.Str(payload["model"]),
                ["previous_response_id"] = string.IsNullOrEmpty(previousId) ? null : previousId,
                ["output"] = output
            };
            if (conversation.FinalText != null)
            {
                response["output_text"] = conversation.FinalText;
            }

            return response;
        }

        /// <summary>
        /// Errors here carry only message and type, whereas the real API's error object also has
        /// param and code fields.
        /// </summary>
        private static JsonObject Error(string message, string type)
        {
            return new JsonObject
            {
                ["error"] = new JsonObject { ["message"] = message, ["type"] = type }
            };
        }
    }

    internal static class Program
    {
        /// <summary>mono ResponsesApi.exe [port]: serves until stopped.</summary>
        public static int Main(string[] args)
        {
            int port = 0;
            if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: ResponsesApi.exe [port]");
                return 2;
            }

            using (var server = new ResponsesApiStandIn(port).Start())
            {
                Console.WriteLine("Responses API stand-in listening on " + server.ResponsesUrl);
                Console.WriteLine("Set OPENAI_RESPONSES_URL=" + server.ResponsesUrl + " and any non-empty OPENAI_API_KEY.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }

            return 0;
        }
    }
}
