/*
 * Runs the login step: it either reuses cached tokens or carries out an interactive login, and
 * then opens the main window with the fetched account info and closes itself. On first
 * initialisation the constructor migrates and loads the configuration first. The Loaded handler
 * tries the cached login, while the login button checks that the API is up, starts a visible
 * countdown, awaits the login with the same timeout, and then fetches account info and checks
 * permissions. The countdown shares a static cancellation source that StopLoginTimer and the
 * cancel button cancel, and _performClose lets the Closing handler tell a close after login from
 * one started by the user.
 */
using MahApps.Metro.Controls;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SynoLix
{
    public partial class LoginWindow : MetroWindow
    {
        /// <summary>
        /// 300 seconds, shown as 00:05:00, is given both to the countdown and to LoginAsync.
        /// </summary>
        private static readonly uint _loginTimeout = 300; // in seconds
        private bool _tryCachedLogin;
        /// <summary>
        /// Replaced on each StartLoginTimer; StopLoginTimer cancels whichever source is current.
        /// </summary>
        private static CancellationTokenSource? _loginTimerCancelTokenSource;
        /// <summary>
        /// Set just before this.Close() after a successful login so the Closing handler lets the
        /// close go ahead.
        /// </summary>
        private bool _performClose = false;

        /// <summary>
        /// migrateConfig must run before LoadConfig, because LoadConfig parses the file that
        /// migrateConfig rewrites; startMinimized then keeps this window out of the taskbar.
        /// </summary>
        public LoginWindow(bool performFirstInit = false, bool tryCachedLogin = true)
        {
            InitializeComponent();
            if (performFirstInit)
            {
                Config.I.migrateConfig();
                Config.I.LoadConfig();
                if (Config.I.startMinimized)
                {
                    this.ShowInTaskbar = false;
                }
            }
            _tryCachedLogin = tryCachedLogin;
        }

        /// <summary>
        /// Each failure shows a message and stops the countdown, while a TaskCanceledException from
        /// the cancel button is swallowed silently. Success replaces the application's main window
        /// and closes this one. The loading state is always cleared at the end.
        /// </summary>
        private async void vcButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            Auth.Authorize.AuthInfo? loginResult = null;
            API.Definitions.AccountInfo? accountInfo = null;
            Common.CustomResult getAccountInfoResult = new Common.CustomResult();
            SetLoadingState(true);
            // Both cancel tokens are reset before any request of this attempt is made.
            Auth.Authorize.I.ResetCancelToken();
            API.ApiManager.I.ResetCancelToken();

            try
            {
                if (!await API.ApiManager.I.IsSolritraApiUpAsync())
                {
                    Common.I.ShowErrorMsg("SOLRITRA API endpoint is unavailable");
                }
                else
                {
                    StartLoginTimer(_loginTimeout);
                    loginResult = await Auth.Authorize.I.LoginAsync(_loginTimeout);
                    // When loginResult.isError is true, this handler shows nothing and falls
                    // through to clear the loading state.
                    if (!loginResult.isError)
                    {
                        if (string.IsNullOrWhiteSpace(loginResult.accessToken))
                        {
                            Common.I.ShowErrorMsg("Unable to retrieve access token");
                        }
                        else if (string.IsNullOrWhiteSpace(loginResult.refreshToken))
                        {
                            Common.I.ShowErrorMsg("Unable to retrieve refresh token");
                        }
                        else
                        {
                            getAccountInfoResult = await API.ApiManager.I.GetAccountInfoAsync();
                            if (getAccountInfoResult.outcome != Common.CustomResult.Outcome.Ok)
                            {
                                StopLoginTimer();
                                if (getAccountInfoResult.outcome == Common.CustomResult.Outcome.AccountAcceptTosTc)
                                {
                                    Common.I.ShowErrorMsg("Please complete new user setup using SOLRITRA website");
                                }
                                else if (getAccountInfoResult.outcome == Common.CustomResult.Outcome.AccountAcceptTos)
                                {
                                    Common.I.ShowErrorMsg("Please accept updated TOS using SOLRITRA website");
                                }
                                else if (getAccountInfoResult.outcome == Common.CustomResult.Outcome.TimedOut)
                                {
                                    Common.I.ShowErrorMsg("Timeout reached while trying to fetch account info");
                                }
                                else if (getAccountInfoResult.outcome == Common.CustomResult.Outcome.Exception)
                                {
                                    // Cancellation arrives here when the user presses cancel, so
                                    // it gets no message.
                                    if (!(getAccountInfoResult.exception is TaskCanceledException))
                                    {
                                        Common.I.ShowErrorMsg("Unable to fetch account info", getAccountInfoResult.exception);
                                    }
                                }
                                else
                                {
                                    Common.I.ShowErrorMsg("Unknown error occurred while trying to fetch account info");
                                }
                            }
                            else
                            {
                                // On an Ok outcome resultObj holds the AccountInfo.
                                accountInfo = (API.Definitions.AccountInfo)getAccountInfoResult.resultObj!;
                                if (API.ApiManager.I.AccountHasRequiredPermissions(accountInfo.permissions!))
                                {
                                    Log.Information("LoginWindow: successful new login with '" + accountInfo.email + "' account");
                                    App.Current.MainWindow = new MainWindow(accountInfo);
                                    App.Current.MainWindow.Show();
                                    // Set before Close so the Closing handler does not turn this
                                    // close into a minimize.
                                    _performClose = true;
                                    this.Close();
                                }
                                else
                                {
                                    StopLoginTimer();
                                    Common.I.ShowErrorMsg("This account doesn't have one or more required permissions:" +
                                        "\nView VPN hubs" +
                                        "\nUpdate VPN hubs" +
                                        "\nView VPN hub users" +
                                        "\nView VPN hub routes");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StopLoginTimer();
                if (ex is TimeoutException)
                {
                    Common.I.ShowErrorMsg("Timeout reached while waiting for successful SOLRITRA login");
                }
                else if (!(ex is TaskCanceledException))
                {
                    Log.Debug(ex, "Unable to log in");
                    Common.I.ShowErrorMsg("Unable to log in", ex);
                }
            }
            // Also runs after the catch; a second Cancel on an already cancelled source has no
            // effect and only hides the timer again.
            StopLoginTimer();
            SetLoadingState(false);
        }

        /// <summary>
        /// With showLoginTimer true the progress ring is hidden because the countdown serves as the
        /// indicator; with false, as in the cached login, the ring is shown. Leaving the loading
        /// state hides both the overlay and the countdown border.
        /// </summary>
        private void SetLoadingState(bool state, bool showLoginTimer = true)
        {
            vcButtonLogin.IsEnabled = !state;
            if (state)
            {
                vcGridLoading.Visibility = Visibility.Visible;
                if (showLoginTimer)
                {
                    vcProgressRing.Visibility = Visibility.Hidden;
                }
                else
                {
                    vcProgressRing.Visibility = Visibility.Visible;
                }
            }
            else
            {
                vcGridLoading.Visibility = Visibility.Hidden;
                vcBorderLoginTimer.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Minimizing goes to the tray only when closeButtonMinimizes is false; when it is true,
        /// the Closing handler sends the window to the tray instead.
        /// </summary>
        private void vcLoginWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized && !Config.I.closeButtonMinimizes)
            {
                App.Current.MinimizeToTray();
            }
        }

        /// <summary>
        /// Tries the cached login with the progress ring showing; if it does not open the main
        /// window, the form stays usable.
        /// </summary>
        private async void vcLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.SizeToContent = SizeToContent.WidthAndHeight; // disable window resize after Loaded event
            if (_tryCachedLogin)
            {
                SetLoadingState(true, false);
                await PerformCachedLoginAsync();
                SetLoadingState(false);
            }
        }

        /// <summary>
        /// Returns true only when the cached tokens yield account info with the required
        /// permissions. Any other outcome is logged at Debug with no message to the user, leaving
        /// the window up for a manual login. The main window is created either way on success but
        /// shown only when startMinimized is false and it is not minimized.
        /// </summary>
        private async Task<bool> PerformCachedLoginAsync()
        {
            bool result = false;
            Common.CustomResult getAccountInfoResult = new Common.CustomResult();
            API.Definitions.AccountInfo accountInfo = null;
            string accessToken = String.Empty;
            string refreshToken = String.Empty;
            accessToken = GUI.Session.I.cachedLoginInfo.GetAccessToken();
            refreshToken = GUI.Session.I.cachedLoginInfo.GetRefreshToken();

            if (!String.IsNullOrEmpty(accessToken) &&
                !String.IsNullOrEmpty(refreshToken))
            {
                Auth.Authorize.I.SetAuthTokens(accessToken, refreshToken);
                getAccountInfoResult = await API.ApiManager.I.GetAccountInfoAsync();

                if (getAccountInfoResult.outcome != Common.CustomResult.Outcome.Ok)
                {
                    Log.Debug("LoginWindow.PerformCachedLoginAsync().GetAccountInfoAsync() outcome: " + getAccountInfoResult.outcome.ToString());
                    if (getAccountInfoResult.outcome == Common.CustomResult.Outcome.Exception)
                    {
                        Log.Debug(getAccountInfoResult.exception, "LoginWindow.PerformCachedLoginAsync().GetAccountInfoAsync() exception");
                    }
                }
                else
                {
                    accountInfo = (API.Definitions.AccountInfo)getAccountInfoResult.resultObj;
                    if (API.ApiManager.I.AccountHasRequiredPermissions(accountInfo.permissions!))
                    {
                        Log.Information("LoginWindow: successful cached login with '" + accountInfo.email + "' account");
                        result = true;
                        App.Current.MainWindow = new MainWindow(accountInfo);
                        if (!Config.I.startMinimized && App.Current.MainWindow.WindowState != WindowState.Minimized)
                        {
                            App.Current.MainWindow.Show();
                        }
                        _performClose = true;
                        this.Close();
                    }
                    else
                    {
                        Log.Debug("LoginWindow.PerformCachedLoginAsync().AccountHasRequiredPermissions(): no");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Cancelling the pending requests makes the awaited calls in the click handler throw
        /// TaskCanceledException, which that handler swallows.
        /// </summary>
        private void vcButtonCancelLogin_Click(object sender, RoutedEventArgs e)
        {
            Log.Information("LoginWindow: login canceled by user");
            API.ApiManager.I.CancelAllPendingRequests();
            Auth.Authorize.I.CancelAllPendingRequests();
            StopLoginTimer();
        }

        /// <summary>
        /// Any exception from setting the text is swallowed.
        /// </summary>
        private void SetLoginTimerValue(string msg)
        {
            try
            {
                vcTextBlockLoginTimer.Text = msg;
            }
            catch { }
        }

        /// <summary>
        /// The delegate starts UpdateLoginTimerAsync, which is async void, so this method does not
        /// wait for the countdown to finish.
        /// </summary>
        private void StartLoginTimer(uint timerValue)
        {
            _loginTimerCancelTokenSource = new CancellationTokenSource();
            try
            {
                Parallel.Invoke(() => UpdateLoginTimerAsync(timerValue));
            }
            catch { }
        }

        /// <summary>
        /// Counts down once a second until zero or until cancelled; 300 is shown as 00:05:00, then
        /// 00:04:59 a second later. A cancelled delay throws, the catch absorbs it, the decrement
        /// is skipped, and the next loop pass resets the text to 00:00:00 and hides the timer.
        /// </summary>
        private async void UpdateLoginTimerAsync(uint timerValue)
        {
            uint timerLeft = timerValue;
            SetLoginTimerValue(TimeSpan.FromSeconds(timerLeft).ToString(@"hh\:mm\:ss"));
            vcBorderLoginTimer.Visibility = Visibility.Visible;
            while (timerLeft > 0)
            {
                if (_loginTimerCancelTokenSource!.IsCancellationRequested)
                {
                    SetLoginTimerValue("00:00:00");
                    HideLoginTimer();
                    return;
                }
                try
                {
                    await Task.Delay(1000, _loginTimerCancelTokenSource.Token);
                }
                catch { }
                if (!_loginTimerCancelTokenSource.IsCancellationRequested)
                {
                    timerLeft--;
                    SetLoginTimerValue(TimeSpan.FromSeconds(timerLeft).ToString(@"hh\:mm\:ss"));
                }
            }
            HideLoginTimer();
        }

        private void StopLoginTimer()
        {
            try
            {
                if (_loginTimerCancelTokenSource != null)
                {
                    _loginTimerCancelTokenSource.Cancel();
                }
            }
            catch { }
            HideLoginTimer();
        }

        private void HideLoginTimer()
        {
            vcBorderLoginTimer.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// A close after login passes straight through. With closeButtonMinimizes set, the close is
        /// cancelled and the app goes to the tray unless MainWindow.Tag is true, and a Tag of true
        /// is cleared back to null once the close goes ahead. Exceptions, including one from a null
        /// MainWindow, are logged and the close continues.
        /// </summary>
        private void vcLoginWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (_performClose)
                {
                    return;
                }
                if (Config.I.closeButtonMinimizes)
                {
                    if (App.Current.MainWindow.Tag == null || !((bool)App.Current.MainWindow.Tag))
                    {
                        e.Cancel = true;
                        App.Current.MinimizeToTray();
                        return;
                    }
                }
                if (App.Current.MainWindow != null)
                {
                    App.Current.MainWindow.Tag = null;
                }
            }
            catch(Exception ex)
            {
                Log.Debug(ex, "LoginWindow.vcLoginWindow_Closing() exception");
            }
        }
    }
}
