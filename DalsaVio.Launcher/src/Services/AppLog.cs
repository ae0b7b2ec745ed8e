using System.IO;

namespace DalsaVio.Launcher.Services;

/// <summary>
/// Minimal file + debug-output logger. The launcher is a silent tray app, so
/// swallowed exceptions never surface anywhere - this gives them a place to go.
///
/// Writes to %LocalAppData%\DalsaVio\logs\dalsavio.log (kept small, rotated once at
/// ~1 MB) and to System.Diagnostics.Trace, which DebugView / VS output can pick up.
/// Writes are serialised with a lock.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Above this size the next write renames the file to a single ".1" backup, so disk use stays
    /// near 2 MB: the live file plus one older copy.
    /// </summary>
    private const long MaxFileBytes = 1 * 1024 * 1024;
    private static readonly object Gate = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaVio", "logs");

    /// <summary>
    /// Captured once at type initialisation, so the default path does not follow a later change to
    /// LocalAppData.
    /// </summary>
    public static string LogFilePath { get; private set; } = Path.Combine(LogDirectory, "dalsavio.log");

    /// <summary>
    /// Points the logger at a different file.
    /// </summary>
    public static void UseLogFile(string path) => LogFilePath = path;

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>
    /// Each call writes exactly one entry; with an exception, ERROR spans several lines and WARN
    /// stays on one line.
    /// </summary>
    private static void Write(string level, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        if (ex is not null)
        {
            // Stack trace only for ERROR, where it's useful; WARN keeps one line.
            line += level == "ERROR" ? $"{Environment.NewLine}{ex}" : $" ({ex.GetType().Name}: {ex.Message})";
        }

        // Traced before the lock so the debug output still gets the line when the file write
        // fails.
        System.Diagnostics.Trace.WriteLine(line, "DalsaVio");

        lock (Gate)
        {
            try
            {
                // Captured under the lock so a UseLogFile elsewhere can't move
                // it mid-write.
                var path = LogFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                // The size is checked before appending, so one entry can push the file a little
                // past the limit. The rotation happens on the next write.
                if (info.Exists && info.Length > MaxFileBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The logger for the logger: a read-only profile disk, or the
                // log file currently locked by another instance. Traced above.
                System.Diagnostics.Trace.WriteLine($"Could not write {LogFilePath}: {e.Message}", "DalsaVio");
            }
        }
    }
}
