using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;
using System.Windows.Controls;

namespace SynoLix
{
    /// <summary>
    /// The program's start: the login window and the tray icon
    /// </summary>
    public partial class App : Application
    {
        private TaskbarIcon? _trayIcon;

        public static new App Current
        {
            get { return (App)Application.Current; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MenuItem openItem = new MenuItem { Header = "_Open" };
            openItem.Click += (sender, args) => ShowMainWindow();
            MenuItem exitItem = new MenuItem { Header = "E_xit" };
            exitItem.Click += (sender, args) => ExitFromTray();
            _trayIcon = new TaskbarIcon
            {
                Icon = SynoLix.Properties.Resources.Main_icon,
                ToolTipText = "SOLRITRA VPN",
                ContextMenu = new ContextMenu { ItemsSource = new[] { openItem, exitItem } },
            };
            _trayIcon.TrayMouseDoubleClick += (sender, args) => ShowMainWindow();

            // the login window migrates and loads the config, then signs in with the cached tokens once it is loaded
            MainWindow = new LoginWindow(true);
            MainWindow.Show();
            if (Config.I.startMinimized)
            {
                MinimizeToTray();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _trayIcon?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Hides the main window; the first time, a balloon says that the program still runs
        /// </summary>
        public void MinimizeToTray()
        {
            MainWindow.Hide();
            if (!Config.I.minimizedNotificationShown)
            {
                _trayIcon?.ShowBalloonTip("SOLRITRA VPN", "SOLRITRA VPN is still running. Double-click the tray icon to open it", BalloonIcon.Info);
                Config.I.minimizedNotificationShown = true;
                Config.I.SaveConfig();
            }
        }

        /// <summary>
        /// Shows a balloon as the notifications setting allows
        /// </summary>
        public void ShowWinNotification(string title, string text, BalloonIcon icon)
        {
            bool show = (Config.notificationsMode)Config.I.showWinNotifications switch
            {
                Config.notificationsMode.all => true,
                Config.notificationsMode.minimizedOnly => !MainWindow.IsVisible || MainWindow.WindowState == WindowState.Minimized,
                Config.notificationsMode.inactive => !MainWindow.IsActive,
                _ => false,
            };
            if (show)
            {
                _trayIcon?.ShowBalloonTip(title, text, icon);
            }
        }

        // brings the current main window back
        private void ShowMainWindow()
        {
            MainWindow.ShowInTaskbar = true;
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();
        }

        // closes the main window for good: its Closing handler reads the flag in Tag; the program ends once it has closed
        private void ExitFromTray()
        {
            MainWindow.Closed += (sender, args) => Shutdown();
            MainWindow.Tag = true;
            MainWindow.Close();
        }
    }
}
