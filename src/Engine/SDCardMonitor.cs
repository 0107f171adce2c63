/*
 * Finds drives that may hold photos and reports each one as a device identity that carries a photo
 * provider. GetConnectedDevices walks the candidate letters, and TryIdentify then reads the drive
 * type and volume info again for each letter. It returns null, and the drive is skipped, when a
 * read throws or a fixed drive fails the sniff. On fixed drives the sniff is LooksLikeSDCard,
 * which accepts a known photo folder or a label keyword.
 */
using System.Runtime.InteropServices;
using System.Text;
using AutoIngest.Core;

namespace AutoIngest.Engine;

/// <summary>
/// SD / USB 大容量存储（含插到 PC 上的手机/相机）的设备源。
///
/// 枚举候选盘（可移动 + DCIM 嗅探的固定盘），对每个盘用 Win32 读卷标 + 卷序列号 +
/// 文件系统 + 总容量，产出 DeviceIdentity：
///   强 ID："MS:{卷序列号 8 位 hex}:{卷标大写}"
///   弱 ID："WEAK:{卷标大写}:{总容量字节数}"（序列号为 0 时的回退）
/// </summary>
public class SDCardMonitor : IDeviceSource
{
	public string SourceName => "SD/USB";

	public IEnumerable<DeviceIdentity> GetConnectedDevices()
	{
		foreach (char ch in GetCandidateLetters())
		{
			DeviceIdentity? identity = TryIdentify(ch);
			if (identity != null)
				yield return identity;
		}
	}

	// ---------- 枚举 ----------

	private static IEnumerable<char> GetCandidateLetters() =>
		Enumerable.Range(0, 26)
			.Select(i => (char)('A' + i))
			.Where(ch => !IGNORE_DRIVES.Contains(ch))
			.Where(ch =>
			{
				string root = ch + ":\\";
				// Letters with no reachable root are dropped before any Win32 call is made.
				if (!Directory.Exists(root)) return false;
				try
				{
					var type = Win32.GetDriveType(root);
					if (type == DriveType.DRIVE_REMOVABLE) return true;
					if (type == DriveType.DRIVE_FIXED)
						return LooksLikeSDCard(ch, out _, out _, out _);
				}
				catch (UnauthorizedAccessException) { }
				catch (IOException) { }
				return false;
			});

	private static DeviceIdentity? TryIdentify(char ch)
	{
		string root = ch + ":\\";
		string label = "";
		uint serial = 0;
		bool isRemovable;

		try
		{
			isRemovable = Win32.GetDriveType(root) == DriveType.DRIVE_REMOVABLE;

			// 固定盘必须通过 SD 嗅探（DCIM / 卷标关键词）才纳入候选
			bool sniffed = false;
			if (!isRemovable)
			{
				sniffed = LooksLikeSDCard(ch, out label, out serial, out _);
			}
			else
			{
				ReadVolumeInfo(root, out label, out serial, out _);
			}

			if (!isRemovable && !sniffed) return null;
		}
		catch (UnauthorizedAccessException) { return null; }
		catch (IOException) { return null; }

		// 强 ID：卷序列号非 0 时用 MS:...；否则回退到 WEAK:...（卷标+总容量）
		string id;
		string kind = isRemovable ? "USB" : "SD";
		if (serial != 0)
		{
			// X8 pads the serial to eight upper-case hex digits, so serial 255 with label "Canon"
			// gives MS:000000FF:CANON.
			id = $"MS:{serial:X8}:{(label ?? "").ToUpperInvariant()}";
		}
		else
		{
			// TryGetDriveSize gives 0 when the size can't be read, so the ID is then
			// WEAK:{label}:0 and two cards with the same label get the same ID.
			long totalBytes = TryGetDriveSize(root);
			id = $"WEAK:{(label ?? "").ToUpperInvariant()}:{totalBytes}";
			// This replaces the USB or SD kind set above, so a fixed drive with no serial is also
			// reported as USB-weak.
			kind = "USB-weak"; // 标记为弱 ID
		}

		// A blank label gives "E:\ (USB)", while the label "EOS_DIGITAL" gives "EOS_DIGITAL (E:)".
		string displayName = string.IsNullOrWhiteSpace(label)
			? $"{ch}:\\ ({kind})"
			: $"{label} ({ch}:)";

		return new DeviceIdentity
		{
			Id = id,
			DisplayName = displayName,
			Kind = kind,
			Photos = new MassStoragePhotoProvider(root),
		};
	}

	private static bool LooksLikeSDCard(char ch, out string label, out uint serial, out string fsName)
	{
		label = "";
		serial = 0;
		fsName = "";
		string root = ch + ":\\";
		ReadVolumeInfo(root, out label, out serial, out fsName);

		bool dcimHit = DCIM_PROBES.Any(p => Directory.Exists(Path.Combine(root, p)));
		string upper = (label ?? "").ToUpperInvariant();
		// Each keyword is a substring test on the upper-cased label, so "SD" matches any label
		// that contains those two letters.
		bool labelHit = SD_KEYWORDS.Any(kw => upper.Contains(kw));
		return dcimHit || labelHit;
	}

	// ---------- Win32 的简单封装 ----------

	private static void ReadVolumeInfo(string root, out string label, out uint serial, out string fsName)
	{
		label = "";
		serial = 0;
		fsName = "";
		var volName = new StringBuilder(1024);
		var fs = new StringBuilder(1024);
		// If the call fails, the label and file system stay empty and the serial stays 0, which
		// sends the drive down the weak ID path.
		if (Win32.GetVolumeInformationW(root, volName, 1024, out serial, out _, out _, fs, 1024))
		{
			label = volName.ToString();
			fsName = fs.ToString();
		}
	}

	private static long TryGetDriveSize(string root)
	{
		try
		{
			var di = new DriveInfo(root);
			// TotalSize is the whole capacity of the volume, not its free space, so the weak ID
			// stays the same as files change.
			return di.TotalSize;
		}
		catch (UnauthorizedAccessException) { return 0; }
		catch (IOException) { return 0; }
		catch (ArgumentException) { return 0; }
	}

	// ---------- 存储驱动器的照片枚举 ----------

	private sealed class MassStoragePhotoProvider : IPhotoProvider
	{
		private readonly string _root;
		public MassStoragePhotoProvider(string root) { _root = root; }

		public List<string> EnumeratePhotos() => DeviceImporter.FindPhotosOnRoot(_root);

		public bool RemoveSource(string path)
		{
			try
			{
				// A file that is already gone and a delete that fails both return false.
				if (File.Exists(path)) { File.Delete(path); return true; }
			}
			catch (UnauthorizedAccessException) { }
			catch (IOException) { }
			return false;
		}
	}

	// ---------- 嗅探常量 ----------

	private static readonly HashSet<char> IGNORE_DRIVES = new() { 'C' };
	private static readonly string[] SD_KEYWORDS =
	{
		"SD", "CARD", "CAMERA", "NO NAME", "UNTITLED", "CANON", "NIKON", "SONY",
		"FUJI", "GOPRO", "EOS", "LUMIX", "CYBERSHOT", "ALPHA", "PENTAX",
		"OLYMPUS", "LEICA", "HUAWEI", "SAMSUNG", "PIXEL", "BLACKMAGIC", "DJI",
		"INSTA360", "MEMORY", "FLASH",
	};
	private static readonly string[] DCIM_PROBES = { "DCIM", "Pictures", "photos", "PICTURES" };
}
