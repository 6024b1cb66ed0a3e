using System.IO;
using System.Windows;
using Microsoft.Win32;
using SyvoTix.App.Services;
using SyvoTix.App.ViewModels;
using SyvoTix.Core.Protocol.Firehose;

namespace SyvoTix.App.Pages;

/// <summary>分区视图：列出镜像目录中所有 rawprogram*.xml 的分区。</summary>
public partial class VisualFlashPage : BasePage
{
    private readonly List<VisualPartitionInfo> _partitions = new();

    public VisualFlashPage()
    {
        InitializeComponent();
        DgPartitions.ItemsSource = _partitions;
    }

    private void BtnBrowseDir_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择镜像目录",
            InitialDirectory = (DataContext as MainViewModel)?.ImageDirectory ?? "",
        };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FolderName))
        {
            ShowError("请选择镜像目录");
            return;
        }
        TxtImageDir.Text = dialog.FolderName;
        LoadPartitions(dialog.FolderName);
    }

    private void LoadPartitions(string dir)
    {
        _partitions.Clear();
        var files = Directory.GetFiles(dir, "rawprogram*.xml");
        if (files.Length == 0)
        {
            DgPartitions.Items.Refresh();
            ShowError("目录中未找到 rawprogram*.xml");
            return;
        }

        try
        {
            foreach (var file in files)
            {
                var entries = QfilXmlParser.ParseRawProgram(file);
                LogInfo($"[分区] {Path.GetFileName(file)}: {entries.Count} 个分区");
                foreach (var entry in entries)
                {
                    _partitions.Add(new VisualPartitionInfo
                    {
                        Name = entry.Label ?? "-",
                        Size = PayloadPage.FormatSize((long)(entry.NumPartitionSectors * entry.SectorSizeInBytes)),
                        Type = string.IsNullOrEmpty(entry.FileName) ? "-" : entry.FileName,
                        IsSelected = !string.IsNullOrEmpty(entry.FileName),
                    });
                }
            }
            ShowSuccess($"已读取 {files.Length} 个 rawprogram 文件，共 {_partitions.Count} 个分区");
        }
        catch (Exception ex)
        {
            LogError($"[分区] 解析失败: {ex.Message}");
            ShowError("rawprogram 文件解析失败");
        }
        DgPartitions.Items.Refresh();
    }

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => SelectAll(true);

    private void BtnSelectNone_Click(object sender, RoutedEventArgs e) => SelectAll(false);

    private void SelectAll(bool selected)
    {
        foreach (var p in _partitions) p.IsSelected = selected;
        DgPartitions.Items.Refresh();
    }
}
