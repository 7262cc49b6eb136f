// Stand-in for the Hardcodet.NotifyIcon.Wpf package (not served here): the tray icon and its balloons,
// handed on to the served H.NotifyIcon.Wpf package.
using System;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The symbol shown in a balloon
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error,
    }

    /// <summary>
    /// A tray icon that is in the notification area from its creation on
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(false);
        }

        /// <summary>
        /// Shows a balloon with a title, a message and a symbol
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, Enum.Parse<NotificationIcon>(symbol.ToString()));
        }
    }
}
