/*
 * Runs the real MCP server inside a generic host over in-memory pipes and drives it with an MCP
 * client. Program.ConfigureServer wires the server and licence client, the test's own stream
 * transport replaces any real channel, and the client then checks the tool list, a health call and
 * a licence refusal.
 */
using System.IO.Pipelines;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using CysaFen.Licensing;

namespace CysaFen.Mcp.Tests;

/// <summary>The server as Program joins it.</summary>
public sealed class ServerTests
{
    [Fact]
    public async Task Server_AnswersHealthAndRefusesProtectedToolsWithoutALicence()
    {
        // Two pipes, one per direction: the server reads toServer and writes toClient, and the
        // client holds the opposite ends.
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<HeadlessWorkbookStore>();
        Program.ConfigureServer(builder.Services, McpLicenseClient.Default).WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        using var host = builder.Build();
        await host.StartAsync();
        await using var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));

        // Every name in the catalogue must be advertised.
        Assert.Equal(McpToolCatalog.Names.Count, (await client.ListToolsAsync()).Count);
        var health = await client.CallToolAsync("cysafen_health", new Dictionary<string, object?>());
        Assert.NotEqual(true, health.IsError);
        // The path need not exist; getting mcp_license_required here shows the licence check
        // answers before the file is used.
        var refused = await client.CallToolAsync("cysafen_list_tasks", new Dictionary<string, object?> { ["target"] = new { kind = "headless", path = "/tmp/none.xlsx" } });
        Assert.True(refused.IsError);
        // A refusal is reported as JSON text in the first content block, carrying a code property.
        using var error = JsonDocument.Parse(((TextContentBlock)refused.Content[0]).Text);
        Assert.Equal("mcp_license_required", error.RootElement.GetProperty("code").GetString());

        await host.StopAsync();
    }
}
