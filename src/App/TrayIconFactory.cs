using System.Drawing.Drawing2D;
using AutoIngest.Core;

namespace AutoIngest.App;

/// <summary>
/// Draws the tray icon: the seller's logo while branding puts it on photos, otherwise the plain
/// import arrow, marked with a green dot while branding is enabled.
/// </summary>
public static class TrayIconFactory
{
    private const int SIZE = 32;

    public static Bitmap Build(BrandingConfig branding, AppConfig config)
    {
        var bmp = new Bitmap(SIZE, SIZE);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (branding.Enabled && branding.LogoWatermarkEnabled && TryDrawLogo(g, branding.LogoPath))
            return bmp;

        using (var background = new SolidBrush(Theme.BG2)) g.FillEllipse(background, 1, 1, SIZE - 2, SIZE - 2);
        using (var arrow = new Pen(Theme.ACCENT, 4))
        {
            g.DrawLine(arrow, 16, 6, 16, 22);
            g.DrawLines(arrow, new[] { new Point(9, 15), new Point(16, 22), new Point(23, 15) });
        }
        if (branding.Enabled)
            using (var dot = new SolidBrush(Theme.GREEN)) g.FillEllipse(dot, 20, 20, 11, 11);
        return bmp;
    }

    /// <summary>
    /// Fits the logo into the icon, keeping its aspect ratio. False when it can't be loaded.
    /// </summary>
    private static bool TryDrawLogo(Graphics g, string path)
    {
        try
        {
            using var logo = Image.FromFile(path);
            var scale = Math.Min((float)SIZE / logo.Width, (float)SIZE / logo.Height);
            float w = logo.Width * scale, h = logo.Height * scale;
            g.DrawImage(logo, (SIZE - w) / 2, (SIZE - h) / 2, w, h);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
