/*
 * Stands in for the add-in's tool host with an HttpListener on a free loopback port and a
 * connection file named for this process. Handlers given a live target with this process id then
 * send their requests to the listener. The first test answers each request with an empty 200 and
 * compares the path and JSON body the handler sent. The second runs the MCP server from Program
 * over in-memory pipes with a real client and removes the first call-tool filter. It then checks
 * that a handler's exception and a host's 404 error both reach the client as error results
 * carrying their code.
 */
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CysaFen.Licensing;

namespace CysaFen.Mcp.Tests;

/// <summary>Runs alone: its connection file makes a live host visible to every handler in this process.</summary>
[CollectionDefinition("LiveHostFile", DisableParallelization = true)]
public sealed class LiveHostFileCollection { }

[Collection("LiveHostFile")]
public sealed class LiveRunArgumentTests
{
    [Fact]
    public async Task PassResumeAndCommit_SendTheirArgumentsToTheHostUnderTheNamesItReads()
    {
        // The connection file is deleted in finally, so no other test in this process keeps seeing
        // a live host.
        using var http = StartHost(out var file);
        try
        {
            var target = new WorkbookTargetInput { Kind = "live", ExcelInstanceId = Environment.ProcessId.ToString(), WorkbookId = "Book1" };
            // The handler's request is already under way when Body starts. Body answers one
            // request and closes the response so the handler can finish, then awaits the call so
            // its exceptions surface, and returns "path body".
            async Task<string> Body(Task<object> call)
            {
                var context = await http.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = 200;
                context.Response.Close();
                await call;
                return context.Request.Url!.AbsolutePath + " " + body;
            }

            // Arguments go out in snake_case in this order, with work_id, taken from WorkbookId,
            // appended last.
            Assert.Equal("""/v1/agent-runs/r1/pass {"task_id":"t1","allow_extension":true,"work_id":"Book1"}""",
                await Body(McpToolHandlers.AdvanceResearchPass(target, "r1", "t1", allow_extension: true)));
            Assert.Equal("""/v1/agent-runs/r1/resume {"client_name":"Codex","model_label":"m","work_id":"Book1"}""",
                await Body(McpToolHandlers.ResumeAgentRun(target, "r1", "Codex", "m")));
            Assert.Equal("""/v1/agent-runs/r1/commit {"summary":"done","work_id":"Book1"}""",
                await Body(McpToolHandlers.CommitAgentRun(target, "r1", "done")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task Server_HandsAHandlersErrorAndTheLiveHostsErrorToTheClientWithTheirCode()
    {
        using var http = StartHost(out var file);
        // Two one-way pipes: toServer carries client-to-server bytes, toClient the replies.
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        Program.ConfigureServer(builder.Services, McpLicenseClient.Default).WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        // The test begins behind the licence check: the filters after it run as Program joins them.
        builder.Services.PostConfigure<McpServerOptions>(options => options.Filters.Request.CallToolFilters.RemoveAt(0));
        using var host = builder.Build();
        await host.StartAsync();
        try
        {
            await using var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
            async Task<(string? Code, string? Message)> Error(object target)
            {
                var result = await client.CallToolAsync("cysafen_list_tasks", new Dictionary<string, object?> { ["target"] = target });
                Assert.True(result.IsError);
                // An error result carries its details as JSON text in the first content block,
                // with code and message fields.
                using var error = JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text);
                return (error.RootElement.GetProperty("code").GetString(), error.RootElement.GetProperty("message").GetString());
            }

            // A handler's own exception reaches the client as "tool_error" with its message
            // unchanged.
            Assert.Equal(("tool_error", "The workbook does not exist."), await Error(new { kind = "headless", path = Path.Combine(Path.GetTempPath(), "none.xlsx") }));
            Assert.Equal("live_host_unavailable", (await Error(new { kind = "live", excel_instance_id = "999999", workbook_id = "Book1" })).Code);
            // Not awaited yet: the listener must first receive the request and send the 404 back.
            var call = Error(new { kind = "live", excel_instance_id = Environment.ProcessId.ToString(), workbook_id = "Missing" });
            var context = await http.GetContextAsync();
            context.Response.StatusCode = 404;
            await context.Response.OutputStream.WriteAsync("""{"error":"No open workbook matches 'Missing'.","code":"workbook_not_found"}"""u8.ToArray());
            context.Response.Close();
            // The host's code is passed through as given, and its error text appears within the
            // message.
            var (code, message) = await call;
            Assert.Equal("workbook_not_found", code);
            Assert.Contains("No open workbook matches 'Missing'.", message);
        }
        finally
        {
            File.Delete(file);
            await host.StopAsync();
        }
    }

    /// <summary>A tool host on a free loopback port, visible to the handlers through this process's connection file.</summary>
    private static HttpListener StartHost(out string file)
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        file = Path.Combine(Path.GetTempPath(), $"cysafen-tool-host-{Environment.ProcessId}.json");
        // Same fields the handlers read from the add-in's file: pid, baseUrl and the bearer token
        // "tok".
        File.WriteAllText(file, JsonSerializer.Serialize(new { pid = Environment.ProcessId, baseUrl = $"http://127.0.0.1:{port}", token = "tok" }));
        return http;
    }
}
