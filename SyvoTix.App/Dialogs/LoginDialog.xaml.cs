using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows;
using SyvoTix.App.Services;

namespace SyvoTix.App.Dialogs;

/// <summary>
/// 登录。连续免登录：本地保存的 token 未过期时先用 /api/auth/renew 续期，成功则不显示表单；
/// 否则显示表单（预填已保存的账号密码），用 /api/auth/login 登录。
/// </summary>
public partial class LoginDialog : Window
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public string LoggedInUsername { get; private set; } = "";
    public string AuthToken { get; private set; } = "";
    public string LoggedInVipExpire { get; private set; } = "";
    public string LoggedInVipLevel { get; private set; } = "";

    public LoginDialog()
    {
        InitializeComponent();
        Loaded += async (_, _) => await TryRenewAsync();
    }

    private async Task TryRenewAsync()
    {
        var saved = LoginStorage.LoadCredentials();
        if (saved != null && !string.IsNullOrEmpty(saved.Token) && saved.Expiry > DateTime.Now)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, AppConfig.ServerUrl + "/api/auth/renew");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", saved.Token);
                using var response = await Http.SendAsync(request);
                if (Accept(await response.Content.ReadAsStringAsync(), saved.Username, ""))
                    return;
            }
            catch { }
        }

        TxtUsername.Text = saved?.Username ?? "";
        TxtPassword.Password = saved?.Password ?? "";
        RenewPanel.Visibility = Visibility.Collapsed;
        FormPanel.Visibility = Visibility.Visible;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        var username = TxtUsername.Text.Trim();
        var password = TxtPassword.Password;
        if (username.Length == 0 || password.Length == 0)
        {
            ShowError("请输入用户名和密码");
            return;
        }

        BtnLogin.IsEnabled = false;
        try
        {
            var body = JsonSerializer.Serialize(new { username, password });
            using var response = await Http.PostAsync(AppConfig.ServerUrl + "/api/auth/login",
                new StringContent(body, Encoding.UTF8, "application/json"));
            var json = await response.Content.ReadAsStringAsync();
            if (!Accept(json, username, password))
                ShowError(MessageOf(json) ?? "登录失败");
        }
        catch (Exception ex)
        {
            ShowError("无法连接服务器: " + ex.Message);
        }
        finally
        {
            BtnLogin.IsEnabled = true;
        }
    }

    /// <summary>读取登录/续期的回包；成功时保存凭据并关闭对话框。</summary>
    private bool Accept(string json, string username, string password)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True
            || !root.TryGetProperty("data", out var data))
            return false;

        string Text(string name) => data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        AuthToken = Text("token");
        if (AuthToken.Length == 0) return false;
        LoggedInUsername = Text("username") is { Length: > 0 } name ? name : username;
        LoggedInVipExpire = Text("vip_expire_at");
        LoggedInVipLevel = Text("vipLevel");
        var expiry = DateTime.TryParse(Text("expires_at"), out var at) ? at : DateTime.Now.AddDays(7);

        LoginStorage.SaveCredentials(LoggedInUsername, password, AuthToken, expiry);
        DialogResult = true;
        return true;
    }

    private static string? MessageOf(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch { return null; }
    }

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.Visibility = Visibility.Visible;
    }
}
