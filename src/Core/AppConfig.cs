using System.Collections.Generic;
using System.Text.Json;

namespace AutoIngest.Core;

/// <summary>
/// 应用配置主容器
/// </summary>
public class AppConfig
{
	/// <summary>
	/// 已注册设备列表
	/// </summary>
	public List<RegisteredDevice> Devices { get; set; } = new();

	/// <summary>
	/// 接入新设备时自动导入
	/// </summary>
	public bool AutoImport { get; set; } = true;

	/// <summary>
	/// 遇到未知设备时提示询问
	/// </summary>
	public bool PromptOnUnknown { get; set; } = true;

	/// <summary>
	/// JPEG 输出质量
	/// </summary>
	public int JpgQuality { get; set; } = 92;

	/// <summary>
	/// 导入后是否从设备上删除源文件
	/// </summary>
	public bool DeleteFromPhoneAfterImport { get; set; } = false;

	/// <summary>
	/// 是否启用保留天数
	/// </summary>
	public bool RetentionEnabled { get; set; } = false;

	/// <summary>
	/// 保留天数
	/// </summary>
	public int RetentionDays { get; set; } = 180;

	/// <summary>
	/// 按 EXIF 方向自动旋转照片
	/// </summary>
	public bool AutoOrient { get; set; } = true;

	/// <summary>
	/// 导入时剥除元数据
	/// </summary>
	public bool StripExif { get; set; } = true;

	/// <summary>
	/// 首次安装向导是否已完成。存量 config.json 即使下版补上此字段也缺省为 true
	/// （这样升级旧版本的用户不会被再弹一次向导）。
	/// </summary>
	public bool SetupCompleted { get; set; } = true;

	/// <summary>
	/// 水印 + 版权嵌入子配置（卖家品牌识别）
	/// </summary>
	public BrandingConfig Branding { get; set; } = new();
}

/// <summary>
/// 品牌信息 + 水印 + EXIF 版权嵌入配置（卖家品牌识别）
/// </summary>
public class BrandingConfig
{
	/// <summary>
	/// 是否启用水印/处理管线
	/// </summary>
	public bool Enabled { get; set; } = false;

	/// <summary>
	/// 店铺名
	/// </summary>
	public string StoreName { get; set; } = "";

	/// <summary>
	/// 线上店铺 URL（可空）
	/// </summary>
	public string StoreUrl { get; set; } = "";

	/// <summary>
	/// 卖家账号/昵称（可空）
	/// </summary>
	public string SellerHandle { get; set; } = "";

	/// <summary>
	/// 文字水印开关
	/// </summary>
	public bool TextWatermarkEnabled { get; set; } = false;

	/// <summary>
	/// 文字水印透明度 (10–100)
	/// </summary>
	public int TextOpacity { get; set; } = 60;

	/// <summary>
	/// 文字水印位置
	/// </summary>
	public WatermarkPosition TextPosition { get; set; }

	/// <summary>
	/// Logo 水印开关
	/// </summary>
	public bool LogoWatermarkEnabled { get; set; } = false;

	/// <summary>
	/// Logo PNG 绝对路径
	/// </summary>
	public string LogoPath { get; set; } = "";

	/// <summary>
	/// Logo 不透明度 (10–100)
	/// </summary>
	public int LogoOpacity { get; set; } = 50;

	/// <summary>
	/// Logo 宽度占照片短边百分比 (1–90)
	/// </summary>
	public int LogoScalePercent { get; set; } = 20;

	/// <summary>
	/// Logo 位置
	/// </summary>
	public WatermarkPosition LogoPosition { get; set; }

	/// <summary>
	/// 是否把版权信息嵌入到 EXIF/XMP/IPTC
	/// </summary>
	public bool ExifCopyrightEnabled { get; set; } = false;

	/// <summary>
	/// EXIF Artist 覆盖值
	/// </summary>
	public string ExifArtist { get; set; } = "";

	/// <summary>
	/// EXIF Copyright 覆盖值
	/// </summary>
	public string ExifCopyright { get; set; } = "";

	/// <summary>
	/// EXIF ImageDescription 覆盖值
	/// </summary>
	public string ExifDescription { get; set; } = "";
}

/// <summary>
/// 水印在照片上的位置
/// </summary>
public enum WatermarkPosition
{
	BottomRight,
	BottomLeft,
	TopRight,
	TopLeft,
	Center,
}
