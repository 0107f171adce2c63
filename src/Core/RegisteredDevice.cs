using System;

namespace AutoIngest.Core;

/// <summary>
/// 已注册（用户确认过）的设备；随 AppConfig 一起序列化
/// </summary>
public class RegisteredDevice
{
	/// <summary>
	/// 设备 ID（来自设备源，如 "MS:..."、"WEAK:..."、"MTP:..."）
	/// </summary>
	public string Id { get; set; } = "";

	/// <summary>
	/// 显示名
	/// </summary>
	public string Name { get; set; } = "";

	/// <summary>
	/// 设备类型（"USB"、"SD"、"USB-weak"、"Phone" ...）
	/// </summary>
	public string Kind { get; set; } = "";

	/// <summary>
	/// 注册时间（UTC）
	/// </summary>
	public DateTime AddedUtc { get; set; }
}
