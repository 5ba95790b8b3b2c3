using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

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
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var file = Path.Combine(Path.GetTempPath(), $"cysafen-tool-host-{Environment.ProcessId}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new { pid = Environment.ProcessId, baseUrl = $"http://127.0.0.1:{port}", token = "tok" }));
        try
        {
            var target = new WorkbookTargetInput { Kind = "live", ExcelInstanceId = Environment.ProcessId.ToString(), WorkbookId = "Book1" };
            async Task<string> Body(Task<object> call)
            {
                var context = await http.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = 200;
                context.Response.Close();
                await call;
                return context.Request.Url!.AbsolutePath + " " + body;
            }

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
}
