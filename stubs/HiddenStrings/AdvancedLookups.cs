// Stand-in for the hidden-string lookup AdvancedLookups.s: returns the key itself as a visible
// placeholder, never the hidden text. Compiled into 001_IxriNex.
namespace IxriNex.Helpers;

public static class AdvancedLookups
{
    public static string s(string key) => key;
}
