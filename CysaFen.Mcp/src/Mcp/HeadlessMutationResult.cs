namespace CysaFen.Mcp;

/// <summary>
/// Outcome of one headless change. When the workbook could not be replaced, Saved is false and
/// the changed workbook is kept at RecoveryCopyPath.
/// </summary>
public sealed class HeadlessMutationResult
{
    public string? WorkbookPath { get; init; }
    public string? RecoveryCopyPath { get; init; }
    public bool Saved { get; init; }
}
