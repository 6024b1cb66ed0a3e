/*
 * Four log message kinds; Info is zero and Error the highest value.
 */
namespace SyvoTix.App.ViewModels;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}
