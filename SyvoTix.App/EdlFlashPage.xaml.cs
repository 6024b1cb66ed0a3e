/*
 * Code-behind for a WPF page that shows a random tip from a fixed list every five seconds and lets
 * the user fill in the MainViewModel's loader path and image directory by double-clicking their
 * boxes. A checkbox in each partition group header selects or clears every partition in that
 * group. The handlers work only through the page's DataContext, and the double-click handlers do
 * nothing unless it is a MainViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SyvoTix.App.ViewModels;
using Microsoft.Win32;

namespace SyvoTix.App;

public partial class EdlFlashPage : UserControl
{
    /// <summary>
    /// DispatcherTimer raises Tick on the UI thread, so ShowRandomTip can set TipText directly
    /// without marshalling.
    /// </summary>
    private readonly DispatcherTimer _tipTimer;
    /// <summary>
    /// Entries are picked uniformly by index, and the length is read at each draw, so entries can
    /// be added or removed with no other change.
    /// </summary>
    private readonly string[] _tips = new[]
    {
        // 技术提示
        "如无把握，请勿勾选不明分区进行操作。",
        "刷写前请确认已备份重要数据。",
        "请确保设备电量充足，避免刷写过程中断电。",
        "使用原装数据线可提高连接稳定性。",
        "刷写过程中请勿断开USB连接。",
        "不同芯片型号需要对应的loader文件。",
        "GPT分区表损坏可能导致设备无法启动。",
        "清除数据操作不可恢复，请谨慎使用。",
        "9008模式下操作需安装高通驱动。",
        "FastbootD模式适用于动态分区设备。",
        "OEM解锁后设备数据将被清空。",
        "建议在刷写前先读取原始分区表备份。",
        "刷写完成后建议重启设备验证系统。",
        "存储品牌信息可用于判断闪存类型。",
        "擦除LUN将清除该分区所有数据。",
        "切换槽位前请确认当前活动槽位。",
        "EDL模式下请勿强制断开设备连接。",
        "修复GPT可解决分区表损坏问题。",
        "写入GPT前请确认镜像文件完整性。",
        "保持数据刷写可避免用户数据丢失。",
        
        // 人生哲理
        "人生就像刷机，选错固件可以重来，选错路却很难回头。",
        "耐心是刷机者最好的工具，急躁只会导致失败。",
        "数据备份是对自己最好的保护，无论在手机里还是生活中。",
        "每一次重启都是一次新的开始。",
        "不要等到丢失数据才懂得备份的重要。",
        "稳定的连接来自优质的选择，生活亦是如此。",
        "分区就像人生，每一块都有它的意义。",
        "刷写有风险，操作需谨慎，人生亦如此。",
        "成功的刷机需要耐心，成功的人生需要坚持。",
        "工具再好，也要用心使用，生活亦是如此。",
        "每一次点击确认前，都要想好后果。",
        "刷机如做人，稳扎稳打才能成功。",
        "没有备份的刷机就像没有退路的冒险。",
        "重启不是逃避，而是为了更好地出发。",
        "存储空间就像时间，总是在不经意间用完。",
        "驱动是连接的基础，能力是成功的基石。",
        "Loader就像引路人，没有它设备无法前行。",
        "操作前多思考，后悔时已来不及。",
        "数据无价，操作有价，三思而后行。",
        "人生没有回滚按钮，每一步都要谨慎。",
        "就像刷机需要合适的loader，人生需要正确的方向。",
        "耐心等待进度条，就像等待花开。",
        "失败不可怕，可怕的是不敢再试。",
        "每一次成功的刷机都是一次成长。",
        "工具是手的延伸，思考是心的延伸。",
        "稳定的电源就像稳定的情绪，是成功的基础。",
        "分区表就像人生规划，乱了就要整理。",
        "操作有风险，决策需谨慎。",
        "进度条走完不代表成功，验证才是关键。",
        "人生如刷机，不是每次都能一次成功。",
        "备份是对未来的负责，就像回忆是对过去的珍惜。",
        "选择比努力更重要，loader选错一切白费。",
        "慢一点没关系，稳一点才重要。",
        "错误日志是成长的记录，别害怕看到它。",
        "就像修复GPT，人生的问题也能被修复。",
        "每一次断开都是为了更好的连接。",
        "就像设备需要重启，人也需要休息。",
        "不要让焦虑像错误代码一样堆积。",
        "保持学习，就像保持固件更新。",
        "就像数据线需要完好，人际关系也需要维护。"
    };
    private readonly Random _random = new();

    public EdlFlashPage()
    {
        InitializeComponent();
        _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _tipTimer.Tick += (_, _) => ShowRandomTip();
        _tipTimer.Start();
        // Fills the tip area at once instead of leaving it empty for the first five seconds.
        ShowRandomTip();
    }

    private void ShowRandomTip()
    {
        // Next(n) returns 0 to n-1, so the index is always in range, and the same tip can come up
        // twice in a row.
        TipText.Text = _tips[_random.Next(_tips.Length)];
    }

    private void LoaderBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The current path is passed as the dialog's starting value, and a null result means the
        // user cancelled, which leaves LoaderPath unchanged.
        var path = Dialogs.LoaderPickerDialog.Pick(Window.GetWindow(this), vm.LoaderPath);
        if (path != null)
        {
            vm.LoaderPath = path;
        }
    }

    private void ImageDirBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var dialog = new OpenFolderDialog
        {
            Title = "选择镜像目录"
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a confirmed
        // choice.
        if (dialog.ShowDialog() == true)
        {
            vm.ImageDirectory = dialog.FolderName;
        }
    }

    private void LunGroupCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox) return;
        // The checkbox sits in a group header, so its DataContext is the group rather than a
        // single partition.
        var group = checkBox.DataContext as System.Windows.Data.CollectionViewGroup;
        if (group is null) return;

        foreach (var item in group.Items.OfType<GptPartitionViewModel>())
        {
            // A null (indeterminate) state is treated as unchecked, so it clears the whole group.
            item.IsSelected = checkBox.IsChecked == true;
        }
    }
}
