using AutoIngest.Core;

namespace AutoIngest.Engine;

/// <summary>
/// Imports one device into Pictures\&lt;today&gt;\: each photo its provider lists goes through the
/// ImageConverter, and the original is removed only after its copy is checked on disk.
/// </summary>
public class DeviceImporter
{
    /// <summary>
    /// Top-level folders of a card that hold photos, matched without regard to case.
    /// </summary>
    private static readonly string[] PHOTO_FOLDERS = { "DCIM", "Pictures", "Photos" };

    /// <summary>
    /// Thumbnail and misc folders hold camera cache images, not photos.
    /// </summary>
    private static readonly string[] SKIPPED_FOLDERS = { "THM", "MISC" };

    /// <summary>
    /// JPEG, HEIC/HEIF and the camera raw formats that Magick.NET reads.
    /// </summary>
    private static readonly HashSet<string> IMAGE_EXTENSIONS = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".heic", ".heif",
        ".dng", ".cr2", ".cr3", ".nef", ".arw", ".raf", ".orf", ".rw2",
    };

    private readonly ImageConverter _converter;
    private readonly AppConfig _config;

    public event Action<string, string>? DriveFound;        // device id, display name
    public event Action<int, int, string>? ImportProgress;  // current, total, file name
    public event Action<string>? ImportError;
    public event Action<string, string>? LogMessage;        // message, "#rrggbb"

    public DeviceImporter(ImageConverter converter, AppConfig config)
    {
        _converter = converter;
        _config = config;
    }

    public static bool IsImageFile(string extension) => IMAGE_EXTENSIONS.Contains(extension);

    /// <summary>
    /// The photos in a card's photo folders and their subfolders, sorted by path.
    /// </summary>
    public static List<string> FindPhotosOnRoot(string root)
    {
        var photos = new List<string>();
        foreach (var dir in Directory.GetDirectories(root))
            if (PHOTO_FOLDERS.Contains(Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase))
                CollectPhotos(dir, photos);
        photos.Sort(StringComparer.OrdinalIgnoreCase);
        return photos;
    }

    private static void CollectPhotos(string dir, List<string> photos)
    {
        photos.AddRange(Directory.GetFiles(dir).Where(f => IsImageFile(Path.GetExtension(f))));
        foreach (var sub in Directory.GetDirectories(dir))
            if (!SKIPPED_FOLDERS.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
                CollectPhotos(sub, photos);
    }

    /// <summary>
    /// Returns (photos imported, of those converted from another format, photos found, size
    /// written, destination folder). A photo that fails is reported and stays on the device.
    /// </summary>
    public (int moved, int converted, int found, string size, string destination) Import(DeviceIdentity device)
    {
        var photos = device.Photos.EnumeratePhotos();
        var destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            DateTime.Now.ToString("yyyy-MM-dd"));
        if (photos.Count == 0)
        {
            LogMessage?.Invoke($"No photos on {device.DisplayName}.", "#8b949e");
            return (0, 0, 0, FileSize.Format(0), destination);
        }

        DriveFound?.Invoke(device.Id, device.DisplayName);
        Directory.CreateDirectory(destination);
        int moved = 0, converted = 0;
        long bytes = 0;
        for (int i = 0; i < photos.Count; i++)
        {
            var name = Path.GetFileName(photos[i]);
            ImportProgress?.Invoke(i + 1, photos.Count, name);
            try
            {
                var (copy, wasConverted) = _converter.Convert(photos[i], destination, _config,
                    (msg, color) => LogMessage?.Invoke(msg, color));
                var written = new FileInfo(copy);
                if (!written.Exists || written.Length == 0)
                    throw new IOException("the copy was not written");
                bytes += written.Length;
                moved++;
                if (wasConverted) converted++;
                device.Photos.RemoveSource(photos[i]);
            }
            catch (Exception ex)
            {
                ImportError?.Invoke($"{name} not imported: {ex.Message}");
            }
        }
        return (moved, converted, photos.Count, FileSize.Format(bytes), destination);
    }
}
