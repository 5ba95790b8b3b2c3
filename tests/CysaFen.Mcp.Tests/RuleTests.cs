/*
 * Covers three rules from CysaFen.Core: the receipt log drops sensitive keys and rotates by size,
 * workbook target input is checked and normalised, and the ChatGPT TOML settings are merged in
 * place. The receipt and settings tests each work in their own temporary folder and delete it at
 * the end.
 */
using CysaFen.Core;

namespace CysaFen.Mcp.Tests;

/// <summary>The rules the jobs rest on: receipts, targets, and the ChatGPT settings merge.</summary>
public sealed class RuleTests
{
    [Fact]
    public void Receipts_DropSensitiveFieldsAtAnyDepthAndRotateBySize()
    {
        var folder = Directory.CreateTempSubdirectory("cysafen-receipts-").FullName;
        // A 200-byte limit is small enough that each entry, with its 60-character padding, pushes
        // the log into rotation, and retention 2 caps how many rotated files stay.
        var logger = new ReceiptLogger(folder, maxBytes: 200, retention: 2);
        for (var i = 0; i < 6; i++)
        {
            logger.Append(new { tool = "t" + i, cell_value = "secret", nested = new { access_token = "x", items = new object[] { new { context = "c", page = 1 } } }, padding = new string('p', 60) });
        }

        // The last line is the sixth entry, t5: cell_value, access_token and the array item's
        // context are gone, while nested, items, page and padding keep their order.
        var line = File.ReadLines(Path.Combine(folder, "receipts.jsonl")).Last();
        Assert.Equal("""{"tool":"t5","nested":{"items":[{"page":1}]},"padding":"pppppppppppppppppppppppppppppppppppppppppppppppppppppppppppp"}""", line);
        // Only two rotated files remain after six appends, so older ones are dropped; the names
        // are sorted because directory listing order is not fixed.
        Assert.Equal(["receipts.1.jsonl", "receipts.2.jsonl", "receipts.jsonl"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Targets_AreParsedAndCheckedBeforeAnyWork()
    {
        // Kind matching ignores case, and an upper-case .XLSM extension is accepted.
        var headless = new WorkbookTargetInput { Kind = "HEADLESS", Path = "/data/Book.XLSM" }.ToCoreTarget();
        Assert.Equal(WorkbookTargetKind.Headless, headless.Kind);
        // The instance id comes back trimmed.
        var live = new WorkbookTargetInput { Kind = "live", ExcelInstanceId = " 42 ", WorkbookId = "w" }.ToCoreTarget();
        Assert.Equal("42", live.ExcelInstanceId);

        // Rejected in turn: an unknown kind, a relative path, a non-workbook extension, and a live
        // target with no WorkbookId.
        Assert.Throws<ArgumentException>(() => new WorkbookTargetInput { Kind = "file", Path = "/data/Book.xlsx" }.ToCoreTarget());
        Assert.Throws<ArgumentException>(() => new WorkbookTargetInput { Kind = "headless", Path = "Book.xlsx" }.ToCoreTarget());
        Assert.Throws<ArgumentException>(() => new WorkbookTargetInput { Kind = "headless", Path = "/data/Book.csv" }.ToCoreTarget());
        Assert.Throws<ArgumentException>(() => new WorkbookTargetInput { Kind = "live", ExcelInstanceId = "42" }.ToCoreTarget());
    }

    [Fact]
    public void ChatGptSettings_KeepOtherEntriesAndReplaceHttpKeysOfTheExistingConnection()
    {
        var folder = Directory.CreateTempSubdirectory("cysafen-toml-").FullName;
        var config = Path.Combine(folder, "config.toml");
        var executable = typeof(RuleTests).Assembly.Location;
        // The file has a top-level key, an unrelated server, and an existing CysaFen entry with a
        // url and a timeout.
        File.WriteAllText(config, "model = \"gpt\"\n\n[mcp_servers.other]\ncommand = \"x\"\n\n[mcp_servers.CysaFen]\nurl = \"http://localhost:1\"\ntool_timeout_sec = 30\n");

        var first = ChatGptConnectionSetup.Configure(config, executable);
        var text = File.ReadAllText(config);
        // Running again on the merged file must report no change.
        var second = ChatGptConnectionSetup.Configure(config, executable);

        Assert.True(first.Changed);
        Assert.True(File.Exists(first.BackupPath));
        Assert.False(second.Changed);
        Assert.Contains("model = \"gpt\"", text);
        Assert.Contains("[mcp_servers.other]", text);
        Assert.Contains("[mcp_servers.CysaFen]", text);
        Assert.Contains("tool_timeout_sec = 30", text);
        // The url key is removed, while tool_timeout_sec and the other entries survive.
        Assert.DoesNotContain("url", text);
        Assert.Throws<InvalidDataException>(() => ChatGptConnectionSetup.GetConfigurationPath("relative", "/home/u"));
        // Malformed TOML must raise InvalidDataException rather than be rewritten.
        File.WriteAllText(config, "[mcp_servers\n");
        Assert.Throws<InvalidDataException>(() => ChatGptConnectionSetup.Configure(config, executable));
        Directory.Delete(folder, recursive: true);
    }
}
