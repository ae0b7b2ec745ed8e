/*
 * Keeps one shared roster of hero packs found in a library folder and shows a desktop overlay
 * window for each hero that is active. Initialize starts two dispatcher timers: one turns nearby
 * heroes away from each other, and the other spawns or dismisses heroes by each pack's schedule.
 * It then loads saved settings and starts a scan. The scan first copies verified .hero files from
 * the Downloads folder into the library, then loads any pack files and pack folders it has not
 * seen yet. Scans and imports share one semaphore, so a scan never reads a half-copied file. Hub
 * settings and per-pack overrides are saved as JSON in the library folder and applied again after
 * every scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DalsaVio.Core;
using DalsaVio.Core.Packs;
using DalsaVio.Launcher.Models;
using DalsaVio.Launcher.Views;

namespace DalsaVio.Launcher.Services;

/// <summary>
/// Owns the lifetime of every overlay it spawns. Its DispatcherTimers tick on the dispatcher of the
/// thread that created the hub, so the roster and overlays are handled on that thread.
/// </summary>
public class DesktopHeroHub
{
    private static DesktopHeroHub? _instance;
    /// <summary>
    /// Built on first access with the default constructor, which resolves the library folder and
    /// the user's Downloads folder. Tests use the internal constructor instead.
    /// </summary>
    public static DesktopHeroHub Instance => _instance ??= new DesktopHeroHub();

    /// <summary>
    /// Stays null until EnsureTrayIcon runs, and ExitHub sets it back to null. Tooltip and balloon
    /// calls do nothing while it is null.
    /// </summary>
    private TrayIconManager? _trayIcon;
    /// <summary>
    /// Hub-level flag flipped by ToggleBossKeyAll. The tooltip reads it; each overlay keeps its own
    /// hidden state.
    /// </summary>
    private bool _isBossKeyHidden;
    /// <summary>
    /// Flipped by TogglePauseAll, which then pauses or resumes every active overlay to match.
    /// </summary>
    private bool _isAllPaused;
    /// <summary>
    /// Fixed at construction. ImportNewDownloads reads it, so a test can point the import at a
    /// folder of its own.
    /// </summary>
    private readonly string _downloadsDirectory;

    /// <summary>
    /// Root of the hero library. Pack files, pack folders, hub_settings.json, hub_preferences.json
    /// and known_downloads.json all live directly in this folder.
    /// </summary>
    public string CharactersDirectory { get; private set; }

    // Packs whose spawn is in flight, so a second request does not spawn them twice.
    private readonly HashSet<string> _spawningPackIds = new(StringComparer.OrdinalIgnoreCase);

    // Serialises folder scans and the publishing of imported packs.
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    /// <summary>
    /// Calls CheckCollisions on each tick once Initialize has started it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _collisionTimer = new();
    /// <summary>
    /// Calls CheckSchedule on each tick. The schedule is re-checked only this often unless
    /// EvaluateScheduleNow is called.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _schedulerTimer = new();

    /// <summary>
    /// Saved as KeepHeroesApart. When false, CheckCollisions returns at once.
    /// </summary>
    public bool EnableAntiCollision { get; set; } = true;
    /// <summary>
    /// Saved as FollowSchedules. When false, CheckSchedule neither spawns nor dismisses anything.
    /// </summary>
    public bool EnableAutoScheduling { get; set; } = true;
    /// <summary>
    /// Upper limit on active heroes that the scheduler respects. LoadHubSettings clamps it to 1–10.
    /// ToggleHero and SpawnAll do not check it.
    /// </summary>
    public int MaxSimultaneousBuddies { get; set; } = 3;

    /// <summary>
    /// Fires after the roster changes (pack imported, removed, or the hero on
    /// screen changes) so the launcher can repaint without polling.
    /// </summary>
    public event Action? OnRosterChanged;

    /// <summary>The .hero packs the hub knows about — the loaded heroes.</summary>
    public System.Collections.ObjectModel.ObservableCollection<HeroPack> InstalledPacks { get; } = new();

    /// <summary>
    /// Production path: the library comes from HeroLibraryLocation, with a fallback, and Downloads
    /// is the Downloads folder under the user profile.
    /// </summary>
    public DesktopHeroHub() : this(FindCharactersDirectory(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")) { }

    /// <summary>
    /// The test constructor. <c>ScanCharactersFolderAsync</c> reads both the
    /// resolved <see cref="CharactersDirectory"/> and the Downloads folder, so
    /// a test must pass both. Pass a non-existent directory to skip the
    /// Downloads import.
    /// </summary>
    internal DesktopHeroHub(string charactersDirectory, string downloadsDirectory)
    {
        CharactersDirectory = charactersDirectory;
        _downloadsDirectory = downloadsDirectory;
    }

    /// <summary>
    /// Returns the resolved library folder. If resolving throws, it logs a warning and falls back
    /// to the default user library, creating that folder first so later writes have somewhere to
    /// go.
    /// </summary>
    private static string FindCharactersDirectory()
    {
        try
        {
            return HeroLibraryLocation.Resolve();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not prepare the hero library folder", ex);
            // This fallback is outside the try, so an exception here propagates to the
            // constructor's caller.
            Directory.CreateDirectory(HeroLibraryLocation.DefaultUserLibrary);
            return HeroLibraryLocation.DefaultUserLibrary;
        }
    }

    /// <summary>
    /// Makes Initialize idempotent across the singleton's lifetime.
    /// </summary>
    private bool _isInitialized;

    public void Initialize(bool hideToTray = true)
    {
        // A second call returns here, so the Tick handlers and the mute subscription are never
        // attached twice.
        if (_isInitialized) return;
        _isInitialized = true;

        // With hideToTray false there is no tray yet, but SpawnHeroAsync calls EnsureTrayIcon, so
        // the first spawned hero still creates one.
        if (hideToTray)
            EnsureTrayIcon();

        // The collision check runs about eight times a second.
        _collisionTimer.Interval = TimeSpan.FromMilliseconds(120);
        _collisionTimer.Tick += (s, e) => CheckCollisions();
        _collisionTimer.Start();

        _schedulerTimer.Interval = TimeSpan.FromSeconds(2);
        _schedulerTimer.Tick += (s, e) => CheckSchedule();
        _schedulerTimer.Start();

        // The timers are already started, but their ticks are queued on the dispatcher. When
        // Initialize runs on that dispatcher's thread, the loaded settings are in place before the
        // first tick.
        LoadHubSettings();
        // Subscribed after LoadHubSettings, so restoring the saved mute state does not write the
        // file straight back. Any later mute change saves it.
        SoundEffectManager.Instance.OnMuteChanged += _ => SaveHubSettings();

        // Not awaited. The scan takes the lock synchronously and hands file work to a background
        // task. Its own catch logs failures, so none reach this caller.
        ScanCharactersFolderAsync();
    }

    /// <summary>
    /// Idempotent: the first call creates the tray icon and wires its commands to hub methods, and
    /// later calls return at once.
    /// </summary>
    public void EnsureTrayIcon()
    {
        if (_trayIcon != null) return;
        _trayIcon = new TrayIconManager();
        // The tray owns the global boss key. Overlays are spawned with their own boss key turned
        // off, and ToggleBossKeyAll forwards to each of them.
        _trayIcon.EnableGlobalBossKey = true;
        _trayIcon.CharacterName = "DalsaVio Launcher";
        // The method itself is passed rather than a built menu, so the tray gets a fresh menu each
        // time it calls the provider.
        _trayIcon.ContextMenuProvider = BuildContextMenu;
        _trayIcon.OnGlobalBossKeyRequested += ToggleBossKeyAll;
        _trayIcon.OnTogglePauseRequested += TogglePauseAll;
        _trayIcon.OnOpenLauncherRequested += OpenLauncher;
        _trayIcon.OnExitAppRequested += ExitHub;
        _trayIcon.Initialize();
        // Sets the tooltip at once so it reflects a roster that may already be loaded.
        UpdateTrayTooltip();
    }

    /// <summary>
    /// Opens the characters library folder in Explorer. An exception from
    /// Process.Start must not escape the command/tray handler.
    /// </summary>
    public void OpenCharactersFolder()
    {
        try
        {
            // Creates the folder first so the shell has a real path to open.
            if (!Directory.Exists(CharactersDirectory))
                Directory.CreateDirectory(CharactersDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = CharactersDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Could not open {CharactersDirectory}", ex);
        }
    }

    public void OpenLauncher()
    {
        try
        {
            // Queued on the UI dispatcher so the call works from tray callbacks. If
            // Application.Current is null, nothing happens.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => HeroLauncherWindow.ShowLauncher()));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not open the launcher window", ex);
        }
    }

    public void ShowTrayNotification(string title, string message)
    {
        // Silently dropped when there is no tray icon.
        _trayIcon?.ShowBalloonTip(title, message);
    }

    public void UpdateTrayTooltip()
    {
        if (_trayIcon == null) return;
        // Example: 2 of 5 packs active while paused gives "DalsaVio: 2 of 5 heroes on screen
        // (paused)". When both flags are set, "(hidden)" wins over "(paused)".
        var activeCount = InstalledPacks.Count(p => p.IsActive);
        var totalCount = InstalledPacks.Count;
        var status = _isBossKeyHidden ? " (hidden)" : _isAllPaused ? " (paused)" : "";
        var tooltipText = $"DalsaVio: {activeCount} of {totalCount} {(totalCount == 1 ? "hero" : "heroes")} on screen{status}";
        _trayIcon.UpdateTooltip(tooltipText);
    }

    public ContextMenu BuildContextMenu()
    {
        // The tray menu only opens the launcher or exits. Per-hero actions are not offered here.
        var menu = new ContextMenu { HasDropShadow = true };

        var openLauncherItem = new MenuItem { Header = "Open DalsaVio Launcher", FontWeight = FontWeights.Bold };
        openLauncherItem.Click += (s, e) => OpenLauncher();
        menu.Items.Add(openLauncherItem);

        menu.Items.Add(new Separator());

        var exitItem = new MenuItem { Header = "Exit DalsaVio" };
        exitItem.Click += (s, e) => ExitHub();
        menu.Items.Add(exitItem);

        return menu;
    }

    /// <summary>
    /// Recomputed on each access from CharactersDirectory.
    /// </summary>
    private string HubSettingsPath => Path.Combine(CharactersDirectory, "hub_settings.json");

    /// <summary>
    /// Maps the hub properties onto the HubSettings names, which become the JSON keys, and
    /// overwrites the file. Only IO and access errors are caught; anything else propagates to the
    /// caller.
    /// </summary>
    public void SaveHubSettings()
    {
        try
        {
            var settings = new HubSettings
            {
                KeepHeroesApart = EnableAntiCollision,
                FollowSchedules = EnableAutoScheduling,
                MaxHeroesAtOnce = MaxSimultaneousBuddies,
                MuteAllSounds = SoundEffectManager.Instance.IsMuted
            };

            // Recreates the library folder in case it was removed since startup, so the write does
            // not fail for a missing folder.
            Directory.CreateDirectory(CharactersDirectory);
            File.WriteAllText(HubSettingsPath, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not worth a modal every time a checkbox flips — but never silent.
            AppLog.Warn("Could not save launcher settings", ex);
        }
    }

    /// <summary>
    /// A missing file keeps the defaults. IO, access and malformed-JSON errors are logged and also
    /// leave the current values unchanged.
    /// </summary>
    public void LoadHubSettings()
    {
        try
        {
            if (!File.Exists(HubSettingsPath)) return;

            var settings = System.Text.Json.JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(HubSettingsPath));
            // Deserialize returns null for a JSON null literal, and that case also keeps the
            // defaults.
            if (settings == null) return;

            EnableAntiCollision = settings.KeepHeroesApart;
            EnableAutoScheduling = settings.FollowSchedules;
            // Example: a saved 0 becomes 1 and a saved 25 becomes 10, so the scheduler always
            // allows at least one hero.
            MaxSimultaneousBuddies = Math.Clamp(settings.MaxHeroesAtOnce, 1, 10);

            // The setter is only called when the value actually differs.
            if (SoundEffectManager.Instance.IsMuted != settings.MuteAllSounds)
                SoundEffectManager.Instance.IsMuted = settings.MuteAllSounds;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Warn("Could not load launcher settings", ex);
        }
    }

    /// <summary>
    /// Writes hub_settings.json and then hub_preferences.json. It runs after every overlay settings
    /// change and every pack removal.
    /// </summary>
    public void SaveUserPreferences()
    {
        // Cheap enough to write along with the roster prefs — a single small JSON file.
        SaveHubSettings();
        try
        {
            // Effective values are saved: the override when one is set, otherwise the pack's
            // default. LoadPreferences assigns them back to the override properties. Enums are
            // written as integers, and the anonymous member names become the JSON keys.
            var dict = InstalledPacks
                .Select(p => new
                {
                    p.Id,
                    ScheduleMode = (int)p.ScheduleMode,
                    p.IntervalMinutes,
                    p.ActiveDurationSeconds,
                    p.StartHour,
                    p.EndHour,
                    Altitude = (int)p.EffectiveAltitude,
                    MotionArchetype = (int)p.EffectiveMotion,
                    FlipHorizontal = p.EffectiveFlipHorizontal,
                    Speed = p.EffectiveSpeed,
                    Height = p.EffectiveHeight,
                    Aura = (int)p.EffectiveAura,
                    p.PinBehindWindows,
                    p.ClickThrough,
                    p.PauseInFullscreen
                })
                .ToList();

            // The whole array is rewritten each time, so a pack that has left the roster drops out
            // of the file.
            var prefsJson = System.Text.Json.JsonSerializer.Serialize(dict, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(CharactersDirectory, "hub_preferences.json"), prefsJson);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Never a modal while the tray is up.
            AppLog.Warn("Could not save launcher preferences", ex);
        }
    }

    /// <summary>
    /// Applies saved per-pack values to packs already in the roster. Entries with no matching pack
    /// are ignored, and keys missing from an entry leave that pack's current value alone.
    /// </summary>
    public void LoadPreferences()
    {
        try
        {
            var path = Path.Combine(CharactersDirectory, "hub_preferences.json");
            if (!File.Exists(path)) return;

            // Parsed into a disposable JsonDocument, which the using releases after the loop.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // A root that is not an array, or a value of the wrong kind, throws
            // InvalidOperationException or FormatException, which the catch below logs. Packs
            // matched earlier in the loop keep their updates.
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                var id = element.GetProperty("Id").GetString();
                // An entry matches by Id or by display Name, ignoring case, and the first matching
                // pack wins.
                var pack = InstalledPacks.FirstOrDefault(p =>
                    string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.Name, id, StringComparison.OrdinalIgnoreCase));
                if (pack == null) continue;

                // Keys match SaveUserPreferences' casing: a camelCase key here
                // would load successfully yet ignore the saved value.
                if (element.TryGetProperty("ScheduleMode", out var mode)) pack.ScheduleMode = (HeroScheduleMode)mode.GetInt32();
                if (element.TryGetProperty("IntervalMinutes", out var interval)) pack.IntervalMinutes = interval.GetInt32();
                if (element.TryGetProperty("ActiveDurationSeconds", out var activeDur)) pack.ActiveDurationSeconds = activeDur.GetInt32();
                if (element.TryGetProperty("StartHour", out var start)) pack.StartHour = start.GetInt32();
                if (element.TryGetProperty("EndHour", out var end)) pack.EndHour = end.GetInt32();
                if (element.TryGetProperty("Altitude", out var alt)) pack.AltitudeOverride = (CharacterAltitude)alt.GetInt32();
                if (element.TryGetProperty("MotionArchetype", out var motion)) pack.MotionOverride = (ClipMovement)motion.GetInt32();
                if (element.TryGetProperty("FlipHorizontal", out var flip)) pack.FlipHorizontal = flip.GetBoolean();
                if (element.TryGetProperty("Speed", out var speed)) pack.SpeedOverride = speed.GetDouble();
                if (element.TryGetProperty("Height", out var height)) pack.HeightOverride = height.GetDouble();
                if (element.TryGetProperty("Aura", out var aura)) pack.AuraOverride = (AuraEffectType)aura.GetInt32();
                if (element.TryGetProperty("PinBehindWindows", out var pin)) pack.PinBehindWindows = pin.GetBoolean();
                if (element.TryGetProperty("ClickThrough", out var click)) pack.ClickThrough = click.GetBoolean();
                if (element.TryGetProperty("PauseInFullscreen", out var pause)) pack.PauseInFullscreen = pause.GetBoolean();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            AppLog.Warn("Could not load launcher preferences", ex);
        }
    }

    /// <summary>
    /// Closes every overlay first so their close handlers run while the app is still alive. Then it
    /// removes the tray icon and shuts down with exit code 0.
    /// </summary>
    public void ExitHub()
    {
        DismissAll();
        _trayIcon?.Dispose();
        _trayIcon = null;
        Application.Current?.Shutdown(0);
    }

    /// <summary>
    /// By default a call made while another scan or import holds the lock returns at once. Passing
    /// true waits for the lock instead.
    /// </summary>
    public async Task ScanCharactersFolderAsync(bool waitForRunningScan = false)
    {
        // A startup scan and a Files-tab Refresh can otherwise import the same
        // packs concurrently. An import waits for the running scan to finish so
        // the pack it just copied is not left out.
        if (waitForRunningScan)
        {
            // Waits with no timeout. ImportPackAsync relies on this so the scan that follows its
            // copy always runs.
            await _scanLock.WaitAsync();
        }
        else if (!await _scanLock.WaitAsync(0))
        {
            // The request is dropped, not queued. The scan already running may or may not see
            // files that arrived after it started.
            return;
        }
        // What the Downloads import found, reported once the scan is done.
        DownloadImportResult downloadResult;
        HashSet<string> existingPaths;
        try
        {
            // This return sits inside the try, so the finally still releases the lock.
            if (!Directory.Exists(CharactersDirectory)) return;

            // Snapshotted once and compared as a set.
            existingPaths = InstalledPacks.Select(p => p.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Assigned here because the assignment inside the lambda does not count as definite
            // assignment for the read after the await. The background task replaces it.
            downloadResult = new DownloadImportResult(new List<string>(), new List<string>());

            // File IO, decryption and preview decoding run on the thread pool. The continuation
            // then adds to the observable roster on the caller's context.
            var newPacks = await Task.Run(() =>
            {
                var loadedPacks = new List<HeroPack>();

                // Its results are reported after the scan (see NotifyDownloadImports).
                downloadResult = ImportNewDownloads();

                // Only the top level of the library is listed. The extension test ignores case, so
                // "knight.HERO" is accepted.
                var packFiles = Directory.GetFiles(CharactersDirectory, "*.*")
                    .Where(f => f.EndsWith(".hero", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var file in packFiles)
                {
                    // A path already in the roster is not reloaded, even if its file was replaced
                    // on disk since.
                    if (existingPaths.Contains(file))
                        continue;

                    var pack = TryLoadPackFromFile(file);
                    if (pack != null)
                        loadedPacks.Add(pack);
                }

                // Pick up unpacked pack folders too, not just bundled
                // .hero/.zip files.
                foreach (var dir in Directory.GetDirectories(CharactersDirectory))
                {
                    var manifestPath = Path.Combine(dir, "manifest.json");
                    // A subfolder counts as a pack only when manifest.json sits directly inside
                    // it.
                    if (!File.Exists(manifestPath) || existingPaths.Contains(dir))
                        continue;

                    var pack = TryLoadPackFromDirectory(dir, manifestPath);
                    if (pack != null)
                        loadedPacks.Add(pack);
                }

                return loadedPacks;
            });

            // The new packs were found off the UI thread, so each is checked again against the
            // roster as it is now before being added.
            foreach (var p in newPacks)
            {
                // A pack already in the roster stays exactly as it was.
                if (InstalledPacks.Any(existing => string.Equals(existing.FilePath, p.FilePath, StringComparison.OrdinalIgnoreCase)))
                    continue;
                InstalledPacks.Add(p);
            }

            // Runs after the additions and applies saved values to every matched pack, not only
            // the new ones.
            LoadPreferences();
            UpdateTrayTooltip();
            OnRosterChanged?.Invoke();
            // Reported only after the roster and tooltip are updated, so the balloon matches what
            // the launcher shows.
            NotifyDownloadImports(downloadResult);
        }
        catch (Exception ex)
        {
            // Logged and not rethrown, so an awaiting caller continues normally. ImportPackAsync
            // then just fails to find its pack.
            AppLog.Error("Scanning the Characters folder failed", ex);
            return;
        }
        finally
        {
            // Reached on every path that acquired the lock. The early returns before the try never
            // took it.
            _scanLock.Release();
        }
    }

    /// <summary>
    /// What a Downloads import added and what it refused, returned to the
    /// caller that did the copying so it can report it.
    /// </summary>
    public sealed record DownloadImportResult(List<string> Added, List<string> Refused);

    /// <summary>
    /// Copies any new .hero files from the Downloads folder into the
    /// Characters directory so the scan picks them up. A file already seen
    /// with the same last-write time is skipped; a changed one is verified
    /// and copied over the installed file.
    /// </summary>
    internal DownloadImportResult ImportNewDownloads()
    {
        // Starts empty. This result is returned, as filled so far, on every exit path.
        var result = new DownloadImportResult(new List<string>(), new List<string>());
        try
        {
            // The Downloads folder is fixed at construction, so a test can
            // point it at its own folder.
            if (!Directory.Exists(_downloadsDirectory)) return result;

            // The tracker maps each Downloads file name to its last-write time in UTC ticks.
            string tracker = Path.Combine(CharactersDirectory, "known_downloads.json");
            var known = LoadKnownDownloads(tracker);
            bool changed = false;

            // Only top-level .hero files are considered. A .zip in Downloads is never imported.
            foreach (var file in Directory.GetFiles(_downloadsDirectory, "*.hero"))
            {
                var fileName = Path.GetFileName(file);
                var lastWrite = File.GetLastWriteTimeUtc(file).Ticks;
                var destPath = Path.Combine(CharactersDirectory, fileName);

                // The tracker compares file names case-insensitively.
                bool isKnown = known.TryGetValue(fileName, out var knownWrite);
                // Example: a file whose write time equals the recorded ticks is skipped on every
                // scan without being opened.
                if (isKnown && knownWrite == lastWrite) continue;

                // Marks a candidate seen without marking it imported: only the
                // import path below records a candidate it actually moved.
                if (!isKnown && File.Exists(destPath))
                {
                    known[fileName] = lastWrite;
                    changed = true;
                    continue;
                }

                try
                {
                    // The pack must pass the same signature check the scanner applies
                    // before it is allowed into the Characters folder.
                    var verification = VerifyPackFile(file);
                    if (!verification.IsLoadable)
                    {
                        AppLog.Warn($"Did not add {file} from Downloads: {verification.Reason}");
                        // Names are reported without their extension in both lists.
                        result.Refused.Add(Path.GetFileNameWithoutExtension(fileName));
                    }
                    else
                    {
                        // overwrite replaces an installed file of the same name, but the roster
                        // keeps its existing pack for that path until the pack is removed.
                        File.Copy(file, destPath, overwrite: true);
                        result.Added.Add(Path.GetFileNameWithoutExtension(fileName));
                        AppLog.Info($"Added {fileName} from Downloads to the hero library");
                    }
                    // Both added and refused files are recorded, so a refused file is not retried
                    // until its write time changes. An IO or access failure skips this line,
                    // leaving the file unrecorded so the next scan tries again.
                    known[fileName] = lastWrite;
                    changed = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Copy failure. Never crash the tray — but not silent either.
                    AppLog.Warn($"Could not copy {file} into the hero library", ex);
                }
                catch (Exception ex)
                {
                    // A pack that will not verify is recorded as known and passed over.
                    AppLog.Warn($"Did not add {file} from Downloads", ex);
                    // Any other exception, such as an unreadable archive, counts as refused and is
                    // recorded so it is not reopened every scan.
                    result.Refused.Add(Path.GetFileNameWithoutExtension(fileName));
                    known[fileName] = lastWrite;
                    changed = true;
                }
            }

            // The tracker is written at most once per pass, and only when something was recorded.
            if (changed) SaveKnownDownloads(tracker, known);
        }
        catch (Exception ex)
        {
            // Reached when the Downloads listing or the tracker path fails. Tracker entries
            // recorded so far in this pass are not saved.
            AppLog.Warn("Could not check Downloads for new .hero packs", ex);
        }

        return result;
    }

    /// <summary>
    /// Shows a tray balloon listing the packs a Downloads import added or
    /// refused.
    /// </summary>
    private void NotifyDownloadImports(DownloadImportResult result)
    {
        // Without a tray the results are dropped. The log entries written during the import
        // remain.
        if (_trayIcon == null) return;
        // Nothing to report when both lists are empty, which is the usual case for a scan with no
        // new downloads.
        if (result.Added.Count == 0 && result.Refused.Count == 0) return;

        var lines = new List<string>();
        if (result.Added.Count > 0)
        {
            lines.Add($"Added from your Downloads folder: {string.Join(", ", result.Added)}.");
        }
        if (result.Refused.Count > 0)
        {
            lines.Add($"Not added (damaged or tampered): {string.Join(", ", result.Refused)}.");
        }

        // Example: one added and two refused gives the title "New hero added" and a body with both
        // sentences. None added and one refused gives "Hero not added".
        string title = result.Added.Count == 1 ? "New hero added"
            : result.Added.Count > 1 ? "New heroes added"
            : "Hero not added";
        _trayIcon.ShowBalloonTip(title, string.Join(" ", lines));
    }

    /// <summary>
    /// Any failure is logged and yields null, so one bad file only leaves that pack out of the
    /// scan.
    /// </summary>
    private static HeroPack? TryLoadPackFromFile(string filePath)
    {
        try
        {
            using var fs = File.OpenRead(filePath);
            // Packs may be encrypted; a plaintext zip is read directly.
            Stream zipSource = fs;
            bool encrypted = AssetEncryptionService.IsEncryptedContainer(fs);
            if (encrypted)
                zipSource = AssetEncryptionService.DecryptToMemoryStream(fs);

            // Encrypted: leaveOpen is false, so disposing the archive also disposes the memory
            // stream. Plaintext: leaveOpen is true and the file stream's own using closes it.
            using var zip = new System.IO.Compression.ZipArchive(
                zipSource, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: !encrypted);

            // The archive is validated before any entry is read.
            HeroPackSecurity.ValidateArchive(zip);

            var verification = HeroPackSignature.Verify(zip);
            // A pack that fails the signature check never reaches the roster. This refusal goes to
            // Trace rather than AppLog.
            if (!verification.IsLoadable)
            {
                System.Diagnostics.Trace.TraceWarning($"Refused hero pack '{filePath}': {verification.Reason}");
                return null;
            }

            var manifestEntry = zip.GetEntry("manifest.json");
            // An archive with no manifest.json at its root is not a pack.
            if (manifestEntry == null) return null;
            // The manifest is read with a size cap, then sanitized before any of its names are
            // used.
            var manifestJson = HeroPackSecurity.ReadEntryBounded(manifestEntry, HeroPackSecurity.MaxManifestBytes);
            var manifest = HeroPackManifest.Deserialize(manifestJson);
            if (manifest == null) return null;
            HeroPackSecurity.SanitizeManifest(manifest);

            // Example: knight.hero with a blank CharacterName is listed as "knight".
            string friendlyName = !string.IsNullOrWhiteSpace(manifest.CharacterName)
                ? manifest.CharacterName
                : Path.GetFileNameWithoutExtension(filePath);

            // Preview decoding is best-effort: a failure leaves the preview
            // short rather than hiding the pack.
            var previewFrames = LoadPreviewFramesFromZip(zip, manifest);

            // Id is the file name without extension. The preference file and the in-flight spawn
            // set both key on it.
            return new HeroPack
            {
                Id = Path.GetFileNameWithoutExtension(filePath),
                Name = friendlyName,
                FilePath = filePath,
                Manifest = manifest,
                PreviewFrames = previewFrames,
                Thumbnail = previewFrames.FirstOrDefault(),
                Signature = verification
            };
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Could not load hero pack '{filePath}'", ex);
            return null;
        }
    }

    /// <summary>
    /// Loads an unpacked pack folder — manifest.json plus its clip directories.
    /// </summary>
    private static HeroPack? TryLoadPackFromDirectory(string dirPath, string manifestPath)
    {
        try
        {
            // A folder pack has no archive to validate, and it is built with no Signature value.
            var manifestJson = File.ReadAllText(manifestPath);
            var manifest = HeroPackManifest.Deserialize(manifestJson);
            if (manifest == null) return null;
            HeroPackSecurity.SanitizeManifest(manifest);

            string friendlyName = !string.IsNullOrWhiteSpace(manifest.CharacterName)
                ? manifest.CharacterName
                : Path.GetFileName(dirPath);

            var previewFrames = LoadPreviewFramesFromDirectory(dirPath, manifest);

            return new HeroPack
            {
                Id = Path.GetFileName(dirPath),
                Name = friendlyName,
                FilePath = dirPath,
                Manifest = manifest,
                PreviewFrames = previewFrames,
                Thumbnail = previewFrames.FirstOrDefault()
            };
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Could not load hero pack folder '{dirPath}'", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns up to 8 decoded preview frames at 96 pixels. An empty list means no images or a
    /// failure, and the pack still loads.
    /// </summary>
    private static List<BitmapSource> LoadPreviewFramesFromZip(
        System.IO.Compression.ZipArchive zip,
        StandaloneManifest manifest)
    {
        var frames = new List<BitmapSource>();
        try
        {
            string[] imgExts = [".png", ".webp", ".jpg", ".jpeg"];

            // Try the manifest-declared frames subdir first.
            var firstClip = manifest.Clips.FirstOrDefault();
            var framesSubdir = firstClip?.FramesSubdir;
            var candidates = new List<System.IO.Compression.ZipArchiveEntry>();

            if (!string.IsNullOrWhiteSpace(framesSubdir))
            {
                // Example: "walk" and "walk/" both become "walk/", so "walk/0001.png" matches and
                // "walking/0001.png" does not.
                var prefix = framesSubdir.TrimEnd('/', '\\') + "/";
                candidates = zip.Entries
                    .Where(e => e.FullName.Replace('\\', '/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                                imgExts.Any(ext => e.FullName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Fallback — scan the entire archive for image entries; the
            // manifest may omit the FramesSubdir metadata.
            if (candidates.Count == 0)
            {
                candidates = zip.Entries
                    .Where(e => imgExts.Any(ext => e.FullName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (candidates.Count == 0) return frames;

            // Decode up to 8 evenly spaced frames at 96px.
            int step = Math.Max(1, candidates.Count / 8);
            for (int i = 0; i < candidates.Count && frames.Count < 8; i += step)
            {
                // Each frame is read with its own size cap before decoding.
                var src =
                    FFmpegProcessor.LoadBitmapFromBytes(
                        HeroPackSecurity.ReadEntryBounded(candidates[i], HeroPackSecurity.MaxFrameBytes),
                        96,
                        candidates[i].FullName);
                // A frame that fails to decode is skipped without changing the step, so the
                // preview can hold fewer than 8 frames.
                if (src != null)
                    frames.Add(src);
            }
        }
        catch (Exception ex)
        {
            // An exception stops sampling, and the frames decoded before it are still returned.
            AppLog.Warn($"Could not load preview frames for '{manifest.CharacterName}'", ex);
        }
        return frames;
    }

    /// <summary>
    /// Folder counterpart of the archive preview loader, with the same extensions, ordering and
    /// 8-frame sampling.
    /// </summary>
    private static List<BitmapSource> LoadPreviewFramesFromDirectory(
        string dirPath,
        StandaloneManifest manifest)
    {
        var frames = new List<BitmapSource>();
        try
        {
            string[] imgExts = [".png", ".webp", ".jpg", ".jpeg"];
            var candidates = new List<string>();

            var firstClip = manifest.Clips.FirstOrDefault();
            var framesSubdir = firstClip?.FramesSubdir;
            if (!string.IsNullOrWhiteSpace(framesSubdir))
            {
                var framesPath = Path.Combine(dirPath, framesSubdir);
                if (Directory.Exists(framesPath))
                {
                    // Only files directly inside the frames folder are listed. Subfolders are left
                    // out.
                    candidates = Directory.EnumerateFiles(framesPath)
                        .Where(f => imgExts.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }

            // Fallback — search the whole folder for image files.
            if (candidates.Count == 0)
            {
                // The fallback searches the whole tree. Full paths are sorted, so images in
                // earlier-sorting subfolders come first.
                candidates = Directory.EnumerateFiles(dirPath, "*.*", SearchOption.AllDirectories)
                    .Where(f => imgExts.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (candidates.Count == 0) return frames;

            // The same sampling as the archive loader. Example: 40 images gives step 5 and indices
            // 0, 5 … 35.
            int step = Math.Max(1, candidates.Count / 8);
            for (int i = 0; i < candidates.Count && frames.Count < 8; i += step)
            {
                var src = FFmpegProcessor.LoadBitmapFromBytes(File.ReadAllBytes(candidates[i]), 96, candidates[i]);
                if (src != null)
                    frames.Add(src);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Could not load preview frames from {dirPath}", ex);
        }
        return frames;
    }

    /// <summary>
    /// Verifies, copies into the library, rescans, then spawns the imported hero. Refusals and
    /// failures are shown to the user in a message box.
    /// </summary>
    public async Task ImportPackAsync(string sourcePath)
    {
        // A missing source file is ignored without any message.
        if (!File.Exists(sourcePath)) return;
        try
        {
            // Verification runs off the UI thread. If it throws, the catch below shows the error
            // box.
            var verification = await Task.Run(() => VerifyPackFile(sourcePath));
            if (!verification.IsLoadable)
            {
                MessageBox.Show(
                    "This hero pack was not imported because it is damaged or was tampered with.\n\n" + verification.Reason,
                    "Pack Refused", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string fileName = Path.GetFileName(sourcePath);
            // The destination keeps the source file name, so importing a file with an existing
            // name replaces that library file.
            string dest = Path.Combine(CharactersDirectory, fileName);

            // Imports can run concurrently; hold the same scan lock while
            // publishing the target file so a full scan cannot read a half-copy.
            await _scanLock.WaitAsync();
            try
            {
                // The copy runs on the thread pool while the lock is held, so no scan lists the
                // file mid-copy.
                await Task.Run(() => File.Copy(sourcePath, dest, overwrite: true));
            }
            finally
            {
                // Released before the rescan because the semaphore is not reentrant. The waiting
                // scan would otherwise wait on this same import forever.
                _scanLock.Release();
            }

            // Wait for any running scan rather than being skipped by it.
            await ScanCharactersFolderAsync(waitForRunningScan: true);

            // Found by destination path. If that path was already in the roster, the existing pack
            // is found, and SpawnHeroAsync returns its overlay when it is already on screen.
            var importedPack = InstalledPacks.FirstOrDefault(p => string.Equals(p.FilePath, dest, StringComparison.OrdinalIgnoreCase));
            if (importedPack != null)
            {
                await SpawnHeroAsync(importedPack);
            }
        }
        catch (Exception ex)
        {
            // Every failure after the existence check ends up here, including copy errors.
            MessageBox.Show($"Failed to import hero pack:\n{ex.Message}", "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs the same archive validation and signature check as the scanner and the spawner. It
    /// throws on unreadable or invalid input, and each caller catches that.
    /// </summary>
    public static PackVerification VerifyPackFile(string path)
    {
        using var fs = File.OpenRead(path);
        Stream zipSource;
        if (AssetEncryptionService.IsEncryptedContainer(fs))
        {
            zipSource = AssetEncryptionService.DecryptToMemoryStream(fs);
        }
        else
        {
            zipSource = fs;
        }

        // Disposes the memory stream or, for plaintext, the file stream the outer using also
        // disposes. Disposing a FileStream twice is harmless.
        using (zipSource)
        using (var zip = new System.IO.Compression.ZipArchive(zipSource, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true))
        {
            HeroPackSecurity.ValidateArchive(zip);
            return HeroPackSignature.Verify(zip);
        }
    }

    public void PromptImportPack()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import DalsaVio Character Pack",
            Filter = "Hero Packs (*.hero;*.zip)|*.hero;*.zip|All Files (*.*)|*.*",
            Multiselect = true
        };

        // ShowDialog returns a nullable bool, so comparing with true treats cancel and null alike.
        if (dialog.ShowDialog() == true)
        {
            foreach (var file in dialog.FileNames)
            {
                // Not awaited, so several selected files import concurrently. The scan lock
                // serialises their copies and rescans, and each reports its own errors.
                ImportPackAsync(file);
            }
        }
    }

    /// <summary>
    /// Removes a pack from disk and the roster. Returns false (and removes
    /// nothing from the roster) when the delete fails, so the delete never
    /// throws out of the caller.
    /// </summary>
    public bool RemovePack(HeroPack pack)
    {
        // A null pack is reported as not removed.
        if (pack == null) return false;
        if (pack.IsActive)
        {
            // The hero is dismissed first so its overlay is closed before the pack file or folder
            // is deleted. This happens even if the delete below then fails.
            DismissHero(pack);
        }

        try
        {
            if (File.Exists(pack.FilePath))
            {
                string fileName = Path.GetFileName(pack.FilePath);
                // Looks for a same-named file in the Downloads folder under the user profile.
                string maybeCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", fileName);
                if (File.Exists(maybeCopy))
                {
                    // Mark it "known" so the next Downloads import does not bring it back.
                    string tracker = Path.Combine(CharactersDirectory, "known_downloads.json");
                    var known = LoadKnownDownloads(tracker);
                    // Recording the current write time makes ImportNewDownloads skip the file as
                    // unchanged. If that Downloads file is rewritten later, it will be imported
                    // again.
                    known[fileName] = File.GetLastWriteTimeUtc(maybeCopy).Ticks;
                    SaveKnownDownloads(tracker, known);
                }
                File.Delete(pack.FilePath);
            }
            else if (Directory.Exists(pack.FilePath))
            {
                // Folder packs are deleted with everything in them.
                Directory.Delete(pack.FilePath, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Could not delete hero pack '{pack.FilePath}'", ex);
            // The roster is left as it was, but the overlay dismissed above stays closed.
            return false;
        }

        // Removed before saving, so the pack's entry is dropped from hub_preferences.json.
        InstalledPacks.Remove(pack);
        SaveUserPreferences();
        UpdateTrayTooltip();
        OnRosterChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns an empty map when the file is missing, unreadable or malformed. With an empty map,
    /// every Downloads file is treated as unseen on the next pass.
    /// </summary>
    private static Dictionary<string, long> LoadKnownDownloads(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(path));
                if (parsed != null)
                    return new Dictionary<string, long>(parsed, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Warn($"Could not read {path}", ex);
        }
        return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overwrites the tracker with the full map. No code here removes entries, so names stay
    /// recorded after their files leave Downloads.
    /// </summary>
    private static void SaveKnownDownloads(string path, Dictionary<string, long> dict)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(dict, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(path, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Could not save {path}", ex);
        }
    }

    public async Task<DesktopCharacterOverlay?> SpawnHeroAsync(HeroPack pack)
    {
        // A hero already on screen is not spawned twice. The caller gets its current overlay.
        if (pack.IsActive && pack.ActiveOverlay != null) return pack.ActiveOverlay;

        // Add returns false while another spawn of the same Id is in flight. The caller then gets
        // the current ActiveOverlay, which is still null until that spawn finishes.
        if (!_spawningPackIds.Add(pack.Id)) return pack.ActiveOverlay;

        try
        {
            // Overlays are spawned with their own boss key off, so the tray's global key must
            // exist.
            EnsureTrayIcon();

            var seq = new AnimationSequence();
            // These locals are shared by the build's release callback and the overlay's close
            // handler. Either can dispose them, and the null-conditional calls make a second
            // disposal a no-op.
            System.IO.Compression.ZipArchive? zip = null;
            Stream? zipStream = null;

            if (File.Exists(pack.FilePath))
            {
                // Example: CharacterHeight 180 gives 270, which is raised to the 320 floor.
                // CharacterHeight 400 gives 600.
                int targetDecodeHeight = (int)Math.Max(320, pack.Manifest.CharacterHeight * 1.5);

                (System.IO.Compression.ZipArchive Zip, Stream Source, PackVerification Signature) opened =
                    await Task.Run<(System.IO.Compression.ZipArchive, Stream, PackVerification)>(() =>
                    {
                        // Not in a using: ownership passes to the archive, or for encrypted packs
                        // the handle is disposed once decrypted.
                        var rawZip = File.OpenRead(pack.FilePath);
                        Stream source = rawZip;
                        if (AssetEncryptionService.IsEncryptedContainer(rawZip))
                        {
                            // The decrypted bytes must outlive this task.
                            source = AssetEncryptionService.DecryptToMemoryStream(rawZip);
                            rawZip.Dispose();
                        }

                        // Created without leaveOpen, so disposing the archive also closes its
                        // source stream.
                        var opened = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read);
                        try
                        {
                            HeroPackSecurity.ValidateArchive(opened);

                            // Re-verified at spawn — a pack that would not load
                            // here is refused here.
                            var signature = HeroPackSignature.Verify(opened);
                            if (!signature.IsLoadable)
                                throw new InvalidDataException(
                                    "This pack was refused because it is damaged or was tampered with. " + signature.Reason);

                            return (opened, source, signature);
                        }
                        catch
                        {
                            // Both are closed before rethrowing so a refused pack holds no file
                            // handle. The exception reaches the outer catch through the await.
                            opened.Dispose();
                            source.Dispose();
                            throw;
                        }
                    });

                zip = opened.Zip;
                zipStream = opened.Source;
                // The pack's Signature is refreshed with the result of this spawn-time check.
                pack.Signature = opened.Signature;

                // The movement override is applied before building here, and again after building
                // for both kinds of pack.
                seq.OverrideMovement(pack.EffectiveMotion);
                // The last argument is a release callback, and when it runs is up to
                // BuildSequenceFromZipAsync. It closes the archive and stream and nulls the
                // locals, so the close handler's later disposal does nothing.
                await seq.BuildSequenceFromZipAsync(zip, pack.Manifest, targetDecodeHeight, null, () =>
                {
                    BestEffort.Run(() => zip?.Dispose(), "close the hero pack");
                    BestEffort.Run(() => zipStream?.Dispose(), "close the hero pack stream");
                    zip = null;
                    zipStream = null;
                });
            }
            else if (Directory.Exists(pack.FilePath))
            {
                // Each clip keeps its own fps.
                var standaloneClips = new List<CharacterClip>();
                // A clip whose frames folder is missing is skipped. If none are found, the
                // sequence is built from an empty list.
                foreach (var clipItem in pack.Manifest.Clips)
                {
                    var framesPath = Path.Combine(pack.FilePath, clipItem.FramesSubdir);
                    if (Directory.Exists(framesPath))
                    {
                        // A clip with an Fps of zero or less plays at 24.
                        standaloneClips.Add(new CharacterClip
                        {
                            FileName = clipItem.FileName,
                            SequenceOrder = clipItem.SequenceOrder,
                            // Each clip keeps its own motion.
                            ClipMovement = clipItem.Movement,
                            Fps = clipItem.Fps > 0 ? clipItem.Fps : 24,
                            FramesDirectory = framesPath,
                            FlipHorizontal = clipItem.FlipHorizontal
                        });
                    }
                }

                // Same decode height rule as archive packs.
                int targetDecodeHeight = (int)Math.Max(320, pack.Manifest.CharacterHeight * 1.5);
                await seq.BuildSequenceAsync(standaloneClips, targetDecodeHeight);
            }

            // Applied after building as well.
            seq.OverrideMovement(pack.EffectiveMotion);

            // Counts heroes active before this one is marked active. Example: two heroes already
            // on screen gives slot index 2.
            int slotIndex = InstalledPacks.Count(p => p.IsActive);

            var overlay = new DesktopCharacterOverlay();
            overlay.Sequence = seq;
            overlay.EnableGlobalBossKey = false; // Hub manages boss key for all characters globally
            overlay.SpawnSlotIndex = slotIndex;
            overlay.CharacterName = pack.Name;

            // Carry the pack's declared publisher onto the character.
            overlay.PublisherName = pack.Manifest.PublisherName;
            overlay.PublisherUrl = pack.Manifest.PublisherUrl;

            // The appearance interval is passed as 0 because the hub's scheduler handles visits
            // itself.
            overlay.Configure(
                pack.EffectiveMovementMode,
                pack.EffectiveSpeed,
                pack.EffectiveHeight,
                pack.EffectiveAura,
                pack.EffectiveAltitude,
                0, // appearanceIntervalMinutes
                pack.ActiveDurationSeconds,
                pack.Manifest.WalkOnceAndRest);

            // Composes with any per-clip flip baked into the bitmaps.
            bool baseFlip = pack.Manifest.Clips.Count > 0 && pack.Manifest.Clips[0].FlipHorizontal;
            // Example: with the first clip baked flipped and the user flip on, true XOR true makes
            // InvertFacing false, so the bitmaps play as baked.
            overlay.InvertFacing = pack.EffectiveFlipHorizontal ^ baseFlip;

            overlay.SetPinBehindWindows(pack.PinBehindWindows);
            overlay.SetClickThrough(pack.ClickThrough);
            overlay.SetAutoPauseFullscreen(pack.PauseInFullscreen);
            overlay.SetStateTransitions(pack.Manifest.StateTransitions);

            // Guards against re-entrant write-backs while syncing from the overlay.
            bool syncingFromOverlay = false;
            // Copies changes made on the overlay back into the pack and saves them. The check on
            // ActiveOverlay ignores events from an overlay that is no longer the pack's current
            // one.
            overlay.OnSettingsChanged += () =>
            {
                if (!syncingFromOverlay && pack.ActiveOverlay == overlay)
                {
                    // Skip the write when the values already agree to within a
                    // fraction of a pixel.
                    syncingFromOverlay = true;
                    try
                    {
                        // Example: pack speed 2.00 and overlay speed 2.03 differ by less than
                        // 0.05, so nothing is written.
                        if (Math.Abs(pack.EffectiveSpeed - overlay.Speed) > 0.05)
                            pack.WalkingSpeed = overlay.Speed;
                        if (Math.Abs(pack.EffectiveHeight - overlay.CurrentHeight) > 1)
                            pack.CharacterHeight = overlay.CurrentHeight;
                        if (pack.EffectiveAura != overlay.CurrentAuraType)
                            pack.AuraOverride = overlay.CurrentAuraType;
                        if (pack.EffectiveAltitude != overlay.CurrentAltitude)
                            pack.AltitudeOverride = overlay.CurrentAltitude;
                        if (pack.ClickThrough != overlay.IsClickThrough)
                            pack.ClickThrough = overlay.IsClickThrough;
                        if (pack.PinBehindWindows != overlay.IsPinnedBehindWindows)
                            pack.PinBehindWindows = overlay.IsPinnedBehindWindows;
                        // The effective facing is the baked flip XOR the user invert.
                        bool effectiveFlip = overlay.InvertFacing ^ baseFlip;
                        if (pack.EffectiveFlipHorizontal != effectiveFlip)
                            pack.FlipHorizontal = effectiveFlip;
                    }
                    finally
                    {
                        syncingFromOverlay = false;
                    }
                    // Saved after every accepted change, which rewrites both JSON files.
                    SaveUserPreferences();
                }
            };

            // Clears the pack's active state and closes whatever archive and stream are still open
            // when the overlay closes.
            overlay.OnCharacterClosed += () =>
            {
                pack.IsActive = false;
                pack.ActiveOverlay = null;
                // Frees the pack archive and its stream.
                BestEffort.Run(() => zip?.Dispose(), "close the hero pack");
                BestEffort.Run(() => zipStream?.Dispose(), "close the hero pack stream");
                UpdateTrayTooltip();
                OnRosterChanged?.Invoke();
            };

            // Set before Show, so settings events raised while showing already pass the
            // ActiveOverlay check.
            pack.ActiveOverlay = overlay;
            pack.IsActive = true;

            overlay.Show();
            UpdateTrayTooltip();
            OnRosterChanged?.Invoke();

            return overlay;
        }
        catch (Exception ex)
        {
            // The scheduler leaves a hero that failed to spawn alone until the user starts it
            // again, so a broken pack shows one error box instead of one every tick.
            pack.UserManuallyDismissed = true;
            // The caller gets null. ToggleHero clears the dismissal flag again when the user
            // starts this hero.
            MessageBox.Show($"Failed to spawn hero '{pack.Name}':\n{ex.Message}", "Hero Spawner Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        finally
        {
            // Runs on every path after the Id was added. The two early returns above never added
            // it, so they cannot clear another caller's in-flight entry.
            _spawningPackIds.Remove(pack.Id);
        }
    }

    /// <summary>
    /// Closes the overlay and marks the pack inactive. A failing Close is logged, and the state is
    /// cleared anyway.
    /// </summary>
    public void DismissHero(HeroPack pack)
    {
        if (pack.ActiveOverlay != null)
        {
            try
            {
                pack.ActiveOverlay.Close();
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Could not close the overlay for '{pack.Name}'", ex);
            }
            pack.ActiveOverlay = null;
        }
        pack.IsActive = false;
        UpdateTrayTooltip();
        // Raised even when nothing was on screen, so callers always get a repaint.
        OnRosterChanged?.Invoke();
    }

    private void CheckCollisions()
    {
        if (!EnableAntiCollision) return;

        // Sleeping and boss-key-hidden heroes take no part in collision checks.
        var activeOverlays = InstalledPacks
            .Where(p => p.IsActive && p.ActiveOverlay != null && !p.ActiveOverlay.IsSleeping && !p.ActiveOverlay.IsBossKeyHidden)
            .ToList();

        // With fewer than two heroes there is no pair to check.
        if (activeOverlays.Count < 2) return;

        // Every heading change routes through SetWalkDirection.
        for (int i = 0; i < activeOverlays.Count; i++)
        {
            var overlayA = activeOverlays[i].ActiveOverlay!;
            // j starts after i, so each unordered pair is checked once per tick.
            for (int j = i + 1; j < activeOverlays.Count; j++)
            {
                var overlayB = activeOverlays[j].ActiveOverlay!;

                // Heroes whose Top values differ by more than 90 are never turned.
                if (Math.Abs(overlayA.Top - overlayB.Top) > 90) continue; // Not on same plane

                double distX = overlayB.Left - overlayA.Left;
                // Example: A at Left 100 and B at Left 200 give distX 100. B is to the right, so A
                // walking right turns left and B walking left turns right. Heroes already walking
                // apart keep their heading.
                if (Math.Abs(distX) < 130)
                {
                    // Collision: turn each hero away from the other.
                    if (distX > 0)
                    {
                        if (overlayA.Direction == WalkDirection.LeftToRight) overlayA.SetWalkDirection(WalkDirection.RightToLeft);
                        if (overlayB.Direction == WalkDirection.RightToLeft) overlayB.SetWalkDirection(WalkDirection.LeftToRight);
                    }
                    else
                    {
                        // Equal Left values (distX 0) also fall into this branch.
                        if (overlayA.Direction == WalkDirection.RightToLeft) overlayA.SetWalkDirection(WalkDirection.LeftToRight);
                        if (overlayB.Direction == WalkDirection.LeftToRight) overlayB.SetWalkDirection(WalkDirection.RightToLeft);
                    }
                }
            }
        }
    }

    /// Re-evaluates the schedule right away rather than waiting up to a
    /// couple of seconds for the periodic tick — used when a pack's schedule
    /// settings change, so the roster repaints right away.
    public void EvaluateScheduleNow() => CheckSchedule();

    /// <summary>
    /// Spawns and dismisses heroes by each pack's schedule, never going past the limit on heroes at
    /// once. Spawns are not awaited, so one tick can start several.
    /// </summary>
    private void CheckSchedule()
    {
        if (!EnableAutoScheduling) return;

        // Schedules use local time.
        DateTime now = DateTime.Now;
        // Counted once and adjusted by hand, because a spawn started in this tick marks its pack
        // active only after its awaits.
        int currentActiveCount = InstalledPacks.Count(p => p.IsActive);

        // The roster is copied so the loop is unaffected by packs added or removed during spawns.
        foreach (var pack in InstalledPacks.ToList())
        {
            switch (pack.ScheduleMode)
            {
                case HeroScheduleMode.AlwaysOn:
                    // Always-on heroes return after any dismissal that did not come from the user,
                    // as long as there is room under the limit.
                    if (!pack.IsActive && !pack.UserManuallyDismissed && currentActiveCount < MaxSimultaneousBuddies)
                    {
                        SpawnHeroAsync(pack);
                        // Set right away, even though the spawn itself may still fail.
                        pack.LastActiveTime = now;
                        currentActiveCount++;
                    }
                    break;

                case HeroScheduleMode.ScheduledHours:
                    int currentHour = now.Hour;
                    // Example: 9–17 covers hours 9 through 16. 22–6 wraps to 22, 23 and 0 through
                    // 5. Equal start and end hours give an empty window.
                    bool inWindow = pack.StartHour <= pack.EndHour
                        ? (currentHour >= pack.StartHour && currentHour < pack.EndHour)
                        : (currentHour >= pack.StartHour || currentHour < pack.EndHour);

                    if (inWindow)
                    {
                        if (!pack.IsActive && !pack.UserManuallyDismissed && currentActiveCount < MaxSimultaneousBuddies)
                        {
                            SpawnHeroAsync(pack);
                            pack.LastActiveTime = now;
                            currentActiveCount++;
                        }
                    }
                    else
                    {
                        // Outside the window the hero is dismissed even if the user started it by
                        // hand.
                        if (pack.IsActive)
                        {
                            DismissHero(pack);
                            currentActiveCount--;
                        }
                    }
                    break;

                case HeroScheduleMode.VisitorInterval:
                    if (pack.IsActive)
                    {
                        // Example: with a 60-second visit, a hero spawned at 10:00:00 is dismissed
                        // on the first tick at or after 10:01:00. A LastActiveTime of MinValue
                        // never ends a visit.
                        if (pack.LastActiveTime > DateTime.MinValue && (now - pack.LastActiveTime).TotalSeconds >= pack.ActiveDurationSeconds)
                        {
                            DismissHero(pack);
                            // Resetting to the dismissal time makes the interval count from when
                            // the hero left. With a 15-minute interval, it returns at about 10:16.
                            pack.LastActiveTime = now;
                            // Only recorded here; this method does not read NextScheduledTime.
                            pack.NextScheduledTime = now.AddMinutes(pack.IntervalMinutes);
                            currentActiveCount--;
                        }
                    }
                    else
                    {
                        // A pack never active, with LastActiveTime still MinValue, visits on the
                        // first tick that has room.
                        if (!pack.UserManuallyDismissed &&
                            (pack.LastActiveTime == DateTime.MinValue || (now - pack.LastActiveTime).TotalMinutes >= pack.IntervalMinutes) &&
                            currentActiveCount < MaxSimultaneousBuddies)
                        {
                            SpawnHeroAsync(pack);
                            pack.LastActiveTime = now;
                            pack.NextScheduledTime = now.AddMinutes(pack.IntervalMinutes);
                            currentActiveCount++;
                        }
                    }
                    break;

                case HeroScheduleMode.Disabled:
                    // Disabled packs are neither spawned nor dismissed by the scheduler.
                    break;
            }
        }
    }

    /// <summary>
    /// Manual on/off for one hero. The UserManuallyDismissed flag is how the scheduler is told to
    /// leave a hero alone or to resume.
    /// </summary>
    public void ToggleHero(HeroPack pack)
    {
        if (pack.IsActive)
        {
            // Set before dismissing, so no scheduled mode spawns it again until the user turns it
            // back on.
            pack.UserManuallyDismissed = true;
            DismissHero(pack);
        }
        else
        {
            pack.UserManuallyDismissed = false;
            // Starting the visit clock now makes a visitor-interval hero stay for its active
            // duration from this moment.
            pack.LastActiveTime = DateTime.Now;
            SpawnHeroAsync(pack);
        }
    }

    public void ToggleBossKeyAll()
    {
        // Each active overlay toggles its own state rather than being set to this flag.
        _isBossKeyHidden = !_isBossKeyHidden;
        foreach (var p in InstalledPacks)
        {
            if (p.IsActive && p.ActiveOverlay != null)
            {
                p.ActiveOverlay.ToggleBossKey();
            }
        }
        UpdateTrayTooltip();
    }

    public void TogglePauseAll()
    {
        // Overlays are paused or resumed explicitly to match the flag.
        _isAllPaused = !_isAllPaused;
        foreach (var p in InstalledPacks)
        {
            if (p.IsActive && p.ActiveOverlay != null)
            {
                if (_isAllPaused) p.ActiveOverlay.Pause();
                else p.ActiveOverlay.Resume();
            }
        }
        UpdateTrayTooltip();
    }

    /// <summary>
    /// Ignores the limit on heroes at once and the manual-dismissal flags. Spawns are started
    /// without waiting, so they run concurrently.
    /// </summary>
    public void SpawnAll()
    {
        foreach (var p in InstalledPacks)
        {
            if (!p.IsActive) SpawnHeroAsync(p);
        }
    }

    /// <summary>
    /// UserManuallyDismissed is left untouched, so the scheduler's next tick can bring scheduled
    /// heroes back.
    /// </summary>
    public void DismissAll()
    {
        // Iterates over a copy, so changes to the roster during dismissal do not disturb the loop.
        foreach (var p in InstalledPacks.ToList())
        {
            if (p.IsActive) DismissHero(p);
        }
    }
    /// <summary>
    /// The property names are the JSON keys in hub_settings.json. A key missing from the file keeps
    /// the default shown here.
    /// </summary>
    public sealed class HubSettings
    {
        public bool MuteAllSounds { get; set; }
        public bool KeepHeroesApart { get; set; } = true;
        public bool FollowSchedules { get; set; } = true;
        /// <summary>
        /// LoadHubSettings clamps this to 1–10 before using it.
        /// </summary>
        public int MaxHeroesAtOnce { get; set; } = 3;
    }
}
