using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace AutoIngest.Engine;

/// <summary>
/// Whether NTFS keeps last-access times, which retention needs to age folders by last open.
/// </summary>
public static class AccessTimeTracker
{
    private const string FILESYSTEM_KEY = @"SYSTEM\CurrentControlSet\Control\FileSystem";

    /// <summary>
    /// Reads NtfsDisableLastAccessUpdate (no admin rights needed). Bit 0 set means updates are
    /// off; the high bit only says whether the system or the user manages it. A missing value
    /// counts as off.
    /// </summary>
    public static bool IsEnabled()
    {
        using var key = Registry.LocalMachine.OpenSubKey(FILESYSTEM_KEY);
        return key?.GetValue("NtfsDisableLastAccessUpdate") is int value && (value & 1) == 0;
    }

    /// <summary>
    /// Runs fsutil elevated to turn last-access updates on. False when the admin prompt is
    /// refused or the command fails.
    /// </summary>
    public static bool TryEnable()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("fsutil.exe", "behavior set disablelastaccess 0")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process == null) return false;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
