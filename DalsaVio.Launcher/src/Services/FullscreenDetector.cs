using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DalsaVio.Launcher.Services
{
    /// <summary>
    /// Detects when any window occupies the full physical screen (games, videos,
    /// presentations) and fires a single callback when that state changes.
    /// Polled once per second on the UI thread.
    /// </summary>
    public class FullscreenDetector
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        private readonly DispatcherTimer _checkTimer;
        private bool _lastState = false;
        
        // Ignored windows (to prevent the desktop hero or DalsaVio's own window from triggering fullscreen)
        private IntPtr _ignoredHwnd1 = IntPtr.Zero;
        private IntPtr _ignoredHwnd2 = IntPtr.Zero;

        public event Action<bool>? OnFullscreenChanged;

        public bool IsFullscreenActive => _lastState;
        public bool IsEnabled { get; set; } = true;

        public FullscreenDetector()
        {
            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so
            // construct this on the UI thread; the event is then raised there too.
            _checkTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _checkTimer.Tick += (s, e) => CheckFullscreen();
        }

        /// <summary>
        /// Registers window handles of DalsaVio windows to ignore during detection.
        /// </summary>
        public void SetIgnoredWindows(IntPtr hwnd1, IntPtr hwnd2)
        {
            _ignoredHwnd1 = hwnd1;
            _ignoredHwnd2 = hwnd2;
        }

        public void Start()
        {
            _checkTimer.Start();
        }

        public void Stop()
        {
            _checkTimer.Stop();
        }

        private void CheckFullscreen()
        {
            // While disabled, the stored state is kept and nothing fires; after re-enabling, the
            // first tick reports any difference from that old state.
            if (!IsEnabled) return;

            bool currentState = DetectIsFullscreen();
            // Fires only on a change. The state starts false, so nothing is raised until a
            // fullscreen window is first seen.
            if (currentState != _lastState)
            {
                _lastState = currentState;
                OnFullscreenChanged?.Invoke(_lastState);
            }
        }

        private bool DetectIsFullscreen()
        {
            IntPtr foreground = GetForegroundWindow();
            // Also keeps unset ignored handles, which are zero, from ever matching below.
            if (foreground == IntPtr.Zero) return false;

            IntPtr desktop = GetDesktopWindow();
            IntPtr shell = GetShellWindow();

            // Skip desktop and shell windows
            if (foreground == desktop || foreground == shell) return false;

            // Skip DalsaVio's own windows
            if (foreground == _ignoredHwnd1 || foreground == _ignoredHwnd2) return false;

            if (GetWindowRect(foreground, out RECT rect))
            {
                // These metrics cover the primary monitor only, so a window filling another
                // monitor does not count. Overhanging edges do: on 1920×1080, both (0,0,1920,1080)
                // and (-1,-1,1921,1081) count.
                int screenWidth = GetSystemMetrics(SM_CXSCREEN);
                int screenHeight = GetSystemMetrics(SM_CYSCREEN);

                if (screenWidth <= 0 || screenHeight <= 0) return false;

                // A window is fullscreen if its rect covers
                // the physical screen dimensions (covering pixels 0 to screenWidth/Height)
                if (rect.Left <= 0 && rect.Top <= 0 &&
                    rect.Right >= screenWidth && rect.Bottom >= screenHeight)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
