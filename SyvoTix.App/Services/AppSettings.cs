using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyvoTix.App.Services;

/// <summary>
/// 界面设置，保存在 %LOCALAPPDATA%\IxvoLix\settings.json。
/// </summary>
public class AppSettings
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoLix", "settings.json");

    public static AppSettings Current { get; } = Load();

    public string BackgroundImagePath { get; set; } = "";
    public string BackgroundAnimation { get; set; } = "None";
    public double BackgroundOpacity { get; set; } = 1.0;
    public string BackgroundFit { get; set; } = "UniformToFill";
    public double CardOpacity { get; set; } = 1.0;
    public double UiTransparency { get; set; } = 0.38;
    public string LastLoaderDir { get; set; } = "";
    public int LegalAcceptedVersion { get; set; }

    /// <summary>设置过背景，但文件已被移动或删除。</summary>
    [JsonIgnore]
    public bool BackgroundMissing => !string.IsNullOrEmpty(BackgroundImagePath) && !File.Exists(BackgroundImagePath);

    /// <summary>可用的背景文件路径；未设置或已丢失时为空。</summary>
    public string ResolveBackgroundPath() =>
        !string.IsNullOrEmpty(BackgroundImagePath) && File.Exists(BackgroundImagePath) ? BackgroundImagePath : "";

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this));
        }
        catch { }
    }

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }
}
