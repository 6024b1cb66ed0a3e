/*
 * Writes log lines to one UTF-8 file in a logs folder under the app's base directory. The file is
 * opened on the first write and named after that write's timestamp. A lock serializes callers, and
 * any I/O failure is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace SyvoTix.App.Services;

public static class SessionLogFile
{
    private static readonly object Gate = new();
    private static StreamWriter? _writer;

    public static void Append(DateTime timestamp, string level, string message)
    {
        try
        {
            lock (Gate)
            {
                EnsureOpen(timestamp);
                _writer!.WriteLine($"[{timestamp:HH:mm:ss}] [{level}] {message}");
            }
        }
        catch
        {
        }
    }

    private static void EnsureOpen(DateTime start)
    {
        // Once open, the writer is reused, so later timestamps never rename the file. AutoFlush
        // sends each line to disk immediately, and append: false overwrites a file with the same
        // name.
        if (_writer is not null) return;
        var dir = Path.Combine(AppContext.BaseDirectory, "logs");
        Directory.CreateDirectory(dir);
        var name = $"IxvoLix_{start:yyyyMMdd_HHmmss}.log";
        _writer = new StreamWriter(Path.Combine(dir, name), append: false, Encoding.UTF8)
        {
            AutoFlush = true
        };
    }
}
