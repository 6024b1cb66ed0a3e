using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyvoTix.App.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    private string _loaderPath = "";
    private string _imageDirectory = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>日志桥：(消息, 级别 success/error/warning/info)。</summary>
    public Action<string, string>? LogAction { get; set; }

    public ObservableCollection<LogEntry> LogLines { get; } = new();

    public string LoaderPath
    {
        get => _loaderPath;
        set { _loaderPath = value; OnPropertyChanged(); }
    }

    public string ImageDirectory
    {
        get => _imageDirectory;
        set { _imageDirectory = value; OnPropertyChanged(); }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class LogEntry
{
    public string Message { get; set; } = "";
    public LogLevel Level { get; set; }
}

public class GptPartitionViewModel
{
    public bool IsSelected { get; set; }
}
