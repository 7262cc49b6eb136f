/*
 * Shows a modal prompt for connecting, reconnecting or disconnecting a VPN hub, or for a plain
 * info or OK/Cancel message, and reports the user's choices back to the caller. The constructor
 * picks an owner or a standalone window style, then InitDialog shows or hides controls and sets
 * texts for the chosen mode. On the primary button the optional hub duration is validated and
 * stored in seconds before DialogResult is set. Afterwards the caller reads the "show again" flag
 * through DisplayEnabled and the duration through GetQuickHubDuration.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System;


namespace SynoLix
{
    /// <summary>
    /// Interaction logic for UserDialog.xaml
    /// </summary>
    public partial class UserDialog : Window
    {
        /// <summary>
        /// The 32-bit user32 exports GetWindowLong but not GetWindowLongPtr, so both entry points
        /// are bound and the wrapper below picks one at run time.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process, which selects the pointer-sized export; otherwise
        /// the 32-bit export is used.
        /// </summary>
        public static IntPtr GetWindowLong(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == 8)
            {
                return GetWindowLongPtr64(hWnd, nIndex);
            }
            else
            {
                return GetWindowLongPtr32(hWnd, nIndex);
            }
        }
        /// <summary>
        /// On 32-bit the new value is narrowed with ToInt32 and the int result is widened back into
        /// an IntPtr, so both platforms share one signature.
        /// </summary>
        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size == 8)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            else
            {
                return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
            }
        }

        /// <summary>
        /// Standard Win32 index for the window style word and the style bit that shows the
        /// title-bar system menu with its close button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// Selects which texts, buttons and panels InitDialog shows; the value is fixed at
        /// construction.
        /// </summary>
        public enum mode
        {
            connect,
            connectWithActiveSession,
            reconnect,
            disconnect,
            info,
            okCancelDialog,
        }

        /// <summary>
        /// Starts true and is flipped only by the "remember" checkbox; callers read it through
        /// DisplayEnabled.
        /// </summary>
        private bool _showAgain { get; set; }
        private bool _showQuickHubDuration { get; set; }
        /// <summary>
        /// Duration in seconds; stays 0 unless the primary button handler computes a value.
        /// </summary>
        private int _quickHubDuration = 0;

        public UserDialog(string msg, mode workMode = mode.info, string customTitle = "", bool showAlreadyConnected = false, bool showQuickHubDuration = false)
        {
            InitializeComponent();
            
            // An owner lets Window_Loaded center the dialog over it and dim it; with a hidden main
            // window the dialog becomes its own bordered taskbar window instead.
            if(App.Current.MainWindow.IsVisible)
                Owner = App.Current.MainWindow;
            else
            { // Make it a top window
                AllowsTransparency = false;
                ShowInTaskbar = true;
                Background = System.Windows.Media.Brushes.White;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                WindowStyle = WindowStyle.SingleBorderWindow;
            }

            _showAgain = true;
            _showQuickHubDuration = showQuickHubDuration;

            InitDialog(msg, workMode, customTitle, showAlreadyConnected, _showQuickHubDuration);
        }

        private void InitDialog(string msg, mode workMode = mode.info, string customTitle = "", bool showAlreadyConnected = false, bool showQuickHubDuration = false)
        {
            if(showQuickHubDuration)
            {
                // The picker value counts from DateTime.MinValue, so one hour here equals 3600
                // seconds when the click handler subtracts MinValue again.
                vcTimePickerCustomDuration.SelectedDateTime = DateTime.MinValue.AddHours(1);
                // The handler is attached only when the duration panel can appear, so the
                // custom-duration toggle is inactive otherwise.
                vcComboBoxDuration.SelectionChanged += vcComboBoxDuration_SelectionChanged;
            }

            if (workMode.Equals(mode.connect))
            {
                vcLabelPrimaryMsg.Text = "Connect to VPN hub '" + msg + "'?";

                if(!showAlreadyConnected)
                    vcLabelSecondary.Visibility = Visibility.Collapsed;

                if (showQuickHubDuration)
                {
                    vcStackPanelDuration.Visibility = Visibility.Visible;
                    // In the connect modes the duration selector takes the place of the remember
                    // checkbox.
                    vcCheckBoxRemember.Visibility = Visibility.Collapsed;
                }

                vcButtonPrimary.Content = "Co_nnect";
            }
            else if (workMode.Equals(mode.connectWithActiveSession))
            {
                vcLabelPrimaryMsg.Text = "Connect to VPN hub '" + msg + "'?";
                vcLabelSecondaryMsg.Text = "An active VPN connection from another device to this hub is already present. Make sure that the old connection is terminated before initiating new one";

                if (showQuickHubDuration)
                {
                    vcStackPanelDuration.Visibility = Visibility.Visible;
                    vcCheckBoxRemember.Visibility = Visibility.Collapsed;
                }

                vcButtonPrimary.Content = "Co_nnect";
            }
            else if (workMode.Equals(mode.reconnect))
            {
                vcLabelPrimaryMsg.Text = "Reconnect to VPN hub '" + msg + "'?";
                vcLabelSecondaryMsg.Text= "An active VPN connection was disconnected. Do you want to connect to this hub again?";

                if (showQuickHubDuration)
                {
                    vcStackPanelDuration.Visibility = Visibility.Visible;
                }

                // Hidden in reconnect mode whether or not the duration panel is shown.
                vcCheckBoxRemember.Visibility = Visibility.Collapsed;
                vcButtonPrimary.Content = "_Reconnect";
            }
            else if (workMode.Equals(mode.disconnect))
            {
                vcLabelPrimaryMsg.Text = "Disconnect from VPN hub '" + msg + "'?";
                vcLabelSecondary.Visibility = Visibility.Collapsed;
                vcButtonPrimary.Content = "_Disconnect";
                // FindResource throws if the main window has no resource with this key.
                vcButtonPrimary.Style = (Style) App.Current.MainWindow.FindResource("RoundButton.Destructive");
            }
            else if(workMode.Equals(mode.info))
            {
                vcLabelPrimaryMsg.Text = customTitle;
                vcLabelSecondaryMsg.Text = msg;
                vcCheckBoxRemember.Visibility = Visibility.Collapsed;
                vcButtonSecondary.Visibility = Visibility.Collapsed;
                vcButtonPrimary.Content = "_OK";
                // With the secondary button hidden, the OK button is moved out of its column and
                // stretched over both columns.
                vcButtonPrimary.ClearValue(Grid.ColumnProperty);
                vcButtonPrimary.SetValue(Grid.ColumnSpanProperty, 2);
                vcGridPrompt.MinWidth = 300;
            }
            else if(workMode.Equals(mode.okCancelDialog))
            {
                vcLabelPrimaryMsg.Text = customTitle;
                vcLabelSecondaryMsg.Text = msg;
                vcCheckBoxRemember.Visibility = Visibility.Collapsed;
                vcButtonPrimary.Content = "_OK";
                vcButtonSecondary.Content = "_Cancel";
            }
            else
            {// error: custom msg
                vcLabelUserMsg.Text = msg;
                vcBorderPrompt.Visibility = Visibility.Collapsed;
                vcBorderInfo.Visibility = Visibility.Visible;
            }
        }

        public bool DisplayEnabled()
        { return _showAgain; }

        public int GetQuickHubDuration()
        { return _quickHubDuration; }

        /// <summary>
        /// Accepts the dialog, first turning the duration choice into seconds when the duration
        /// panel is enabled; a validation failure returns early and leaves the dialog open.
        /// </summary>
        private void vcButtonPrimary_Click(object sender, RoutedEventArgs e)
        {
            if (_showQuickHubDuration)
            {
                if (vcComboBoxDuration.SelectedIndex != vcComboBoxDuration.Items.Count - 1) //nem az utolsó elem a listából (saját óraidőtartam)
                {
                    // Preset items are read as "number unit"; for "8 hours" this gives 8 * 3600 =
                    // 28800 seconds, and text of another shape leaves the stored duration
                    // unchanged.
                    string[] selectedHourText = vcComboBoxDuration.Text.Split(' ');

                    if (selectedHourText.Length == 2 && Int32.TryParse(selectedHourText[0], out int durationValue))
                    {
                        _quickHubDuration = durationValue * 60 * 60;
                        // "24 hours" becomes 86400 - 60 = 86340 seconds, one minute short of a
                        // full day.
                        if (durationValue == 24) _quickHubDuration -= 60;
                    }
                }
                else
                {
                    if (!vcTimePickerCustomDuration.SelectedDateTime.HasValue)
                    {
                        vcLabelDurationError.Content = "Duration value cannot be empty";
                        vcLabelDurationError.Visibility = Visibility.Visible;
                        return;
                    }
                    else if (!vcTimePickerCustomDuration.SelectedDateTime.HasValue)
                    {
                        vcLabelDurationError.Content = "Duration value is invalid";
                        vcLabelDurationError.Visibility = Visibility.Visible;
                        return;
                    }
                    else if (vcTimePickerCustomDuration.SelectedDateTime.Value.Hour == 0 && vcTimePickerCustomDuration.SelectedDateTime.Value.Minute == 0)
                    {
                        vcLabelDurationError.Content = "The duration may not be shorter than one minute";
                        vcLabelDurationError.Visibility = Visibility.Visible;
                        return;
                    }
                    else if (vcTimePickerCustomDuration.SelectedDateTime.Value.Hour > 23 && vcTimePickerCustomDuration.SelectedDateTime.Value.Minute > 59)
                    {
                        vcLabelDurationError.Content = "The duration may not be longer than 24 hours";
                        vcLabelDurationError.Visibility = Visibility.Visible;
                        return;
                    }
                    else
                        _quickHubDuration = (int)((TimeSpan)(vcTimePickerCustomDuration.SelectedDateTime - DateTime.MinValue)).TotalSeconds;
                }
            }

            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void vcCheckboxRemember_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = e.Source as CheckBox;
            if (cb == null)
                return;

            // A null (indeterminate) state counts as checked, so only an explicit false turns the
            // flag off.
            if (cb.IsChecked != false)
                _showAgain = true;
            else
                _showAgain = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing WS_SYSMENU from the style removes the title-bar icon and close button, so
            // the dialog is ended through its own buttons.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, (IntPtr)(GetWindowLong(hwnd, GWL_STYLE).ToInt32() & ~WS_SYSMENU));
            
            if(Owner != null)
            {
                // The owner is dimmed while the dialog is open and restored to full opacity in
                // Window_Unloaded.
                Owner.Opacity = 0.2;

                // Centers over the owner using the owner's Height/Width and this window's
                // ActualHeight/ActualWidth, which are known once loading is complete.
                Top = Owner.Top + ((Owner.Height - this.ActualHeight) / 2);
                Left = Owner.Left + ((Owner.Width - this.ActualWidth) / 2);
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if(Owner != null)
                Owner.Opacity = 1;
        }

        private void vcComboBoxDuration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The last list item stands for a custom duration, so only then are the time picker
            // and its error label shown.
            if(vcComboBoxDuration.SelectedIndex == vcComboBoxDuration.Items.Count - 1) //az utolsó elem a listából (saját óraidőtartam)
            {
                vcTimePickerCustomDuration.Visibility = Visibility.Visible;
                vcLabelDurationError.Visibility = Visibility.Visible;
            }
            else
            {
                vcTimePickerCustomDuration.Visibility = Visibility.Collapsed;
                vcLabelDurationError.Visibility = Visibility.Collapsed;
            }
        }
    }
}
