using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SyvoTix.App.Services;

/// <summary>
/// 读取本机 Wallpaper Engine 的壁纸：每张壁纸一个目录，内含 project.json（title、type、file、preview），
/// 位于 Steam 的 steamapps/workshop/content/431960 或程序的 projects/myprojects。
/// </summary>
public static class WallpaperEngineService
{
    private static readonly string[] VideoExtensions = { ".mp4", ".webm", ".avi", ".mkv", ".mov", ".wmv" };
    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };

    public class WallpaperItem
    {
        public string Title { get; set; } = "";
        public string Folder { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public WallpaperSourceKind SourceKind { get; set; }
        /// <summary>素材取自壁纸工程的预览图（低清）。</summary>
        public bool FromPreview { get; set; }
        public bool Usable => SourceKind != WallpaperSourceKind.None;
        public string TypeText { get; set; } = "";
    }

    /// <summary>本机 Wallpaper Engine 的壁纸目录（创意工坊与 myprojects）。</summary>
    private static IEnumerable<string> Roots()
    {
        var steam = new List<string>();
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string path)
            steam.Add(path.Replace('/', '\\'));
        steam.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));

        var libraries = new List<string>(steam);
        foreach (var s in steam)
        {
            var vdf = Path.Combine(s, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        }
        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return Path.Combine(lib, "steamapps", "workshop", "content", "431960");
            yield return Path.Combine(lib, "steamapps", "common", "wallpaper_engine", "projects", "myprojects");
        }
    }

    public static bool IsInstalled() => Roots().Any(Directory.Exists);

    public static List<WallpaperItem> Discover() => Roots().Where(Directory.Exists).SelectMany(DiscoverIn).ToList();

    /// <summary>目录本身是一张壁纸，或其子目录各是一张壁纸。</summary>
    public static List<WallpaperItem> DiscoverIn(string folder)
    {
        var list = new List<WallpaperItem>();
        if (!Directory.Exists(folder)) return list;
        if (File.Exists(Path.Combine(folder, "project.json")))
        {
            list.Add(FromProject(folder));
            return list;
        }
        foreach (var dir in Directory.GetDirectories(folder))
            if (File.Exists(Path.Combine(dir, "project.json")))
                list.Add(FromProject(dir));
        return list;
    }

    /// <summary>把用户选的文件或目录解析成一项背景素材；不存在时返回 null。</summary>
    public static WallpaperItem? ResolveOne(string path)
    {
        if (Directory.Exists(path)) return DiscoverIn(path).FirstOrDefault();
        if (!File.Exists(path)) return null;

        var folder = Path.GetDirectoryName(path) ?? "";
        if (File.Exists(Path.Combine(folder, "project.json")))
        {
            var project = FromProject(folder);
            if (string.Equals(project.SourcePath, path, StringComparison.OrdinalIgnoreCase)) return project;
        }
        var kind = KindOf(path);
        return new WallpaperItem
        {
            Title = Path.GetFileNameWithoutExtension(path),
            Folder = folder,
            SourcePath = path,
            SourceKind = kind,
            TypeText = TypeTextOf(kind),
        };
    }

    private static WallpaperItem FromProject(string folder)
    {
        var item = new WallpaperItem { Folder = folder, Title = Path.GetFileName(folder), TypeText = "无可用素材" };
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "project.json")));
            var root = doc.RootElement;
            string Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            if (Text("title") is { Length: > 0 } title) item.Title = title;
            var type = Text("type").ToLowerInvariant();
            var file = Path.Combine(folder, Text("file"));
            var preview = Path.Combine(folder, Text("preview"));

            if (type == "video" && Text("file").Length > 0 && File.Exists(file))
            {
                item.SourcePath = file;
                item.SourceKind = KindOf(file);
                item.TypeText = "视频";
            }
            else if (Text("preview").Length > 0 && File.Exists(preview))
            {
                // 场景 / 网页是 WE 私有格式，只能用官方预览图
                item.SourcePath = preview;
                item.SourceKind = KindOf(preview);
                item.FromPreview = true;
                item.TypeText = (type == "web" ? "网页" : type == "scene" ? "场景" : "壁纸") + "（预览图）";
            }
        }
        catch { }
        return item;
    }

    private static WallpaperSourceKind KindOf(string file)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        if (VideoExtensions.Contains(ext)) return WallpaperSourceKind.Video;
        if (ext == ".gif") return WallpaperSourceKind.AnimatedGif;
        return ImageExtensions.Contains(ext) ? WallpaperSourceKind.StaticImage : WallpaperSourceKind.None;
    }

    private static string TypeTextOf(WallpaperSourceKind kind) => kind switch
    {
        WallpaperSourceKind.Video => "视频",
        WallpaperSourceKind.AnimatedGif => "动图",
        WallpaperSourceKind.StaticImage => "图片",
        _ => "不支持的格式",
    };
}
