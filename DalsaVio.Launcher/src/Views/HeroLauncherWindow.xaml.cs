/*
 * Code-behind for the launcher window. It binds a HeroLauncherViewModel, animates the selected
 * pack's preview frames on a timer, and keeps one static instance that ShowLauncher brings back
 * instead of creating a new one. It also drives the custom title-bar buttons and the store
 * overlay, and imports dropped .hero or .zip files through DesktopHeroHub. Closing the window
 * stops the timer, clears the static instance and shows a tray notice once per process.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaVio.Launcher.ViewModels;
using DalsaVio.Launcher.Services;
using DalsaVio.Launcher.Models;

namespace DalsaVio.Launcher.Views;

public partial class HeroLauncherWindow : Window
{
    /// <summary>
    /// ShowLauncher reuses this window while it is set; Closed clears it only if it still points at
    /// the closing window.
    /// </summary>
    private static HeroLauncherWindow? _instance = null;
    /// <summary>
    /// Static, so the tray hint appears only on the first close of any launcher window in the
    /// process.
    /// </summary>
    private static bool _hasShownTrayHint = false;
    private readonly HeroLauncherViewModel _viewModel;
    private readonly DispatcherTimer _heroPreviewTimer;
    /// <summary>
    /// This index is not reset when SelectedPack changes. The modulo on the next tick brings it
    /// back in range: index 5 with a new count of 3 gives (5+1)%3 = 0.
    /// </summary>
    private int _heroFrameIndex = 0;

    public HeroLauncherWindow()
    {
        InitializeComponent();

        _viewModel = new HeroLauncherViewModel();
        DataContext = _viewModel;

        _instance = this;

        // Hero avatar live preview ticker
        _heroPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // Each tick advances packs with more than one frame. Packs with one or no frames fall back
        // to the Thumbnail. With no pack, or with no frames and no thumbnail, the brush keeps its
        // last image.
        _heroPreviewTimer.Tick += (s, e) =>
        {
            var hero = _viewModel.SelectedPack;
            if (hero != null && hero.PreviewFrames.Count > 1 && HeroAvatarBrush != null)
            {
                _heroFrameIndex = (_heroFrameIndex + 1) % hero.PreviewFrames.Count;
                HeroAvatarBrush.ImageSource = hero.PreviewFrames[_heroFrameIndex];
            }
            else if (hero?.Thumbnail != null && HeroAvatarBrush != null)
            {
                HeroAvatarBrush.ImageSource = hero.Thumbnail;
            }
        };

        // The timer starts only after load, and the tray icon is ensured then, so the tray is
        // available before the first close.
        Loaded += (s, e) =>
        {
            DesktopHeroHub.Instance.EnsureTrayIcon();
            UpdateMaximizeIcon();
            _heroPreviewTimer.Start();
        };

        StateChanged += (s, e) =>
        {
            UpdateMaximizeIcon();
        };

        Closed += (s, e) =>
        {
            _heroPreviewTimer.Stop();
            if (_instance == this) _instance = null;
            if (!_hasShownTrayHint)
            {
                _hasShownTrayHint = true;
                DesktopHeroHub.Instance.ShowTrayNotification(
                    "DalsaVio Launcher",
                    "Still running in the system tray. Click the tray icon anytime to reopen.");
            }
        };
    }

    public static void ShowLauncher()
    {
        // A minimized existing window is set back to Normal before Show and Activate so it
        // reappears on screen.
        if (_instance != null)
        {
            if (_instance.WindowState == WindowState.Minimized)
                _instance.WindowState = WindowState.Normal;
            _instance.Show();
            _instance.Activate();
            _instance.Focus();
        }
        else
        {
            var window = new HeroLauncherWindow();
            window.Show();
            window.Activate();
            window.Focus();
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws InvalidOperationException if the left button is no longer down; that
            // case is ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        UpdateMaximizeIcon();
    }

    private void UpdateMaximizeIcon()
    {
        if (MaximizeButtonIcon != null)
        {
            // Shows the restore glyph while maximized and the maximize glyph otherwise.
            MaximizeButtonIcon.Text = WindowState == WindowState.Maximized ? "🗗" : "🗖";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnOpenHeroStoreClick(object sender, RoutedEventArgs e)
    {
        if (HeroStoreOverlay != null)
        {
            HeroStoreOverlay.Visibility = Visibility.Visible;

            // Auto-refresh the store if empty
            if (_viewModel.StoreItems.Count == 0 && _viewModel.RefreshStoreCommand.CanExecute(null))
            {
                _viewModel.RefreshStoreCommand.Execute(null);
            }
        }
    }

    private void OnCloseHeroStoreClick(object sender, RoutedEventArgs e)
    {
        if (HeroStoreOverlay != null)
        {
            HeroStoreOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void OnOpenWebStudioFromStoreClick(object sender, RoutedEventArgs e)
    {
        if (HeroStoreOverlay != null)
        {
            HeroStoreOverlay.Visibility = Visibility.Collapsed;
        }
        // The overlay is hidden whether or not the studio command can run.
        if (_viewModel.OpenOnlineStudioCommand.CanExecute(null))
        {
            _viewModel.OpenOnlineStudioCommand.Execute(null);
        }
    }

    private void OnWindowDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effects = DragDropEffects.Copy;
        else
            e.Effects = DragDropEffects.None;
        // Marking the event handled makes the Copy or None effect set here the one the drop cursor
        // shows.
        e.Handled = true;
    }

    /// <summary>
    /// This is async void, so the catch below is the only place import errors are handled.
    /// </summary>
    private async void OnWindowDrop(object sender, DragEventArgs e)
    {
        try
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                {
                    // Files are imported one after another in drop order, and files with other
                    // extensions are skipped silently. The catch sits outside the loop, so one
                    // failed import stops the files after it.
                    foreach (var file in files)
                    {
                        if (file.EndsWith(".hero", StringComparison.OrdinalIgnoreCase) ||
                            file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            await DesktopHeroHub.Instance.ImportPackAsync(file);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to import dropped file:\n{ex.Message}", "Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
