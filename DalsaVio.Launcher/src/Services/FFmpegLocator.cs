using System;
using System.IO;
using System.Diagnostics;

namespace DalsaVio.Launcher.Services
{
    /// <summary>
    /// Locates the FFmpeg and ffprobe executables.
    /// Searches, in order: the app directory, the system PATH, the Winget package
    /// cache, well-known install paths. Returns bare names as a last resort so the
    /// shell can still try to resolve them at run time.
    /// </summary>
    public static class FFmpegLocator
    {
        private static string? _ffmpegPath;
        private static string? _ffprobePath;

        /// <summary>
        /// Cached after the first lookup. LocateBinary never returns null, so even the bare-name
        /// fallback is cached: the search runs at most once per binary per process, and an FFmpeg
        /// installed later is not found until restart.
        /// </summary>
        public static string? FFmpegPath => _ffmpegPath ??= LocateBinary("ffmpeg.exe");
        public static string? FFprobePath => _ffprobePath ??= LocateBinary("ffprobe.exe");

        /// <summary>True only when an actual ffmpeg.exe was found on disk.</summary>
        public static bool IsAvailable =>
            !string.IsNullOrEmpty(FFmpegPath) && File.Exists(FFmpegPath);

        /// <summary>
        /// Every candidate must exist on disk to be returned, except the final bare-name fallback.
        /// </summary>
        private static string? LocateBinary(string binaryName)
        {
            // 1. App directory (ffmpeg bundled alongside DalsaVio.exe).
            string appDirCandidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, binaryName);
            if (File.Exists(appDirCandidate)) return appDirCandidate;

            // 2. PATH, via `where`.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "where.exe",
                    Arguments = binaryName,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc != null)
                {
                    // Read to the end before waiting so a full output pipe cannot stall `where`.
                    // It prints one match per line in PATH order, and the first that still exists
                    // wins.
                    string output = proc.StandardOutput.ReadToEnd().Trim();
                    proc.WaitForExit(3000);
                    if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
                    {
                        foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var candidate = line.Trim();
                            if (File.Exists(candidate)) return candidate;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // `where` failing just means we move on to the next location.
                AppLog.Warn("Could not run 'where' to look for FFmpeg on PATH", ex);
            }

            // 3. Winget package cache.
            string localAppDataPackages = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WinGet", "Packages");

            if (Directory.Exists(localAppDataPackages))
            {
                try
                {
                    // Recursive; inaccessible subfolders are skipped rather than ending the
                    // search. With several packages installed, which match comes first depends on
                    // the file system's enumeration order.
                    string[] found = Directory.GetFiles(localAppDataPackages, binaryName,
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
                    if (found.Length > 0 && File.Exists(found[0])) return found[0];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AppLog.Warn($"Could not search {localAppDataPackages} for {binaryName}", ex);
                }
            }

            // 4. Common manual install locations.
            string[] commonPaths =
            {
                @"C:\Program Files\ffmpeg\bin\" + binaryName,
                @"C:\ffmpeg\bin\" + binaryName,
                @"C:\ProgramData\chocolatey\bin\" + binaryName
            };
            foreach (string path in commonPaths)
            {
                if (File.Exists(path)) return path;
            }

            // Last resort: return bare name and let the shell resolve it at run time.
            return binaryName;
        }
    }
}
