/*
 * Lists three plugin check colors; Green is zero, so an unassigned value reads as Green.
 */
namespace IxriNexController
{
    public enum PluginCheckColor
    {
        Green,
        Red,
        Orange
    }

}
