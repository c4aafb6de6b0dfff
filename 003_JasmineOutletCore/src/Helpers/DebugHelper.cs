/*
 * Writes each message, prefixed with a local millisecond timestamp, to the console and appends it
 * to a log file that defaults to the application base directory. Failures while appending are
 * swallowed.
 */
namespace Jasmine.Outlet.Core.Helpers;

public static class DebugHelper
{
    private static string? _logFilePath;
    private static readonly object LogLock = new();

    /// <summary>
    /// Resolved lazily on first read. Assigning null makes the next read rebuild the default path.
    /// </summary>
    public static string LogFilePath
    {
        get
        {
            if (_logFilePath == null)
            {
                _logFilePath = Path.Combine(AppContext.BaseDirectory, "waiterpad-debug.log");
            }
            return _logFilePath;
        }
        set => _logFilePath = value;
    }

    /// <summary>
    /// Bypasses string.Format, so braces stay literal. In the other overloads a malformed format
    /// string throws to the caller, because formatting happens before the try block.
    /// </summary>
    public static void Print(string theMessage)
    {
        WriteFormattedLine(theMessage);
    }

    public static void Print(string theFormat, object arg0)
    {
        WriteFormattedLine(string.Format(theFormat, arg0));
    }

    public static void Print(string theFormat, object arg0, object arg1)
    {
        WriteFormattedLine(string.Format(theFormat, arg0, arg1));
    }

    public static void Print(string theFormat, params object[] args)
    {
        WriteFormattedLine(string.Format(theFormat, args));
    }

    private static void WriteFormattedLine(string message)
    {
        var stamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var line = $"[{stamp}] {message}";
        Console.WriteLine(line);

        try
        {
            // Serializes appends from this class within one process. Console output happens
            // outside the lock.
            lock (LogLock)
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Ignore file write errors to prevent recursive exceptions
        }
    }
}
