using System.Runtime.CompilerServices;

namespace CysaFen.Mcp.Tests;

internal static class Isolation
{
    /// <summary>
    /// A running add-in announces its live host in the temp folder, which would turn the handlers'
    /// live-or-headless choices live; these tests keep a temp folder of their own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnTempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cysafen-mcp-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("TMPDIR", dir);
    }
}
