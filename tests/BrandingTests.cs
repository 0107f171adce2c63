using AutoIngest.Core;
using AutoIngest.Engine;
using ImageMagick;
using Xunit;

namespace AutoIngest.Tests;

public class BrandingTests
{
    /// <summary>
    /// The static initializer makes the temporary folder once, so every BrandedConfig call rewrites
    /// the same logo file.
    /// </summary>
    private static readonly string Logo = Path.Combine(TestFiles.NewFolder(), "logo.png");

    private static AppConfig BrandedConfig()
    {
        // The logo is rewritten on each call so that LogoPath exists before any conversion reads
        // it.
        using (var logo = new MagickImage(MagickColors.Red, 50, 50)) logo.Write(Logo, MagickFormat.Png);
        var config = new AppConfig { StripExif = true };
        config.Branding = new BrandingConfig
        {
            Enabled = true, StoreName = "Demo Shop",
            TextWatermarkEnabled = true, TextOpacity = 100, TextPosition = WatermarkPosition.BottomRight,
            LogoWatermarkEnabled = true, LogoPath = Logo, LogoOpacity = 100, LogoScalePercent = 20,
            LogoPosition = WatermarkPosition.TopLeft,
            ExifCopyrightEnabled = true, ExifCopyright = "(c) 2026 Demo Shop",
        };
        return config;
    }

    /// <summary>
    /// How far the corner's pixels stray from the plain grey photo.
    /// </summary>
    private static double Marked(IMagickImage<byte> photo, Gravity corner)
    {
        using var crop = photo.Clone();
        crop.Crop(new MagickGeometry(60, 40), corner);
        var red = crop.Statistics().GetChannel(PixelChannel.Red)!;
        // A plain grey 8-bit corner has a red mean near 128 and little spread, so it scores near
        // 0. A fully red corner has a mean of 255 and no spread, so it scores about 127.
        return red.StandardDeviation + Math.Abs(red.Mean - 128);
    }

    [Fact]
    public void Branding_puts_the_watermarks_where_placed_and_the_copyright_survives_strip()
    {
        var source = TestFiles.Photo(Path.Combine(TestFiles.NewFolder(), "brand.jpg"), 400, 300);
        var config = BrandedConfig();

        var (path, _) = new ImageConverter().Convert(source, TestFiles.NewFolder(), config, (_, _) => { });
        using (var branded = new MagickImage(path))
        {
            // The logo goes top left and the text goes bottom right, each at full opacity. The
            // unbranded top-right corner must stay near grey, which shows that nothing spills into
            // it.
            Assert.True(Marked(branded, Gravity.Northwest) > 20);
            Assert.True(Marked(branded, Gravity.Southeast) > 5);
            Assert.True(Marked(branded, Gravity.Northeast) < 2);
            var exif = branded.GetExifProfile()!;
            Assert.Equal("Demo Shop", exif.GetValue(ExifTag.Artist)!.Value);
            Assert.Equal("(c) 2026 Demo Shop", exif.GetValue(ExifTag.Copyright)!.Value);
        }

        // The same source and config are reused with branding off. StripExif is still on, so the
        // output should carry no EXIF profile at all.
        config.Branding.Enabled = false;
        (path, _) = new ImageConverter().Convert(source, TestFiles.NewFolder(), config, (_, _) => { });
        using var plain = new MagickImage(path);
        Assert.True(Marked(plain, Gravity.Northwest) < 2);
        Assert.Null(plain.GetExifProfile());
    }

    [Fact]
    public void A_missing_logo_is_logged_and_the_photo_still_imports()
    {
        var source = TestFiles.Photo(Path.Combine(TestFiles.NewFolder(), "nologo.jpg"));
        var config = BrandedConfig();
        config.Branding.LogoPath = Path.Combine(TestFiles.NewFolder(), "gone.png");
        var log = new List<string>();

        var (path, _) = new ImageConverter().Convert(source, TestFiles.NewFolder(), config, (m, _) => log.Add(m));

        Assert.True(File.Exists(path));
        // Conversion carries on without the logo, and the log line names the missing file.
        Assert.Contains(log, m => m.StartsWith("Logo left out") && m.Contains("gone.png"));
    }
}
