using Microsoft.Win32;

namespace AutoIngest.App;

/// <summary>
/// "Start with Windows": keeps a copy of the program in a fixed per-user folder and registers that
/// copy under the per-user Run key, so login starts it from a path that doesn't move.
/// </summary>
public static class AutostartManager
{
    private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string VALUE_NAME = "AutoIngest";

    public static string StableHome { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AutoIngest");

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RUN_KEY);
            return key?.GetValue(VALUE_NAME) != null;
        }
    }

    /// <summary>
    /// Copies the running program's files into StableHome unless it already runs from there, and
    /// registers that copy. Returns true when it copied.
    /// </summary>
    public static bool Enable()
    {
        var exe = typeof(AutostartManager).Assembly.Location;
        var from = Path.GetDirectoryName(exe)!;
        bool copy = !string.Equals(Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(StableHome).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        if (copy) CopyFolder(from, StableHome);
        using var key = Registry.CurrentUser.CreateSubKey(RUN_KEY);
        key.SetValue(VALUE_NAME, $"\"{Path.Combine(StableHome, Path.GetFileName(exe))}\"");
        return copy;
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RUN_KEY, writable: true);
        key?.DeleteValue(VALUE_NAME, throwOnMissingValue: false);
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(from))
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
