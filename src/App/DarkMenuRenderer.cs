/*
 * Dark-theme painting for ToolStrip menus. The renderer hands a DarkColorTable to the professional
 * renderer base, which takes its colors for menu strips, drop-downs, borders, separators, image
 * margins, button highlights and check marks from the overrides. Each gradient's begin, middle and
 * end stops share one color, so those areas paint flat.
 */
using System.Drawing;
using System.Windows.Forms;
using AutoIngest.Engine;

namespace AutoIngest.App;

public class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    public DarkMenuRenderer() : base(new DarkColorTable()) { }
}

public class DarkColorTable : ProfessionalColorTable
{
    public override Color MenuStripGradientBegin => Theme.BG2;
    public override Color MenuStripGradientEnd => Theme.BG2;
    public override Color MenuItemSelected => Theme.ACCENT;
    public override Color MenuItemBorder => Theme.BORDER;
    public override Color MenuBorder => Theme.BORDER;
    public override Color SeparatorDark => Theme.BORDER;
    public override Color SeparatorLight => Theme.BORDER;
    public override Color ImageMarginGradientBegin => Theme.BG2;
    public override Color ImageMarginGradientMiddle => Theme.BG2;
    public override Color ImageMarginGradientEnd => Theme.BG2;
    /// <summary>
    /// The drop-down background is a literal gray, 35, which sits between Theme.BG (30) and
    /// Theme.BG2 (42), rather than a Theme field.
    /// </summary>
    public override Color ToolStripDropDownBackground => Color.FromArgb(35, 35, 35);
    public override Color ButtonSelectedHighlight => Theme.ACCENT;
    public override Color ButtonSelectedBorder => Theme.ACCENT;
    public override Color CheckBackground => Theme.BG2;
    public override Color CheckSelectedBackground => Theme.ACCENT;
}
