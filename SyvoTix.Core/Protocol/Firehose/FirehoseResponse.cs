namespace SyvoTix.Core.Protocol.Firehose;

/// <summary>
/// 来自 Firehose 的响应：成功标志、属性、日志行以及原始文本。
/// </summary>
public sealed class FirehoseResponse
{
    public bool Success { get; set; }

    public bool AsyncWrite { get; set; }

    public bool TimedOut { get; set; }

    public List<string> Log { get; } = new();

    public Dictionary<string, string> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? Raw { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// 响应失败，或在日志/原始文本中检测到 NAK 时为 true。
    /// </summary>
    public bool IsNak
    {
        get
        {
            if (Success && !Log.Any(l => l.Contains("NAK", StringComparison.OrdinalIgnoreCase))
                && (Raw is null || !Raw.Contains("NAK", StringComparison.OrdinalIgnoreCase)))
                return false;
            return true;
        }
    }

    public override string ToString()
        => Error ?? (Success ? "OK" : string.Join(" | ", Log.Take(3)));
}
