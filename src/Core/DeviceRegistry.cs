using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoIngest.Core;

/// <summary>
/// 设备注册表（作用域：整个 AppConfig）
///
/// 在 ConfigManager.LoadConfig 之后构造；调用方负责 Save（和其余设置一起写回）。
/// </summary>
public class DeviceRegistry
{
	private readonly AppConfig _config;

	public DeviceRegistry(AppConfig config)
	{
		// The registry keeps a reference to the config, not a copy. Changes show up in the
		// AppConfig that the caller saves.
		_config = config;
	}

	/// <summary>
	/// 设备是否已被用户确认
	/// </summary>
	public bool IsRegistered(string deviceId)
		=> _config.Devices.Any(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// 取设备记录；未注册 → null
	/// </summary>
	public RegisteredDevice? Find(string deviceId)
		=> _config.Devices.FirstOrDefault(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// 注册新设备；已注册则更新名字和类型，不重复添加
	/// </summary>
	public void Register(string id, string name, string kind)
	{
		var existing = Find(id);
		if (existing != null)
		{
			// Re-registering keeps the original AddedUtc and the list position, and only updates
			// Name and Kind.
			existing.Name = name;
			existing.Kind = kind;
			return;
		}
		_config.Devices.Add(new RegisteredDevice
		{
			Id = id,
			Name = name,
			Kind = kind,
			AddedUtc = DateTime.UtcNow,
		});
	}

	/// <summary>
	/// 取消注册
	/// </summary>
	public bool Remove(string deviceId)
	{
		var d = Find(deviceId);
		// Remove only deletes the first case-insensitive match, so any later duplicates stay.
		return d != null && _config.Devices.Remove(d);
	}

	/// <summary>
	/// 只读列表视图
	/// </summary>
	public IReadOnlyList<RegisteredDevice> All => _config.Devices;

	/// <summary>
	/// 持久化到磁盘
	/// </summary>
	public void Save() => ConfigManager.SaveConfig(_config);
}
