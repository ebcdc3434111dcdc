namespace IxriNex.Plugins.PiGpio;

internal static class Consts
{
    /// <summary>
    /// Ends each command line sent to the GPIO box.
    /// </summary>
    public const string NEWLINE = "\n";
}
