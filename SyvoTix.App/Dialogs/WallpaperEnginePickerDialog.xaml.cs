/*
 * Modal window that finds wallpapers on the machine and returns the path of the one the user
 * confirms. On load, on refresh, or after a folder is picked, RescanAsync runs discovery on a
 * worker thread, removes duplicates, sorts the results, keeps only video items and counts the
 * rest. It then moves back to the UI thread to refill the shared _items collection bound to the
 * grid and set the hint text. Confirm stores SelectedPath before setting DialogResult, so Pick can
 * read the path once ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SyvoTix.App.Dialogs;

public partial class WallpaperEnginePickerDialog : Window
{
    /// <summary>
    /// Only Confirm assigns this, so it stays null if the dialog is closed any other way.
    /// </summary>
    public string? SelectedPath { get; private set; }

    public WallpaperEnginePickerDialog(Window? owner = null)
    {
        InitializeComponent();
        if (owner is not null) Owner = owner;
        // The grid is bound to this one collection instance, and scans clear and refill it in
        // place rather than replacing it.
        DgItems.ItemsSource = _items;

        // Scanning waits for Loaded, so the window is already on screen while discovery runs.
        Loaded += async (_, _) => await RescanAsync();
    }

    public static string? Pick(Window? owner)
    {
        var dlg = new WallpaperEnginePickerDialog(owner);
        // ShowDialog returns a nullable bool, and only true yields a path; cancel or close gives
        // null.
        return dlg.ShowDialog() == true ? dlg.SelectedPath : null;
    }

    private readonly System.Collections.ObjectModel.ObservableCollection<SyvoTix.App.Services.WallpaperEngineService.WallpaperItem> _items =
        new System.Collections.ObjectModel.ObservableCollection<SyvoTix.App.Services.WallpaperEngineService.WallpaperItem>();

    /// <summary>
    /// The code before Task.Run runs on the calling UI thread, so the confirm button is disabled
    /// and the list is emptied before the worker starts.
    /// </summary>
    private System.Threading.Tasks.Task RescanAsync(string? extraFolder = null)
    {
        SetHint("正在扫描本机的 Wallpaper Engine 壁纸…");
        BtnConfirm.IsEnabled = false;
        _items.Clear();

        return System.Threading.Tasks.Task.Run(() =>
        {
            var all = new System.Collections.Generic.List<SyvoTix.App.Services.WallpaperEngineService.WallpaperItem>();
            // Only one message is kept. If Discover throws, the extra folder is never scanned. If
            // DiscoverIn throws, the items from Discover remain.
            string? error = null;
            try
            {
                all.AddRange(SyvoTix.App.Services.WallpaperEngineService.Discover());
                if (!string.IsNullOrWhiteSpace(extraFolder))
                    all.AddRange(SyvoTix.App.Services.WallpaperEngineService.DiscoverIn(extraFolder));
            }
            catch (Exception ex) { error = ex.Message; }

            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new System.Collections.Generic.List<SyvoTix.App.Services.WallpaperEngineService.WallpaperItem>();
            foreach (var it in all)
            {
                // The key prefers SourcePath and falls back to Folder, and items with neither are
                // dropped. The case-insensitive set lets one path found by both the automatic and
                // the manual scan appear once.
                var key = it.SourcePath ?? it.Folder;
                if (!string.IsNullOrEmpty(key) && seen.Add(key)) unique.Add(it);
            }
            unique.Sort((a, b) =>
            {
                // Comparing b to a puts usable items (true) before unusable ones; ties are ordered
                // by title using the current culture.
                var c = b.Usable.CompareTo(a.Usable);
                return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.CurrentCulture);
            });

            var playable = new System.Collections.Generic.List<SyvoTix.App.Services.WallpaperEngineService.WallpaperItem>();
            int hidden = 0;
            foreach (var it in unique)
            {
                if (it.SourceKind == SyvoTix.App.Services.WallpaperSourceKind.Video) playable.Add(it);
                else hidden++;
            }

            // Invoke blocks the worker until the UI is updated. The error hint is set after
            // ShowResult, so it replaces the count hint.
            Dispatcher.Invoke(() =>
            {
                ShowResult(playable, extraFolder, hidden);
                if (error != null) SetHint("扫描出错: " + error);
            });
        });
    }

    private void ShowResult(System.Collections.Generic.List<SyvoTix.App.Services.WallpaperEngineService.WallpaperItem> list, string? extraFolder, int hidden = 0)
    {
        _items.Clear();
        foreach (var it in list) _items.Add(it);

        string hiddenNote = hidden > 0
            ? $"\n・另有 {hidden} 张场景/网页(scene/web)类壁纸已隐藏：它们是 WE 私有格式，本工具只能拿官方预览素材顶上，铺满窗口会发虚。"
            : "";

        if (_items.Count == 0)
        {
            TxtEmpty.Visibility = Visibility.Visible;
            // Only the installed branch appends hiddenNote; the not-installed message never
            // mentions hidden items.
            TxtEmpty.Text = SyvoTix.App.Services.WallpaperEngineService.IsInstalled()
                ? "扫描到 Wallpaper Engine，但这个目录里没有找到可用素材。\n\n" +
                  "・本工具只列**视频类**壁纸（mp4/webm 等，直接播放，清晰度最高）；\n" +
                  "・如果壁纸存在别的磁盘，可以点右上角「手动指定文件夹」直接选它的目录。" + hiddenNote
                : "没有在本机找到 Wallpaper Engine 的壁纸目录。\n\n" +
                  "・如果确实装了，请点右上角「手动指定文件夹」，\n" +
                  "  选择 Steam\\steamapps\\workshop\\content\\431960，\n" +
                  "  或 Wallpaper Engine\\projects\\myprojects；\n" +
                  "・也可以直接用左侧的「选择文件」挑一个本地图片/视频当背景。";
            SetHint("未找到可用壁纸");
            return;
        }

        TxtEmpty.Visibility = Visibility.Collapsed;
        // A non-null extraFolder selects the merged-folder wording instead of the double-click
        // tip.
        SetHint((extraFolder != null ? $"已合并手动目录：共 {_items.Count} 张可用壁纸" : $"共 {_items.Count} 张可用壁纸（双击一行即可）") + hiddenNote);
    }

    private void SetHint(string text)
    {
        TxtHint.Text = text;
    }

    // ---------- 事件 ----------
    private async void BtnRefresh_Click(object _, RoutedEventArgs e)
    {
        await RescanAsync();
    }

    private async void BtnPickFolder_Click(object _, RoutedEventArgs e)
    {
        var dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
        {
            Description = "选择 Wallpaper Engine 壁纸目录（创意工坊 431960，或 projects\\myprojects）",
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog(this) != true) return;
        await RescanAsync(dlg.SelectedPath);
    }

    private void DgItems_SelectionChanged(object _, System.Windows.Controls.SelectionChangedEventArgs __)
    {
        var it = DgItems.SelectedItem as SyvoTix.App.Services.WallpaperEngineService.WallpaperItem;
        BtnConfirm.IsEnabled = it?.Usable ?? false;

        if (it is null)
        {
            TxtHint.Text = "双击一行即可直接使用";
            return;
        }
        TxtHint.Text = it.Usable
            ? $"将使用：{it.SourcePath}（{it.TypeText}）"
            : it.TypeText + " —— 该壁纸目录里没有可直接使用的素材，请在 Wallpaper Engine 中导出后再用「选择文件」载入";
    }

    private void DgItems_MouseDoubleClick(object _, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicking an unusable row does nothing, while the Confirm button passes every
        // selected row to Confirm, which shows a hint for unusable ones.
        if (DgItems.SelectedItem is SyvoTix.App.Services.WallpaperEngineService.WallpaperItem it && it.Usable)
            Confirm(it);
    }

    private void BtnConfirm_Click(object _, RoutedEventArgs e)
    {
        if (DgItems.SelectedItem is SyvoTix.App.Services.WallpaperEngineService.WallpaperItem it) Confirm(it);
    }

    private void Confirm(SyvoTix.App.Services.WallpaperEngineService.WallpaperItem item)
    {
        if (!item.Usable)
        {
            SetHint(item.TypeText + " —— 不能直接使用");
            return;
        }
        SelectedPath = item.SourcePath;
        // Setting DialogResult on a modal window closes it; SelectedPath must be assigned first.
        DialogResult = true;
    }

    private void CloseButton_Click(object _, RoutedEventArgs e) => DialogResult = false;

    private void TitleBar_MouseLeftButtonDown(object _, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, and this check ensures that.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
