namespace SyvoTix.App.Pages;

public class PayloadPartitionInfo
{
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public long Offset { get; set; }
    public long DataLength { get; set; }
    public bool IsSelected { get; set; }
}
