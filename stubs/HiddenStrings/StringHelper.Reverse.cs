// Stand-in for the hidden-name accessor StringHelper.Reverse: returns its argument unchanged, not
// reversed. Compiled into 001_IxriNex beside the real StringHelper members.
namespace IxriNex.Helpers;

public static partial class StringHelper
{
    public static string Reverse(string text) => text;
}
