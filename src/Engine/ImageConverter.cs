using AutoIngest.Core;
using ImageMagick;
using ImageMagick.Drawing;

namespace AutoIngest.Engine;

/// <summary>
/// The photo pipeline (Magick.NET): every photo leaves as a JPEG at the configured quality,
/// upright when AutoOrient is on, without metadata when StripExif is on, and with the seller's
/// watermarks and EXIF copyright while branding is enabled.
/// </summary>
public class ImageConverter
{
    /// <summary>
    /// Writes the photo into folder under a name not yet taken there. Returns the written path and
    /// whether the source was in another format than JPEG.
    /// </summary>
    public (string path, bool converted) Convert(string source, string folder, AppConfig config,
        Action<string, string> log)
    {
        var extension = Path.GetExtension(source);
        bool converted = !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                      && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        using var image = new MagickImage(source);
        if (config.AutoOrient) image.AutoOrient();
        // Branding's copyright is written after this, so it survives the strip.
        if (config.StripExif) image.Strip();
        if (config.Branding.Enabled) Brand(image, config.Branding, log);
        image.Quality = (uint)config.JpgQuality;

        var name = Path.GetFileNameWithoutExtension(source);
        var path = Path.Combine(folder, name + ".jpg");
        for (int n = 1; File.Exists(path); n++)
            path = Path.Combine(folder, $"{name}_{n}.jpg");
        image.Write(path, MagickFormat.Jpeg);
        return (path, converted);
    }

    private static void Brand(MagickImage image, BrandingConfig branding, Action<string, string> log)
    {
        var shortSide = Math.Min(image.Width, image.Height);
        var margin = (int)shortSide / 40;

        var text = string.Join(" | ", new[] { branding.StoreName, branding.StoreUrl, branding.SellerHandle }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (branding.TextWatermarkEnabled && text.Length > 0)
        {
            var alpha = (byte)(255 * branding.TextOpacity / 100);
            new Drawables()
                .FontPointSize(shortSide / 25.0)
                .FillColor(new MagickColor(255, 255, 255, alpha))
                .StrokeColor(new MagickColor(0, 0, 0, alpha))
                .Gravity(GravityOf(branding.TextPosition))
                .Text(margin, margin, text)
                .Draw(image);
        }

        if (branding.LogoWatermarkEnabled)
        {
            try
            {
                using var logo = new MagickImage(branding.LogoPath);
                logo.Resize(Math.Max(1u, shortSide * (uint)branding.LogoScalePercent / 100), 0);
                logo.Alpha(AlphaOption.Set);
                logo.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, branding.LogoOpacity / 100.0);
                image.Composite(logo, GravityOf(branding.LogoPosition), margin, margin, CompositeOperator.Over);
            }
            catch (Exception ex)
            {
                log($"Logo left out ({branding.LogoPath}): {ex.Message}", "#d29922");
            }
        }

        if (branding.ExifCopyrightEnabled)
        {
            // The Exif* fields override what the store fields give.
            var exif = image.GetExifProfile() ?? new ExifProfile();
            var artist = FirstSet(branding.ExifArtist, branding.StoreName);
            var copyright = FirstSet(branding.ExifCopyright,
                branding.StoreName.Length > 0 ? $"(c) {DateTime.Now.Year} {branding.StoreName}" : "");
            var description = FirstSet(branding.ExifDescription, branding.StoreUrl);
            if (artist.Length > 0) exif.SetValue(ExifTag.Artist, artist);
            if (copyright.Length > 0) exif.SetValue(ExifTag.Copyright, copyright);
            if (description.Length > 0) exif.SetValue(ExifTag.ImageDescription, description);
            image.SetProfile(exif);
        }
    }

    private static string FirstSet(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static Gravity GravityOf(WatermarkPosition position) => position switch
    {
        WatermarkPosition.BottomLeft => Gravity.Southwest,
        WatermarkPosition.TopRight => Gravity.Northeast,
        WatermarkPosition.TopLeft => Gravity.Northwest,
        WatermarkPosition.Center => Gravity.Center,
        _ => Gravity.Southeast,
    };
}
