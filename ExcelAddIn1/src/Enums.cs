namespace ExcelAddIn1
{
    /// <summary>Which snip annotations an image export draws onto the pages.</summary>
    public enum ExportSnipFilter
    {
        None,
        All,
        RedactionsOnly,
        ErrorsOnly,
        TicksOnly
    }

    /// <summary>
    /// Where the Excel selection moves after a snip. Stored by name in settings.
    /// </summary>
    public enum SnipAutoMoveDirection
    {
        Off,
        None,
        Up,
        Left,
        Down,
        Right
    }

    /// <summary>What is moving the continuous page strip; the default is idle.</summary>
    public enum ContinuousScrollPhase
    {
        Idle,
        UserScrolling,
        ProgrammaticScroll,
        Rebasing,
        Animating
    }

    /// <summary>Work program task state. Stored by name; a new task starts Pending.</summary>
    public enum AuditTaskStatus
    {
        Pending,
        Running,
        ReadyForReview,
        NeedsAttention,
        Failed,
        SignedOff,
        Complete
    }

    public enum DocumentType
    {
        Image,
        Pdf
    }

    /// <summary>Whether multi-document regions repeat once per document or once per page.</summary>
    public enum RepeatMode
    {
        Document,
        Page
    }

    /// <summary>Outcome of connecting ChatGPT to the CysaFen MCP server.</summary>
    public enum ChatGptConnectionStatus
    {
        Connected,
        MissingServer,
        LicenseRequired,
        ConfigurationInvalid,
        SettingsUnavailable,
        Failed
    }

    public enum AuditTaskTypeMaturity
    {
        Verified,
        Preview
    }
}
