using System.Globalization;
using Microsoft.VisualBasic.FileIO;

namespace AutoIngest.Engine;

/// <summary>
/// Ages out the dated import folders (yyyy-MM-dd) directly under the Pictures root. Other folders
/// are never touched, and today's folder is always kept.
/// </summary>
public static class FolderRetentionPolicy
{
    /// <summary>
    /// Sends every import folder older than days to the Recycle Bin. Age runs from the newest last
    /// access of a photo in the folder when useAccessTime is set, otherwise from the date in its
    /// name. Returns the folders recycled and the bytes they held.
    /// </summary>
    public static (int deleted, long freed) Sweep(string root, int days, bool useAccessTime, Action<string, string> log)
    {
        if (!Directory.Exists(root)) return (0, 0);
        int deleted = 0;
        long freed = 0;
        var today = DateTime.Today;
        var cutoff = today.AddDays(-days);
        foreach (var dir in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(dir);
            if (!DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var imported)
                || imported == today)
                continue;
            // Only the photos' access times count: listing the folder, as every sweep does, touches
            // the folder's own.
            var files = Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories);
            var lastUsed = useAccessTime && files.Length > 0 ? files.Max(File.GetLastAccessTime) : imported;
            if (lastUsed >= cutoff) continue;

            long size = files.Sum(f => new FileInfo(f).Length);
            try
            {
                FileSystem.DeleteDirectory(dir, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                deleted++;
                freed += size;
                log($"Recycled {name} ({FileSize.Format(size)}).", "#d29922");
            }
            catch (Exception ex)
            {
                log($"Couldn't recycle {name}: {ex.Message}", "#f85149");
            }
        }
        log($"Retention sweep done: {deleted} folder(s), {FileSize.Format(freed)} reclaimed.", "#3fb950");
        return (deleted, freed);
    }
}
