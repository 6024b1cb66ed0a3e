using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SyvoTix.App.Services;

namespace SyvoTix.App.Dialogs;

/// <summary>
/// 引导文件加载器
/// </summary>
public partial class LoaderPickerDialog : Window
{
    public string? SelectedPath { get; private set; }

    private readonly ObservableCollection<LoaderCandidate> _all
        = new();
    private readonly ObservableCollection<LoaderCandidate> _view
        = new();

    private string _root = "";
    private const int MaxFiles = 4000;
    private string _preselect;
    private bool _filtering;

    private const string PlaceholderSearch =
        "搜索：品牌 / 机型（如 mi、865、redmagic）";

    /// <summary>无关扩展名</summary>
    private static readonly HashSet<string> UselessExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".rtf", ".json", ".ini", ".cfg", ".conf", ".log", ".xml", ".csv", ".tsv",
        ".yaml", ".yml", ".properties", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".svg", ".tif", ".tiff", ".heic",
        ".dll", ".exe", ".msi", ".sys", ".ocx", ".so", ".dylib", ".pdb", ".lib", ".exp", ".jar", ".class",
        ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".sh", ".py", ".pyc", ".js", ".mjs", ".ts", ".html", ".htm",
        ".css", ".java", ".kt", ".c", ".h", ".cpp", ".cs", ".go", ".rs", ".php",
        ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".zst", ".iso", ".apk", ".deb", ".rpm",
        ".lnk", ".url", ".db", ".sqlite", ".sqlite3", ".tmp", ".bak", ".old", ".part", ".crdownload"
    };

    /// <summary>常见无关文件名（不分扩展名）</summary>
    private static readonly HashSet<string> UselessFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini", "thumbs.db", ".ds_store", ".gitignore", ".gitattributes"
    };

    public LoaderPickerDialog(string? current = null, Window? owner = null)
    {
        InitializeComponent();
        if (owner != null) Owner = owner;

        _preselect = current;
        TxtSearch.Text = PlaceholderSearch;
        TxtSearch.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextTertiary");

        DgLoaders.ItemsSource = _view;
        Loaded += OnDialogLoaded;
    }

    public static string? Pick(Window? owner, string? current)
    {
        var dlg = new LoaderPickerDialog(current);
        if (owner != null) dlg.Owner = owner;
        return dlg.ShowDialog() == true ? dlg.SelectedPath : null;
    }

    private async void OnDialogLoaded(object sender, RoutedEventArgs e)
    {
        _root = ResolveInitialRoot(_preselect);
        SetRootText();
        await RescanAsync();
    }

    private static string ResolveInitialRoot(string? current)
    {
        if (!string.IsNullOrWhiteSpace(current))
        {
            var dir = Path.GetDirectoryName(current);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                return dir;
        }

        var last = AppSettings.Current.LastLoaderDir;
        if (!string.IsNullOrWhiteSpace(last) && Directory.Exists(last))
            return last;

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var baseDir = AppContext.BaseDirectory;
        string[] toolCandidates =
        {
            Path.Combine(userProfile, "Downloads", "OneToolBox", "tool", "edl", "firehose"),
            Path.Combine(userProfile, "Downloads", "OneToolBox", "tool", "edl"),
            Path.Combine(baseDir, "firehose"),
            Path.Combine(baseDir, "loaders"),
            Path.Combine(userProfile, "Downloads")
        };
        foreach (var c in toolCandidates)
        {
            if (Directory.Exists(c)) return c;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private void SetRootText() => TxtRoot.Text = _root;

    private async Task RescanAsync()
    {
        var root = _root;
        TxtFilterInfo.Text = "正在扫描…";
        TxtHint.Text = "正在扫描目录…";
        var list = await Task.Run(() => ScanDirectory(root));
        _all.Clear();
        foreach (var item in list.OrderBy(x => x.Relative, StringComparer.OrdinalIgnoreCase))
            _all.Add(item);
        ApplyFilter();
    }

    /// <summary>深度优先扫描，返回候选文件（应用层再做过滤）。</summary>
    private static List<LoaderCandidate> ScanDirectory(string root)
    {
        var list = new List<LoaderCandidate>();
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return list;

        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { continue; }

            foreach (var f in files)
            {
                var name = Path.GetFileName(f);
                if (UselessFileNames.Contains(name)) continue;
                var ext = Path.GetExtension(f);
                var hidden = UselessExtensions.Contains(ext);
                string rel;
                try { rel = Path.GetRelativePath(root, f); }
                catch { rel = name; }

                long size = 0;
                try { size = new FileInfo(f).Length; }
                catch { }

                list.Add(new LoaderCandidate
                {
                    FullPath = f,
                    Relative = rel,
                    Name = name,
                    Size = size,
                    Ext = ext,
                    Hidden = hidden
                });

                if (list.Count >= MaxFiles) return list;
            }

            try
            {
                foreach (var d in Directory.GetDirectories(dir))
                    pending.Push(d);
            }
            catch { }
        }
        return list;
    }

    private void ApplyFilter()
    {
        _filtering = true;
        try
        {
            var showAll = ChkShowAll.IsChecked == true;
            var keyword = GetSearchKeyword();

            _view.Clear();
            var hidden = 0;
            foreach (var c in _all)
            {
                if (!showAll && c.Hidden) { hidden++; continue; }
                if (keyword.Length > 0
                    && c.Relative.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                _view.Add(c);
            }

            var total = _all.Count;
            TxtFilterInfo.Text = showAll
                ? $"共 {total} 个文件（未过滤）"
                : $"可选中 {_view.Count} 个 · 已隐藏 {hidden} 个无关文件";

            TxtHint.Text = _view.Count == 0
                ? "没有可选的引导文件，试试换个目录，或勾选「显示全部文件」"
                : "双击一行即可加载";

            TxtSubtitle.Text = showAll ? "显示全部文件" : "已自动滤掉无关文件";
            PreselectIfPossible();
        }
        finally
        {
            _filtering = false;
        }
    }

    private string GetSearchKeyword()
    {
        var v = TxtSearch.Text ?? "";
        return v == PlaceholderSearch ? "" : v.Trim();
    }

    private void PreselectIfPossible()
    {
        if (string.IsNullOrWhiteSpace(_preselect)) return;
        var m = _view.FirstOrDefault(x =>
            string.Equals(x.FullPath, _preselect, StringComparison.OrdinalIgnoreCase));
        if (m != null)
        {
            DgLoaders.SelectedItem = m;
            DgLoaders.ScrollIntoView(m);
        }
    }

    private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_filtering) return;
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private void TxtSearch_GotFocus(object sender, RoutedEventArgs e) => ClearPlaceholder();

    private void TxtSearch_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtSearch.Text))
            ShowPlaceholder();
    }

    private void ClearPlaceholder()
    {
        if (TxtSearch.Text == PlaceholderSearch)
        {
            TxtSearch.Text = "";
            TxtSearch.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextPrimary");
        }
    }

    private void ShowPlaceholder()
    {
        TxtSearch.Text = PlaceholderSearch;
        TxtSearch.Foreground = (System.Windows.Media.Brush)FindResource("Theme.TextTertiary");
    }

    private void ChkShowAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private async void BtnChangeRoot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择引导文件所在目录",
        };
        try { dlg.InitialDirectory = _root; } catch { }
        if (dlg.ShowDialog(this) != true) return;
        _root = dlg.FolderName;
        SetRootText();
        await RescanAsync();
    }

    private void BtnBrowseAny_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择引导程序",
            Filter = "引导程序 (*.mbn;*.bin;*.elf;*.img)|*.mbn;*.bin;*.elf;*.img|所有文件 (*.*)|*.*",
            FilterIndex = 2,
        };
        try { dlg.InitialDirectory = _root; } catch { }
        if (dlg.ShowDialog(this) == true)
        {
            SelectedPath = dlg.FileName;
            DialogResult = true;
        }
    }

    private void DgLoaders_MouseDoubleClick(object sender,
        System.Windows.Input.MouseButtonEventArgs e) => Confirm();

    private void BtnConfirm_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        if (DgLoaders.SelectedItem is not LoaderCandidate c)
        {
            TxtHint.Text = "请先在列表里选中一个文件";
            return;
        }
        try
        {
            var dir = Path.GetDirectoryName(c.FullPath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                AppSettings.Current.LastLoaderDir = dir;
                AppSettings.Current.Save();
            }
        }
        catch { }
        SelectedPath = c.FullPath;
        DialogResult = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    public sealed class LoaderCandidate
    {
        public string FullPath { get; init; } = "";
        public string Relative { get; init; } = "";
        public string Name { get; init; } = "";
        public long Size { get; init; }
        public string Ext { get; init; } = "";
        public bool Hidden { get; init; }
        public string SizeText => FormatSize(Size);
        public string KindText
            => !string.IsNullOrEmpty(Ext) ? Ext.TrimStart('.').ToUpperInvariant() : "引导程序";
    }

    internal static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "-";
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F0") + " KB";
        return (bytes / 1024.0 / 1024.0).ToString("F2") + " MB";
    }

}
