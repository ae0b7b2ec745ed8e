using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace DalsaVio.Launcher.Services
{
    /// <summary>
    /// Where DalsaVio reads and saves heroes, and how it moves off the old location.
    ///
    /// The old location was <c>Characters</c> folder inside the install folder, seeded (and missing
    /// files copied back) on every start — so removing a bundled hero was pointless, because it was
    /// put back on the next start. One library in one user-owned folder is the fix; this class is
    /// also what makes that switch carry an existing install's personal heroes across instead of
    /// appearing to lose them.
    /// </summary>
    public static class HeroLibraryLocation
    {
        /// <summary>
        /// Left in the user library once the one-time copy out of the install folder has happened, so
        /// that the copy is not repeated on every start after the first.
        /// </summary>
        public const string MigratedMarkerFile = ".migrated_from_install_folder";

        /// <summary>
        /// Names of the starter heroes this install has already put in the user library. A starter is
        /// added at most once per name, so deleting one of them does not bring it back. Heroes named
        /// in this file are never added again.
        /// </summary>
        public const string SeededStartersFile = "seeded_starters.json";

        private const string LegacyFolderName = "Characters";

        /// <summary>Where it lives for a packaged install: <c>%LocalAppData%\DalsaVio\Characters</c>.</summary>
        public static string DefaultUserLibrary =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaVio", LegacyFolderName);

        /// <summary>
        /// The directory the app should read and save heroes in, creating it if it is absent.
        ///
        /// When the app is being run out of a source checkout (a folder with DalsaVio.slnx above it),
        /// the source tree's own <c>Characters</c> is still used: that is the copy the repository
        /// owns, and redirecting a developer's launch to their LocalAppData would be surprising.
        /// </summary>
        public static string Resolve()
        {
            // A source checkout uses its own Characters folder and skips migration and starter
            // seeding entirely.
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            if (FindSourceTree(appDir) is null)
            {
                return Resolve(appDir, DefaultUserLibrary);
            }
            return ResolveInSourceTree(appDir);
        }

        /// <summary>
        /// Resolves to <paramref name="userLibrary"/>, seeding it once from <paramref name="appDir"/>'s
        /// <c>Characters</c> folder if that folder exists and the seed has not happened before.
        ///
        /// The seed copies files that are not already present by the same name and never overwrites or
        /// deletes. Copying the old folder is what keeps a pre-existing install from opening onto an
        /// apparently empty library, and <see cref="SeedStarters"/> is what keeps it from filling
        /// again once the user has cleared it.
        /// </summary>
        public static string Resolve(string appDir, string userLibrary)
        {
            // Created first so the marker and the starter list always have somewhere to be
            // written.
            Directory.CreateDirectory(userLibrary);

            string installFolder = Path.Combine(appDir, LegacyFolderName);
            if (!Directory.Exists(installFolder))
            {
                return userLibrary;
            }

            string markerFile = Path.Combine(userLibrary, MigratedMarkerFile);
            if (!File.Exists(markerFile))
            {
                try
                {
                    CopyMissing(installFolder, userLibrary);
                    // Written only after the whole copy succeeded. Only the file's existence is
                    // checked; its text is informational.
                    File.WriteAllText(
                        markerFile,
                        $"Copied from {installFolder} on {DateTime.Now:yyyy-MM-dd HH:mm}. " +
                        "The original files were left in place.");
                    AppLog.Info($"Moved the hero library from {installFolder} to {userLibrary}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // No marker yet means the next start tries again, rather than treating a
                    // half-copied library as finished.
                    AppLog.Warn($"Could not copy the hero library from {installFolder}; will retry next start", ex);
                }
            }

            // Runs on every start, marker or not; the starter list is what keeps deleted heroes
            // from returning.
            SeedStarters(installFolder, userLibrary);

            return userLibrary;
        }

        /// <summary>
        /// Adds any starter hero shipped with this build to the user library exactly once.
        ///
        /// Extracted out of <see cref="Resolve(string,string)"/> because running that seed on every
        /// start is what this class is fixing: it put a deleted bundled hero back the next time the
        /// app opened, so the library could never be cleared.
        /// </summary>
        private static void SeedStarters(string installLibrary, string userLibrary)
        {
            string seededList = Path.Combine(userLibrary, SeededStartersFile);

            HashSet<string> alreadySeeded;
            try
            {
                // A file holding JSON null counts as an empty list. Names compare
                // case-insensitively, so "A.hero" and "a.hero" are the same starter.
                alreadySeeded = File.Exists(seededList)
                    ? new HashSet<string>(
                        JsonSerializer.Deserialize<List<string>>(File.ReadAllText(seededList)) ?? new List<string>(),
                        StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // If the record of what was already seeded cannot be read, not seeding is the safer
                // direction: the alternative is putting deleted heroes back.
                AppLog.Warn("Could not read the starter hero list; not adding starters this time", ex);
                return;
            }

            bool changed = false;
            // Only top-level *.hero files are starters, although CopyMissing also copies
            // subfolders.
            foreach (string file in Directory.GetFiles(installLibrary, "*.hero"))
            {
                string name = Path.GetFileName(file);
                if (!alreadySeeded.Add(name))
                {
                    continue;
                }

                // Recorded even when the destination already exists, so a hero carried over by
                // migration or added by the user is marked seeded without being overwritten.
                changed = true;
                string destination = Path.Combine(userLibrary, name);
                try
                {
                    if (!File.Exists(destination))
                    {
                        File.Copy(file, destination);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Forgotten, so the next start still considers this a starter to add.
                    alreadySeeded.Remove(name);
                    AppLog.Warn($"Could not add the starter hero {name}", ex);
                }
            }

            // Rewritten only when a new name was seen; sorting keeps the file's content stable
            // between writes.
            if (!changed)
            {
                return;
            }

            try
            {
                File.WriteAllText(
                    seededList,
                    JsonSerializer.Serialize(
                        alreadySeeded.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Could not save the starter hero list", ex);
            }
        }

        /// <summary>Recursive copy that leaves existing target files alone and never deletes.</summary>
        private static void CopyMissing(string source, string target)
        {
            // Target subfolders are created as the recursion descends. A file already present by
            // name is skipped whatever its contents.
            Directory.CreateDirectory(target);

            foreach (string file in Directory.GetFiles(source))
            {
                string destination = Path.Combine(target, Path.GetFileName(file));
                if (!File.Exists(destination))
                {
                    File.Copy(file, destination);
                }
            }

            foreach (string directory in Directory.GetDirectories(source))
            {
                CopyMissing(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        private static string? FindSourceTree(string appDir)
        {
            // Walks from appDir up to the drive root; null means no ancestor holds DalsaVio.slnx.
            for (var dir = new DirectoryInfo(appDir); dir is not null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "DalsaVio.slnx")))
                {
                    return dir.FullName;
                }
            }
            return null;
        }

        private static string ResolveInSourceTree(string appDir)
        {
            for (var dir = new DirectoryInfo(appDir); dir is not null; dir = dir.Parent)
            {
                // Tested before the project file, so an existing Characters folder at a level
                // wins; at the folder with DalsaVio.Launcher.csproj one is created instead of
                // climbing further.
                string candidate = Path.Combine(dir.FullName, LegacyFolderName);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }

                if (File.Exists(Path.Combine(dir.FullName, "DalsaVio.Launcher.csproj")))
                {
                    Directory.CreateDirectory(candidate);
                    return candidate;
                }
            }

            // Reached only when neither is found up to the root.
            string fallback = Path.Combine(appDir, LegacyFolderName);
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }
}
