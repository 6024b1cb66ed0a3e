using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace SyvoTix.App.Services;

/// <summary>
/// 登录态的本地持久化（服务于「连续免登录」策略）。
/// 用 DPAPI（User 作用域—仅当前 Windows 用户账户可解密）加密后
/// 写入 %LOCALAPPDATA%\KunClient\login.dat。
/// </summary>
public static class LoginStorage
{
    private static readonly string StorageFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxvoLix", "login.dat");

    // 附加熵：防止把别的程序写的通用 DPAPI 数据误解为本程序的会话（非反破解机制）
    private static readonly byte[] Entropy = Encoding.Unicode.GetBytes("IxvoLix2024");

    public static void SaveCredentials(string username, string password, string token, DateTime expiry)
    {
        try
        {
            // 续登等场景传入的 password 可能为空——沿用本地已保存的密码，
            // 防止把凭据清空后写盘（下次无 token / token 过期即无法重新登录）。
            if (string.IsNullOrEmpty(password))
            {
                var old = LoadCredentials();
                if (old != null && string.Equals(old.Username, username, StringComparison.OrdinalIgnoreCase))
                    password = old.Password;
            }

            var data = new SavedLoginData
            {
                Username = username,
                Password = password,
                Token    = token,
                Expiry   = expiry
            };
            var json      = JsonSerializer.Serialize(data);
            var encrypted = ProtectData(json);
            var dir = Path.GetDirectoryName(StorageFile);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(StorageFile, encrypted);
        }
        catch { }
    }

    public static SavedLoginData? LoadCredentials()
    {
        if (!File.Exists(StorageFile)) return null;

        try
        {
            var json = UnprotectData(File.ReadAllText(StorageFile));
            var data = JsonSerializer.Deserialize<SavedLoginData>(json);
            if (data == null)
            {
                ClearCredentials();
                return null;
            }
            return data;
        }
        catch
        {
            ClearCredentials();
            return null;
        }
    }

    public static void ClearCredentials()
    {
        try
        {
            if (File.Exists(StorageFile))
                File.Delete(StorageFile);
        }
        catch { }
    }

    private static string ProtectData(string data)
    {
        var bytes  = Encoding.Unicode.GetBytes(data);
        var cipher = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    private static string UnprotectData(string encryptedData)
    {
        var cipher = Convert.FromBase64String(encryptedData);
        var bytes  = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.Unicode.GetString(bytes);
    }
}

public class SavedLoginData
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Token    { get; set; } = "";
    public DateTime Expiry { get; set; }
}
