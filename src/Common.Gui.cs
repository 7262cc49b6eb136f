using Serilog;
using System;

namespace SynoLix
{
    /// <summary>
    /// Provides the WPF-only members of Common
    /// </summary>
    public partial class Common
    {
        /// <summary>
        /// Logs the message and shows it to the user, with the exception's message when there is one
        /// </summary>
        public void ShowErrorMsg(string msg, Exception? ex = null)
        {
            // Logs before showing the dialog. With no exception, the dialog gets an empty string
            // instead of null.
            Log.Error(ex, "Common.ShowErrorMsg(): " + msg);
            new UserDialog(ex?.Message ?? string.Empty, UserDialog.mode.info, msg).ShowDialog();
        }
    }
}
