/*
 * Starts the process either as a one-shot setup, when the only argument is --connect-chatgpt, or
 * as an MCP server on stdio whose tools come from the handler assembly. ConfigureServer wraps tool
 * calls in two filters. One demands license access for every tool except cysafen_health and
 * cysafen_capabilities. The other turns a handler's exception into an error result. Both report
 * failures through ErrorResult as a JSON object with code and message. ReceiptLogger appends
 * sanitized JSON receipts to receipts.jsonl in one directory and rotates it by size into numbered
 * files.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CysaFen.Licensing;

namespace CysaFen.Mcp;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Only an exact single argument selects setup; any other arguments, including
        // --connect-chatgpt with extras, go to the host builder.
        if (args.Length == 1 && args[0] == "--connect-chatgpt")
        {
            return await ChatGptConnectionSetup.RunAsync().ConfigureAwait(false);
        }

        var builder = Host.CreateApplicationBuilder(args);
        // With stdio transport the protocol travels on stdout, so removing the default providers
        // keeps console log lines out of that stream.
        builder.Logging.ClearProviders();
        // A singleton gives every tool call the same HeadlessWorkbookStore instance for the life
        // of the process.
        builder.Services.AddSingleton<HeadlessWorkbookStore>();
        ConfigureServer(builder.Services, McpLicenseClient.Default).WithStdioServerTransport();

        await builder.Build().RunAsync().ConfigureAwait(false);
        // Reached only after the host stops; the setup path returns its own exit code instead.
        return 0;
    }

    /// <summary>
    /// The license client is a parameter rather than read inside, so the caller decides which
    /// client gates the protected tools.
    /// </summary>
    internal static IMcpServerBuilder ConfigureServer(
        IServiceCollection services,
        McpLicenseClient licensing)
    {
        return services.AddMcpServer(options =>
            {
                options.ServerInfo = new Implementation
                {
                    Name = "cysafen",
                    Version = "4.2.0",
                    Description = "CysaFen provider-owned evidence and workbook-state MCP server."
                };
                options.ServerInstructions = McpInstructions.Text;
            })
            .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, cancellationToken) =>
            {
                try
                {
                    var toolName = context.Params?.Name;
                    // A missing Params gives a null name, which matches neither exempt name, so
                    // such a call still requires a license.
                    if (toolName is not ("cysafen_health" or "cysafen_capabilities"))
                    {
                        await licensing.RequireAccessAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (McpLicenseException error)
                {
                    // Returning here skips next, so the tool handler never runs when the license
                    // check fails.
                    return ErrorResult(error.Code, error.Message);
                }

                return await next(context, cancellationToken).ConfigureAwait(false);
            }).AddCallToolFilter(next => async (context, cancellationToken) =>
            {
                // Behind the licence, a handler's own error reaches the client in the same shape,
                // with the exception's code where it has one; the SDK would pass on only its name.
                try
                {
                    return await next(context, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not (OperationCanceledException or McpProtocolException))
                {
                    // Only the live-host exception types carry their own code. Any other
                    // exception, such as an IOException, yields
                    // {"code":"tool_error","message":...} with its message.
                    return ErrorResult(error switch
                    {
                        LiveHostUnavailableException unavailable => unavailable.Code,
                        LiveHostException host => host.Code,
                        _ => "tool_error"
                    }, error.Message);
                }
            }))
            .WithToolsFromAssembly(typeof(McpToolHandlers).Assembly);
    }

    /// <summary>
    /// The anonymous object serializes with its declared names, so the text block holds
    /// {"code":...,"message":...} and IsError marks the result as failed.
    /// </summary>
    private static CallToolResult ErrorResult(string code, string message) => new()
    {
        IsError = true,
        Content =
        [
            new TextContentBlock
            {
                Text = JsonSerializer.Serialize(new { code, message })
            }
        ]
    };
}

public sealed class ReceiptLogger
{
    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly int _retention;
    private readonly object _gate = new();

    public ReceiptLogger(
        string? directory = null,
        long maxBytes = 10 * 1024 * 1024,
        int retention = 5)
    {
        // A null, empty or whitespace directory falls back to a CysaFen folder under local
        // application data.
        _directory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CysaFen")
            : directory;
        // Both limits are clamped to at least 1. With maxBytes 1, any existing file triggers a
        // rotation before the next append.
        _maxBytes = Math.Max(1, maxBytes);
        _retention = Math.Max(1, retention);
        Directory.CreateDirectory(_directory);
    }

    public void Append(object receipt)
    {
        // A null receipt is ignored and nothing is written.
        if (receipt is null) return;
        var node = JsonSerializer.SerializeToNode(receipt, JsonDefaults.Options);
        var clean = Sanitize(node);
        // If sanitizing yields null, an empty object is written so each receipt still adds one
        // line.
        var json = clean?.ToJsonString(JsonDefaults.Options) ?? "{}";
        // The lock orders size checks, rotation and appends within this instance only.
        lock (_gate)
        {
            var current = Path.Combine(_directory, "receipts.jsonl");
            // The size counted is the current length, the new line's UTF-8 bytes, and one for the
            // line end. With max 100, a 60-byte file and a 40-byte line give 101, so it rotates. A
            // line longer than the limit is still written, into the fresh file.
            if (File.Exists(current) && new FileInfo(current).Length + Encoding.UTF8.GetByteCount(json) + 1 > _maxBytes)
            {
                Rotate(current);
            }
            File.AppendAllText(current, json + Environment.NewLine, Encoding.UTF8);
        }
    }

    /// <summary>
    /// Shifts each numbered file up by one from the highest down, so nothing is overwritten before
    /// it moves. With retention 3, file 2 becomes 3 and file 1 becomes 2, then the current file
    /// becomes 1. With retention 1 the loop is skipped.
    /// </summary>
    private void Rotate(string current)
    {
        for (var i = _retention - 1; i >= 1; i--)
        {
            var from = Path.Combine(_directory, $"receipts.{i}.jsonl");
            var to = Path.Combine(_directory, $"receipts.{i + 1}.jsonl");
            if (File.Exists(to)) File.Delete(to);
            if (File.Exists(from)) File.Move(from, to);
        }
        var first = Path.Combine(_directory, "receipts.1.jsonl");
        if (File.Exists(first)) File.Delete(first);
        File.Move(current, first);
        // Files numbered above the retention count are deleted. A name whose last dotted part is
        // not a number is kept.
        foreach (var extra in Directory.GetFiles(_directory, "receipts.*.jsonl")
                     .Where(path =>
                     {
                         var suffix = Path.GetFileNameWithoutExtension(path).Split('.').Last();
                         return int.TryParse(suffix, out var index) && index > _retention;
                     }))
        {
            File.Delete(extra);
        }
    }

    /// <summary>
    /// Builds a new tree instead of editing the original. Array items carry no property name, so
    /// only object properties are tested.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? Sanitize(
        System.Text.Json.Nodes.JsonNode? node,
        string? propertyName = null)
    {
        if (node is null) return null;
        // Dropping at the property means a sensitive name removes its whole subtree.
        if (propertyName is not null && IsSensitive(propertyName)) return null;

        if (node is System.Text.Json.Nodes.JsonObject obj)
        {
            var result = new System.Text.Json.Nodes.JsonObject();
            foreach (var pair in obj)
            {
                var clean = Sanitize(pair.Value, pair.Key);
                // A JSON null value also comes back null, so null properties and null array items
                // are left out.
                if (clean is not null) result[pair.Key] = clean;
            }
            return result;
        }
        if (node is System.Text.Json.Nodes.JsonArray array)
        {
            var result = new System.Text.Json.Nodes.JsonArray();
            foreach (var item in array)
            {
                var clean = Sanitize(item);
                if (clean is not null) result.Add(clean);
            }
            return result;
        }
        // Cloning is needed because a JsonNode can belong to only one parent, and the original
        // still belongs to the input tree.
        return node.DeepClone();
    }

    private static bool IsSensitive(string name)
    {
        // Underscores and hyphens are removed before lowercasing, so "cell_value" and
        // "Access-Token" become "cellvalue" and "accesstoken".
        var normalized = name.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
        // Matching is by substring, so names such as "context" or "formulaCount" are dropped too.
        return normalized.Contains("value", StringComparison.Ordinal)
            || normalized.Contains("formula", StringComparison.Ordinal)
            || normalized.Contains("text", StringComparison.Ordinal)
            || normalized.Contains("bytes", StringComparison.Ordinal)
            || normalized.Contains("token", StringComparison.Ordinal)
            || normalized.Contains("credential", StringComparison.Ordinal)
            || normalized.Contains("password", StringComparison.Ordinal)
            || normalized.Contains("secret", StringComparison.Ordinal);
    }
}
