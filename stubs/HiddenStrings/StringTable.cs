// Stand-in for the controller's hidden strings Strings.StringTable: each GetStringNNN() returns its
// own name as a visible placeholder, never the hidden text. Compiled into 003_IxriNexController.
namespace Strings;

internal static class StringTable
{
    public static string GetString35() => nameof(GetString35);
    public static string GetString38() => nameof(GetString38);
    public static string GetString39() => nameof(GetString39);
    public static string GetString40() => nameof(GetString40);
    public static string GetString41() => nameof(GetString41);
    public static string GetString42() => nameof(GetString42);
    public static string GetString54() => nameof(GetString54);
    public static string GetString128() => nameof(GetString128);
    public static string GetString310() => nameof(GetString310);
    public static string GetString426() => nameof(GetString426);
    public static string GetString532() => nameof(GetString532);
    public static string GetString533() => nameof(GetString533);
    public static string GetString534() => nameof(GetString534);
    public static string GetString535() => nameof(GetString535);
    public static string GetString543() => nameof(GetString543);
    public static string GetString544() => nameof(GetString544);
    public static string GetString545() => nameof(GetString545);
    public static string GetString546() => nameof(GetString546);
    public static string GetString547() => nameof(GetString547);
    public static string GetString548() => nameof(GetString548);
    public static string GetString549() => nameof(GetString549);
    public static string GetString550() => nameof(GetString550);
    public static string GetString551() => nameof(GetString551);
    public static string GetString552() => nameof(GetString552);
    public static string GetString553() => nameof(GetString553);
    public static string GetString554() => nameof(GetString554);
    public static string GetString555() => nameof(GetString555);
    public static string GetString556() => nameof(GetString556);
    public static string GetString557() => nameof(GetString557);
    public static string GetString558() => nameof(GetString558);
    public static string GetString559() => nameof(GetString559);
    public static string GetString560() => nameof(GetString560);
    public static string GetString561() => nameof(GetString561);
    public static string GetString562() => nameof(GetString562);
    public static string GetString563() => nameof(GetString563);
    public static string GetString564() => nameof(GetString564);
    public static string GetString565() => nameof(GetString565);
    public static string GetString566() => nameof(GetString566);
    public static string GetString567() => nameof(GetString567);
    public static string GetString568() => nameof(GetString568);
    public static string GetString569() => nameof(GetString569);
    public static string GetString570() => nameof(GetString570);
    public static string GetString571() => nameof(GetString571);
    public static string GetString572() => nameof(GetString572);
    public static string GetString573() => nameof(GetString573);
    public static string GetString574() => nameof(GetString574);
    public static string GetString575() => nameof(GetString575);
    public static string GetString576() => nameof(GetString576);
    public static string GetString577() => nameof(GetString577);
    public static string GetString578() => nameof(GetString578);
    public static string GetString579() => nameof(GetString579);
    public static string GetString580() => nameof(GetString580);
    public static string GetString581() => nameof(GetString581);
    public static string GetString582() => nameof(GetString582);
    public static string GetString583() => nameof(GetString583);
    public static string GetString757() => nameof(GetString757);
}
