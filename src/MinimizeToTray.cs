/*
 * Swaps a window's taskbar button for a tray icon while the window is minimized. Clicking the icon
 * restores and activates the window, and the state handler then hides the icon again. The icon is
 * disposed when the window closes.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace SqlAServer
{
    public static class MinimizeToTray
    {
        public static void Enable(Window Window)
        {
            var TrayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = Window.Title };
            TrayIcon.Click += (sender, e) =>
            {
                Window.WindowState = WindowState.Normal;
                Window.Activate();
            };
            Window.StateChanged += (sender, e) =>
            {
                bool Minimized = Window.WindowState == WindowState.Minimized;
                Window.ShowInTaskbar = !Minimized;
                TrayIcon.Visible = Minimized;
            };
            Window.Closed += (sender, e) => TrayIcon.Dispose();
        }
    }
}
