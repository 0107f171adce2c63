/*
 * Appends timestamped lines to one log file under the local application data folder and rolls it
 * into a single backup once it reaches the size cap. Log holds one lock across folder creation,
 * the roll check and the append, so threads cannot roll the file during another thread's write.
 * LogException builds a single Log call from the exception's type, message and stack trace.
 */
using System;
using System.IO;
using System.Text;

namespace AutoIngest.Core;

/// <summary>
/// 简易文件日志 — 写到 %LOCALAPPDATA%\AutoIngest\autoingest.log
/// 大小超过 MaxBytes 时把当前日志改名为 .bak（覆盖旧的 .bak），再写一个新主日志。
/// 所有 IO 异常静默吞掉。
/// </summary>
public static class FileLogger
{
	private static readonly string LogDir =
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoIngest");

	private const long MaxBytes = 1024 * 1024; // 1 MB

	private static readonly object _lock = new();

	public static string LogPath => Path.Combine(LogDir, "autoingest.log");
	private static string BakPath => Path.Combine(LogDir, "autoingest.log.bak");

	/// <summary>
	/// 写一行日志（带时间戳）。线程安全；IO 异常静默吞掉。
	/// </summary>
	public static void Log(string message)
	{
		try
		{
			lock (_lock)
			{
				Directory.CreateDirectory(LogDir);
				RollIfNeeded();
				var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
				File.AppendAllText(LogPath, line, Encoding.UTF8);
			}
		}
		catch (UnauthorizedAccessException) { }
		catch (IOException) { }
	}

	/// <summary>
	/// 记录一条异常，含类型、消息和堆栈
	/// </summary>
	public static void LogException(string context, Exception ex)
	{
		Log($"{context}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
	}

	private static void RollIfNeeded()
	{
		try
		{
			if (!File.Exists(LogPath)) return;
			// A log of exactly MaxBytes (1,048,576) already rolls, and the append right after it
			// starts a fresh file.
			if (new FileInfo(LogPath).Length < MaxBytes) return;
			// 删最老的 bak（如果存在），主日志改名为 bak
			if (File.Exists(BakPath)) File.Delete(BakPath);
			File.Move(LogPath, BakPath);
		}
		catch (UnauthorizedAccessException) { }
		catch (IOException) { }
	}
}
