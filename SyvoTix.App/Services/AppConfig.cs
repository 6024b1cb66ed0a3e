using SyvoTix.Core.Configuration;

namespace SyvoTix.App.Services;

/// <summary>客户端配置：与 Core 共用同一个服务器地址设置。</summary>
public static class AppConfig
{
    public static string ServerUrl => ClientConfig.ServerUrl;
}
