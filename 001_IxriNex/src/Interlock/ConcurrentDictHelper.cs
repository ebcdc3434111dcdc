/*
 * Reverse lookup that scans a concurrent string dictionary for a value matching case-insensitively
 * and returns its key, or null when the value is null or unmatched.
 */
using System.Collections.Concurrent;

namespace IxriNex.Interlock;

public static class ConcurrentDictHelper
{
    public static string? FindKeyByValue(ConcurrentDictionary<string, string> dictionary, string valueToFind)
    {
        if (valueToFind == null)
        {
            return null;
        }

        // Enumeration order is unspecified, so when several entries share the value, whichever
        // matching key is reached first is returned.
        foreach (var kvp in dictionary)
        {
            if (string.Equals(kvp.Value, valueToFind, StringComparison.OrdinalIgnoreCase))
            {
                return kvp.Key;
            }
        }

        return null;
    }
}
