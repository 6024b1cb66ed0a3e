/*
 * Plain data holder: three text values that default to empty, plus a selection flag.
 */
namespace SyvoTix.App.Pages;

public class VisualPartitionInfo
{
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public string Type { get; set; } = "";
    public bool IsSelected { get; set; }
}
