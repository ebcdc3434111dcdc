namespace IxriNex.Common
{
    /// <summary>
    /// Log levels in the order Logger compares them: Error always passes, the others pass when they
    /// are at or below the configured level. The configurable range is 1 (Warning) to 6 (Plaid).
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Verbose,
        Trace,
        Ludicrous,
        Plaid
    }
}
