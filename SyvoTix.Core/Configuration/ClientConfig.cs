namespace SyvoTix.Core.Configuration;

/// <summary>
/// 客户端配置：服务器地址取环境变量 SYVOTIX_SERVER_URL，未设置时使用本机地址。
/// </summary>
public static class ClientConfig
{
    public const string DefaultServerUrl = "http://127.0.0.1:5080";

    public static string ServerUrl
    {
        get
        {
            var url = Environment.GetEnvironmentVariable("SYVOTIX_SERVER_URL");
            return string.IsNullOrWhiteSpace(url) ? DefaultServerUrl : url.TrimEnd('/');
        }
    }
}
