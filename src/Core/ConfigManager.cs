using System;
using System.IO;
using System.Text.Json;

namespace AutoIngest.Core;

/// <summary>
/// 配置管理：JSON 文件（原子写入）
/// </summary>
public static class ConfigManager
{
	/// <summary>
	/// The config file lives in the user profile root as a dot-file. The .tmp and .bak files sit
	/// next to it.
	/// </summary>
	private static readonly string CONFIG_PATH =
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			".autoingest_config.json");

	// 与 CONFIG_PATH 同目录的 .bak 文件名（替换前的上一份配置）
	private static readonly string CONFIG_BAK_PATH = CONFIG_PATH + ".bak";

	private static readonly JsonSerializerOptions JSON_OPTS =
		new() { WriteIndented = true };

	/// <summary>
	/// 配置文件是否存在。主程序用它判断是否首次启动（应触发向导）。
	/// </summary>
	public static bool ConfigExists => File.Exists(CONFIG_PATH);

	/// <summary>
	/// 加载配置
	///
	/// 读路径容错：主 config 解析失败（损坏 / 半写）时回退到 `.bak`，
	/// 都不行才返默认。这样 SaveConfig 中途进程被杀、用户磁盘上留下
	/// 半写文件这种边缘情况仍能恢复到上一份 last-known-good 配置，
	/// 而不是把 user 的 retention / exif 设定全丢了。
	/// </summary>
	public static AppConfig LoadConfig()
	{
		if (TryLoad(CONFIG_PATH, out var cfg)) return cfg;
		// If the main file is missing or corrupt, the last replaced copy is tried before falling
		// back to defaults.
		if (TryLoad(CONFIG_BAK_PATH, out cfg)) return cfg;
		return new();
	}

	/// <summary>
	/// 读文件并反序列化；文件不存在或读取/解析失败返 false。
	/// </summary>
	private static bool TryLoad(string path, out AppConfig config)
	{
		config = new AppConfig();
		try
		{
			if (!File.Exists(path)) return false;
			var json = File.ReadAllText(path);
			var parsed = JsonSerializer.Deserialize<AppConfig>(json, JSON_OPTS);
			// A JSON literal null deserializes to null, so it is treated as a successful load with
			// default values.
			config = parsed ?? new AppConfig();
			return true;
		}
		catch (UnauthorizedAccessException) { return false; }
		catch (IOException) { return false; }
		catch (JsonException) { return false; }
	}

	/// <summary>
	/// 保存配置（原子：写 tmp 文件，File.Replace 在单个 NTFS 操作里把目标替换为 tmp）
	///
	/// 比 Delete+Move 两步少了“配置文件丢失 + 找不到原文件”的空窗：如果进程在
	/// 中途被杀，磁盘上始终有一份完整配置在原地或至少在 tmp。
	/// </summary>
	public static void SaveConfig(AppConfig config)
	{
		var json = JsonSerializer.Serialize(config, JSON_OPTS);
		var tmp = CONFIG_PATH + ".tmp";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(CONFIG_PATH)!);
			File.WriteAllText(tmp, json);
			if (File.Exists(CONFIG_PATH))
			{
				// File.Replace: 原子地用 tmp 替换 CONFIG_PATH；CONFIG_BAK_PATH 是替换前的目标。
				File.Replace(tmp, CONFIG_PATH, CONFIG_BAK_PATH);
			}
			else
			{
				File.Move(tmp, CONFIG_PATH);
			}
		}
		catch (UnauthorizedAccessException ex) { FileLogger.LogException("Settings not saved", ex); }
		catch (IOException ex) { FileLogger.LogException("Settings not saved", ex); }
		finally
		{
			// 清理残留的 tmp，避免累积
			try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
		}
	}
}
