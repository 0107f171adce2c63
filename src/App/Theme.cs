/*
 * A fixed palette of dark-theme colors shared by the menu renderer and the settings window. The
 * fields are static readonly, so they are created once, when the class is first used, and cannot
 * be reassigned.
 */
using System.Drawing;

namespace AutoIngest.App;

public static class Theme
{
    public static readonly Color BG = Color.FromArgb(30, 30, 30);
    public static readonly Color BG2 = Color.FromArgb(42, 42, 42);
    public static readonly Color BG_DARK = Color.FromArgb(20, 20, 20);
    public static readonly Color TEXT = Color.FromArgb(224, 224, 224);
    public static readonly Color TEXT_DIM = Color.FromArgb(153, 153, 153);
    public static readonly Color ACCENT = Color.FromArgb(88, 166, 255);
    public static readonly Color GREEN = Color.FromArgb(63, 185, 80);
    /// <summary>
    /// The settings window uses this color to flag access tracking as off.
    /// </summary>
    public static readonly Color RED = Color.FromArgb(248, 81, 73);
    public static readonly Color BORDER = Color.FromArgb(68, 68, 68);
}
