using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Text;

namespace JasmineLocalAPI.Helpers;

/// <summary>
/// Helper class for debugging and logging.
/// Writes to stdout (always, so SignalR/UI log capture still works) and,
/// when DebugLogging is enabled in configuration, to a timestamped daily
/// log file under the configured folder relative to the application base.
/// </summary>
public static class DebugHelper
{
    private static IConfiguration? _configuration;
    private static readonly object _fileLock = new object();
    private static DateTime _lastCleanupDate = DateTime.MinValue;

    /// <summary>
    /// Wires the app configuration in. Called once at startup.
    /// </summary>
    public static void Configure(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Print a message to the console and (if enabled) the debug log file
    /// </summary>
    public static void Print(string theMessage)
    {
        WriteLine(theMessage);
    }

    /// <summary>
    /// Print a formatted message to the console and (if enabled) the debug log file
    /// </summary>
    public static void Print(string theFormat, object arg0)
    {
        WriteLine(string.Format(theFormat, arg0));
    }

    /// <summary>
    /// Print a formatted message to the console and (if enabled) the debug log file
    /// </summary>
    public static void Print(string theFormat, object arg0, object arg1)
    {
        WriteLine(string.Format(theFormat, arg0, arg1));
    }

    /// <summary>
    /// Print a formatted message to the console and (if enabled) the debug log file
    /// </summary>
    public static void Print(string theFormat, params object[] args)
    {
        WriteLine(string.Format(theFormat, args));
    }

    private static void WriteLine(string message)
    {
        var now = DateTime.Now;
        // Local time is used both for the line stamp and, further down, for the daily file name,
        // so a day's file runs from local midnight to local midnight.
        var line = $"[{now:HH:mm:ss.fff}] {message}";
        Console.WriteLine(line);

        AppendToFileIfEnabled(now, line);
    }

    private static void AppendToFileIfEnabled(DateTime now, string line)
    {
        // Before Configure is called, or when logging is disabled, output goes only to the
        // console.
        if (_configuration == null || !_configuration.GetValue<bool>("DebugLogging:Enabled"))
        {
            return;
        }

        try
        {
            var folderSetting = _configuration["DebugLogging:Folder"] ?? "Logs";
            var logDir = Path.IsPathRooted(folderSetting)
                ? folderSetting
                : Path.Combine(AppContext.BaseDirectory, folderSetting);
            // The setting is re-read on every line, so changes to configuration take effect
            // without a restart; 0 or a negative value turns off cleanup.
            var retainDays = _configuration.GetValue<int?>("DebugLogging:RetainDays") ?? 14;

            var filePath = Path.Combine(logDir, $"JasmineLocalAPI-{now:yyyy-MM-dd}.log");

            // One lock serialises appends from all threads so lines do not interleave; cleanup
            // runs at most once per local date for each process.
            lock (_fileLock)
            {
                Directory.CreateDirectory(logDir);
                File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);

                if (retainDays > 0 && _lastCleanupDate != now.Date)
                {
                    _lastCleanupDate = now.Date;
                    // Example: with 14 days kept on 2 March the cutoff is 17 February, and files
                    // last written before that date are deleted.
                    CleanupOldLogs(logDir, now.Date.AddDays(-retainDays));
                }
            }
        }
        catch
        {
            // File logging must never break normal operation
        }
    }

    private static void CleanupOldLogs(string logDir, DateTime cutoffDate)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(logDir, "JasmineLocalAPI-*.log"))
            {
                // Age is judged by the file's last-write time and not by the date in its name.
                if (File.GetLastWriteTime(file).Date < cutoffDate)
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
            // Cleanup failures are not fatal
        }
    }
}
