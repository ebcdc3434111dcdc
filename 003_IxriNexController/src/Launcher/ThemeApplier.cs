using IxriNex.Common;

namespace Launcher;

/// <summary>
/// The controller's colours, light or dark per Settings.DarkMode.
/// </summary>
internal static class ThemeApplier
{
    public static Color Background       => Settings.DarkMode ? Color.FromArgb(32, 32, 32) : SystemColors.Control;
    public static Color Surface          => Settings.DarkMode ? Color.FromArgb(48, 48, 48) : SystemColors.Window;
    public static Color TextPrimary      => Settings.DarkMode ? Color.Gainsboro : SystemColors.ControlText;
    public static Color TextSecondary    => Settings.DarkMode ? Color.DarkGray : SystemColors.GrayText;
    public static Color CloseButtonHover => Color.Firebrick;

    /// <summary>
    /// Colours the control and its children; a fore colour a control set itself (an error label's
    /// red) is kept.
    /// </summary>
    public static void Apply(Control control)
    {
        control.BackColor = control is TextBoxBase or ListBox ? Surface : Background;
        if (control.ForeColor.IsSystemColor)
            control.ForeColor = TextPrimary;
        foreach (Control child in control.Controls)
            Apply(child);
    }

    public static void Apply(Form form) => Apply((Control)form);
}
