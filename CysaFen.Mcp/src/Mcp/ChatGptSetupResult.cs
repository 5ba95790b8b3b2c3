namespace CysaFen.Mcp;

/// <summary>
/// Outcome of writing the ChatGPT connection settings: whether the file changed, and where the
/// previous file was kept when one existed.
/// </summary>
internal sealed record ChatGptSetupResult(bool Changed, string? BackupPath);
