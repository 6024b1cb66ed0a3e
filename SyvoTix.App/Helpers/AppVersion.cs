namespace SyvoTix.App.Helpers;

/// <summary>程序版本（取自程序集版本）。</summary>
public static class AppVersion
{
    public static string Semantic { get; } =
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
