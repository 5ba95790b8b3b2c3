using System.Diagnostics;
using System.IO.Pipelines;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using CysaFen.Licensing;

namespace CysaFen.Mcp.Tests;

/// <summary>The server as Program joins it, and the --connect-chatgpt start.</summary>
public sealed class ServerTests
{
    [Fact]
    public async Task Server_AnswersHealthAndRefusesProtectedToolsWithoutALicence()
    {
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<HeadlessWorkbookStore>();
        Program.ConfigureServer(builder.Services, McpLicenseClient.Default).WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        using var host = builder.Build();
        await host.StartAsync();
        await using var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));

        Assert.Equal(McpToolCatalog.Names.Count, (await client.ListToolsAsync()).Count);
        var health = await client.CallToolAsync("cysafen_health", new Dictionary<string, object?>());
        Assert.NotEqual(true, health.IsError);
        var refused = await client.CallToolAsync("cysafen_list_tasks", new Dictionary<string, object?> { ["target"] = new { kind = "headless", path = "/tmp/none.xlsx" } });
        Assert.True(refused.IsError);
        using var error = JsonDocument.Parse(((TextContentBlock)refused.Content[0]).Text);
        Assert.Equal("mcp_license_required", error.RootElement.GetProperty("code").GetString());

        await host.StopAsync();
    }

    [Fact]
    public async Task ConnectChatGpt_WritesTheEntryOnceAndThenReportsNoChange()
    {
        var home = Directory.CreateTempSubdirectory("cysafen-codex-").FullName;
        try
        {
            Assert.Equal("""{"ok":true,"changed":true}""", await RunSetup(home));
            Assert.Contains("[mcp_servers.cysafen]", await File.ReadAllTextAsync(Path.Combine(home, "config.toml")));
            Assert.Equal("""{"ok":true,"changed":false}""", await RunSetup(home));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    private static async Task<string> RunSetup(string home)
    {
        // The apphost beside the tests is the server's own executable, which the setup probes.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "CysaFen.Mcp.exe" : "CysaFen.Mcp"), "--connect-chatgpt")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        start.Environment["CODEX_HOME"] = home;
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output.Trim();
    }
}
