using System.Runtime.InteropServices;
using System.Text;

namespace AutoIngest.Engine;

/// <summary>
/// The kernel32 volume calls that SDCardMonitor uses to tell removable drives apart and identify
/// them.
/// </summary>
internal static class Win32
{
    [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
    public static extern DriveType GetDriveType(string rootPathName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetVolumeInformationW(string rootPathName,
        StringBuilder volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
}

/// <summary>
/// GetDriveTypeW's answers, with Windows' numbers.
/// </summary>
internal enum DriveType : uint
{
    DRIVE_REMOVABLE = 2,
    DRIVE_FIXED = 3,
}
