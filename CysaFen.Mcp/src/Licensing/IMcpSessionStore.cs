/*
 * Declares reading the stored license session and a conditional write that takes an expected
 * revision and reports success.
 */
namespace CysaFen.Licensing;

public interface IMcpSessionStore
{
    McpLicenseSession? Read();
    bool TryWrite(McpLicenseSession session, string expectedRevision);
}
