using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PrilaTra;

/// <summary>
/// The shell's own fullscreen (F11 on the library, the "window" route): a borderless window
/// maximized over its whole monitor, taskbar included, and the frame it came from.
/// </summary>
internal sealed partial class Skin
{
    void InitDesktopScreen()
    {
        shellSource = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        shellSource?.AddHook(ShellMessage);
        // A window opened later in the session keeps the presentation the user last chose.
        if (preferredFullscreen && !login) EnterShellFullscreen();
    }

    void ToggleDesktopScreen()
    {
        if (shellFullscreen) ExitShellFullscreen();
        else EnterShellFullscreen();
        preferredFullscreen = shellFullscreen;
    }

    void EnterShellFullscreen()
    {
        if (shellFullscreen) return;
        restoreState = window.WindowState;
        restoreStyle = window.WindowStyle;
        restoreResize = window.ResizeMode;
        restoreSize = window.SizeToContent;
        restoreBounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
        shellFullscreen = true;
        // Maximizing again from Normal makes Windows ask ShellMessage for the new limits.
        window.WindowState = WindowState.Normal;
        window.SizeToContent = SizeToContent.Manual;
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowState = WindowState.Maximized;
    }

    void ExitShellFullscreen()
    {
        if (!shellFullscreen) return;
        shellFullscreen = false;
        window.WindowState = WindowState.Normal;
        window.WindowStyle = restoreStyle;
        window.ResizeMode = restoreResize;
        if (!restoreBounds.IsEmpty)
        {
            window.Left = restoreBounds.Left;
            window.Top = restoreBounds.Top;
            window.Width = restoreBounds.Width;
            window.Height = restoreBounds.Height;
        }
        window.SizeToContent = restoreSize;
        window.WindowState = restoreState;
    }

    void DropDesktopScreen()
    {
        shellSource?.RemoveHook(ShellMessage);
        shellSource = null;
    }

    /// <summary>
    /// WM_GETMINMAXINFO: while the shell is fullscreen, maximizing covers the monitor the window is
    /// on rather than its work area.
    /// </summary>
    nint ShellMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int GetMinMaxInfo = 0x0024;
        const uint DefaultToNearest = 2;
        if (message != GetMinMaxInfo || !shellFullscreen) return 0;
        var monitor = MonitorFromWindow(hwnd, DefaultToNearest);
        var data = new MonitorData { Size = Marshal.SizeOf<MonitorData>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref data)) return 0;
        var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // Windows reads the position relative to the monitor, so its corner is 0, 0.
        info.MaxPosition = new WinPoint { X = 0, Y = 0 };
        info.MaxSize = new WinPoint { X = data.Bounds.Right - data.Bounds.X, Y = data.Bounds.Bottom - data.Bounds.Y };
        info.MaxTrack = info.MaxSize;
        Marshal.StructureToPtr(info, lParam, true);
        handled = true;
        return 0;
    }

    /// <summary>
    /// Smoke check of the desktop frame: the branded title and icon Attach sets, and a fullscreen
    /// round trip that ends in the same frame it started from.
    /// </summary>
    void CheckDesktopChrome()
    {
        if (window.Title != "PRILATRA   ·   1.1.48" || window.Icon == null) throw new Exception("Desktop title or icon");
        var style = window.WindowStyle;
        var state = window.WindowState;
        ToggleDesktopScreen();
        window.UpdateLayout();
        if (!shellFullscreen || window.WindowStyle != WindowStyle.None || window.WindowState != WindowState.Maximized) throw new Exception("Desktop fullscreen");
        ToggleDesktopScreen();
        window.UpdateLayout();
        if (shellFullscreen || window.WindowStyle != style || window.WindowState != state) throw new Exception("Desktop frame was not restored");
    }

    /// <summary>Returns to the live browser that was playing, or redraws the page when it cannot resume.</summary>
    void RestoreLive() => ShowHomeSurface(true);

    /// <summary>The window's device-access check starts once per attachment; closing or detaching stops it.</summary>
    void StartDeviceAccess()
    {
        if (accessAttached) return;
        accessAttached = true;
        _ = RefreshDeviceAccess();
    }

    void StopDeviceAccess()
    {
        accessAttached = false;
        accessExpiryTimer.Stop();
    }
}
