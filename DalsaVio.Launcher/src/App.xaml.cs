/*
 * Picks one startup mode from the command line and from any character pack found inside or beside
 * the executable. The modes are a console diagnostics check, a web mode that runs a separate
 * project through dotnet, a standalone character runner, and otherwise the launcher hub. The
 * runner is fed, in order of preference, by a pack appended to the executable, a manifest resource
 * ending in bundle.zip, or a bundle folder manifest. Only the launcher path takes the
 * single-instance mutex; a second launcher signals the first through a named event and hands over
 * a pack path through a named pipe, both served by background loops in the primary process. The
 * mutex, event and cancellation source live in fields so OnExit can stop those loops and release
 * them before cleaning temp storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalsaVio.Core;
using DalsaVio.Core.Packs;
using DalsaVio.Launcher.Models;
using DalsaVio.Launcher.Services;
using DalsaVio.Launcher.Views;

namespace DalsaVio.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// A WPF process has no console, so the --test mode attaches to the parent's console (-1
        /// selects the parent process) before writing with Console.WriteLine.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);
        private const int ATTACH_PARENT_PROCESS = -1;
        
        /// <summary>
        /// Set only while this process is the primary launcher; it stays null in every other mode,
        /// so the null-conditional calls in OnExit do nothing there.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _showWindowEvent;
        /// <summary>
        /// One token stops both background loops: the show-window wait and the import pipe
        /// listener.
        /// </summary>
        private CancellationTokenSource? _ipcCts;

        /// <summary>
        /// Acquires the process-wide single-instance lock, asking a running instance to show its
        /// launcher window first. The listener only starts after the lock is owned, so two
        /// simultaneous startups cannot both believe they are primary.
        /// </summary>
        private bool AcquireSingleLauncherInstance(bool signalExisting = true)
        {
            // With initiallyOwned true, this thread owns the mutex only when createdNew is true;
            // if the name already exists, no ownership is granted.
            _singleInstanceMutex = new Mutex(true, "Local\\DalsaVioLauncher_SingleInstance_Mutex", out bool createdNew);
            if (!createdNew)
            {
                if (signalExisting)
                {
                    try
                    {
                        using var existingEvent = EventWaitHandle.OpenExisting("Local\\DalsaVioLauncher_ShowWindow_Event");
                        existingEvent.Set();
                    }
                    catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
                    {
                        AppLog.Warn("Another launcher is running but could not be asked to show its window", ex);
                    }
                }

                // The mutex was never owned, so it is disposed without ReleaseMutex; clearing the
                // field keeps OnExit from trying to release it.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                return false;
            }

            // AutoReset means each Set from a second launcher wakes the loop exactly once and the
            // event resets itself, giving one show request per signal.
            _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DalsaVioLauncher_ShowWindow_Event");
            _ipcCts = new CancellationTokenSource();
            var ct = _ipcCts.Token;
            _ = Task.Run(() =>
            {
                // Index 0 is the show event and index 1 the cancellation handle, so any result
                // other than 0 from WaitAny means shutdown was requested.
                var handles = new WaitHandle[] { _showWindowEvent, ct.WaitHandle };
                while (!ct.IsCancellationRequested)
                {
                    if (WaitHandle.WaitAny(handles) != 0 || ct.IsCancellationRequested)
                    {
                        break;
                    }
                    try
                    {
                        // The loop runs on a thread-pool thread, so window work is queued to the
                        // UI thread; BeginInvoke does not wait, and the loop goes straight back to
                        // waiting.
                        Dispatcher.BeginInvoke(new Action(() => HeroLauncherWindow.ShowLauncher()));
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("Could not bring the launcher window to the front", ex);
                    }
                }
            }, ct);
            // Started only after the mutex is owned, so a second launcher's
            // ForwardPackToRunningLauncher has a server to connect to once the name exists.
            _ = ListenForForwardedPacksAsync(ct);

            return true;
        }

        /// <summary>
        /// Carries the pack path from a second launcher started with a pack to the running one,
        /// which imports it. The session id keeps it to the session, like the "Local\" names.
        /// </summary>
        private static readonly string ImportPipeName = $"DalsaVioLauncher_Import_{Process.GetCurrentProcess().SessionId}";

        /// <summary>
        /// Serves one connection per iteration and reads only its first line. Cancellation ends
        /// WaitForConnectionAsync with OperationCanceledException, which exits the loop. An
        /// IOException is logged, and the next iteration creates a fresh server.
        /// </summary>
        private async Task ListenForForwardedPacksAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A new server is created for each message and disposed by await using at the
                    // end of the iteration. With a maximum of one instance, the name is free again
                    // for the next connection. CurrentUserOnly limits connections to the same
                    // user.
                    await using var pipe = new NamedPipeServerStream(ImportPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(ct);
                    // ReadLineAsync yields null when the client closes without writing; the
                    // whitespace check below drops that case and blank lines.
                    var packPath = await new StreamReader(pipe).ReadLineAsync(ct);
                    if (!string.IsNullOrWhiteSpace(packPath))
                        _ = Dispatcher.InvokeAsync(() => DesktopHeroHub.Instance.ImportPackAsync(packPath));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    AppLog.Warn("Could not receive a pack from another launcher", ex);
                }
            }
        }

        /// <summary>
        /// Runs in the secondary process. Connect waits up to 5000 ms for the primary's pipe server
        /// and throws TimeoutException if it is not there. The path is made absolute because the
        /// primary process has its own working directory.
        /// </summary>
        private static void ForwardPackToRunningLauncher(string packPath)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", ImportPipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                pipe.Connect(5000);
                using var writer = new StreamWriter(pipe);
                // Using declarations dispose in reverse order, so the writer flushes this line
                // before the pipe closes.
                writer.WriteLine(Path.GetFullPath(packPath));
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                AppLog.Warn($"Could not hand {packPath} to the running launcher", ex);
            }
        }

        /// <summary>
        /// As an async void override, any exception after the first await is posted to the WPF
        /// dispatcher and reaches the DispatcherUnhandledException handler registered below.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs before the exception handlers or any mode are set up, so an attached debugger
            // ends the process with code 0 before anything else happens.
            EnforceRuntimeIntegrity();

            // Last-resort handlers: convert an escaped I/O, process or framework exception into a
            // friendly dialog instead of silently tearing the app down.
            DispatcherUnhandledException += (s, args) =>
            {
                AppLog.Error("Unhandled exception on the UI thread", args.Exception);
                // Marking the exception handled keeps the application running after the dialog
                // instead of terminating.
                args.Handled = true;
                try
                {
                    MessageBox.Show(
                        "An unexpected application error occurred:\n" + args.Exception.Message +
                        "\n\nDetails were written to " + AppLog.LogFilePath,
                        "DalsaVio", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (InvalidOperationException)
                {
                    // A dialog is already open; the exception is still logged above.
                }
            };
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // This handler can only log; ExceptionObject is null after the cast when something
                // other than an Exception was thrown.
                AppLog.Error(args.IsTerminating ? "Fatal unhandled exception" : "Unhandled exception", args.ExceptionObject as Exception);
            };
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                AppLog.Error("Unobserved exception in a background task", args.Exception);
                // SetObserved stops the unobserved exception from being escalated further once it
                // has been logged.
                args.SetObserved();
            };

            // --test is recognised only as the first argument and never reaches the other modes.
            if (e.Args.Length > 0 && e.Args[0].Equals("--test", StringComparison.OrdinalIgnoreCase))
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.WriteLine("[DalsaVio] Diagnostics Check:");
                Console.WriteLine($"  FFmpeg available: {FFmpegLocator.IsAvailable} ({FFmpegLocator.FFmpegPath})");
                Console.WriteLine($"  FFprobe available: {File.Exists(FFmpegLocator.FFprobePath)} ({FFmpegLocator.FFprobePath})");
                Console.WriteLine($"  Temp storage: {TempDirectoryManager.Instance.SessionRoot}");

                // Round-trip check: encrypt known bytes, confirm the result is detected as an
                // encrypted container, then decrypt and compare byte for byte.
                var dummyPlaintext = System.Text.Encoding.UTF8.GetBytes("ANTIGRAVITY_CHARACTER_SECURITY_VALIDATION_STRING");
                using var dummyEncStream = new MemoryStream(AssetEncryptionService.EncryptToBytes(dummyPlaintext));
                bool isEncrypted = AssetEncryptionService.IsEncryptedContainer(dummyEncStream);
                using var decStream = AssetEncryptionService.DecryptToMemoryStream(dummyEncStream);

                bool isCryptOk = isEncrypted && dummyPlaintext.SequenceEqual(decStream.ToArray());
                Console.WriteLine($"  AES-256 Engine: {(isCryptOk ? "OPERATIONAL (AES-256-CBC, PBKDF2-SHA256)" : "FAILED")}");

                // Environment.Exit ends the process without the Shutdown path that raises OnExit,
                // so temp storage is cleaned here first.
                TempDirectoryManager.Instance.CleanUp();
                // The exit code is 0 only when FFmpeg is available and the round trip matched;
                // FFprobe's presence is printed but does not affect the code.
                Environment.Exit((FFmpegLocator.IsAvailable && isCryptOk) ? 0 : 1);
                return;
            }

            if (e.Args.Length > 0 && e.Args[0].Equals("--web", StringComparison.OrdinalIgnoreCase))
            {
                var webUrl = "http://localhost:5000";
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = webUrl, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"Could not open {webUrl} in the browser", ex);
                }

                // Walks up from the executable's directory toward the root. At each level it looks
                // for DalsaVio.Studio/DalsaVio.Studio.csproj, then the same project under stubs,
                // and the first match wins. GetParent returns null at the root, which ends the
                // search.
                string? webProject = null;
                var current = AppDomain.CurrentDomain.BaseDirectory;
                while (!string.IsNullOrEmpty(current))
                {
                    var candidate = Path.Combine(current, "DalsaVio.Studio", "DalsaVio.Studio.csproj");
                    if (!File.Exists(candidate)) candidate = Path.Combine(current, "stubs", "DalsaVio.Studio", "DalsaVio.Studio.csproj");
                    if (File.Exists(candidate))
                    {
                        webProject = candidate;
                        break;
                    }
                    var dir = Directory.GetParent(current);
                    if (dir == null) break;
                    current = dir.FullName;
                }

                if (webProject != null)
                {
                    // The project is run with --urls set to the same address the browser was
                    // opened on, so both point at one endpoint.
                    var psi = new ProcessStartInfo { FileName = "dotnet", Arguments = $"run --project \"{webProject}\" --urls=\"{webUrl}\"", UseShellExecute = false };
                    // Blocks on the dotnet run process; the app ends when it does, or at once when
                    // no project is found, since this mode opens no window.
                    Process.Start(psi)?.WaitForExit();
                }
                Shutdown(0);
                return;
            }

            {
                // --studio anywhere in the arguments skips the embedded-pack lookup, so a build
                // that carries a character can still reach the launcher.
                var wantsStudio = e.Args.Any(a => a.Equals("--studio", StringComparison.OrdinalIgnoreCase));

                // A character compiled into this executable makes the app a standalone runner.
                var asm = typeof(App).Assembly;
                // An appended pack takes priority; the manifest resources are searched only when
                // none is found, and the first name ending in bundle.zip is used.
                byte[]? embedded = wantsStudio ? null : AppendedPack.TryRead(Environment.ProcessPath);
                var resName = !wantsStudio && embedded is null
                    ? asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("bundle.zip", StringComparison.OrdinalIgnoreCase))
                    : null;

                var embeddedStream = embedded is not null ? new MemoryStream(embedded, writable: false) : resName is not null ? asm.GetManifestResourceStream(resName) : null;
                embedded = null; // the stream owns the bytes from here
                if (embeddedStream != null)
                {
                    Stream workingZipStream = embeddedStream;
                    // An encrypted pack is decrypted into a new stream and the original is
                    // disposed; a plain pack is read directly. In both cases workingZipStream is
                    // the single stream handed on.
                    if (AssetEncryptionService.IsEncryptedContainer(embeddedStream))
                    {
                        workingZipStream = AssetEncryptionService.DecryptToMemoryStream(embeddedStream);
                        embeddedStream.Dispose();
                    }

                    // The archive is not wrapped in using: on success the runner takes ownership
                    // of both the archive and its stream and disposes them in CleanupResources. If
                    // the manifest is missing or has no clips, both are released and the code
                    // falls through to the bundle and launcher paths.
                    var embeddedZip = new ZipArchive(workingZipStream, ZipArchiveMode.Read);

                    var manifestEntry = embeddedZip.GetEntry("manifest.json");
                    if (manifestEntry != null)
                    {
                        using var manifestStream = manifestEntry.Open();
                        // The embedded archive uses StandaloneManifest, while the folder path
                        // below parses with HeroPackManifest.Deserialize.
                        var manifest = await JsonSerializer.DeserializeAsync<StandaloneManifest>(manifestStream);
                        if (manifest != null && manifest.Clips.Count > 0)
                        {
                            // Returns without taking the single-instance lock, so standalone
                            // runners can run alongside a launcher and each other.
                            await StartStandaloneFromZipAsync(embeddedZip, manifest, workingZipStream);
                            return;
                        }
                    }
                    // ZipArchive is opened without leaveOpen, so disposing it also closes
                    // workingZipStream. A null manifest, an empty clip list or a missing
                    // manifest.json all end here and fall through.
                    embeddedZip.Dispose();
                }

                var bundleDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bundle");
                var bundleManifest = Path.Combine(bundleDir, "manifest.json");

                string? manifestPath = null;
                // "--standalone D:\x\manifest.json" uses that file; "--standalone" alone falls
                // back to bundle\manifest.json. If the chosen file does not exist, the check below
                // fails and startup continues to the launcher.
                if (e.Args.Length > 0 && e.Args[0].Equals("--standalone", StringComparison.OrdinalIgnoreCase))
                {
                    manifestPath = e.Args.Length > 1 ? e.Args[1] : bundleManifest;
                }
                else if (File.Exists(bundleManifest))
                {
                    manifestPath = bundleManifest;
                }

                if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
                {
                    // cleanupDir is null here, so the runner never deletes the bundle folder on
                    // exit.
                    await StartStandaloneRunnerAsync(manifestPath, null);
                    return;
                }

                // Only the first argument is checked: "my.hero" and "x.ZIP" open as packs, but
                // anything ending in "bundle.zip" does not, because that name is reserved for
                // embedded bundles.
                bool opensPack = e.Args.Length > 0 && (e.Args[0].EndsWith(".hero", StringComparison.OrdinalIgnoreCase) || (e.Args[0].EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !e.Args[0].EndsWith("bundle.zip", StringComparison.OrdinalIgnoreCase)));

                // Owns the process-wide single-instance lock; other modes launch concurrently.
                if (!AcquireSingleLauncherInstance())
                {
                    // The running launcher imports the pack this process was started with.
                    if (opensPack) ForwardPackToRunningLauncher(e.Args[0]);
                    Shutdown(0);
                    return;
                }

                // Branch order matters. --hub is reached only when the launcher branch does not
                // match, meaning no --launcher or /launcher argument and a process name that
                // neither contains "Launcher" nor equals "DalsaVio".
                if (opensPack)
                {
                    // The hub is initialised before the import so the pack has somewhere to land;
                    // the window is shown only after the import completes.
                    DesktopHeroHub.Instance.Initialize(hideToTray: true);
                    await DesktopHeroHub.Instance.ImportPackAsync(e.Args[0]);
                    HeroLauncherWindow.ShowLauncher();
                }
                else if (e.Args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase) || a.Equals("--startup", StringComparison.OrdinalIgnoreCase) || a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
                {
                    // --silent, --startup and --minimized initialise the hub without showing a
                    // window.
                    DesktopHeroHub.Instance.Initialize(hideToTray: true);
                }
                else if (e.Args.Any(a => a.Equals("--launcher", StringComparison.OrdinalIgnoreCase) || a.Equals("/launcher", StringComparison.OrdinalIgnoreCase)) || Process.GetCurrentProcess().ProcessName.Contains("Launcher", StringComparison.OrdinalIgnoreCase) || Process.GetCurrentProcess().ProcessName.Equals("DalsaVio", StringComparison.OrdinalIgnoreCase))
                {
                    DesktopHeroHub.Instance.Initialize(hideToTray: true);
                    HeroLauncherWindow.ShowLauncher();
                }
                else if (e.Args.Length > 0 && e.Args[0].Equals("--hub", StringComparison.OrdinalIgnoreCase))
                {
                    DesktopHeroHub.Instance.Initialize(hideToTray: true);
                    DesktopHeroHub.Instance.SpawnAll();
                    HeroLauncherWindow.ShowLauncher();
                }
                else
                {
                    DesktopHeroHub.Instance.Initialize(hideToTray: true);
                    HeroLauncherWindow.ShowLauncher();
                }
            }
        }

        /// <summary>
        /// Builds and runs a standalone exported character from a ZIP archive stream.
        /// </summary>
        private static async Task StartStandaloneFromZipAsync(ZipArchive zip, StandaloneManifest manifest, Stream zipStream)
        {
            // Sets up the overlay and tray before decoding frames, then hands AnimationManager a
            // callback that shows the overlay and one that releases the pack. Any exception shows
            // an error dialog and ends the app with code 1.
            try
            {
                var overlay = new DesktopCharacterOverlay();
                overlay.CharacterName = manifest.CharacterName;
                overlay.PublisherName = manifest.PublisherName;
                overlay.PublisherUrl = manifest.PublisherUrl;
                overlay.Configure(manifest.MovementMode, manifest.WalkingSpeed, manifest.CharacterHeight, manifest.AuraType, manifest.Altitude, manifest.AppearanceIntervalMinutes, manifest.ActiveDurationSeconds, manifest.WalkOnceAndRest);
                overlay.SetAutoPauseFullscreen(manifest.AutoPauseFullscreen);
                overlay.SetStateTransitions(manifest.StateTransitions);

                var tray = new TrayIconManager();
                tray.Initialize();
                tray.IsStandaloneMode = true;
                tray.CharacterName = manifest.CharacterName;
                tray.UpdateTooltip(manifest.CharacterName + " - Desktop Companion");
                tray.ContextMenuProvider = () => overlay.BuildSharedContextMenu(includeHide: true);

                // Can be reached from tray exit, overlay close and the AnimationManager callback.
                // Because the lambda shares the captured zip and zipStream variables, nulling them
                // makes any later call return at the first check.
                void CleanupResources()
                {
                    if (zip == null) return;
                    BestEffort.Run(zip.Dispose, "close the character pack");
                    BestEffort.Run(zipStream.Dispose, "close the character pack stream");
                    zip = null!;
                    zipStream = null!;
                }

                overlay.OnBossKeyToggled += isHidden =>
                {
                    tray.UpdateTooltip(isHidden ? manifest.CharacterName + " (Hidden - Press Ctrl+Shift+H)" : manifest.CharacterName + " - Desktop Companion");
                };

                // A boss-key-hidden character is unhidden instead of being paused. Otherwise the
                // call toggles pause and mirrors the new state into tray.IsPaused and the tooltip.
                tray.OnTogglePauseRequested += () =>
                {
                    if (overlay.IsBossKeyHidden)
                        overlay.ToggleBossKey();
                    else if (overlay.IsPaused)
                    {
                        overlay.Resume();
                        tray.IsPaused = false;
                        tray.UpdateTooltip(manifest.CharacterName + " (Active)");
                    }
                    else
                    {
                        overlay.Pause();
                        tray.IsPaused = true;
                        tray.UpdateTooltip(manifest.CharacterName + " (Paused)");
                    }
                };

                // Both exit paths dispose the tray and release the pack before shutting down with
                // code 0.
                tray.OnExitAppRequested += () =>
                {
                    overlay.Close();
                    tray.Dispose();
                    CleanupResources();
                    Application.Current.Shutdown(0);
                };

                overlay.OnCharacterClosed += () =>
                {
                    tray.Dispose();
                    CleanupResources();
                    Application.Current.Shutdown(0);
                };

                // Frame size is at least 720 and otherwise 2.5 times the character height,
                // truncated: height 200 gives 500 and then 720, height 301 gives 752.5 and then
                // 752.
                int targetDim = (int)Math.Max(720, manifest.CharacterHeight * 2.5);
                await AnimationManager.Instance.BuildSequenceFromZipAsync(zip, manifest, targetDim, () => overlay.Show(), CleanupResources);

                // Queued at ApplicationIdle so it runs after pending UI work. CompactOnce makes
                // the next blocking full collection compact the large object heap once, and the
                // forced collection that follows is that one, reclaiming large buffers freed by
                // then.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to launch standalone character:\n" + ex.Message, "Character Runner Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Loads the manifest from disk and resolves each clip's frame folder relative to the
        /// manifest's directory. It builds the animation sequence before creating the overlay, so
        /// Show at the end has frames ready. A non-null cleanupDir is deleted when the character
        /// exits.
        /// </summary>
        private static async Task StartStandaloneRunnerAsync(string manifestPath, string? cleanupDir)
        {
            try
            {
                // GetFullPath resolves a relative --standalone path against the working directory;
                // GetDirectoryName returns null for a root path, hence the empty fallback.
                var manifestDir = Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? "";
                var json = await File.ReadAllTextAsync(manifestPath);
                var manifest = HeroPackManifest.Deserialize(json);
                
                if (manifest == null || manifest.Clips.Count == 0)
                {
                    MessageBox.Show("Invalid or empty character manifest.", "Character Runner", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown(1);
                    return;
                }

                var clips = new List<CharacterClip>();
                // Clips whose frame folder is missing are skipped without an error. A non-positive
                // Fps becomes 24, so 0 gives 24 while 30 stays 30.
                foreach (var sc in manifest.Clips)
                {
                    var clipFramesDir = Path.Combine(manifestDir, sc.FramesSubdir);
                    if (Directory.Exists(clipFramesDir))
                    {
                        clips.Add(new CharacterClip
                        {
                            FileName = sc.FileName,
                            SequenceOrder = sc.SequenceOrder,
                            ClipMovement = sc.Movement,
                            Fps = sc.Fps > 0 ? sc.Fps : 24.0,
                            FramesDirectory = clipFramesDir
                        });
                    }
                }

                // Reached when every listed clip's folder is missing, even though the manifest
                // itself named clips.
                if (clips.Count == 0)
                {
                    MessageBox.Show("No animation frames found in the character package.", "Character Runner", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown(1);
                    return;
                }

                // Same sizing rule as the archive path: at least 720, otherwise 2.5 times the
                // height.
                int targetDim = (int)Math.Max(720, manifest.CharacterHeight * 2.5);
                await AnimationManager.Instance.BuildSequenceAsync(clips, targetDim);

                var overlay = new DesktopCharacterOverlay();
                overlay.CharacterName = manifest.CharacterName;
                overlay.PublisherName = manifest.PublisherName;
                overlay.PublisherUrl = manifest.PublisherUrl;
                overlay.Configure(manifest.MovementMode, manifest.WalkingSpeed, manifest.CharacterHeight, manifest.AuraType, manifest.Altitude, manifest.AppearanceIntervalMinutes, manifest.ActiveDurationSeconds, manifest.WalkOnceAndRest);
                overlay.SetAutoPauseFullscreen(manifest.AutoPauseFullscreen);
                overlay.SetStateTransitions(manifest.StateTransitions);

                var tray = new TrayIconManager();
                tray.Initialize();
                tray.IsStandaloneMode = true;
                tray.CharacterName = manifest.CharacterName;
                tray.UpdateTooltip(manifest.CharacterName + " - Desktop Companion");
                tray.ContextMenuProvider = () => overlay.BuildSharedContextMenu(includeHide: true);

                overlay.OnBossKeyToggled += isHidden =>
                {
                    tray.UpdateTooltip(isHidden ? manifest.CharacterName + " (Hidden - Press Ctrl+Shift+H)" : manifest.CharacterName + " - Desktop Companion");
                };

                tray.OnTogglePauseRequested += () =>
                {
                    if (overlay.IsBossKeyHidden)
                        overlay.ToggleBossKey();
                    else if (overlay.IsPaused)
                    {
                        overlay.Resume();
                        tray.IsPaused = false;
                        tray.UpdateTooltip(manifest.CharacterName + " (Active)");
                    }
                    else
                    {
                        overlay.Pause();
                        tray.IsPaused = true;
                        tray.UpdateTooltip(manifest.CharacterName + " (Paused)");
                    }
                };

                tray.OnExitAppRequested += () =>
                {
                    overlay.Close();
                    tray.Dispose();
                    // The directory is deleted only when one was given and still exists, in both
                    // the tray-exit and the overlay-closed paths.
                    if (!string.IsNullOrEmpty(cleanupDir) && Directory.Exists(cleanupDir))
                    {
                        BestEffort.DeleteDirectory(cleanupDir);
                    }
                    Application.Current.Shutdown(0);
                };

                overlay.OnCharacterClosed += () =>
                {
                    tray.Dispose();
                    if (!string.IsNullOrEmpty(cleanupDir) && Directory.Exists(cleanupDir))
                    {
                        BestEffort.DeleteDirectory(cleanupDir);
                    }
                    Application.Current.Shutdown(0);
                };

                overlay.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to launch standalone character:\n" + ex.Message, "Character Runner Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Exits the process immediately when a debugger is attached.
        /// </summary>
        private static void EnforceRuntimeIntegrity()
        {
            if (Debugger.IsAttached) Environment.Exit(0);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cancelling first wakes the show-window loop out of WaitAny and ends the pipe wait,
            // before the event they wait on is disposed. ReleaseMutex succeeds only on the owning
            // thread; any exception from it, or from the other steps, is handed to BestEffort.Run.
            BestEffort.Run(() => _ipcCts?.Cancel(), "stop the launcher's single-instance listener");
            BestEffort.Run(() => _ipcCts?.Dispose(), "dispose the single-instance listener");
            BestEffort.Run(() => _showWindowEvent?.Dispose(), "dispose the show-window event");
            BestEffort.Run(() => _singleInstanceMutex?.ReleaseMutex(), "release the single-instance mutex");
            BestEffort.Run(() => _singleInstanceMutex?.Dispose(), "dispose the single-instance mutex");
            base.OnExit(e);
            // Runs after base.OnExit for every mode that ends through Shutdown, including the
            // standalone runners and web mode.
            TempDirectoryManager.Instance.CleanUp();
        }
    }
}
