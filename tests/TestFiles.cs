using AutoIngest.Core;
using AutoIngest.Engine;
using ImageMagick;
using Xunit;

// Cards are folders in the working folder, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoIngest.Tests;

/// <summary>
/// Cards, photos and folders for the tests. The test run has its own HOME, so Pictures is its own.
/// </summary>
static class TestFiles
{
    /// <summary>
    /// The program draws its tray icon, and so loads GDI+, before Magick.NET's native is loaded;
    /// the tests keep that order, which decides the libraries that GDI+ binds to.
    /// </summary>
    static TestFiles()
    {
        using (new System.Drawing.Bitmap(1, 1)) { }
    }

    public static readonly string Pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    public static string Today => Path.Combine(Pictures, DateTime.Now.ToString("yyyy-MM-dd"));

    /// <summary>
    /// Inserts a card: a folder named like the drive root in the working folder, holding files
    /// under DCIM. Returns the card's DCIM folder.
    /// </summary>
    public static string InsertCard(char letter, params string[] files)
    {
        var drives = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "drives");
        Directory.CreateDirectory(drives);
        Directory.SetCurrentDirectory(drives);
        var dcim = Path.Combine(drives, letter + ":\\", "DCIM", "100TEST");
        Directory.CreateDirectory(dcim);
        foreach (var file in files) Photo(Path.Combine(dcim, file));
        return dcim;
    }

    public static void RemoveCard(char letter) =>
        Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), letter + ":\\"), true);

    /// <summary>
    /// A photo at path: the sample HEIC for .heic, otherwise a grey JPEG of the given size.
    /// </summary>
    public static string Photo(string path, int width = 64, int height = 48)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (path.EndsWith(".heic", StringComparison.OrdinalIgnoreCase))
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(TestFiles).Assembly.Location)!, "data", "sample.heic"), path, true);
        else
            using (var image = new MagickImage(MagickColors.Gray, (uint)width, (uint)height))
                image.Write(path, MagickFormat.Jpeg);
        return path;
    }

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public static AppConfig Config() => new() { StripExif = false, AutoOrient = false };

    public static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end) Thread.Sleep(100);
        return condition();
    }
}
