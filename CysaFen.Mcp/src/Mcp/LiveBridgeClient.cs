// The token from the host's connection file travels as the HTTP header "Authorization: Bearer <token>".
// Request bodies are UTF-8 JSON (application/json) written with JsonDefaults.Options; GET requests carry none.
// A success status returns the response's JSON as it is (an empty body reads as {}); any other status fails the call with its "error" or "message" text and its "code" where it has one.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CysaFen.Core;

namespace CysaFen.Mcp;

/// <summary>
/// Calls the tool host of a running CysaFen Excel add-in found by LiveConnectionDiscovery. It never
/// starts Excel: without a reachable host the call ends in live_host_unavailable.
/// </summary>
public sealed class LiveBridgeClient
{
    private static readonly HttpClient Http = new();
    private readonly LiveConnectionDiscovery _discovery;

    public LiveBridgeClient(LiveConnectionDiscovery discovery)
    {
        _discovery = discovery;
    }

    public Task<JsonElement> CallAsync(WorkbookTarget target, HttpMethod method, string path, object? body = null)
        => CallAsync(_discovery.Select(target.ExcelInstanceId), method, path, body);

    public async Task<JsonElement> CallAsync(LiveConnection connection, HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(new Uri(connection.BaseUrl), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.Token);
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonDefaults.Options);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // A host that has gone away between discovery and the call counts as unavailable.
            throw new LiveHostUnavailableException($"CysaFen Excel instance '{connection.InstanceId}' is stale or unavailable.");
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = $"CysaFen Excel host answered {(int)response.StatusCode}: {ErrorText(text, "error", "message") ?? response.ReasonPhrase}";
                // The host's own code, such as workbook_not_found, goes on to the client.
                throw ErrorText(text, "code") is { } code ? new LiveHostException(code, message) : new InvalidOperationException(message);
            }
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            return document.RootElement.Clone();
        }
    }

    private static string? ErrorText(string text, params string[] names)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            foreach (var name in names)
            {
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
            }
        }
        catch (JsonException) { }
        return null;
    }
}

/// <summary>An error reply of the tool host that carries its own code.</summary>
public sealed class LiveHostException : InvalidOperationException
{
    public LiveHostException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}
