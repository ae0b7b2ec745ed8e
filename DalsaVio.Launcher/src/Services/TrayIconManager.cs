/*
 * Puts an icon in the notification area through direct Shell_NotifyIcon calls, turns its mouse
 * messages into events and a context menu, and manages an optional Ctrl+Shift+H global hotkey and
 * a per-user Run registry entry for starting with Windows. Initialize creates a zero-size listener
 * window whose WndProc hook receives both the tray callback message and the hotkey, then loads an
 * icon and adds it. UpdateTooltip and ShowBalloonTip change the icon only after a successful add.
 * Dispose undoes Initialize: it unregisters the hotkey, deletes the icon, then releases the window
 * and the loaded icon.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace DalsaVio.Launcher.Services;

public class TrayIconManager : IDisposable
{
    /// <summary>
    /// The layout, field order and fixed string lengths (128, 256 and 64 chars) must match the
    /// shell's notify-icon record, because cbSize and the marshalled bytes are passed to the shell
    /// unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    private const int NIM_ADD = 0x00000000;
    private const int NIM_MODIFY = 0x00000001;
    private const int NIM_DELETE = 0x00000002;

    private const int NIF_MESSAGE = 0x00000001;
    private const int NIF_ICON = 0x00000002;
    private const int NIF_TIP = 0x00000004;
    private const int NIF_INFO = 0x00000010;

    private const int NIIF_INFO = 0x00000001;

    private const int WM_USER = 0x0400;
    /// <summary>
    /// Message id the shell posts back to the listener window for icon events; lParam then carries
    /// the mouse message.
    /// </summary>
    private const int WM_TRAYICON = WM_USER + 102;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205;

    private const int WM_HOTKEY = 0x0312;
    private const int HUB_BOSS_KEY_ID = 9005;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint VK_H = 0x48;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// This id together with the listener window handle names the icon in every Shell_NotifyIcon
    /// call, so add, modify and delete must use the same pair.
    /// </summary>
    private readonly int _iconId = 1001;
    private HwndSource? _hwndSource;
    /// <summary>
    /// True only after NIM_ADD succeeds; tooltip, balloon and delete calls are skipped while it is
    /// false.
    /// </summary>
    private bool _isAdded;
    private nint _hIcon = IntPtr.Zero;
    /// <summary>
    /// _hIcon may borrow this icon's handle, so the object is kept alive while the tray icon is
    /// shown and disposed only after the icon is deleted.
    /// </summary>
    private System.Drawing.Icon? _customIcon;
    /// <summary>
    /// The menu currently open from a tray click, kept so a new click closes it before opening
    /// another.
    /// </summary>
    private ContextMenu? _activeTrayMenu;
    private static readonly IntPtr IDI_APPLICATION = new IntPtr(32512);

    public void CloseActiveTrayMenu()
    {
        if (_activeTrayMenu != null)
        {
            _activeTrayMenu.IsOpen = false;
            _activeTrayMenu = null;
        }
    }

    public event Action? OnOpenLauncherRequested;
    public event Action? OnOpenStudioRequested;
    public event Action? OnTogglePauseRequested;
    public event Action? OnStopCharacterRequested;
    public event Action? OnExitAppRequested;
    public event Action? OnGlobalBossKeyRequested;

    /// <summary>
    /// Read when Initialize registers the hotkey and when Dispose unregisters it, so set it before
    /// Initialize and keep it unchanged until Dispose.
    /// </summary>
    public bool EnableGlobalBossKey { get; set; } = false;

    public bool IsPaused { get; set; } = false;
    public bool IsStandaloneMode { get; set; } = false;
    public string CharacterName { get; set; } = "Desktop Character";
    /// <summary>
    /// When set and it returns a menu, that menu is shown instead of the built-in one.
    /// </summary>
    public Func<ContextMenu?>? ContextMenuProvider { get; set; }

    private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsStartWithWindowsEnabled()
    {
        return IsStartWithWindowsEnabled(CharacterName);
    }

    public void SetStartWithWindows(bool enable)
    {
        SetStartWithWindows(CharacterName, enable);
    }

    /// <summary>
    /// Only the presence of a value under the cleaned name is checked; the stored path is not
    /// compared with the running executable.
    /// </summary>
    public static bool IsStartWithWindowsEnabled(string characterName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RUN_KEY, false);
            string cleanName = CleanAppName(characterName);
            return key?.GetValue(cleanName) != null;
        }
        catch
        {
            // Registry errors while reading the setting are not fatal.
            return false;
        }
    }

    public static void SetStartWithWindows(string characterName, bool enable)
    {
        try
        {
            // Opened writable; if the Run key is missing, the setting is left unchanged instead of
            // creating the key.
            using var key = Registry.CurrentUser.OpenSubKey(RUN_KEY, true);
            if (key == null) return;

            string cleanName = CleanAppName(characterName);
            if (enable)
            {
                // The path is quoted so spaces in folder names do not split the command; with no
                // path found nothing is written.
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (!string.IsNullOrEmpty(exePath))
                {
                    key.SetValue(cleanName, $"\"{exePath}\"");
                }
            }
            else
            {
                // Passing false makes deleting an absent value a no-op instead of an error.
                key.DeleteValue(cleanName, false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Only access and I/O errors are logged and swallowed; any other exception reaches the
            // caller.
            AppLog.Warn("Could not change the start-with-Windows setting", ex);
        }
    }

    /// <summary>
    /// Keeps letters and digits only: "Desktop Character" becomes "DesktopChar_DesktopCharacter",
    /// and a name with none of them, such as "!!!", becomes "DesktopCharacter". Names differing
    /// only in punctuation or spaces share one Run entry.
    /// </summary>
    private static string CleanAppName(string name)
    {
        string clean = new string(name.Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrEmpty(clean) ? "DesktopCharacter" : $"DesktopChar_{clean}";
    }

    public void Initialize()
    {
        // Repeat calls return early; otherwise each would create another listener window and try
        // to add the icon again.
        if (_hwndSource != null) return;

        // Zero width, height and style bits give a window that is never shown and exists only to
        // receive messages.
        HwndSourceParameters parameters = new("DalsaVioTrayListener")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };

        _hwndSource = new HwndSource(parameters);
        _hwndSource.AddHook(WndProc);

        if (EnableGlobalBossKey && _hwndSource.Handle != IntPtr.Zero)
        {
            // A failed registration is only logged, with the Win32 error code; the tray icon is
            // still added.
            if (!RegisterHotKey(_hwndSource.Handle, HUB_BOSS_KEY_ID, MOD_CONTROL | MOD_SHIFT, VK_H))
            {
                AppLog.Warn(
                    $"Could not register the Ctrl+Shift+H boss key (Win32 error {Marshal.GetLastWin32Error()})");
            }
        }

        // Icon lookup order: Assets\app.ico beside the executable at 32×32, then the icon
        // associated with the running executable, then the stock application icon; an exception in
        // either branch drops straight to the stock icon.
        string iconFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");

        if (File.Exists(iconFilePath))
        {
            try
            {
                _customIcon = new System.Drawing.Icon(iconFilePath, 32, 32);
                _hIcon = _customIcon.Handle;
            }
            catch
            {
                // Fall back to the standard Windows application icon.
                _hIcon = LoadIcon(IntPtr.Zero, IDI_APPLICATION);
            }
        }
        else
        {
            try
            {
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    _customIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    _hIcon = _customIcon != null ? _customIcon.Handle : LoadIcon(IntPtr.Zero, IDI_APPLICATION);
                }
                else
                {
                    _hIcon = LoadIcon(IntPtr.Zero, IDI_APPLICATION);
                }
            }
            catch
            {
                _hIcon = LoadIcon(IntPtr.Zero, IDI_APPLICATION);
            }
        }

        NOTIFYICONDATA data = new()
        {
            cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
            hWnd = _hwndSource.Handle,
            uID = _iconId,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAYICON,
            hIcon = _hIcon,
            szTip = "DalsaVio"
        };

        // If the add fails, _isAdded stays false and later tooltip, balloon and delete calls do
        // nothing.
        _isAdded = Shell_NotifyIcon(NIM_ADD, ref data);
    }

    public void UpdateTooltip(string text)
    {
        if (!_isAdded || _hwndSource == null) return;

        // With only NIF_TIP set, the shell changes just the tooltip and ignores the empty icon and
        // callback fields; text is cut to 120 chars so it fits the 128-char buffer.
        NOTIFYICONDATA data = new()
        {
            cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
            hWnd = _hwndSource.Handle,
            uID = _iconId,
            uFlags = NIF_TIP,
            szTip = text.Length > 120 ? text.Substring(0, 120) : text
        };

        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    public void ShowBalloonTip(string title, string message)
    {
        if (!_isAdded || _hwndSource == null) return;

        // NIF_INFO shows a balloon; title and message are cut to 63 and 255 chars so each, plus
        // its terminator, fits the 64- and 256-char buffers.
        NOTIFYICONDATA data = new()
        {
            cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
            hWnd = _hwndSource.Handle,
            uID = _iconId,
            uFlags = NIF_INFO,
            szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title,
            szInfo = message.Length > 255 ? message.Substring(0, 255) : message,
            dwInfoFlags = NIIF_INFO
        };

        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only the hotkey registered here is handled; any other WM_HOTKEY id passes through.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HUB_BOSS_KEY_ID)
        {
            OnGlobalBossKeyRequested?.Invoke();
            handled = true;
            return IntPtr.Zero;
        }

        if (msg == WM_TRAYICON)
        {
            // With the default callback version, lParam holds the mouse message that occurred over
            // the icon.
            int lParamInt = lParam.ToInt32();

            if (lParamInt == WM_LBUTTONDBLCLK)
            {
                // A double-click opens the launcher when that event has a subscriber and toggles
                // pause only when it has none.
                if (OnOpenLauncherRequested != null)
                {
                    OnOpenLauncherRequested.Invoke();
                }
                else
                {
                    OnTogglePauseRequested?.Invoke();
                }
                handled = true;
            }
            else if (lParamInt == WM_LBUTTONUP || lParamInt == WM_RBUTTONUP)
            {
                ShowContextMenu();
                handled = true;
            }
        }

        return IntPtr.Zero;
    }

    public void ShowContextMenu()
    {
        if (_hwndSource != null)
        {
            // The listener window is brought to the foreground so the popup menu closes when the
            // user clicks elsewhere.
            SetForegroundWindow(_hwndSource.Handle);
        }

        // Closes the menu from any earlier click, so at most one tray menu is open.
        CloseActiveTrayMenu();

        ContextMenu? provided = ContextMenuProvider?.Invoke();
        if (provided != null)
        {
            _activeTrayMenu = provided;
            // Clears the field when the menu closes, so CloseActiveTrayMenu never acts on a menu
            // that is already gone.
            _activeTrayMenu.Closed += (s, e) => _activeTrayMenu = null;
            _activeTrayMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            _activeTrayMenu.IsOpen = true;
            return;
        }

        ContextMenu menu = new();
        _activeTrayMenu = menu;
        _activeTrayMenu.Closed += (s, e) => _activeTrayMenu = null;

        // Standalone mode shows a single Exit entry; otherwise Open Studio and Stop hero appear
        // above a separator and the exit entry.
        if (!IsStandaloneMode)
        {
            var openStudio = new MenuItem { Header = "Open Studio" };
            openStudio.Click += (s, e) => OnOpenStudioRequested?.Invoke();
            menu.Items.Add(openStudio);

            var stopCharacter = new MenuItem { Header = "Stop hero" };
            stopCharacter.Click += (s, e) => OnStopCharacterRequested?.Invoke();
            menu.Items.Add(stopCharacter);

            menu.Items.Add(new Separator());

            var exitApp = new MenuItem { Header = "Exit DalsaVio" };
            exitApp.Click += (s, e) => OnExitAppRequested?.Invoke();
            menu.Items.Add(exitApp);
        }
        else
        {
            var exitApp = new MenuItem { Header = "Exit" };
            exitApp.Click += (s, e) => OnExitAppRequested?.Invoke();
            menu.Items.Add(exitApp);
        }

        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    public void Dispose()
    {
        // Order matters: the hotkey and the tray icon are removed through the window handle before
        // the window is disposed, and the loaded icon is freed only after the shell no longer
        // shows it.
        CloseActiveTrayMenu();
        if (_hwndSource != null && EnableGlobalBossKey)
        {
            UnregisterHotKey(_hwndSource.Handle, HUB_BOSS_KEY_ID);
        }

        if (_isAdded && _hwndSource != null)
        {
            // Deleting needs only the window handle and icon id to find the icon.
            NOTIFYICONDATA data = new()
            {
                cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
                hWnd = _hwndSource.Handle,
                uID = _iconId
            };

            Shell_NotifyIcon(NIM_DELETE, ref data);
            _isAdded = false;
        }

        _hwndSource?.Dispose();
        _hwndSource = null;

        _customIcon?.Dispose();
        _customIcon = null;
    }
}
