namespace ExcelAddIn1
{
    /// <summary>
    /// Records problems that the caller recovers from. Entries go to the diagnostic log with the
    /// source and a severity, and like that log it never throws.
    /// </summary>
    internal static class ErrorLogger
    {
        public static void LogWarning(string source, string message)
        {
            CysaFenDebugLog.Log(string.IsNullOrWhiteSpace(source) ? "Warning" : source.Trim(), "WARNING: " + message);
        }
    }
}
