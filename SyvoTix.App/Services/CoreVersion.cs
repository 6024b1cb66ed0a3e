namespace SyvoTix.App.Services;

public static class CoreVersion
{
    public static string ClientVersion => Helpers.AppVersion.Semantic;
}
