using System;
using System.IO;
using DalsaVio.Core;

namespace DalsaVio.Launcher.Services;

/// <summary>
/// Gives each run its own temp folder and deletes everything in it when the app closes.
/// </summary>
public class TempDirectoryManager : IDisposable
{
    private static TempDirectoryManager? _instance;
    public static TempDirectoryManager Instance => _instance ??= new TempDirectoryManager();

    private readonly string _sessionRoot;
    public string SessionRoot => _sessionRoot;

    private bool _disposed;

    /// <summary>
    /// Held open without sharing for the whole session, so another instance can tell a running
    /// session's folder from an abandoned one however long ago the folder was written.
    /// </summary>
    private const string LockFileName = "session.lock";
    private readonly FileStream? _sessionLock;

    public TempDirectoryManager()
    {
        var baseTemp = Path.Combine(Path.GetTempPath(), "DalsaVio");
        // A new GUID per instance gives each run its own folder, so concurrent app instances do
        // not share or delete each other's files.
        _sessionRoot = Path.Combine(baseTemp, $"session_{Guid.NewGuid():N}");

        try
        {
            if (!Directory.Exists(_sessionRoot))
                Directory.CreateDirectory(_sessionRoot);
            _sessionLock = new FileStream(Path.Combine(_sessionRoot, LockFileName), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception)
        {
        }

        // Cleanup runs on normal exit and on an unhandled exception; the _disposed flag makes
        // repeated calls harmless.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanUp();
        AppDomain.CurrentDomain.UnhandledException += (s, e) => CleanUp();

        // Stale-folder cleanup runs in the background so startup is not delayed. Only folders not
        // written for more than 24 hours are removed, and a session folder only when no running
        // instance holds its lock file.
        _ = Task.Run(() => CleanupOldSessions(baseTemp));
    }

    private static void CleanupOldSessions(string baseTemp)
    {
        try
        {
            if (!Directory.Exists(baseTemp)) return;
            var now = DateTime.UtcNow;
            // Each deletion is best-effort, so one locked folder does not stop the others from
            // being removed.
            foreach (var dir in Directory.GetDirectories(baseTemp, "*session_*"))
            {
                if (now - Directory.GetLastWriteTimeUtc(dir) > TimeSpan.FromHours(24) && !IsHeldByRunningSession(dir))
                    BestEffort.DeleteDirectory(dir); // a locked, half-written folder must not stop the cleanup
            }

            foreach (var dir in Directory.GetDirectories(baseTemp, "*export_stage_*"))
            {
                if (now - Directory.GetLastWriteTimeUtc(dir) > TimeSpan.FromHours(24))
                    BestEffort.DeleteDirectory(dir);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Could not clean up old temporary folders", ex);
        }
    }

    private static bool IsHeldByRunningSession(string sessionDir)
    {
        try
        {
            using var probe = new FileStream(Path.Combine(sessionDir, LockFileName), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder with no lock file was left by an instance that is no longer running.
            return ex is not FileNotFoundException;
        }
    }

    public string CreateSubdirectory(string name)
    {
        var dirPath = Path.Combine(_sessionRoot, name);
        if (!Directory.Exists(dirPath))
            Directory.CreateDirectory(dirPath);

        return dirPath;
    }

    public void CleanUp()
    {
        if (_disposed) return;
        // Set before deleting, so a failed delete is not retried by the exit or
        // unhandled-exception handlers or the finalizer.
        _disposed = true;

        try
        {
            // The lock file goes first (it deletes itself on close), or it would keep the folder.
            _sessionLock?.Dispose();
            if (Directory.Exists(_sessionRoot))
            {
                // Recursive delete removes the sfx files and any subdirectories; a file still held
                // open makes it fail, and the error is swallowed.
                Directory.Delete(_sessionRoot, true);
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        CleanUp();
        GC.SuppressFinalize(this);
    }

    ~TempDirectoryManager()
    {
        CleanUp();
    }
}
