namespace IxriNex.Common.Utilities
{
    /// <summary>
    /// The service name; EventLogger.Source must equal it.
    /// </summary>
    public static class AppId
    {
        public static string Get() => EventLogger.Source;
    }
}
