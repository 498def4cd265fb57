/*
 * Log categories for install and uninstall runs, plus severity levels.
 */
namespace BrateRa.Utils
{
    public enum LogKind
    {
        Install,
        Uninstall
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
