/*
 * Main window of the VPN client: it lists VPN hubs page by page with search, shows one hub's
 * details and routes, connects and disconnects hubs through OpenVPN, and edits the settings tab.
 * Hub data comes from ApiManager.I and is kept in the Session.I singleton, which every handler
 * reads and writes; user preferences live in Config.I and are saved on each change. A connect
 * switch runs ConnectSwitch_Toggled, which calls ConnectToVpnHubAsync (API checks, config file,
 * OpenVPN start through the interactive service, management login, status polling) and then starts
 * MonitorVpnConnectionAsync, which polls until the link ends and offers reconnects. Quick hubs add
 * countdowns run by cancellable async loops. Long operations are bracketed by
 * SetLoadingState(true) and SetLoadingState(false), which block the tab control while they await.
 */
using Hardcodet.Wpf.TaskbarNotification;
using PrimS.Telnet;
using SynoLix.API;
using SynoLix.API.Definitions;
using SynoLix.Auth;
using SynoLix.GUI;
using SynoLix.OpenVPN;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using static SynoLix.GUI.Session;

namespace SynoLix
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
#pragma warning disable SYSLIB0014 // Type or member is obsolete
        /**
         * Timer cancel token source.
         */
        private static System.Threading.CancellationTokenSource? _quickTimerCancelTokenSource;
        /// <summary>
        /// Cancels the countdown started by StartQuickDummyTimer on the hub details page. Like the
        /// quick timer source above it, it is static, so it is shared by every MainWindow instance,
        /// and each start replaces it with a new source.
        /// </summary>
        private static System.Threading.CancellationTokenSource? _quickDummyTimerCancelTokenSource;

        /// <summary>
        /// Set to true just before this.Close() in LogoutAsync and after the disconnect in
        /// vcMainWindow_Closing. When it is true the Closing handler returns at once, so the
        /// second, approved close is not cancelled or turned into a minimize again.
        /// </summary>
        private bool _performClose = false;
        /// <summary>
        /// One debounce timer serves both the hub list search box and the routes search box;
        /// SearchTimer_onTick decides which box to search by checking which one has keyboard focus
        /// when it fires.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _searchTimer;
        /// <summary>
        /// Session.I holds the state the whole window shares: account, hub page number and size,
        /// the current page of hubs with their GUI objects, the connection status and the id of the
        /// hub shown on the details page.
        /// </summary>
        private Session _session = Session.I;
        /**
         * Init components.
         */
        public MainWindow(AccountInfo accountInfo)
        {
            // InitializeComponent must run first because InternalInitAsync reads the combo box
            // items and named controls it creates.
            InitializeComponent();
            // An async void call: it returns at its first await, so the constructor finishes while
            // the first hub page is still loading behind the loading overlay.
            InternalInitAsync(accountInfo);
        }
        /**
         * Internal init asynchronous.
         */
        private async void InternalInitAsync(AccountInfo accountInfo)
        {
            // Fresh page state for the new account: an empty GUI hub list and page 1, before any
            // request is made.
            _session.accountInfo = accountInfo;
            _session.internalGuiHubList = new List<Session.InternalGuiHubObj>();
            _session.currentHubsListPage = 1;
            // A stored rows-per-page index beyond the combo box items, for example index 4 when
            // only 3 items exist, falls back to the first item and is corrected in Config.
            if (Config.I.hubsListLengthIndex >= vcComboBoxRowsPerPage.Items.Count)
            {
                Config.I.hubsListLengthIndex = 0;
            }
            vcComboBoxRowsPerPage.SelectedIndex = Config.I.hubsListLengthIndex;
            // The handler is attached only after SelectedIndex is set, so restoring the saved
            // index neither saves the config again nor starts a second list load.
            vcComboBoxRowsPerPage.SelectionChanged += vcComboBoxRowsPerPage_SelectionChanged;
            // 1000 ms debounce: every keystroke stops and restarts the timer, so a search request
            // runs one second after the last key, not once per key.
            _searchTimer = new System.Windows.Threading.DispatcherTimer();
            _searchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _searchTimer.IsEnabled = false;
            _searchTimer.Tick += SearchTimer_onTick;
            SetLoadingState(true);
            // Records per page must be read from the combo box before the first page request,
            // which sends it as the page length and uses it for the page label.
            SetHubsListRecordsPerPage();
            await PopulateFirstHubsPageAsync();
            SetLoadingState(false);
        }
        /**
         * Logout link click event.
         */
        private async void vcHyperlinkLogout_Click(object sender, RoutedEventArgs e)
        {
            await LogoutAsync();
        }
        /**
         * Logout.
         */
        private async Task LogoutAsync()
        {
            SetLoadingState(true);
            // A live VPN connection needs the user's consent first; Cancel removes the overlay and
            // keeps both the connection and the login.
            if (_session.vpnConnectionStatus.isConnected)
            {
                var dialogResult = new UserDialog("You are still connected to '" + _session.vpnConnectionStatus.connectedHub!.name + "' VPN hub. Click 'OK' to disconnect and logout from currently logged in user '" + _session.accountInfo.email + "'", UserDialog.mode.okCancelDialog, "Disconnect and logout?").ShowDialog();
                if (dialogResult == false)
                {
                    SetLoadingState(false);
                    return;
                }
                // isConnected is cleared before OpenVPN is stopped, so the
                // MonitorVpnConnectionAsync loop, which tests this flag on each pass, stops
                // polling instead of running its own teardown.
                _session.vpnConnectionStatus.isConnected = false;
                // Cancels the quick hub countdown, whose loop then writes 00:00:00 to the timer
                // text.
                StopQuickTimer();
                await DisconnectFromCurrentVpnHubAsync(true);
                App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub.name, BalloonIcon.Info);
                RemoveConnectedHub();
            }
            // Server logout first, then Authorize forgets its tokens, so the LoginWindow opened
            // below starts from a logged-out state.
            await ApiManager.I.LogoutAsync();
            Authorize.I.ForgetAllTokens();
            SetLoadingState(false);
            Serilog.Log.Information("MainWindow: successful logout from '" + _session.accountInfo.email + "' account");
            // The new LoginWindow becomes Application.MainWindow before this window closes;
            // _performClose then makes vcMainWindow_Closing let this close through without the
            // minimize-to-tray check or the disconnect prompt.
            App.Current.MainWindow = new LoginWindow(false, false);
            App.Current.MainWindow.Show();
            _performClose = true;
            this.Close();
        }
        /**
         * Show hubs list page.
         */
        private void ShowHubsListPage()
        {
            vcStackPanelHubDetailsPage.Visibility = Visibility.Collapsed;
            vcStackPanelHubsListPage.Visibility = Visibility.Visible;
            // Keyboard.Focus(null) drops keyboard focus, which may still sit on a control of the
            // details page that has just been collapsed.
            Keyboard.Focus(null);
        }
        /**
         * Show hub details page.
         */
        private async Task ShowHubDetailsPageAsync(int hubId)
        {
            // The page is scrolled to the top and its old values reset to N/A before the awaited
            // fetch, so it never shows a previous hub's data while the new one loads.
            vcSVHubDetails.ScrollToHome();
            vcStackPanelHubsListPage.Visibility = Visibility.Collapsed;
            vcStackPanelHubDetailsPage.Visibility = Visibility.Visible;
            ResetHubDetailsPage();
            await PopulateHubDetailsPageAsync(hubId);
        }
        /**
         * Show no hubs panel.
         */
        private void ShowNoHubsPanel()
        {
            vcSVInactiveHubsList.Visibility = Visibility.Collapsed;
            vcStackPanelNoInactiveVPNHubs.Visibility = Visibility.Visible;
            vcStackPanelNoHubsSearchResults.Visibility = Visibility.Collapsed;
            // TextChanged is detached while the text is cleared; with it attached, clearing would
            // call HubSearchAndDisplayAsync and reload the list a second time.
            vcTextBoxHubListSearch.TextChanged -= vcTextBoxHubListSearch_TextChanged;
            vcTextBoxHubListSearch.Text = string.Empty;
            vcTextBoxHubListSearch.TextChanged += vcTextBoxHubListSearch_TextChanged;
            vcTextBoxHubListSearch.IsEnabled = false;
            // ClearValue lets the search border fall back to its style background, whereas
            // ShowHubsPanel sets it to transparent when the box is usable.
            vcBorderHubListSearchBox.ClearValue(Border.BackgroundProperty);
        }
        /**
         * Show hubs panel.
         */
        private void ShowHubsPanel()
        {
            vcSVInactiveHubsList.Visibility = Visibility.Visible;
            vcStackPanelNoInactiveVPNHubs.Visibility = Visibility.Collapsed;
            vcStackPanelNoHubsSearchResults.Visibility = Visibility.Collapsed;
            vcTextBoxHubListSearch.IsEnabled = true;
            vcBorderHubListSearchBox.Background = Brushes.Transparent;
        }
        /**
         * Show hubs no search results panel.
         */
        private void ShowHubsNoSearchResultsPanel()
        {
            vcSVInactiveHubsList.Visibility = Visibility.Collapsed;
            vcStackPanelNoInactiveVPNHubs.Visibility = Visibility.Collapsed;
            vcStackPanelNoHubsSearchResults.Visibility = Visibility.Visible;
        }
        /**
         * Clear hubs search results click event.
         */
        private void ClearHubsSearchResults_Click(object sender, RoutedEventArgs e)
        {
            // Setting empty text raises vcTextBoxHubListSearch_TextChanged, which at zero length
            // reloads the unfiltered first page at once, without the debounce delay.
            vcTextBoxHubListSearch.Text = string.Empty;
        }
        /**
         * Inactive hubs list click event.
         */
        private async void vcGridInactiveHubsList_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that start on a Thumb element are left alone, so working a row's switch does
            // not also open the details page.
            if (e.OriginalSource.ToString().Equals(@"System.Windows.Controls.Primitives.Thumb"))
            {
                return;
            }
            // The row index is found from the pointer position; -1 means the pointer is below the
            // last row or the grid is empty.
            int row = GetCurrentHubsListRow();
            if (row != -1)
            {
                try
                {
                    SetLoadingState(true);
                    // Grid row i matches vpnHubs[i], because PopulateInternalGuiHubsList gives the
                    // i-th hub of the page grid row i.
                    await ShowHubDetailsPageAsync(_session.hubsRequestInfo!.vpnHubs[row].id);
                    SetLoadingState(false);
                }
                catch(Exception ex)
                {
                    // On any failure the loading overlay is still removed so the window stays
                    // usable; the exception is not shown or logged.
                    SetLoadingState(false);
                }
            }
        }
        /**
         * Connected hub list click event.
         */
        private async void vcBorderVPNConnList_Click(object sender, RoutedEventArgs e)
        {
            // Clicks whose source is a Rectangle are ignored here; any other click on the
            // connected row opens the details page of the connected hub.
            if (e.OriginalSource.ToString().Equals(@"System.Windows.Shapes.Rectangle"))
            {
                return;
            }
            try
            {
                SetLoadingState(true);
                // Uses the connected hub's id; a missing connected hub throws and ends in the
                // catch, which only removes the overlay.
                await ShowHubDetailsPageAsync(_session.vpnConnectionStatus.connectedHub!.id);
                SetLoadingState(false);
            }
            catch (Exception ex)
            {
                SetLoadingState(false);
            }
        }
        /**
         * Get hubs list table row under mouse cursor.
         */
        private int GetCurrentHubsListRow()
        {
            // Walks the row heights top to bottom and stops at the first row whose lower edge is
            // at or below the pointer. Example with 40-unit rows and pointer Y = 95: bounds 40 and
            // 80 are passed, row 2 ends at 120, so 2 is returned.
            int hoveredRow = -1;
            int rowIndex = 0;
            Point mousePosition;
            double bound = 0;
            mousePosition = Mouse.GetPosition(vcGridInactiveHubsList);
            foreach (var rowDef in vcGridInactiveHubsList.RowDefinitions)
            {
                bound += rowDef.ActualHeight;
                if (bound >= mousePosition.Y) { break; }
                rowIndex++;
            }
            // If the loop ran past every row the last bound is still above the pointer, e.g. Y =
            // 250 with five 40-unit rows gives 200, so -1 is returned; an empty grid also gives
            // -1.
            if (vcGridInactiveHubsList.RowDefinitions.Count > 0 && bound >= mousePosition.Y)
            {
                hoveredRow = rowIndex;
            }
            return hoveredRow;
        }
        /**
         * Hubs list search textbox changed event.
         */
        private async void vcTextBoxHubListSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Non-empty text shows the clear button and restarts the debounce; Stop then Start
            // resets the 1000 ms interval, so typing fast runs only one search.
            if (vcTextBoxHubListSearch.Text.Length > 0)
            {
                vcTextBoxHubListSearch.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, true);
                _searchTimer!.Stop();
                _searchTimer.Start();
            }
            else
            {
                // An emptied box hides the clear button and reloads the unfiltered first page at
                // once, without waiting for the timer.
                vcTextBoxHubListSearch.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, false);
                await HubSearchAndDisplayAsync(vcTextBoxHubListSearch.Text);
            }
        }
        /**
         * Hub routes search textbox changed event.
         */
        private async void vcTextBoxHubRoutesSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same debounce as the hub list box, on the same shared timer; an emptied routes box
            // reloads every route of the hub on the details page at once.
            if (vcTextBoxHubRoutesSearch.Text.Length > 0)
            {
                vcTextBoxHubRoutesSearch.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, true);
                _searchTimer!.Stop();
                _searchTimer.Start();
            }
            else
            {
                vcTextBoxHubRoutesSearch.SetValue(MahApps.Metro.Controls.TextBoxHelper.ClearTextButtonProperty, false);
                await HubRoutesInitSearchAndDisplayAsync(vcTextBoxHubRoutesSearch.Text);
            }
        }
        /**
         * Search timer on tick event.
         */
        private async void SearchTimer_onTick(object? sender, EventArgs e)
        {
            // Only the box that has keyboard focus is searched, so one timer serves both boxes; a
            // box that lost focus before the tick is not searched at all.
            if (vcTextBoxHubListSearch.IsKeyboardFocused && vcTextBoxHubListSearch.Text.Length > 0)
            {
                await HubSearchAndDisplayAsync(vcTextBoxHubListSearch.Text);
                // Focus is put back after the reload because SetLoadingState disables the tab
                // control during the search, which takes focus away from the box.
                vcTextBoxHubListSearch.Focus();
            }
            else if (vcTextBoxHubRoutesSearch.IsKeyboardFocused && vcTextBoxHubRoutesSearch.Text.Length > 0)
            {
                await HubRoutesInitSearchAndDisplayAsync(vcTextBoxHubRoutesSearch.Text);
                vcTextBoxHubRoutesSearch.Focus();
            }
            // Stopped at the end of every tick, so each debounce fires once and waits for the next
            // keystroke.
            _searchTimer!.Stop();
        }
        /**
         * Connected hub list mouse enter event.
         */
        private void vcBorderVPNConnList_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // Hover look for the connected row, mirroring EnableHubElementHoverEffect: hover
                // border shown, hand cursor, and the status ellipse moved out of the grid into the
                // front of the wrap panel, since a WPF element can have only one parent at a time.
                // Exceptions, such as no connected hub object, are swallowed.
                _session.vpnConnectionStatus.internalGuiConnectedHubObj!.borderHover.Visibility = Visibility.Visible;
                vcGridConnectedHubsList.Cursor = Cursors.Hand;
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus.Style = (Style)FindResource("Ellipse.HubStatusHover");
                vcGridConnectedHubsList.Children.Remove(_session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus);
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus.SetValue(Grid.ColumnProperty, 1);
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.wrapPanelHub.Children.Insert(0, _session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus);
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.imageDetails.Source = new BitmapImage(new Uri(@"/Resources/Details_indicator_active.png", UriKind.Relative));
            }
            catch (Exception ex)
            {

            }
        }
        /**
         * Connected hub list mouse leave event.
         */
        private void vcBorderVPNConnList_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Reverse of the mouse-enter move: hover border hidden, ellipse removed from the
                // wrap panel, set back to column 0 and inserted at the start of the connected
                // grid's children, inactive arrow image.
                _session.vpnConnectionStatus.internalGuiConnectedHubObj!.borderHover.Visibility = Visibility.Collapsed;
                vcGridConnectedHubsList.Cursor = Cursors.Arrow;
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus.Style = (Style)FindResource("Ellipse.HubStatus");
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.wrapPanelHub.Children.Remove(_session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus);
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus.SetValue(Grid.ColumnProperty, 0);
                vcGridConnectedHubsList.Children.Insert(0, _session.vpnConnectionStatus.internalGuiConnectedHubObj.ellipseStatus);
                _session.vpnConnectionStatus.internalGuiConnectedHubObj.imageDetails.Source = new BitmapImage(new Uri(@"/Resources/Details_indicator_inactive.png", UriKind.Relative));
            }
            catch (Exception ex)
            {

            }
        }
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            await ApiManager.I.GetVpnHubActiveRoutesAsync(2296, 10000);
        }
        private async void Button_Click2(object sender, RoutedEventArgs e)
        {
            // Reloads the unfiltered first page of hubs under the loading overlay.
            SetLoadingState(true);
            await PopulateFirstHubsPageAsync();
            SetLoadingState(false);
        }
        /**
         * Populate vpn hubs list.
         */
        private void PopulateVpnHubsList(uint startIndex, uint length, string searchStr = "")
        {
            // Rebuilds the hub grid from _session.hubsRequestInfo, which the caller has just
            // stored; a null result or one with no hubs takes the empty branch below.
            if (_session.hubsRequestInfo != null && _session.hubsRequestInfo.vpnHubs.Count > 0)
            {
                // A fresh set of GUI objects is built for every page and stored in the session, so
                // row i of the grid and index i of internalGuiHubList always describe the same
                // hub.
                _session.internalGuiHubList = PopulateInternalGuiHubsList(_session.hubsRequestInfo);
                // The INACTIVE label shows meta.total, the count over all pages, not just the rows
                // on this page.
                SetLabelInactiveCount(Session.I.hubsRequestInfo!.meta.total);
                // Row definitions and children are cleared before adding, so no row from the
                // previous page remains.
                vcGridInactiveHubsList.RowDefinitions.Clear();
                vcGridInactiveHubsList.Children.Clear();
                foreach (var hub in Session.I.internalGuiHubList)
                {
                    vcGridInactiveHubsList.RowDefinitions.Add(hub.rowDefinition);
                    vcGridInactiveHubsList.Children.Add(hub.borderHover);
                    vcGridInactiveHubsList.Children.Add(hub.ellipseStatus);
                    // Visual tree per row: wrap panel, then stack panel, then the name-and-badge
                    // panel and an optional description label; the name label gets its text block
                    // as content.
                    hub.wrapPanelHub.Children.Add(hub.stackPanelHub);
                    hub.labelHubName.Content = hub.textBlockHubName;
                    hub.stackPanelHubNameAndQC.Children.Add(hub.labelHubName);
                    // The badge is added only when it has a child, which
                    // PopulateInternalGuiHubsList gives only to quick hubs.
                    if (hub.borderQuickBadge.Child != null)
                    {
                        hub.stackPanelHubNameAndQC.Children.Add(hub.borderQuickBadge);
                    }
                    hub.stackPanelHub.Children.Add(hub.stackPanelHubNameAndQC);
                    hub.labelHubDescription.Content = hub.textBlockHubDescription;
                    // Hubs without a description get no second line under the name.
                    if (!string.IsNullOrEmpty(hub.textBlockHubDescription.Text))
                    {
                        hub.stackPanelHub.Children.Add(hub.labelHubDescription);
                    }
                    vcGridInactiveHubsList.Children.Add(hub.wrapPanelHub);
                    vcGridInactiveHubsList.Children.Add(hub.toggleSwitchConnect);
                    vcGridInactiveHubsList.Children.Add(hub.imageDetails);
                    vcGridInactiveHubsList.Children.Add(hub.borderSeparator);
                }
                // The page label uses the startIndex and length passed by the caller together with
                // the server's total.
                SetHubsListPageNumbers(startIndex, length, (uint)_session.hubsRequestInfo.meta.total);
                ShowHubsPanel();
            }
            else
            {
                vcGridInactiveHubsList.RowDefinitions.Clear();
                vcGridInactiveHubsList.Children.Clear();
                SetLabelInactiveCount(0);
                // An empty result with a search string means nothing matched; without one, the
                // account has no hubs, and the search box is cleared and disabled.
                if (string.IsNullOrEmpty(searchStr))
                {
                    ShowNoHubsPanel();
                }
                else
                {
                    ShowHubsNoSearchResultsPanel();
                }
                // 0, 0, 0 is the special case that shows "0 of 0" and leaves both page arrows
                // inactive.
                SetHubsListPageNumbers(0, 0, 0);
            }
        }
        /**
         * Set hubs list page numbers.
         */
        private void SetHubsListPageNumbers(uint startIndex, uint recordsPerPage, uint totalCount)
        {
            // startIndex is 1-based, the first record shown on the page. Both arrows are first
            // reset to inactive with their handlers detached; because every attach below follows a
            // detach, neither arrow ever holds the same handler twice.
            uint endIndex = 0;
            vcImagePreviousPage.Source = new BitmapImage(new Uri(@"/Resources/Previous_page_indicator_inactive.png", UriKind.Relative));
            vcImagePreviousPage.KeyUp -= vcImagePreviousPage_KeyUp;
            vcImagePreviousPage.MouseUp -= vcImagePreviousPage_MouseUp;
            vcImagePreviousPage.Cursor = Cursors.Arrow;
            vcImagePreviousPage.Focusable = false;
            vcImageNextPage.Source = new BitmapImage(new Uri(@"/Resources/Next_page_indicator_inactive.png", UriKind.Relative));
            vcImageNextPage.KeyUp -= vcImageNextPage_KeyUp;
            vcImageNextPage.MouseUp -= vcImageNextPage_MouseUp;
            vcImageNextPage.Cursor = Cursors.Arrow;
            vcImageNextPage.Focusable = false;
            // Only the call with all three values 0 takes this branch; it avoids dividing by a
            // zero page size below.
            if (startIndex == 0 && recordsPerPage == 0 && totalCount == 0)
            {
                vcLabelHubListPageNumber.Content = "0 of 0";
            }
            else
            {
                // Page number from the 1-based start: with 10 per page, start 1 gives page 1 and
                // start 11 gives page 2. It is stored in the session because ShowNextPageAsync and
                // ShowPreviousPageAsync build their request offsets from it.
                _session.currentHubsListPage = (startIndex / recordsPerPage) + 1;
                // End is page times per-page, cut to the total on the last page. Example with 10
                // per page and 15 records: page 1 reads "1-10 of 15"; on page 2, 11 + 10 > 15, so
                // the end becomes 15 and the label reads "11-15 of 15".
                endIndex = recordsPerPage * _session.currentHubsListPage;
                if ((startIndex + recordsPerPage) > totalCount)
                {
                    endIndex = totalCount;
                }
                vcLabelHubListPageNumber.Content = $"{startIndex}-{endIndex} of {totalCount}";
                // The previous arrow becomes clickable and focusable from page 2 on.
                if(_session.currentHubsListPage > 1)
                {
                    vcImagePreviousPage.Source = new BitmapImage(new Uri(@"/Resources/Previous_page_indicator_active.png", UriKind.Relative));
                    vcImagePreviousPage.KeyUp += vcImagePreviousPage_KeyUp;
                    vcImagePreviousPage.MouseUp += vcImagePreviousPage_MouseUp;
                    vcImagePreviousPage.Cursor = Cursors.Hand;
                    vcImagePreviousPage.Focusable = true;
                }
                // The next arrow is active only while records remain beyond endIndex; on "11-15 of
                // 15" it stays inactive, on "1-10 of 15" it is active.
                if (endIndex < totalCount)
                {
                    vcImageNextPage.Source = new BitmapImage(new Uri(@"/Resources/Next_page_indicator_active.png", UriKind.Relative));
                    vcImageNextPage.KeyUp += vcImageNextPage_KeyUp;
                    vcImageNextPage.MouseUp += vcImageNextPage_MouseUp;
                    vcImageNextPage.Cursor = Cursors.Hand;
                    vcImageNextPage.Focusable = true;
                }
            }
            // Every new page is shown from its top.
            vcSVInactiveHubsList.ScrollToHome();
        }
        /**
         * Populate initial hubs list page.
         */
        private async Task PopulateFirstHubsPageAsync(string searchStr = "")
        {
            Common.CustomResult callResult = new Common.CustomResult();
            // -1 is sent when no hub is connected; otherwise the connected hub's id goes with the
            // list request.
            int currentHubId = -1;
            if (_session.vpnConnectionStatus.isConnected && _session.vpnConnectionStatus.connectedHub != null)
            {
                currentHubId = _session.vpnConnectionStatus.connectedHub.id;
            }
            // Offset 0 and the rows-per-page length, filtered by searchStr; an empty string asks
            // for the unfiltered list.
            callResult = await ApiManager.I.GetVpnHubsListAsync(0, _session.hubsListRecordsPerPage, currentHubId, searchStr);
            // On timeout or exception a message is shown and the session data, grid and page label
            // keep their previous state.
            if (callResult.outcome == Common.CustomResult.Outcome.TimedOut)
            {
                Common.I.ShowErrorMsg("Timeout reached while trying to fetch VPN hubs list");
                return;
            }
            if (callResult.outcome == Common.CustomResult.Outcome.Exception)
            {
                Common.I.ShowErrorMsg("Unable to fetch VPN hubs list", callResult.exception);
                return;
            }
            _session.hubsRequestInfo = (HubsRequestInfo?)callResult.resultObj;
            // 1 is the 1-based index of the first record, which SetHubsListPageNumbers turns into
            // page 1.
            PopulateVpnHubsList(1, _session.hubsListRecordsPerPage, searchStr);
        }
        /**
         * Set inactive list hubs count.
         */
        private void SetLabelInactiveCount(int count)
        {
            // Label text is "INACTIVE (n)", e.g. "INACTIVE (15)" for 15 hubs in total.
            vcLabelInactiveCount.Content = $"INACTIVE ({count})";
        }
        /**
         * Previous page image key up event.
         */
        private async void vcImagePreviousPage_KeyUp(object sender, KeyEventArgs e)
        {
            // Space or Enter turns the page, as a click does; other keys are marked handled so
            // they stop at this image.
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                await ShowPreviousPageAsync();
            }
            else
            {
                e.Handled = true;
            }
        }
        /**
         * Previous page image mouse up event.
         */
        private async void vcImagePreviousPage_MouseUp(object sender, MouseEventArgs e)
        {
            await ShowPreviousPageAsync();
        }
        /**
         * Show previous hubs page.
         */
        private async Task ShowPreviousPageAsync()
        {
            Common.CustomResult callResult = new Common.CustomResult();
            int currentHubId = -1;
            if (_session.vpnConnectionStatus.isConnected && _session.vpnConnectionStatus.connectedHub != null)
            {
                currentHubId = _session.vpnConnectionStatus.connectedHub.id;
            }
            SetLoadingState(true);
            // Offset of the previous page is per-page × (current page − 2), since pages are
            // 1-based and offsets 0-based: on page 3 with 10 per page the offset 10 fetches
            // records 11-20. The current search text is sent so paging stays inside the filtered
            // set.
            callResult = await ApiManager.I.GetVpnHubsListAsync(_session.hubsListRecordsPerPage * (_session.currentHubsListPage - 2), _session.hubsListRecordsPerPage, currentHubId, vcTextBoxHubListSearch.Text);
            if (callResult.outcome == Common.CustomResult.Outcome.TimedOut)
            {
                SetLoadingState(false);
                Common.I.ShowErrorMsg("Timeout reached while trying to fetch VPN hubs list");
                return;
            }
            if (callResult.outcome == Common.CustomResult.Outcome.Exception)
            {
                SetLoadingState(false);
                Common.I.ShowErrorMsg("Unable to fetch VPN hubs list", callResult.exception);
                return;
            }
            _session.hubsRequestInfo = (HubsRequestInfo?)callResult.resultObj;
            // The same offset plus 1 is the 1-based start, which SetHubsListPageNumbers turns back
            // into the new page number, e.g. start 11 becomes page 2.
            PopulateVpnHubsList(((_session.hubsListRecordsPerPage * (_session.currentHubsListPage - 2)) + 1), _session.hubsListRecordsPerPage);
            SetLoadingState(false);
        }
        /**
         * Next page image key up event.
         */
        private async void vcImageNextPage_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                await ShowNextPageAsync();
            }
            else
            {
                e.Handled = true;
            }
        }
        /**
         * Next page image mouse up event.
         */
        private async void vcImageNextPage_MouseUp(object sender, MouseEventArgs e)
        {
            await ShowNextPageAsync();
        }
        /**
         * Show next hubs page.
         */
        private async Task ShowNextPageAsync()
        {
            Common.CustomResult callResult = new Common.CustomResult();
            int currentHubId = -1;
            if (_session.vpnConnectionStatus.isConnected && _session.vpnConnectionStatus.connectedHub != null)
            {
                currentHubId = _session.vpnConnectionStatus.connectedHub.id;
            }
            SetLoadingState(true);
            // Offset of the next page is per-page × current page: from page 1 with 10 per page the
            // request starts at offset 10, the eleventh record.
            callResult = await ApiManager.I.GetVpnHubsListAsync(_session.hubsListRecordsPerPage * _session.currentHubsListPage, _session.hubsListRecordsPerPage, currentHubId, vcTextBoxHubListSearch.Text);
            if (callResult.outcome == Common.CustomResult.Outcome.TimedOut)
            {
                SetLoadingState(false);
                Common.I.ShowErrorMsg("Timeout reached while trying to fetch VPN hubs list");
                return;
            }
            if (callResult.outcome == Common.CustomResult.Outcome.Exception)
            {
                SetLoadingState(false);
                Common.I.ShowErrorMsg("Unable to fetch VPN hubs list", callResult.exception);
                return;
            }
            _session.hubsRequestInfo = (HubsRequestInfo?)callResult.resultObj;
            // Start 11 with 10 per page becomes page 2 in SetHubsListPageNumbers, which also
            // decides whether the next arrow stays active.
            PopulateVpnHubsList(((_session.hubsListRecordsPerPage * _session.currentHubsListPage) + 1), _session.hubsListRecordsPerPage);
            SetLoadingState(false);
        }
        /**
         * Set vpn hub list page loading state.
         */
        private void SetLoadingState(bool state)
        {
            // true shows the overlay and disables the whole tab control, so no second action
            // starts while one is awaited; false undoes both. Callers pair the two calls around
            // their awaits and must call false on every exit path.
            if (state)
            {
                vcGridLoading.Visibility = Visibility.Visible;
                vcTabControlMain.IsEnabled = false;
                return;
            }
            vcGridLoading.Visibility = Visibility.Collapsed;
            vcTabControlMain.IsEnabled = true;
        }
        /**
         * Hub details page go back mouse up event.
         */
        private void HubDetailsGoBack_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The dummy countdown belongs to the details page; stopping it also hides its panel
            // before the list is shown.
            StopQuickDummyTimer();
            ShowHubsListPage();
        }
        /**
         * Hub details page go back key down event.
         */
        private void HubDetailsGoBack_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                StopQuickDummyTimer();
                ShowHubsListPage();
            }
        }
        /**
         * Logout tab item preview mouse down event.
         */
        private void vcMetroTabItemLogout_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a Run, the text inside the logout hyperlink, gets through; other preview
            // mouse-downs on the tab are marked handled, so clicking the rest of the tab does not
            // select it.
            if(!e.OriginalSource.ToString().Equals("System.Windows.Documents.Run"))
            {
                e.Handled = true;
            }
        }
        /**
         * Populate internal hubs list.
         */
        private List<InternalGuiHubObj> PopulateInternalGuiHubsList(HubsRequestInfo hubsRequestInfo)
        {
            // Builds, for each hub of the page, the WPF elements of one grid row without putting
            // them into the grid; PopulateVpnHubsList attaches them. Each element gets Grid.Row i,
            // so list index, hub index and row index agree.
            List<InternalGuiHubObj> internalHubsList = new List<InternalGuiHubObj>();
            int hubId = 0;
            string[] descriptionLines;
            for (int i = 0; i < hubsRequestInfo.vpnHubs.Count; i++)
            {
                hubId = hubsRequestInfo.vpnHubs[i].id;
                InternalGuiHubObj internalGuiHubObj = new InternalGuiHubObj();
                RowDefinition rowDefinition = new RowDefinition();
                // Fixed 40-unit rows, the heights GetCurrentHubsListRow adds up to find the row
                // under the pointer.
                rowDefinition.Height = new GridLength(40);
                rowDefinition.Name = "vpnHub_" + hubId.ToString();
                internalGuiHubObj.rowDefinition = rowDefinition;
                Border borderHover = new Border();
                // The hover border spans all four columns of the row.
                borderHover.SetValue(Grid.ColumnSpanProperty, 4);
                borderHover.SetValue(Grid.RowProperty, i);
                // Corner style by position: row 0 uses First; the last row uses Last only when
                // there are more than five rows (i > 4). In a list of 3 rows, rows 1 and 2 both
                // use Mid; in a list of 8, row 7 uses Last.
                if (i == 0)
                {
                    borderHover.Style = (Style)FindResource("Border.Hover.First");
                }
                else if (i > 4 && i == hubsRequestInfo.vpnHubs.Count - 1)
                {
                    borderHover.Style = (Style)FindResource("Border.Hover.Last");
                }
                else
                {
                    borderHover.Style = (Style)FindResource("Border.Hover.Mid");
                }
                // Hidden until EnableHubElementHoverEffect shows it; the mouse-move handler also
                // reads this visibility to know which row is highlighted.
                borderHover.Visibility = Visibility.Collapsed;
                internalGuiHubObj.borderHover = borderHover;
                System.Windows.Shapes.Ellipse hubConnectionStatus = new System.Windows.Shapes.Ellipse();
                hubConnectionStatus.Style = (Style)FindResource("Ellipse.HubStatus");
                // enabled == 1 paints the status dot green; any other value paints it red.
                if (hubsRequestInfo.vpnHubs[i].enabled == 1)
                {
                    hubConnectionStatus.Fill = Brushes.Green;
                }
                else
                {
                    hubConnectionStatus.Fill = Brushes.Red;
                }
                hubConnectionStatus.SetValue(Grid.ColumnProperty, 0);
                hubConnectionStatus.SetValue(Grid.RowProperty, i);
                internalGuiHubObj.ellipseStatus = hubConnectionStatus;
                WrapPanel wrapPanelHub = new WrapPanel();
                wrapPanelHub.VerticalAlignment = VerticalAlignment.Center;
                wrapPanelHub.SetValue(Grid.ColumnProperty, 1);
                wrapPanelHub.SetValue(Grid.RowProperty, i);
                internalGuiHubObj.wrapPanelHub = wrapPanelHub;
                StackPanel stackPanelHub = new StackPanel();
                stackPanelHub.VerticalAlignment = VerticalAlignment.Center;
                internalGuiHubObj.stackPanelHub = stackPanelHub;
                Label labelHubName = new Label();
                // The name label's style depends on whether a description line will appear beneath
                // it.
                if (!string.IsNullOrEmpty(hubsRequestInfo.vpnHubs[i].description))
                {
                    labelHubName.Style = (Style)FindResource("Label.HubName");
                }
                else
                {
                    labelHubName.Style = (Style)FindResource("Label.HubNameWithoutDesc");
                }
                TextBlock textBlockHubName = new TextBlock();
                textBlockHubName.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlockHubName.Text = hubsRequestInfo.vpnHubs[i].name;
                textBlockHubName.ToolTip = hubsRequestInfo.vpnHubs[i].name;
                // Names are cut with an ellipsis at 300 units wide, or 270 for quick hubs so the
                // badge fits beside them; the tooltip keeps the full name.
                textBlockHubName.MaxWidth = 300;
                StackPanel stackPanelHubNameAndQC = new StackPanel();
                stackPanelHubNameAndQC.Orientation = Orientation.Horizontal;
                internalGuiHubObj.stackPanelHubNameAndQC = stackPanelHubNameAndQC;
                if(hubsRequestInfo.vpnHubs[i].quickHub == 1)
                {
                    textBlockHubName.MaxWidth = 270;
                    Border borderQuickBadge = new Border();
                    // Badge alignment follows the name: bottom-aligned when a description follows,
                    // centered otherwise, each with its own style.
                    if (!string.IsNullOrEmpty(hubsRequestInfo.vpnHubs[i].description))
                    {
                        borderQuickBadge.VerticalAlignment = VerticalAlignment.Bottom;
                        borderQuickBadge.Style = (Style)FindResource("Border.QCBadge");
                    }
                    else
                    {
                        borderQuickBadge.VerticalAlignment = VerticalAlignment.Center;
                        borderQuickBadge.Style = (Style)FindResource("Border.QCBadgeWithoutDescription");
                    }
                    Label labelQuickBadgeText = new Label();
                    labelQuickBadgeText.Style = (Style)FindResource("Label.QCBadge");
                    labelQuickBadgeText.Content = "Quick";
                    borderQuickBadge.Child = labelQuickBadgeText;
                    internalGuiHubObj.borderQuickBadge = borderQuickBadge;
                }
                labelHubName.Content = textBlockHubName;
                internalGuiHubObj.textBlockHubName = textBlockHubName;
                internalGuiHubObj.labelHubName = labelHubName;
                if (!string.IsNullOrEmpty(hubsRequestInfo.vpnHubs[i].description))
                {
                    Label labelHubDescription = new Label();
                    labelHubDescription.Style = (Style)FindResource("Label.HubDesc");
                    internalGuiHubObj.labelHubDescription = labelHubDescription;
                    TextBlock textBlockHubDescription = new TextBlock();
                    textBlockHubDescription.TextTrimming = TextTrimming.CharacterEllipsis;
                    // Only the first non-empty line of the description is shown: "Line A\n\nLine
                    // B" displays "Line A", while the tooltip keeps the whole text.
                    descriptionLines = hubsRequestInfo.vpnHubs[i].description.Split("\n", StringSplitOptions.RemoveEmptyEntries);
                    textBlockHubDescription.Text = descriptionLines[0];
                    textBlockHubDescription.ToolTip = hubsRequestInfo.vpnHubs[i].description;
                    labelHubDescription.Content = textBlockHubDescription;
                    internalGuiHubObj.textBlockHubDescription = textBlockHubDescription;
                }
                if (hubsRequestInfo.vpnHubs[i].quickHub == 1)
                {
                    // Quick hubs also get a countdown panel, created hidden with a placeholder
                    // value; AddConnectedHub shows it in the connected row and the quick timer
                    // then writes the remaining time into its text block.
                    StackPanel stackPanelQuickTimer = new StackPanel();
                    stackPanelQuickTimer.Name = "vcStackPanelQuickHubTimer";
                    stackPanelQuickTimer.VerticalAlignment = VerticalAlignment.Center;
                    stackPanelQuickTimer.Visibility = Visibility.Collapsed;
                    stackPanelQuickTimer.SetValue(Grid.ColumnProperty, 2);
                    internalGuiHubObj.stackPanelQuickTimer = stackPanelQuickTimer;
                    Label labelQuickTimer = new Label();
                    labelQuickTimer.Style = (Style)FindResource("Label.QuickHubTimer");
                    internalGuiHubObj.labelQuickTimer = labelQuickTimer;
                    TextBlock textBlockQuickTimer = new TextBlock();
                    textBlockQuickTimer.Text = "00:00:01";
                    textBlockQuickTimer.ToolTip = "Hub is active for";
                    internalGuiHubObj.textBlockQuickTimer = textBlockQuickTimer;
                }
                MahApps.Metro.Controls.ToggleSwitch toggleSwitchConnect = new MahApps.Metro.Controls.ToggleSwitch();
                toggleSwitchConnect.ContentDirection = FlowDirection.LeftToRight;
                toggleSwitchConnect.IsOn = false;
                // Toggled is the connect and disconnect entry point; KeyDown lets Enter and Space
                // flip the switch.
                toggleSwitchConnect.Toggled += ConnectSwitch_Toggled;
                toggleSwitchConnect.KeyDown += vcToggleSwitchConnect_KeyDown;
                toggleSwitchConnect.Name = "vcToggleSwitchConnect_" + hubId.ToString();
                // Tag carries the hub id: ConnectSwitch_Toggled parses it and
                // ToggleInactiveListSwitchWithoutEvent matches rows on it.
                toggleSwitchConnect.Tag = hubId;
                toggleSwitchConnect.HorizontalAlignment = HorizontalAlignment.Right;
                toggleSwitchConnect.SetValue(Grid.ColumnProperty, 2);
                toggleSwitchConnect.SetValue(Grid.RowProperty, i);
                internalGuiHubObj.toggleSwitchConnect = toggleSwitchConnect;
                Image imageDetails = new Image();
                imageDetails.Style = (Style)FindResource("Image.HubDetails");
                imageDetails.Source = new BitmapImage(new Uri(@"/Resources/Details_indicator_inactive.png", UriKind.Relative));
                imageDetails.SetValue(Grid.ColumnProperty, 3);
                imageDetails.SetValue(Grid.RowProperty, i);
                internalGuiHubObj.imageDetails = imageDetails;
                // No separator is created below the last row.
                if (i + 1 != hubsRequestInfo.vpnHubs.Count)
                {
                    Border separatorBorder = new Border();
                    separatorBorder.Style = (Style)FindResource("Border.Separator");
                    separatorBorder.SetValue(Grid.RowProperty, i);
                    internalGuiHubObj.borderSeparator = separatorBorder;
                }
                internalHubsList.Add(internalGuiHubObj);
            }
            return internalHubsList;
        }
        /**
         * VPN hub connect switch KeyDown event.
         */
        private void vcToggleSwitchConnect_KeyDown(object sender, KeyEventArgs e)
        {
            // Flipping IsOn raises Toggled, so a keyboard press goes through the same
            // ConnectSwitch_Toggled path as a click.
            var switchBtn = (MahApps.Metro.Controls.ToggleSwitch)sender;
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                switchBtn.IsOn = !switchBtn.IsOn;
            }
        }
        /**
         * Inactive hubs list mouse over event.
         */
        private void vcGridInactiveHubsList_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Highlights the row under the pointer and clears any other highlighted row.
                // Nothing is changed while the pointer stays within an already highlighted row, so
                // moving inside one row does not move its elements again. Errors, such as a stale
                // row index, are swallowed.
                int row = GetCurrentHubsListRow();
                if (row != -1)
                {
                    vcGridInactiveHubsList.Cursor = Cursors.Hand;
                    if (_session.internalGuiHubList[row].borderHover.Visibility != Visibility.Visible)
                    {
                        for (int i = 0; i < _session.internalGuiHubList.Count; i++)
                        {
                            if (i != row)
                            {
                                if (_session.internalGuiHubList[i].borderHover.Visibility == Visibility.Visible)
                                {
                                    EnableHubElementHoverEffect(i, false);
                                }
                            }
                            else
                            {
                                EnableHubElementHoverEffect(i, true);
                            }
                        }
                    }
                }
                else
                {
                    // Pointer below the rows: arrow cursor, and every highlighted row is cleared.
                    vcGridInactiveHubsList.Cursor = Cursors.Arrow;
                    for (int i = 0; i < _session.internalGuiHubList.Count; i++)
                    {
                        if (_session.internalGuiHubList[i].borderHover.Visibility == Visibility.Visible)
                        {
                            EnableHubElementHoverEffect(i, false);
                        }
                    }
                }

            }
            catch (Exception ex)
            {

            }
        }
        /**
         * Inactive hubs list mouse leave event.
         */
        private void vcGridInactiveHubsList_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Leaving the grid clears every highlighted row; errors are swallowed.
                for (int i = 0; i < _session.internalGuiHubList.Count; i++)
                {
                    if (_session.internalGuiHubList[i].borderHover.Visibility == Visibility.Visible)
                    {
                        EnableHubElementHoverEffect(i, false);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /**
         * Enable mouse over effect for hubs list rows.
         */
        private void EnableHubElementHoverEffect(int row, bool enable)
        {
            // Hover on: the status ellipse leaves grid column 0 and goes to the front of the row's
            // wrap panel with the hover style, and the details arrow turns active. It must be
            // removed from the grid first, because a WPF element can belong to only one panel.
            if (enable)
            {
                _session.internalGuiHubList[row].borderHover.Visibility = Visibility.Visible;
                _session.internalGuiHubList[row].ellipseStatus.Style = (Style)FindResource("Ellipse.HubStatusHover");
                vcGridInactiveHubsList.Children.Remove(_session.internalGuiHubList[row].ellipseStatus);
                _session.internalGuiHubList[row].ellipseStatus.SetValue(Grid.ColumnProperty, 1);
                _session.internalGuiHubList[row].wrapPanelHub.Children.Insert(0, _session.internalGuiHubList[row].ellipseStatus);
                _session.internalGuiHubList[row].imageDetails.Source = new BitmapImage(new Uri(@"/Resources/Details_indicator_active.png", UriKind.Relative));
            }
            else
            {
                // Hover off undoes each step: ellipse removed from the wrap panel, set back to
                // column 0, inserted at the start of the grid's children, inactive arrow image.
                _session.internalGuiHubList[row].borderHover.Visibility = Visibility.Collapsed;
                _session.internalGuiHubList[row].ellipseStatus.Style = (Style)FindResource("Ellipse.HubStatus");
                _session.internalGuiHubList[row].wrapPanelHub.Children.Remove(_session.internalGuiHubList[row].ellipseStatus);
                _session.internalGuiHubList[row].ellipseStatus.SetValue(Grid.ColumnProperty, 0);
                vcGridInactiveHubsList.Children.Insert(0, _session.internalGuiHubList[row].ellipseStatus);
                _session.internalGuiHubList[row].imageDetails.Source = new BitmapImage(new Uri(@"/Resources/Details_indicator_inactive.png", UriKind.Relative));
            }
        }
        /**
         * Update Rows per page on selection change event.
         */
        private async void vcComboBoxRowsPerPage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The new index is saved first, then the list restarts at page 1 with the current
            // search text, since the old page number has no meaning at a new page size.
            Config.I.hubsListLengthIndex = vcComboBoxRowsPerPage.SelectedIndex;
            Config.I.SaveConfig();
            SetLoadingState(true);
            SetHubsListRecordsPerPage();
            await PopulateFirstHubsPageAsync(vcTextBoxHubListSearch.Text);
            SetLoadingState(false);
        }
        /**
         * Set hubs list records per page from the rows per page combo box.
         */
        private void SetHubsListRecordsPerPage()
        {
            // The selected item's content text is parsed as the count, so an item showing "25"
            // gives 25 rows per page; uint.Parse throws on text that is not a plain non-negative
            // number.
            _session.hubsListRecordsPerPage = uint.Parse(((ComboBoxItem)vcComboBoxRowsPerPage.SelectedItem).Content.ToString()!);
        }
        /**
         * OpenVPN connection.
         */
        private async Task<bool> ConnectToVpnHubAsync(int hubId, long quickHubDuration = 0, bool keepLoadingState = false)
        {
            // Runs the connect sequence, stopping at the first failed stage: data pack check, hub
            // details, config download, config file write, quick hub activation, interactive
            // service connection, OpenVPN start, management connection and login, then status
            // polling. Most stages get three tries one second apart. Returns true only when the
            // daemon reports Connected; failures from the service connection on mostly fall
            // through to the end, where OpenVPN is stopped.
            bool result = false;
            bool connectOk = false;
            uint ovpnMngPort = 0;
            // The daemon has 180000 ms, three minutes, to report Connected; it is polled every 2
            // seconds, so about 90 polls at most.
            int vpnConnectionTimeout = 180000;
            uint retryCount = 0;
            string ovpnWorkingDir = string.Empty;
            string ovpnConfigFilePath = Path.Combine(Config.I.GetConfigBasePath(), "hubConfigs", $"{hubId}.ovpn");
            string ovpnLogFilePath = Path.Combine(Config.I.GetConfigBasePath(), "logs", "OpenVPN_log.txt");
            string ovpnMngPassFilePath = _session.ovpnMngPassFilePath;
            // A new management password for each attempt: 16 random bytes as 32 lowercase hex
            // characters, written to the password file and also passed to OpenVPN at start.
            string ovpnMngPass = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            string ovpnLogArgs = string.Empty;
            // -1 marks "not received"; the checks below refuse to connect unless a value of at
            // least 1 MB arrives.
            long dataRemainingByteCount = -1;
            using OVPNServiceManager serviceManager = new OVPNServiceManager("openvpn\\service");
            Common.CustomResult vpnConfigResult = new Common.CustomResult();
            Common.CustomResult callResult = new Common.CustomResult();
            Stopwatch watch = new Stopwatch();
            VpnHub? currentHub = null;
            OVPNDaemonManager.ConnectionInfo connectionInfo = new OVPNDaemonManager.ConnectionInfo();
            // get data pack remaining bytes
            retryCount = 0;
            // Retry pattern used throughout: up to three calls, one second apart, leaving the loop
            // on Ok. callResult keeps the last outcome, which decides the branch that follows.
            while (retryCount < 3)
            {
                if (retryCount > 0)
                {
                    Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().GetDataPackRemainingAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                }
                callResult.ResetState();
                callResult = await ApiManager.I.GetDataPackRemainingAsync(_session.accountInfo.company.id);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    break;
                }
                await Task.Delay(1000);
                retryCount++;
            }
            // A successful call with a null result leaves the count at -1, which the next check
            // reports as missing data pack info.
            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
            {
                if (callResult.resultObj != null)
                {
                    dataRemainingByteCount = (long)callResult.resultObj;
                }
            }
            else
            {
                Common.I.ShowErrorMsg("Unable to fetch company info");
                // Early failures put the hub's switch back off without raising Toggled.
                // keepLoadingState is true when MonitorVpnConnectionAsync reconnects, so that
                // caller keeps the overlay up and removes it itself.
                ToggleInactiveListSwitchWithoutEvent(hubId, false);
                if (!keepLoadingState)
                {
                    SetLoadingState(false);
                }
                return false;
            }
            if (dataRemainingByteCount == -1)
            {
                Common.I.ShowErrorMsg("Unable to fetch data pack info");
                ToggleInactiveListSwitchWithoutEvent(hubId, false);
                if (!keepLoadingState)
                {
                    SetLoadingState(false);
                }
                return false;
            }
            // 1024 × 1024 = 1,048,576 bytes; an account with less remaining data is refused before
            // any hub call.
            if (dataRemainingByteCount < 1024 * 1024)
            {
                Common.I.ShowErrorMsg("This account has less than 1 MB of data remaining");
                ToggleInactiveListSwitchWithoutEvent(hubId, false);
                if (!keepLoadingState)
                {
                    SetLoadingState(false);
                }
                return false;
            }
            // get vpn hub details
            retryCount = 0;
            while (retryCount < 3)
            {
                if (retryCount > 0)
                {
                    Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().GetVpnHubDetailsAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                }
                callResult.ResetState();
                callResult = await ApiManager.I.GetVpnHubDetailsAsync(hubId);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    break;
                }
                await Task.Delay(1000);
                retryCount++;
            }
            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
            {
                if (callResult.resultObj != null)
                {
                    currentHub = (VpnHub)callResult.resultObj;
                }
            }
            else
            {
                Common.I.ShowErrorMsg("Unable to fetch hub details");
                ToggleInactiveListSwitchWithoutEvent(hubId, false);
                if (!keepLoadingState)
                {
                    SetLoadingState(false);
                }
                return false;
            }
            // A hub with enabled other than 1 may still be connected when it is a quick hub; a
            // regular hub must have enabled == 1.
            if(currentHub.enabled != 1 && currentHub.quickHub != 1)
            {
                Common.I.ShowErrorMsg("This hub is disabled");
                ToggleInactiveListSwitchWithoutEvent(hubId, false);
                if (!keepLoadingState)
                {
                    SetLoadingState(false);
                }
                return false;
            }
            // get vpn hub config
            if (currentHub.quickHub == 1)
            {
                // Quick hubs and regular hubs use different config endpoints; the regular one also
                // takes the account id and a 10000 timeout.
                retryCount = 0;
                while (retryCount < 3)
                {
                    if (retryCount > 0)
                    {
                        Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().GetQCVpnConfigAsync() outcome: {vpnConfigResult.outcome}, retry #{retryCount}");
                    }
                    vpnConfigResult.ResetState();
                    vpnConfigResult = await ApiManager.I.GetQCVpnConfigAsync(hubId);
                    // Client-access and client-disabled errors end the retries at once, since a
                    // repeat would give the same answer; timeouts and other errors are retried.
                    if (vpnConfigResult.outcome == Common.CustomResult.Outcome.Ok || vpnConfigResult.outcome == Common.CustomResult.Outcome.ErrorVpnHubClientAccess || vpnConfigResult.outcome == Common.CustomResult.Outcome.ErrorVpnHubClientDisabled)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    retryCount++;
                }
            }
            else
            {
                retryCount = 0;
                while (retryCount < 3)
                {
                    if (retryCount > 0)
                    {
                        Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().GetVpnConfigAsync() outcome: {vpnConfigResult.outcome}, retry #{retryCount}");
                    }
                    vpnConfigResult.ResetState();
                    vpnConfigResult = await ApiManager.I.GetVpnConfigAsync(hubId, _session.accountInfo.id, 10000, false);
                    if (vpnConfigResult.outcome == Common.CustomResult.Outcome.Ok || vpnConfigResult.outcome == Common.CustomResult.Outcome.ErrorVpnHubClientAccess || vpnConfigResult.outcome == Common.CustomResult.Outcome.ErrorVpnHubClientDisabled)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    retryCount++;
                }
            }
            // Each failing outcome gets its own message; all of them return false without stopping
            // OpenVPN, which has not been started by this call yet.
            if (vpnConfigResult.outcome != Common.CustomResult.Outcome.Ok)
            {
                if (vpnConfigResult.outcome == Common.CustomResult.Outcome.ErrorVpnHubClientAccess)
                {
                    Common.I.ShowErrorMsg("Your user is not added to selected VPN hub clients list. To fix the issue add your user [" + _session.accountInfo.email + "] to VPN hub clients list");
                }
                else if (vpnConfigResult.outcome == Common.CustomResult.Outcome.ErrorVpnHubClientDisabled)
                {
                    Common.I.ShowErrorMsg("Client is disabled for this hub");
                }
                else if (vpnConfigResult.outcome == Common.CustomResult.Outcome.TimedOut)
                {
                    Common.I.ShowErrorMsg("Timeout reached while trying to fetch VPN hub configuration file");
                }
                else if (vpnConfigResult.outcome == Common.CustomResult.Outcome.Exception)
                {
                    Common.I.ShowErrorMsg("Unable to fetch VPN hub configuration file", vpnConfigResult.exception);
                }
                else
                {
                    Common.I.ShowErrorMsg("Unknown error occurred while trying to fetch VPN hub configuration file");
                }
                return false;
            }
            // save hub config to file
            try
            {
                // Every earlier .ovpn file in the hubConfigs folder is removed before this hub's
                // config is written, so the folder holds only the config being started.
                CleanOldHubConfigs(ovpnConfigFilePath);
                SaveToFile(ovpnConfigFilePath, vpnConfigResult.resultObj.ToString());
            }
            catch (Exception e)
            {
                Common.I.ShowErrorMsg("Unable to save OpenVPN configuration file", e);
                return false;
            }
            // activate quick vpn hub
            if (currentHub.quickHub == 1)
            {
                // Quick hubs are switched on for quickHubDuration before OpenVPN starts; the value
                // is the server's remaining time or the duration picked in the connect dialog.
                retryCount = 0;
                while (retryCount < 3)
                {
                    if (retryCount > 0)
                    {
                        Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().EnableVpnHubAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                    }
                    callResult.ResetState();
                    callResult = await ApiManager.I.EnableVpnHubAsync(hubId, 10000, quickHubDuration);
                    if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    retryCount++;
                }
                if (callResult.outcome != Common.CustomResult.Outcome.Ok)
                {
                    if (callResult.outcome == Common.CustomResult.Outcome.TimedOut)
                    {
                        Common.I.ShowErrorMsg("Timeout reached while trying to turn VPN hub on");
                    }
                    else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                    {
                        Common.I.ShowErrorMsg("Unable to turn selected VPN hub on", callResult.exception);
                    }
                    else
                    {
                        Common.I.ShowErrorMsg("Unknown error occurred while trying to turn VPN hub on");
                    }
                    return false;
                }
            }
            // connect
            ovpnWorkingDir = Tools.GetOpenVPNBinPath();
            // An empty path means no OpenVPN install was found, and connecting stops here.
            if (string.IsNullOrEmpty(ovpnWorkingDir))
            {
                Common.I.ShowErrorMsg("OpenVPN install path not found. Please reinstall Jalterex SOLRITRA VPN");
                return false;
            }
            retryCount = 0;
            while (retryCount < 3)
            {
                if (retryCount > 0)
                {
                    Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().serviceManager.ConnectAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                }
                callResult.ResetState();
                // Opens the connection to the OpenVPN interactive service, which is asked below to
                // start the openvpn process.
                callResult = await serviceManager.ConnectAsync();
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    break;
                }
                await Task.Delay(1000);
                retryCount++;
            }
            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
            {
                // kill other vpn instances
                await DisconnectFromCurrentVpnHubAsync(true);
                // save management password
                try
                {
                    // Any OpenVPN already running has just been stopped, so the new process is the
                    // only instance. The new password goes to the file named by
                    // _session.ovpnMngPassFilePath, which DisconnectFromCurrentVpnHubAsync later
                    // reads to log in and stop this daemon.
                    SaveToFile(ovpnMngPassFilePath, ovpnMngPass);
                }
                catch (Exception e)
                {
                    Common.I.ShowErrorMsg("Unable to save OpenVPN management interface password", e);
                    return false;
                }
                // start process with config
                ovpnMngPort = Common.GetUnusedPort();
                ovpnLogArgs = string.Empty;
                // OpenVPN writes its own log file, at verbosity 3 and muting runs of more than 10
                // repeated messages, only when the app's log level is Off.
                if (Config.I.logLevel == (int)Config.logLevelEnum.Off)
                {
                    ovpnLogArgs = " --log \"" + ovpnLogFilePath + "\" --verb 3 --mute 10";
                }
                Serilog.Log.Verbose("ovpnWorkingDir: " + ovpnWorkingDir);
                Serilog.Log.Verbose("ovpnConfigFilePath: " + ovpnConfigFilePath);
                Serilog.Log.Verbose($"ovpnMngPort: {ovpnMngPort}");
                Serilog.Log.Verbose("ovpnMngPassFilePath: " + ovpnMngPassFilePath);
                retryCount = 0;
                while (retryCount < 3)
                {
                    if (retryCount > 0)
                    {
                        Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().StartOpenVPNInstanceAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                    }
                    callResult.ResetState();
                    callResult = await serviceManager.StartOpenVPNInstanceAsync($"{ovpnWorkingDir} \0 --config \"{ovpnConfigFilePath}\" --management 127.0.0.1 {ovpnMngPort} \"{ovpnMngPassFilePath}\"{ovpnLogArgs} --management-hold \0 {ovpnMngPass} \0");
                    if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    retryCount++;
                }
                // connect to openvpn deamon
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    // On Ok the result holds the process id; it is saved as autoconnectLastPid so
                    // DisconnectFromCurrentVpnHubAsync(false) can stop this exact process.
                    Config.I.autoconnectLastPid = (int)callResult.resultObj;
                    retryCount = 0;
                    while (retryCount < 3)
                    {
                        if (retryCount > 0)
                        {
                            Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().OVPNDaemonManager.I.Connect() outcome: {callResult.outcome}, retry #{retryCount}");
                        }
                        callResult.ResetState();
                        // Opens the management socket on the chosen port, retried up to three
                        // times one second apart.
                        callResult = OVPNDaemonManager.I.Connect("127.0.0.1", (int)ovpnMngPort);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            break;
                        }
                        await Task.Delay(1000);
                        retryCount++;
                    }
                    if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                    {
                        retryCount = 0;
                        while (retryCount < 3)
                        {
                            if (retryCount > 0)
                            {
                                Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().OVPNDaemonManager.I.LoginAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                            }
                            callResult.ResetState();
                            // Logs in with the same password that was passed to OpenVPN at start.
                            callResult = await OVPNDaemonManager.I.LoginAsync(ovpnMngPass);
                            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                            {
                                break;
                            }
                            await Task.Delay(1000);
                            retryCount++;
                        }
                        // If login keeps failing, the socket is reopened and login tried again.
                        // connectOk records whether that reopen worked, so the messages below can
                        // tell a login failure from a connect failure.
                        if (callResult.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            retryCount = 0;
                            while (retryCount < 3)
                            {
                                if (retryCount > 0)
                                {
                                    Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().OVPNDaemonManager.I.Connect() outcome: {callResult.outcome}, retry #{retryCount}");
                                }
                                callResult.ResetState();
                                callResult = OVPNDaemonManager.I.Connect("127.0.0.1", (int)ovpnMngPort);
                                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                                {
                                    break;
                                }
                                await Task.Delay(1000);
                                retryCount++;
                            }
                            connectOk = false;
                            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                            {
                                connectOk = true;
                                retryCount = 0;
                                while (retryCount < 3)
                                {
                                    if (retryCount > 0)
                                    {
                                        Serilog.Log.Debug($"MainWindow.ConnectToVpnHubAsync().OVPNDaemonManager.I.LoginAsync() outcome: {callResult.outcome}, retry #{retryCount}");
                                    }
                                    callResult.ResetState();
                                    callResult = await OVPNDaemonManager.I.LoginAsync(ovpnMngPass);
                                    if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                                    {
                                        break;
                                    }
                                    await Task.Delay(1000);
                                    retryCount++;
                                }
                            }
                        }
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            // Polls the connection state every 2 seconds until Connected or 180000
                            // ms pass. On Connected the protocol is extracted from the config text
                            // for the reported remote address and port and stored for the details
                            // page.
                            watch.Restart();
                            while (watch.ElapsedMilliseconds < vpnConnectionTimeout)
                            {
                                callResult = await OVPNDaemonManager.I.GetVpnConnectionInfoAsync();
                                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                                {
                                    connectionInfo = (OVPNDaemonManager.ConnectionInfo)callResult.resultObj;
                                    Serilog.Log.Debug("MainWindow.ConnectToVpnHubAsync().ConnectionStatus: " + connectionInfo.status.ToString());
                                    if (connectionInfo.status == OVPNDaemonManager.ConnectionStatus.Connected)
                                    {
                                        result = true;
                                        _session.vpnConnectionStatus.protocol = Tools.ExtractVpnProtocol(vpnConfigResult.resultObj.ToString(), connectionInfo.remoteIpAddress, connectionInfo.remotePort);
                                        break;
                                    }
                                }
                                else
                                {
                                    Serilog.Log.Debug("MainWindow.ConnectToVpnHubAsync().GetVpnConnectionInfoAsync() outcome: " + callResult.outcome.ToString());
                                    // ErrorVpnConnectionInfo ends polling at once; the daemon
                                    // manager's cached info supplies the message: its error text
                                    // when set, otherwise a generic unexpected-disconnect message.
                                    if (callResult.outcome == Common.CustomResult.Outcome.ErrorVpnConnectionInfo)
                                    {
                                        connectionInfo = OVPNDaemonManager.I.GetCachedConnectionInfo();
                                        if (!string.IsNullOrEmpty(connectionInfo.error))
                                        {
                                            Common.I.ShowErrorMsg("OpenVPN daemon error: " + connectionInfo.error);
                                            break;
                                        }
                                        else
                                        {
                                            Common.I.ShowErrorMsg("Unexpected disconnect from OpenVPN daemon");
                                            break;
                                        }
                                    }
                                }
                                await Task.Delay(2000);
                            }
                            // The checks below pick a message from the elapsed time, the last
                            // connection description and the last outcome; past the timeout,
                            // OpenVPN's own description is preferred to the generic timeout text.
                            watch.Stop();
                            // check why failed
                            if (watch.ElapsedMilliseconds > vpnConnectionTimeout)
                            {
                                if (connectionInfo != null && !connectionInfo.description.Equals(string.Empty))
                                {
                                    Common.I.ShowErrorMsg("Reason for unsuccessful connection to selected VPN hub returned by OpenVPN: " + connectionInfo.description);
                                }
                                else
                                {
                                    Common.I.ShowErrorMsg("Timeout reached while trying to connect to selected VPN hub");
                                }
                            }
                            else if (connectionInfo != null && !connectionInfo.description.Equals(string.Empty))
                            {
                                Common.I.ShowErrorMsg("Reason for unsuccessful connection to selected VPN hub returned by OpenVPN: " + connectionInfo.description);
                            }
                            else if (callResult.outcome == Common.CustomResult.Outcome.ErrorRemoteOpenVPN)
                            {
                                Common.I.ShowErrorMsg("OpenVPN daemon communication error (status)");
                            }
                            else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                            {
                                Common.I.ShowErrorMsg("OpenVPN daemon communication error (status)", callResult.exception);
                            }
                        }
                        else if (connectOk)
                        {
                            if (callResult.outcome == Common.CustomResult.Outcome.ErrorRemoteOpenVPN)
                            {
                                Common.I.ShowErrorMsg("OpenVPN daemon communication error (login)");
                            }
                            else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                            {
                                Common.I.ShowErrorMsg("OpenVPN daemon communication error (login)", callResult.exception);
                            }
                        }
                        else
                        {
                            if (callResult.outcome == Common.CustomResult.Outcome.ErrorRemoteOpenVPN)
                            {
                                Common.I.ShowErrorMsg("OpenVPN daemon communication error (connect)");
                            }
                            else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                            {
                                Common.I.ShowErrorMsg("OpenVPN daemon communication error (connect)", callResult.exception);
                            }
                        }
                    }
                    else
                    {
                        if (callResult.outcome == Common.CustomResult.Outcome.ErrorRemoteOpenVPN)
                        {
                            Common.I.ShowErrorMsg("OpenVPN daemon communication error (connect)");
                        }
                        else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                        {
                            Common.I.ShowErrorMsg("OpenVPN daemon communication error (connect)", callResult.exception);
                        }
                    }
                    // The management port is saved even when a later stage failed, so
                    // DisconnectFromCurrentVpnHubAsync logs in on the port of the process just
                    // started.
                    Config.I.autoconnectLastPort = (int)ovpnMngPort;
                    Config.I.SaveConfig();
                }
                else
                {
                    if (callResult.outcome == Common.CustomResult.Outcome.ErrorRemoteOpenVPN)
                    {
                        Common.I.ShowErrorMsg("OpenVPN interactive service communication error");
                    }
                    else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                    {
                        Common.I.ShowErrorMsg("OpenVPN interactive service communication error", callResult.exception);
                    }
                }
            }
            else
            {
                if (callResult.outcome == Common.CustomResult.Outcome.ErrorRemoteOpenVPN)
                {
                    Common.I.ShowErrorMsg("Unable to connect to OpenVPN interactive service");
                }
                else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                {
                    // A TimeoutException from the service connection gets its own message asking
                    // the user to make sure the service is running.
                    if (callResult.exception is System.TimeoutException)
                    {
                        Common.I.ShowErrorMsg("Timeout reached while trying to connect to OpenVPN interactive service. Please make sure that service is running");
                    }
                    else
                    {
                        Common.I.ShowErrorMsg("Unable to connect to OpenVPN interactive service", callResult.exception);
                    }
                }
            }
            // Failures that reach this point stop every OpenVPN instance before false is returned.
            if (!result)
            {
                await DisconnectFromCurrentVpnHubAsync(true);
            }
            return result;
        }
        /**
         * Save to file.
         */
        private void SaveToFile(string path, string content)
        {
            // Creates the parent folder when missing, which does nothing when it exists, then
            // writes the file, replacing any old content.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
        /**
         * Read from file.
         */
        private string GetFileContents(string path)
        {
            return File.ReadAllText(path);
        }
        /**
         * Clean old hub configs.
         */
        private void CleanOldHubConfigs(string path)
        {
            // Deletes every file whose extension is exactly ".ovpn" in the folder of path; the
            // comparison is ordinal, so a ".OVPN" file stays, as do files of other types. The
            // folder is created first so GetFiles does not fail on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var dir = new DirectoryInfo(Path.GetDirectoryName(path)!);
            foreach (var file in dir.GetFiles())
            {
                if(file.Extension.Equals(@".ovpn"))
                {
                    file.Delete();
                }
            }
        }
        /**
         * Try to close OpenVPN daemon.
         */
        private async Task<bool> TryToCloseOpenVPNDaemonAsync(string hostName, int port, string password)
        {
            bool result = false;
            Common.CustomResult callResult = new Common.CustomResult();
            // Two routes to a daemon exit: reuse the open management connection, or open one to
            // hostName:port and log in with the password, with a 2000 ms limit. Exit requests also
            // get 2000 ms. Returns true only when the exit succeeded, after which the socket is
            // closed; each failure is logged at Debug and gives false.
            if (OVPNDaemonManager.I.IsConnected())
            {
                callResult = await OVPNDaemonManager.I.ExitDaemonAsync(2000);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    OVPNDaemonManager.I.Disconnect();
                    result = true;
                }
                else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                {
                    Serilog.Log.Debug(callResult.exception, "MainWindow.TryToCloseOpenVPNDaemonAsync().ExitDaemonAsync() exception");
                }
                else
                {
                    Serilog.Log.Debug("MainWindow.TryToCloseOpenVPNDaemonAsync().ExitDaemonAsync() outcome: " + callResult.outcome.ToString());
                }
            }
            else
            {
                callResult = OVPNDaemonManager.I.Connect(hostName, port);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    callResult = await OVPNDaemonManager.I.LoginAsync(password, 2000);
                    if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                    {
                        callResult = await OVPNDaemonManager.I.ExitDaemonAsync(2000);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            OVPNDaemonManager.I.Disconnect();
                            result = true;
                        }
                        else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                        {
                            Serilog.Log.Debug(callResult.exception, "MainWindow.TryToCloseOpenVPNDaemonAsync().ExitDaemonAsync() exception");
                        }
                        else
                        {
                            Serilog.Log.Debug("MainWindow.TryToCloseOpenVPNDaemonAsync().ExitDaemonAsync() outcome: " + callResult.outcome.ToString());
                        }
                    }
                    else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                    {
                        Serilog.Log.Debug(callResult.exception, "MainWindow.TryToCloseOpenVPNDaemonAsync().LoginAsync() exception");
                    }
                    else
                    {
                        Serilog.Log.Debug("MainWindow.TryToCloseOpenVPNDaemonAsync().LoginAsync() outcome: " + callResult.outcome.ToString());
                    }
                }
                else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                {
                    Serilog.Log.Debug(callResult.exception, "MainWindow.TryToCloseOpenVPNDaemonAsync().Connect() exception");
                }
                else
                {
                    Serilog.Log.Debug("MainWindow.TryToCloseOpenVPNDaemonAsync().Connect() outcome: " + callResult.outcome.ToString());
                }
            }
            return result;
        }
        /**
         * Disconnect from current openvpn hub.
         */
        private async Task<bool?> DisconnectFromCurrentVpnHubAsync(bool killAllInstances = true)
        {
            // null means nothing was attempted: no matching process running, or no password file.
            // Otherwise the result is that of the graceful exit or, when that fails or throws, of
            // the kill.
            bool? result = null;
            string mngPassPath = _session.ovpnMngPassFilePath;
            // true targets every process named openvpn; false only the process id saved by
            // ConnectToVpnHubAsync.
            if (killAllInstances)
            {
                if (Common.IsProcessRunning("openvpn"))
                {
                    try
                    {
                        // check if password file exists
                        if (File.Exists(mngPassPath))
                        {
                            // The password from the last start and the saved management port are
                            // used to ask the daemon to exit; when that returns false the process
                            // is killed by name.
                            result = await TryToCloseOpenVPNDaemonAsync("127.0.0.1", Config.I.autoconnectLastPort, GetFileContents(mngPassPath));
                            if (result == false)
                            {
                                result = await Common.I.TaskKillProcessByNameAsync("openvpn");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Debug(ex, "MainWindow.DisconnectFromCurrentVpnHubAsync() exception");
                        result = await Common.I.TaskKillProcessByNameAsync("openvpn");
                    }
                }
            }
            else
            {
                if (Common.IsProcessRunning(Config.I.autoconnectLastPid, "openvpn"))
                {
                    try
                    {
                        // check if password file exists
                        if (File.Exists(mngPassPath))
                        {
                            result = await TryToCloseOpenVPNDaemonAsync("127.0.0.1", Config.I.autoconnectLastPort, GetFileContents(mngPassPath));
                            if (result == false)
                            {
                                result = await Common.I.TaskKillProcessByPidAsync(Config.I.autoconnectLastPid);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Debug(ex, "MainWindow.DisconnectFromCurrentVpnHubAsync() exception");
                        result = await Common.I.TaskKillProcessByPidAsync(Config.I.autoconnectLastPid);
                    }
                }
            }
            return result;
        }
        /**
         * VPN hub connect switch toggled event.
         */
        private async void ConnectSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // One handler for every connect switch: list rows, the connected row and the details
            // page. IsOn true means a connect request, false a disconnect request; the hub id
            // comes from the switch's Tag.
            var switchBtn = (MahApps.Metro.Controls.ToggleSwitch)sender;
            int hubId = 0;
            uint retryCount = 0;
            Common.CustomResult callResult = new Common.CustomResult();
            UserDialog? dialog = null;
            int quickHubTimerRemaining = 0;
            bool quickHubTimerRequired = false;
            bool sessionExists = false;
            OVPNDaemonManager.ConnectionInfo connectionInfo = new OVPNDaemonManager.ConnectionInfo();
            // A Tag that is not an int hub id stops here, before the loading overlay is shown.
            if (!Int32.TryParse(switchBtn.Tag.ToString(), out hubId))
            {
                Common.I.ShowErrorMsg("Internal error. Please restart application");
                return;
            }
            // set loading state
            SetLoadingState(true);
            if (switchBtn.IsOn)
            {
                // Hub data from the session, used below for the name and the quick-hub checks.
                var currentHub = _session.GetVpnHub(hubId);
                // check if selected hub exists
                if (!await ApiManager.I.DoesVpnHubExistAsync(hubId))
                {
                    // disable hub in a list
                    ToggleInactiveListSwitchWithoutEvent(hubId, false);
                    // A hub gone from the server: its switch is reset, the list reloaded and the
                    // details page left, since it would show a hub that no longer exists.
                    Common.I.ShowErrorMsg("This hub doesn't exist. Maybe it was removed from SOLRITRA system");
                    await PopulateFirstHubsPageAsync();
                    if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                    {
                        ShowHubsListPage();
                    }
                    SetLoadingState(false);
                    return;
                }
                // does vpn hub session exist
                retryCount = 0;
                // Checks whether a session on this hub already exists. Ok and TimedOut both end
                // the retries, so a timeout is reported after a single try.
                while (retryCount < 3)
                {
                    if (retryCount > 0)
                    {
                        Serilog.Log.Debug($"MainWindow.ConnectSwitch_Toggled().DoesVpnHubSessionExistAsync() outcome: {callResult.outcome.ToString()}, retry #{retryCount}");
                    }
                    callResult.ResetState();
                    callResult = await ApiManager.I.DoesVpnHubSessionExistAsync(hubId);
                    if (callResult.outcome == Common.CustomResult.Outcome.Ok || callResult.outcome == Common.CustomResult.Outcome.TimedOut)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    retryCount++;
                }
                if (callResult.outcome != Common.CustomResult.Outcome.Ok)
                {
                    if (callResult.outcome == Common.CustomResult.Outcome.TimedOut)
                    {
                        Common.I.ShowErrorMsg("Timeout reached while trying to fetch VPN hub sessions list");
                    }
                    else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
                    {
                        Common.I.ShowErrorMsg("Unable to fetch VPN hub sessions list", callResult.exception);
                    }
                    else
                    {
                        Common.I.ShowErrorMsg("Unknown error occurred while trying to fetch VPN hub sessions list");
                    }
                    ToggleInactiveListSwitchWithoutEvent(hubId, false);
                    SetLoadingState(false);
                    return;
                }
                else
                {
                    if (callResult.resultObj == null)
                    {
                        Common.I.ShowErrorMsg("Unknown error occurred while trying to fetch VPN hub sessions list");
                        ToggleInactiveListSwitchWithoutEvent(hubId, false);
                        SetLoadingState(false);
                        return;
                    }
                    // A true result selects the active-session dialog below instead of the plain
                    // connect dialog.
                    sessionExists = (bool)callResult.resultObj;
                }
                // quick hub timer
                if (currentHub.quickHub == 1)
                {
                    // For quick hubs, the remaining active time in seconds. A 0 result or a failed
                    // lookup means the hub is not running yet and the user must pick a duration,
                    // so the dialog below is shown even when the user turned it off.
                    retryCount = 0;
                    while (retryCount < 3)
                    {
                        if (retryCount > 0)
                        {
                            Serilog.Log.Debug($"MainWindow.ConnectSwitch_Toggled().GetQuickHubDurationTimerAsync() outcome: {callResult.outcome.ToString()}, retry #{retryCount}");
                        }
                        callResult.ResetState();
                        callResult = await GetQuickHubDurationTimerAsync(hubId);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            break;
                        }
                        await Task.Delay(1000);
                        retryCount++;
                    }
                    if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                    {
                        quickHubTimerRemaining = (int)callResult.resultObj;
                        if (quickHubTimerRemaining == 0)
                        {
                            quickHubTimerRequired = true;
                        }
                    }
                    else
                    {
                        quickHubTimerRequired = true;
                    }
                }
                // user dialogs
                if (sessionExists)
                {
                    // The dialog appears unless turned off, and always when a quick-hub duration
                    // is needed. Its display checkbox updates the setting: when
                    // dialogIgnoreSessionConnect equals DisplayEnabled() the two disagree, e.g.
                    // ignore false with display unchecked, so ignore becomes true and is saved.
                    if (!Config.I.dialogIgnoreSessionConnect || quickHubTimerRequired)
                    {
                        dialog = new UserDialog(currentHub.name, UserDialog.mode.connectWithActiveSession, string.Empty, false, quickHubTimerRequired);
                        var dialogResult = dialog.ShowDialog();
                        if (Config.I.dialogIgnoreSessionConnect == dialog.DisplayEnabled())
                        {
                            Config.I.dialogIgnoreSessionConnect = !dialog.DisplayEnabled();
                            Config.I.SaveConfig();
                        }
                        // Cancel sets the switch back off without raising Toggled and leaves any
                        // current connection running.
                        if (dialogResult == false)
                        {
                            ToggleInactiveListSwitchWithoutEvent(hubId, false);
                            SetLoadingState(false);
                            return;
                        }
                        if (quickHubTimerRequired)
                        {
                            // The duration chosen in the dialog replaces the 0 and is passed to
                            // ConnectToVpnHubAsync.
                            quickHubTimerRemaining = dialog.GetQuickHubDuration();
                        }
                    }
                }
                else
                {
                    if (!Config.I.dialogIgnoreConnect || quickHubTimerRequired)
                    {
                        // Same logic as above without an existing session; the dialog is also told
                        // whether another hub is connected now.
                        dialog = new UserDialog(currentHub.name, UserDialog.mode.connect, string.Empty, _session.vpnConnectionStatus.isConnected, quickHubTimerRequired);
                        var dialogResult = dialog.ShowDialog();
                        if (Config.I.dialogIgnoreConnect == dialog.DisplayEnabled())
                        {
                            Config.I.dialogIgnoreConnect = !dialog.DisplayEnabled();
                            Config.I.SaveConfig();
                        }
                        if (dialogResult == false)
                        {
                            ToggleInactiveListSwitchWithoutEvent(hubId, false);
                            SetLoadingState(false);
                            return;
                        }
                        if (quickHubTimerRequired)
                        {
                            quickHubTimerRemaining = dialog.GetQuickHubDuration();
                        }
                    }
                }
                // disconnect from existing hub
                if (_session.vpnConnectionStatus.isConnected)
                {
                    // One connection at a time: the current one is stopped and its row removed
                    // before connecting. isConnected goes false first so the running monitor loop
                    // stops.
                    _session.vpnConnectionStatus.isConnected = false;
                    StopQuickTimer();
                    await DisconnectFromCurrentVpnHubAsync(true);
                    App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                    RemoveConnectedHub();
                    _session.ResetVpnConnectionStatus();
                }
                // try to connect
                if (!await ConnectToVpnHubAsync(hubId, quickHubTimerRemaining))
                {
                    // connect failed
                    ToggleInactiveListSwitchWithoutEvent(hubId, false);
                    // Connect failed and the switch is back off; the list and details page are
                    // reloaded only when the cached connection info reports the network as
                    // reachable.
                    if (OVPNDaemonManager.I.GetCachedConnectionInfo().IsNetworkReachable())
                    {
                        await PopulateFirstHubsPageAsync();
                        if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                        {
                            await ShowHubDetailsPageAsync(hubId);
                        }
                    }
                }
                else
                {
                    // session started
                    _session.MoveHubToConnectedLists(hubId);
                    // Success: the session records the hub as connected, the hub list is reloaded,
                    // and AddConnectedHub draws the connected row from the session's connected hub
                    // object.
                    _session.vpnConnectionStatus.isConnected = true;
                    await PopulateFirstHubsPageAsync();
                    AddConnectedHub();
                    if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                    {
                        await ShowHubDetailsPageAsync(hubId);
                    }
                    try
                    {
                        // Parallel.Invoke returns once MonitorVpnConnectionAsync reaches its first
                        // await, because an async void method returns to its caller there; the
                        // monitor then keeps polling until isConnected goes false.
                        Parallel.Invoke(() =>
                        {
                            MonitorVpnConnectionAsync();
                        });
                        // The quick countdown starts from the server's remaining time; a 0 result
                        // falls back to 3600 seconds, one hour. A failed lookup keeps the value
                        // used for connecting.
                        if (currentHub.quickHub == 1)
                        {
                            callResult = await GetQuickHubDurationTimerAsync(hubId);
                            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                            {
                                quickHubTimerRemaining = (int)callResult.resultObj;
                                if (quickHubTimerRemaining == 0)
                                {
                                    quickHubTimerRemaining = 3600;
                                }
                            }
                            StartQuickTimer(quickHubTimerRemaining);
                        }
                        App.Current.ShowWinNotification("Connected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                    }
                    catch (Exception ex)
                    {
                        // If starting the monitor or the countdown throws, the new connection is
                        // torn down in the same order as a user disconnect, the page reloaded, and
                        // the error shown last.
                        _session.vpnConnectionStatus.isConnected = false;
                        StopQuickTimer();
                        await DisconnectFromCurrentVpnHubAsync(true);
                        ToggleInactiveListSwitchWithoutEvent(hubId, false);
                        App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                        RemoveConnectedHub();
                        await PopulateFirstHubsPageAsync();
                        if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                        {
                            await ShowHubDetailsPageAsync(hubId);
                        }
                        Common.I.ShowErrorMsg("Internal error. Unable to start VPN connection monitoring", ex);
                    }
                }
                SetLoadingState(false);
            }
            else
            {
                // disconnect
                if (_session.vpnConnectionStatus.connectedHub.quickHub == 1)
                {
                    // Disconnect request. For a quick hub the dialog is shown only while its
                    // countdown, parsed from the hh:mm:ss text, is above zero; an expired quick
                    // hub, which the monitor switches off itself, disconnects without asking.
                    if (TimeSpan.Parse(_session.vpnConnectionStatus.internalGuiConnectedHubObj.textBlockQuickTimer.Text).TotalSeconds > 0)
                    {
                        if (!Config.I.dialogIgnoreDisconnect)
                        {
                            dialog = new UserDialog(_session.vpnConnectionStatus.connectedHub.name, UserDialog.mode.disconnect, string.Empty);
                            var dialogResult = dialog.ShowDialog();
                            if (Config.I.dialogIgnoreDisconnect == dialog.DisplayEnabled())
                            {
                                Config.I.dialogIgnoreDisconnect = !dialog.DisplayEnabled();
                                Config.I.SaveConfig();
                            }
                            if (dialogResult == false)
                            {
                                // Cancel sets the connected switch back on without raising
                                // Toggled, so the connection keeps running.
                                ToggleConnectedListSwitchWithoutEvent(true);
                                SetLoadingState(false);
                                return;
                            }
                        }
                    }
                }
                else
                {
                    if(!Config.I.dialogIgnoreDisconnect)
                    {
                        dialog = new UserDialog(_session.vpnConnectionStatus.connectedHub.name, UserDialog.mode.disconnect, string.Empty);
                        var dialogResult = dialog.ShowDialog();
                        if (Config.I.dialogIgnoreDisconnect == dialog.DisplayEnabled())
                        {
                            Config.I.dialogIgnoreDisconnect = !dialog.DisplayEnabled();
                            Config.I.SaveConfig();
                        }
                        if (dialogResult == false)
                        {
                            ToggleConnectedListSwitchWithoutEvent(true);
                            SetLoadingState(false);
                            return;
                        }
                    }
                }
                // OpenVPN is stopped only when a connection is recorded; the list and details page
                // are then reloaded.
                if (_session.vpnConnectionStatus.isConnected)
                {
                    _session.vpnConnectionStatus.isConnected = false;
                    StopQuickTimer();
                    await DisconnectFromCurrentVpnHubAsync(true);
                    App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                    RemoveConnectedHub();
                    await PopulateFirstHubsPageAsync();
                    if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                    {
                        await ShowHubDetailsPageAsync(hubId);
                    }
                }
            }
            SetLoadingState(false);
        }
        /**
         * OpenVPN interface monitoring async.
         */
        private async void MonitorVpnConnectionAsync()
        {
            // Polls the daemon while isConnected holds. A failing poll is tolerated 3 times at 1
            // second apart, a status other than Connected 10 times at 2 seconds apart, about 20
            // seconds; a daemon error skips both allowances. Past them the connection is torn down
            // and the user may reconnect; a successful reconnect starts a new monitor and this one
            // returns.
            Common.CustomResult callResult = new Common.CustomResult();
            UserDialog? disconnectionDialog = null;
            bool? disconnectionDialogResult = false;
            int badResultRetryCount = 0;
            int badResultRetryLimit = 3;
            int badStatusRetryCount = 0;
            int badStatusRetryLimit = 10;
            int quickHubTimerRemaining = 0;
            bool quickHubTimerRequired = false;
            OVPNDaemonManager.ConnectionInfo connectionInfo = new OVPNDaemonManager.ConnectionInfo();
            OVPNDaemonManager.ConnectionInfo cachedConnectionInfo = new OVPNDaemonManager.ConnectionInfo();
            while(_session.vpnConnectionStatus.isConnected)
            {
                try
                {
                    // Quick hub expiry is read from the connected row's countdown text; at zero
                    // the row's switch is turned off, which raises ConnectSwitch_Toggled for the
                    // disconnect, and this loop ends. Parse errors are ignored.
                    if (_session.vpnConnectionStatus.connectedHub!.quickHub == 1)
                    {
                        TimeSpan TTL = TimeSpan.Parse(_session.vpnConnectionStatus.internalGuiConnectedHubObj!.textBlockQuickTimer.Text);
                        if (TTL.TotalSeconds <= 0)
                        {
                            _session.vpnConnectionStatus.internalGuiConnectedHubObj.toggleSwitchConnect.IsOn = false;
                            break;
                        }
                    }
                }
                catch 
                { 

                }
                // Cleared before each poll, so a failed poll leaves no values from the previous
                // one.
                connectionInfo.ResetInfo();
                callResult = await OVPNDaemonManager.I.GetVpnConnectionInfoAsync();
                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                {
                    badResultRetryCount = 0;
                    connectionInfo = (OVPNDaemonManager.ConnectionInfo)callResult.resultObj;
                }
                else
                {
                    Serilog.Log.Debug("MainWindow.MonitorVpnConnectionAsync().GetVpnConnectionInfoAsync() outcome: " + callResult.outcome.ToString());
                    // connection info fetch failed
                    if (callResult.outcome == Common.CustomResult.Outcome.ErrorVpnConnectionInfo)
                    {
                        // A daemon error: the cached info with its error text is kept, and both
                        // counters are pushed over their limits so the checks below go straight to
                        // teardown.
                        cachedConnectionInfo = OVPNDaemonManager.I.GetCachedConnectionInfo();
                        // force exit loop
                        badResultRetryCount = badResultRetryLimit + 1;
                        badStatusRetryCount = badStatusRetryLimit + 1;
                    }
                    else
                    {
                        // Other failures clear any stale cached error and wait one second; below
                        // three consecutive failures the loop polls again, the third goes on to
                        // the status check.
                        cachedConnectionInfo.ClearError();
                        badResultRetryCount++;
                        await Task.Delay(1000);
                        if (badResultRetryCount < badResultRetryLimit)
                        {
                            // sleep and hope that connection will recover
                            continue;
                        }
                    }
                }
                Serilog.Log.Verbose("MainWindow.MonitorVpnConnectionAsync().ConnectionStatus: " + (connectionInfo != null ? connectionInfo.status.ToString() : "null"));
                // With no cached error the status decides: Connected resets the counter and polls
                // again in 2 seconds; any other status is retried until ten in a row.
                if (connectionInfo != null && string.IsNullOrEmpty(cachedConnectionInfo.error))
                {
                    // connectionInfo is valid
                    if (connectionInfo.status != OVPNDaemonManager.ConnectionStatus.Connected)
                    {
                        badStatusRetryCount++;
                        await Task.Delay(2000);
                        if (badStatusRetryCount < badStatusRetryLimit)
                        {
                            // sleep and hope that connection will reestablish
                            continue;
                        }
                    }
                    else
                    {
                        badStatusRetryCount = 0;
                        await Task.Delay(2000);
                        continue;
                    }
                }
                // Teardown with the overlay up, in the same order as a user disconnect: flag,
                // timer, OpenVPN, notification, connected row.
                badStatusRetryCount = 0;
                // set loading state
                SetLoadingState(true);
                // connection error (likely disconnected)
                _session.vpnConnectionStatus.isConnected = false;
                StopQuickTimer();
                await DisconnectFromCurrentVpnHubAsync(true);
                App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                RemoveConnectedHub();
                // print error message supplied by OpenVPN when network is reachable
                if (connectionInfo.IsNetworkReachable())
                {
                    // With the network reachable the list is reloaded, and OpenVPN's own reason is
                    // shown when it gave one and no daemon error is pending.
                    await PopulateFirstHubsPageAsync();
                    if (!connectionInfo.description.Equals(string.Empty) && string.IsNullOrEmpty(cachedConnectionInfo.error))
                    {
                        Common.I.ShowErrorMsg("Reason for disconnect from selected VPN hub returned by OpenVPN: " + connectionInfo.description);
                    }
                }
                else
                {
                    // network is unreachable
                    Common.I.ShowErrorMsg("Network is unreachable");
                    // Unreachable network: no reconnect is offered and monitoring ends.
                    SetLoadingState(false);
                    return;
                }
                // Reconnect loop, repeated while the user chooses to reconnect and attempts fail.
                // Each pass checks quick-hub expiry and that the hub still exists, asks the user,
                // then connects.
                do
                {
                    // quick hub is expired
                    if (_session.vpnConnectionStatus.connectedHub.quickHub == 1)
                    {
                        // An expired quick hub, 0 seconds left, ends the loop without a reconnect
                        // offer.
                        callResult = await GetQuickHubDurationTimerAsync(_session.vpnConnectionStatus.connectedHub.id);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            quickHubTimerRemaining = (int)callResult.resultObj;
                            if (quickHubTimerRemaining == 0)
                            {
                                quickHubTimerRequired = true;
                            }
                        }
                        if (quickHubTimerRequired)
                        {
                            break;
                        }
                    }
                    // check if hub still exists
                    if (!await ApiManager.I.DoesVpnHubExistAsync(_session.vpnConnectionStatus.connectedHub.id))
                    {
                        // The hub was removed on the server: the list is reloaded, the details
                        // page left and monitoring ends.
                        Common.I.ShowErrorMsg("This hub doesn't exist. Maybe it was removed from SOLRITRA system");
                        await PopulateFirstHubsPageAsync();
                        if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                        {
                            ShowHubsListPage();
                        }
                        SetLoadingState(false);
                        return;
                    }
                    // reconnect dialog
                    if (!string.IsNullOrEmpty(cachedConnectionInfo.error))
                    {
                        Common.I.ShowErrorMsg("OpenVPN daemon error: " + cachedConnectionInfo.error);
                    }
                    disconnectionDialog = new UserDialog(_session.vpnConnectionStatus.connectedHub.name, UserDialog.mode.reconnect, string.Empty);
                    // Declining reloads the list and the details page and ends monitoring.
                    disconnectionDialogResult = disconnectionDialog.ShowDialog();
                    if (disconnectionDialogResult == false)
                    {
                        await PopulateFirstHubsPageAsync();
                        if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                        {
                            await ShowHubDetailsPageAsync(_session.currentHubDetailsId);
                        }
                        // set loading state
                        SetLoadingState(false);
                        return;
                    }
                    // The daemon error has been shown; clearing it keeps the next pass from
                    // showing it again.
                    cachedConnectionInfo.ClearError();
                    // quick hub timer
                    if (_session.vpnConnectionStatus.connectedHub.quickHub == 1)
                    {
                        // The remaining quick-hub time is passed to the reconnect; 0 at this point
                        // ends the loop instead.
                        callResult = await GetQuickHubDurationTimerAsync(_session.vpnConnectionStatus.connectedHub.id);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            quickHubTimerRemaining = (int)callResult.resultObj;
                            if (quickHubTimerRemaining == 0)
                            {
                                break;
                            }
                        }
                    }
                    // try to reconnect
                    if (!await ConnectToVpnHubAsync(_session.vpnConnectionStatus.connectedHub.id, quickHubTimerRemaining, true))
                    {
                        // connect failed
                        _session.vpnConnectionStatus.isConnected = false;
                        // Failed reconnect: the state stays disconnected, the cached info decides
                        // whether to reload, and the do-while offers the reconnect dialog again.
                        cachedConnectionInfo = OVPNDaemonManager.I.GetCachedConnectionInfo();
                        if (cachedConnectionInfo.IsNetworkReachable())
                        {
                            await PopulateFirstHubsPageAsync();
                            if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                            {
                                await ShowHubDetailsPageAsync(_session.vpnConnectionStatus.connectedHub.id);
                            }
                        }
                    }
                    else
                    {
                        // session started
                        _session.MoveHubToConnectedLists(_session.vpnConnectionStatus.connectedHub.id);
                        // Same steps as a successful connect in ConnectSwitch_Toggled; the new
                        // monitor takes over and this one returns below.
                        _session.vpnConnectionStatus.isConnected = true;
                        await PopulateFirstHubsPageAsync();
                        AddConnectedHub();
                        if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                        {
                            await ShowHubDetailsPageAsync(_session.currentHubDetailsId);
                        }
                        try
                        {
                            Parallel.Invoke(() =>
                            {
                                MonitorVpnConnectionAsync();
                            });
                            if (_session.vpnConnectionStatus.connectedHub.quickHub == 1)
                            {
                                callResult = await GetQuickHubDurationTimerAsync(_session.vpnConnectionStatus.connectedHub.id);
                                if (callResult.outcome == Common.CustomResult.Outcome.Ok)
                                {
                                    quickHubTimerRemaining = (int)callResult.resultObj;
                                }
                                // Unlike the first connect, a 0 remaining time is passed on
                                // unchanged here, so the countdown loop does not run.
                                StartQuickTimer(quickHubTimerRemaining);
                            }
                            App.Current.ShowWinNotification("Connected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                        }
                        catch (Exception ex)
                        {
                            _session.vpnConnectionStatus.isConnected = false;
                            StopQuickTimer();
                            await DisconnectFromCurrentVpnHubAsync(true);
                            App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                            RemoveConnectedHub();
                            await PopulateFirstHubsPageAsync();
                            if (vcStackPanelHubDetailsPage.Visibility == Visibility.Visible)
                            {
                                await ShowHubDetailsPageAsync(_session.currentHubDetailsId);
                            }
                            Common.I.ShowErrorMsg("Internal error. Unable to start VPN connection monitoring", ex);
                        }
                        // set loading state
                        SetLoadingState(false);
                        return;
                    }
                } while (disconnectionDialogResult == true);
                // set loading state
                SetLoadingState(false);
                return;
            }
        }
        /**
         * Toggle inactive list switch without activating Toggled event.
         */
        private void ToggleInactiveListSwitchWithoutEvent(int hubId, bool toggled)
        {
            // Sets a list row's switch and the details switch to the given state with
            // ConnectSwitch_Toggled detached, so the visual change starts no connect or
            // disconnect. Only the first row with a matching Tag is changed; a hub not on the
            // current page changes nothing, not even the details switch.
            foreach (InternalGuiHubObj hub in _session.internalGuiHubList.ToList())
            {
                if ((int)hub.toggleSwitchConnect.Tag == hubId)
                {
                    hub.toggleSwitchConnect.Toggled -= ConnectSwitch_Toggled;
                    vcToggleSwitchDetailsConnect.Toggled -= ConnectSwitch_Toggled;
                    hub.toggleSwitchConnect.IsOn = toggled;
                    vcToggleSwitchDetailsConnect.IsOn = toggled;
                    hub.toggleSwitchConnect.Toggled += ConnectSwitch_Toggled;
                    vcToggleSwitchDetailsConnect.Toggled += ConnectSwitch_Toggled;
                    break;
                }
            }
        }
        /**
         * Toggle connected list switch without activating Toggled event.
         */
        private void ToggleConnectedListSwitchWithoutEvent(bool toggled)
        {
            // Same for the connected row's switch and the details switch; it needs a connected hub
            // object in the session.
            InternalGuiHubObj hub = _session.vpnConnectionStatus.internalGuiConnectedHubObj!;
            hub.toggleSwitchConnect.Toggled -= ConnectSwitch_Toggled;
            vcToggleSwitchDetailsConnect.Toggled -= ConnectSwitch_Toggled;
            hub.toggleSwitchConnect.IsOn = toggled;
            vcToggleSwitchDetailsConnect.IsOn = toggled;
            hub.toggleSwitchConnect.Toggled += ConnectSwitch_Toggled;
            vcToggleSwitchDetailsConnect.Toggled += ConnectSwitch_Toggled;
        }
        /**
         * Minimize to tray on window state changed event.
         */
        private void vcMainWindow_StateChanged(object sender, EventArgs e)
        {
            // Minimizing sends the window to the tray only when the close button is not set to
            // minimize.
            if (this.WindowState == WindowState.Minimized)
            {
                if(!Config.I.closeButtonMinimizes)
                {
                    App.Current.MinimizeToTray();
                }
            }
        }
        /**
         * Draw connected hub .
         */
        private void AddConnectedHub()
        {
            // Draws the connected hub as the single row of the connected grid, reusing the
            // session's GUI object. Child collections are emptied first because a WPF element can
            // have only one parent, so the same elements can be added again each time. Exceptions
            // are swallowed, leaving the row as far as it got.
            InternalGuiHubObj internalGuiHubObj = _session.vpnConnectionStatus.internalGuiConnectedHubObj!;
            try
            {
                if (internalGuiHubObj != null)
                {
                    vcGridConnectedHubsList.RowDefinitions.Clear();
                    vcGridConnectedHubsList.Children.Clear();
                    internalGuiHubObj.stackPanelHub.Children.Clear();
                    internalGuiHubObj.stackPanelHubNameAndQC.Children.Clear();
                    internalGuiHubObj.wrapPanelHub.Children.Clear();
                    internalGuiHubObj.stackPanelQuickTimer.Children.Clear();
                    vcGridConnectedHubsList.RowDefinitions.Add(internalGuiHubObj.rowDefinition);
                    // Span 5 and the single-row style, because this grid has one more column than
                    // the hub list: the quick timer sits in column 2.
                    internalGuiHubObj.borderHover.SetValue(Grid.ColumnSpanProperty, 5);
                    internalGuiHubObj.borderHover.SetValue(Grid.RowProperty, 0);
                    internalGuiHubObj.borderHover.Style = (Style)FindResource("Border.Hover.Single");
                    vcGridConnectedHubsList.Children.Add(internalGuiHubObj.borderHover);
                    internalGuiHubObj.ellipseStatus.SetValue(Grid.RowProperty, 0);
                    // Always green here, since the hub is connected.
                    internalGuiHubObj.ellipseStatus.Fill = Brushes.Green;
                    vcGridConnectedHubsList.Children.Add(internalGuiHubObj.ellipseStatus);
                    internalGuiHubObj.wrapPanelHub.Children.Add(internalGuiHubObj.stackPanelHub);
                    internalGuiHubObj.labelHubName.Content = internalGuiHubObj.textBlockHubName;
                    internalGuiHubObj.stackPanelHubNameAndQC.Children.Add(internalGuiHubObj.labelHubName);
                    if (internalGuiHubObj.borderQuickBadge.Child != null)
                    {
                        internalGuiHubObj.stackPanelHubNameAndQC.Children.Add(internalGuiHubObj.borderQuickBadge);
                    }
                    internalGuiHubObj.stackPanelHub.Children.Add(internalGuiHubObj.stackPanelHubNameAndQC);
                    if (!string.IsNullOrEmpty(internalGuiHubObj.textBlockHubDescription.Text))
                    {
                        internalGuiHubObj.labelHubDescription.Content = internalGuiHubObj.textBlockHubDescription;
                        internalGuiHubObj.stackPanelHub.Children.Add(internalGuiHubObj.labelHubDescription);
                    }
                    internalGuiHubObj.wrapPanelHub.SetValue(Grid.ColumnProperty, 1);
                    internalGuiHubObj.wrapPanelHub.SetValue(Grid.RowProperty, 0);
                    vcGridConnectedHubsList.Children.Add(internalGuiHubObj.wrapPanelHub);
                    internalGuiHubObj.labelQuickTimer.Content = internalGuiHubObj.textBlockQuickTimer;
                    internalGuiHubObj.stackPanelQuickTimer.SetValue(Grid.ColumnProperty, 2);
                    internalGuiHubObj.stackPanelQuickTimer.SetValue(Grid.RowProperty, 0);
                    // The timer panel is made visible for every connected hub.
                    internalGuiHubObj.stackPanelQuickTimer.Visibility = Visibility.Visible;
                    internalGuiHubObj.stackPanelQuickTimer.Children.Add(internalGuiHubObj.labelQuickTimer);
                    vcGridConnectedHubsList.Children.Add(internalGuiHubObj.stackPanelQuickTimer);
                    // Switch on without raising Toggled, so drawing the row does not start a
                    // disconnect.
                    ToggleConnectedListSwitchWithoutEvent(true);
                    internalGuiHubObj.toggleSwitchConnect.SetValue(Grid.ColumnProperty, 3);
                    internalGuiHubObj.toggleSwitchConnect.SetValue(Grid.RowProperty, 0);
                    vcGridConnectedHubsList.Children.Add(internalGuiHubObj.toggleSwitchConnect);
                    internalGuiHubObj.imageDetails.SetValue(Grid.ColumnProperty, 4);
                    internalGuiHubObj.imageDetails.SetValue(Grid.RowProperty, 0);
                    vcGridConnectedHubsList.Children.Add(internalGuiHubObj.imageDetails);
                    vcStackPanelConnectedHubsList.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {

            }
        }
        /**
         * Undraw connected hub .
         */
        private void RemoveConnectedHub()
        {
            // Empties and hides the connected list; the session's connected hub object is left as
            // it is.
            vcGridConnectedHubsList.RowDefinitions.Clear();
            vcGridConnectedHubsList.Children.Clear();
            vcStackPanelConnectedHubsList.Visibility = Visibility.Collapsed;
        }
        /**
         * Get quick hub duration.
         */
        private async Task<Common.CustomResult> GetQuickHubDurationTimerAsync(int hubId)
        {
            // On Ok the result object is replaced by the remaining seconds as int: endTime minus
            // the current time when both start and end are set, else 0; a negative remainder also
            // gives 0. Example: endTime 1000500 and server time 1000000 give 500. Other outcomes
            // are passed through unchanged.
            int timerValue = 0;
            Common.CustomResult callResult = new Common.CustomResult();
            callResult = await ApiManager.I.GetVpnHubDetailsAsync(hubId);
            if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
            {
                VpnHub vpnHub = (VpnHub)callResult.resultObj;
                callResult.resultObj = 0;
                if (vpnHub.startTime != 0 && vpnHub.endTime != 0)
                {
                    long curTime = await GetCurrentTimeAsync();
                    timerValue = (int)(vpnHub.endTime - curTime);
                    if (timerValue > 0)
                    {
                        callResult.resultObj = timerValue;
                    }
                }
            }
            return callResult;
        }
        /**
         * Get current time.
         */
        private async Task<long> GetCurrentTimeAsync()
        {
            // Server Unix time in seconds; when the call fails or returns 0 the local clock is
            // used instead, so the result is never 0.
            long serverTime = 0;
            Common.CustomResult callResult = new Common.CustomResult();
            callResult = await ApiManager.I.GetServerTimeAsync();
            if (callResult.outcome == Common.CustomResult.Outcome.Ok)
            {
                serverTime = ((ServerInfo)callResult.resultObj).serverTime;
            }
            else if (callResult.outcome == Common.CustomResult.Outcome.Exception)
            {
                Serilog.Log.Debug(callResult.exception, "GetCurrentTimeAsync(), exception");
            }
            if(serverTime == 0)
            {
                serverTime = ((DateTimeOffset)DateTime.Now).ToUnixTimeSeconds();
            }
            return serverTime;
        }
        /**
         * Set quick hub timer value.
         */
        private void SetQuickTimerValue(string msg)
        {
            try
            {
                // Written to both the details page and the connected row; failures, such as no
                // connected row, are ignored.
                vcTextBlockDetailsQuickHubTimer.Text = msg;
                _session.vpnConnectionStatus.internalGuiConnectedHubObj!.textBlockQuickTimer.Text = msg;
            }
            catch
            {

            }
        }
        /**
         * Start quick hub timer.
         */
        private void StartQuickTimer(int timerValue)
        {
            // A new token source for each start, kept in the static field that StopQuickTimer
            // cancels. Parallel.Invoke returns once UpdateQuickTimerAsync reaches its first await.
            _quickTimerCancelTokenSource = new System.Threading.CancellationTokenSource();
            try
            {
                Parallel.Invoke(() =>
                {
                    UpdateQuickTimerAsync(timerValue);
                });
            }
            catch
            {

            }
        }
        /**
         * Update quick hub timer async.
         */
        private async void UpdateQuickTimerAsync(int timerValue)
        {
            // Counts down once a second and writes hh:mm:ss. Starting from 3 it shows 00:00:02,
            // 00:00:01, 00:00:00, then ends; a start value of 0 or less writes nothing. On
            // cancellation it writes 00:00:00 and ends.
            int timerLeft = timerValue;
            while (timerLeft > 0)
            {
                if (_quickTimerCancelTokenSource!.IsCancellationRequested)
                {
                    SetQuickTimerValue("00:00:00");
                    return;
                }
                timerLeft--;
                SetQuickTimerValue(TimeSpan.FromSeconds(timerLeft).ToString(@"hh\:mm\:ss"));
                try
                {
                    // The delay throws when the token is cancelled; the exception is caught so the
                    // next pass, if any, sees the cancellation and writes zero.
                    await Task.Delay(1000, _quickTimerCancelTokenSource.Token);
                }
                catch
                {

                }
            }
        }
        /**
         * Stop quick hub timer.
         */
        private void StopQuickTimer()
        {
            try
            {
                // Cancelling makes the countdown write 00:00:00 and end; before any start the
                // field is null and nothing happens.
                if(_quickTimerCancelTokenSource != null)
                {
                    _quickTimerCancelTokenSource!.Cancel();
                }
            }
            catch
            {

            }
        }
        /**
         * Set quick hub dummy timer value.
         */
        private void SetQuickDummyTimerValue(string msg)
        {
            try
            {
                vcTextBlockDetailsQuickDummyHubTimer.Text = msg;
                // Reaching 00:00:00 stops the dummy timer, which also hides its panel.
                if(msg.Equals("00:00:00"))
                {
                    StopQuickDummyTimer();
                }
            }
            catch
            {

            }
        }
        /**
         * Start quick hub dummy timer.
         */
        private void StartQuickDummyTimer(int timerValue)
        {
            // Shows the dummy countdown panel and starts the loop; Parallel.Invoke returns once
            // UpdateQuickDummyTimerAsync reaches its first await.
            _quickDummyTimerCancelTokenSource = new System.Threading.CancellationTokenSource();
            try
            {
                vcStackPanelDetailsQuickDummyHubTimer.Visibility = Visibility.Visible;
                Parallel.Invoke(() =>
                {
                    UpdateQuickDummyTimerAsync(timerValue);
                });
            }
            catch
            {

            }
        }
        /**
         * Update quick hub dummy timer async.
         */
        private async void UpdateQuickDummyTimerAsync(int timerValue)
        {
            // Same countdown as UpdateQuickTimerAsync, written to the details page's dummy timer;
            // the 00:00:00 it writes last also hides the panel.
            int timerLeft = timerValue;
            while (timerLeft > 0)
            {
                if (_quickDummyTimerCancelTokenSource!.IsCancellationRequested)
                {
                    SetQuickDummyTimerValue("00:00:00");
                    return;
                }
                timerLeft--;
                SetQuickDummyTimerValue(TimeSpan.FromSeconds(timerLeft).ToString(@"hh\:mm\:ss"));
                try
                {
                    await Task.Delay(1000, _quickDummyTimerCancelTokenSource.Token);
                }
                catch
                {

                }
            }
        }
        /**
         * Stop quick hub dummy timer.
         */
        private void StopQuickDummyTimer()
        {
            try
            {
                // Hides the dummy panel and cancels its loop; before any start the field is null
                // and only the panel is hidden.
                vcStackPanelDetailsQuickDummyHubTimer.Visibility = Visibility.Collapsed;
                if(_quickDummyTimerCancelTokenSource != null)
                {
                    _quickDummyTimerCancelTokenSource!.Cancel();
                }
            }
            catch
            {

            }
        }
        /**
         * Search KeyDown event.
         */
        private async void vcTextBoxHubListSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter searches at once and stops the pending debounce, so the same search is not run
            // again a second later.
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                _searchTimer!.Stop();
                await HubSearchAndDisplayAsync(vcTextBoxHubListSearch.Text);
                vcTextBoxHubListSearch.Focus();
            }
        }
        private async Task HubSearchAndDisplayAsync(string searchStr)
        {
            // Reloads the first page filtered by searchStr under the loading overlay.
            SetLoadingState(true);
            await PopulateFirstHubsPageAsync(searchStr);
            SetLoadingState(false);
        }
        /**
         * Populate hub details page.
         */
        private async Task PopulateHubDetailsPageAsync(int hubId)
        {
            Common.CustomResult callResult = new Common.CustomResult();
            HubRequestInfo? hubRequestInfo = null;
            RoutesRequestInfo? activeRoutesRequestInfo = null;
            QCRoutesRequestInfo? qcRoutesRequestInfo = null;
            OVPNDaemonManager.ConnectionInfo cachedConnInfo = new OVPNDaemonManager.ConnectionInfo();
            int quickTimerTime = 0;
            // The id is stored first; refresh, route search and the reconnect code use it to find
            // this hub again.
            _session.currentHubDetailsId = hubId;
            try
            {
                // Details switch set without raising Toggled: on only when this hub is the
                // connected one; the quick-timer panel shows only for a connected quick hub.
                vcToggleSwitchDetailsConnect.Toggled -= ConnectSwitch_Toggled;
                vcToggleSwitchDetailsConnect.Tag = hubId;
                if (_session.vpnConnectionStatus.connectedHub != null && _session.vpnConnectionStatus.isConnected && _session.vpnConnectionStatus.connectedHub.id == hubId)
                {
                    vcToggleSwitchDetailsConnect.IsOn = true;
                    if (_session.vpnConnectionStatus.connectedHub.quickHub == 1)
                    {
                        vcStackPanelDetailsQuickHubTimer.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        vcStackPanelDetailsQuickHubTimer.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    vcToggleSwitchDetailsConnect.IsOn = false;
                    vcStackPanelDetailsQuickHubTimer.Visibility = Visibility.Collapsed;
                }
                vcToggleSwitchDetailsConnect.Toggled += ConnectSwitch_Toggled;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "MainWindow.PopulateHubDetailsPageAsync() exception");
            }
            // Hub info
            try
            {
                // Each section sits in its own try, so a failure in one leaves the other sections'
                // values, or the N/A from ResetHubDetailsPage, in place.
                callResult = await ApiManager.I.GetVpnHubInfoAsync(hubId);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                {
                    hubRequestInfo = (HubRequestInfo)callResult.resultObj;
                    vcTextBlockDetailsHubName.Text = hubRequestInfo.hubInfo.visualName;
                    vcTextBlockDetailsHubName.ToolTip = hubRequestInfo.hubInfo.visualName;
                    // state is compared with "online" after ToLower, so "Online" also counts;
                    // anything else shows Offline.
                    if (hubRequestInfo.hubInfo.state.ToLower().Equals("online"))
                    {
                        vcEllipseDetailsConnectedStatus.Fill = Brushes.Green;
                        vcTextBlockDetailsConnectedLabel.Text = "Online";
                    }
                    else
                    {
                        vcEllipseDetailsConnectedStatus.Fill = Brushes.Red;
                        vcTextBlockDetailsConnectedLabel.Text = "Offline";
                    }
                    vcTextBlockDetailsServerLocation.Text = hubRequestInfo.hubInfo.serverZone;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "MainWindow.PopulateHubDetailsPageAsync() exception");
            }
            // Hub details
            try
            {
                callResult = await ApiManager.I.GetVpnHubDetailsAsync(hubId);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                {
                    VpnHub hub = (VpnHub)callResult.resultObj;
                    // A quick hub whose details switch is off shows a separate dummy countdown of
                    // its remaining active time, when that is above 0.
                    if(hub.quickHub == 1 && !vcToggleSwitchDetailsConnect.IsOn)
                    {
                        callResult = await GetQuickHubDurationTimerAsync(hubId);
                        if(callResult.outcome == Common.CustomResult.Outcome.Ok)
                        {
                            quickTimerTime = (int)callResult.resultObj;
                        }
                        if(quickTimerTime > 0)
                        {
                            StartQuickDummyTimer(quickTimerTime);
                        }
                    }
                    vcTextBlockDetailsCreatedAt.Text = hub.createdAt.ToLocalTime().ToString();
                    // Online-since uses startedAt from the info call, read as Unix seconds; 0 or a
                    // failed info call shows "-".
                    if (hubRequestInfo != null && hubRequestInfo.hubInfo.startedAt > 0)
                    {
                        vcTextBlockDetailsOnlineSince.Text = DateTimeOffset.FromUnixTimeSeconds(hubRequestInfo.hubInfo.startedAt).DateTime.ToLocalTime().ToString();
                    }
                    else
                    {
                        vcTextBlockDetailsOnlineSince.Text = "-";
                    }
                    // active connection data
                    if (_session.vpnConnectionStatus.isConnected && _session.vpnConnectionStatus.connectedHub!.id == hubId)
                    {
                        // Connection values come from the daemon manager's cache; empty values
                        // leave the N/A set earlier.
                        cachedConnInfo = OVPNDaemonManager.I.GetCachedConnectionInfo();
                        if (!string.IsNullOrEmpty(cachedConnInfo.localIpAddress))
                        {
                            vcTextBlockDetailsPrivateIp.Text = cachedConnInfo.localIpAddress;
                        }
                        if (!string.IsNullOrEmpty(cachedConnInfo.remoteIpAddress))
                        {
                            vcTextBlockDetailsPublicIp.Text = cachedConnInfo.remoteIpAddress;
                        }
                        if (!string.IsNullOrEmpty(cachedConnInfo.remotePort))
                        {
                            vcTextBlockDetailsPort.Text = cachedConnInfo.remotePort;
                        }
                        if (!string.IsNullOrEmpty(_session.vpnConnectionStatus.protocol))
                        {
                            vcTextBlockDetailsProtocol.Text = _session.vpnConnectionStatus.protocol;
                        }
                        // Detach then attach keeps the handler subscribed once however often the
                        // page is shown; for other hubs it is detached and the stats hidden.
                        OVPNDaemonManager.I.TransferInfoUpdated -= OnTransferInfoUpdated;
                        OVPNDaemonManager.I.TransferInfoUpdated += OnTransferInfoUpdated;
                        ShowHubDetailsConnStats(true);
                    }
                    else
                    {
                        OVPNDaemonManager.I.TransferInfoUpdated -= OnTransferInfoUpdated;
                        ShowHubDetailsConnStats(false);
                    }
                    if (!string.IsNullOrEmpty(hub.description))
                    {
                        vcTextBlockDetailsHubDesc.Text = hub.description;
                    }
                    else
                    {
                        vcTextBlockDetailsHubDesc.Text = "-";
                    }
                    // routes for qc
                    if (hub.quickHub == 1)
                    {
                        // Quick hubs list route names from their own endpoint; regular hubs list
                        // active routes with a VIA column. A failed call leaves the no-routes
                        // panel set by ResetHubDetailsPage.
                        vcBorderDetailsQuickBadge.Visibility = Visibility.Visible;
                        callResult = await ApiManager.I.GetQCVpnHubRoutesAsync(hubId);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                        {
                            qcRoutesRequestInfo = (QCRoutesRequestInfo)callResult.resultObj;
                            if (qcRoutesRequestInfo.hubRoutes.Count > 0)
                            {
                                PopulateQCHubRouteTable(qcRoutesRequestInfo);
                                ShowHubRoutesPanel();
                            }
                            else
                            {
                                ShowNoHubRoutesPanel();
                            }
                        }
                    }
                    // active routes for regular hubs
                    else
                    {
                        vcBorderDetailsQuickBadge.Visibility = Visibility.Collapsed;
                        callResult = await ApiManager.I.GetVpnHubActiveRoutesAsync(hubId);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                        {
                            activeRoutesRequestInfo = (RoutesRequestInfo)callResult.resultObj;
                            if (activeRoutesRequestInfo.hubRoutes.Count > 0)
                            {
                                PopulateHubRouteTable(activeRoutesRequestInfo);
                                ShowHubRoutesPanel();
                            }
                            else
                            {
                                ShowNoHubRoutesPanel();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "MainWindow.PopulateHubDetailsPageAsync() exception");
            }
        }
        /**
         * Update transfer info graph.
         */
        private void OnTransferInfoUpdated(object? sender, EventArgs e)
        {
            // Raised by the daemon manager; shows the newest down and up values, LastOrDefault
            // giving the default value for an empty series, and redraws the plot.
            Common.TransferInfo transferInfo = null;
            transferInfo = OVPNDaemonManager.I.GetCachedTransferInfo();
            vcLabelDetailsBytesIn.Content = transferInfo.GetDownData().LastOrDefault();
            vcLabelDetailsBytesOut.Content = transferInfo.GetUpData().LastOrDefault();
            UpdateDetailsTransferInfoPlot(transferInfo);
        }
        /**
         * Update transfer info graph.
         */
        private void UpdateDetailsTransferInfoPlot(Common.TransferInfo transferInfo)
        {
            // Clears and redraws both series. The y axis runs from 0 to 1.2 × the highest value of
            // either series, e.g. peaks of 500 down and 800 up give 960; with no down data the y
            // limits stay as reset.
            var downData = transferInfo.GetDownData();
            var upData = transferInfo.GetUpData();
            double maxValue = 0;
            ResetDetailsTransferInfoPlot();
            if (downData.Count > 0)
            {
                maxValue = downData.Max();
                if (upData.Max() > maxValue)
                {
                    maxValue = upData.Max();
                }
                vcWpfPlotDetailsDataStats.Plot.SetAxisLimits(yMin: 0, yMax: maxValue * 1.2);
            }

            // Down and up are each added as a signal series and drawn 2 units wide.
            var down = vcWpfPlotDetailsDataStats.Plot.AddSignal(downData.ToArray(), color : System.Drawing.ColorTranslator.FromHtml("#0038a6"));
            var up = vcWpfPlotDetailsDataStats.Plot.AddSignal(upData.ToArray(), color : System.Drawing.ColorTranslator.FromHtml("#24afeb"));
            down.LineWidth = 2;
            up.LineWidth = 2;
            vcWpfPlotDetailsDataStats.Refresh(false);
            vcWpfPlotDetailsDataStats.Render(false);
        }
        /**
         * Reset transfer info graph.
         */
        private void ResetDetailsTransferInfoPlot()
        {
            // Clears all series and restores a fixed x range of 0 to 60, with the extra axis
            // lines, x ticks and x grid turned off.
            vcWpfPlotDetailsDataStats.Plot.Clear();
            vcWpfPlotDetailsDataStats.Plot.SetAxisLimits(xMin: 0, xMax: 60);
            vcWpfPlotDetailsDataStats.Plot.XAxis.Line(false);
            vcWpfPlotDetailsDataStats.Plot.YAxis2.Line(false);
            vcWpfPlotDetailsDataStats.Plot.XAxis2.Line(false);
            // disable X axis tick marks
            vcWpfPlotDetailsDataStats.Plot.XAxis.Ticks(false);
            // disable X axis grid
            vcWpfPlotDetailsDataStats.Plot.XAxis.Grid(false);
            // axis label
            vcWpfPlotDetailsDataStats.Plot.YAxis.Label("Bytes");
            // major grid lines (custom style)
            vcWpfPlotDetailsDataStats.Plot.Grid(color: System.Drawing.ColorTranslator.FromHtml("#e4e4e4"));
            vcWpfPlotDetailsDataStats.Plot.Grid(lineStyle: ScottPlot.LineStyle.Solid);
        }
        /**
         * Reset hub details page.
         */
        private void ResetHubDetailsPage()
        {
            // Every field shows N/A, the dummy timer stops, stats and plot are reset and the
            // no-routes panel shown, until PopulateHubDetailsPageAsync fills them.
            vcTextBlockDetailsHubName.Text = "N/A";
            vcBorderDetailsQuickBadge.Visibility = Visibility.Collapsed;
            vcEllipseDetailsConnectedStatus.Fill = Brushes.Red;
            vcTextBlockDetailsConnectedLabel.Text = "N/A";
            vcTextBlockDetailsServerLocation.Text = "N/A";
            vcTextBlockDetailsCreatedAt.Text = "N/A";
            vcTextBlockDetailsOnlineSince.Text = "N/A";
            vcTextBlockDetailsHubDesc.Text = "N/A";
            vcTextBlockDetailsPrivateIp.Text = "N/A";
            vcTextBlockDetailsPublicIp.Text = "N/A";
            vcTextBlockDetailsPort.Text = "N/A";
            vcTextBlockDetailsProtocol.Text = "N/A";
            StopQuickDummyTimer();
            ShowHubDetailsConnStats(false);
            ResetDetailsTransferInfoPlot();
            ShowNoHubRoutesPanel();
        }
        /**
         * Show no hub routes panel.
         */
        private void ShowNoHubRoutesPanel()
        {
            vcGridDetailsRoutesList.Visibility = Visibility.Collapsed;
            vcStackPanelDetailsNoRoutes.Visibility = Visibility.Visible;
            vcStackPanelDetailsNoRoutesSearchResults.Visibility = Visibility.Collapsed;
            // TextChanged is detached while the routes search text is cleared, so clearing does
            // not start a route search.
            vcTextBoxHubRoutesSearch.TextChanged -= vcTextBoxHubRoutesSearch_TextChanged;
            vcTextBoxHubRoutesSearch.Text = string.Empty;
            vcTextBoxHubRoutesSearch.TextChanged += vcTextBoxHubRoutesSearch_TextChanged;
            vcTextBoxHubRoutesSearch.IsEnabled = false;
            vcBorderRoutesSearchBox.ClearValue(Border.BackgroundProperty);
        }
        /**
         * Show Hub routes panel.
         */
        private void ShowHubRoutesPanel()
        {
            // Enables the routes search box and its border with a transparent background.
            vcGridDetailsRoutesList.Visibility = Visibility.Visible;
            vcStackPanelDetailsNoRoutes.Visibility = Visibility.Collapsed;
            vcStackPanelDetailsNoRoutesSearchResults.Visibility = Visibility.Collapsed;
            vcTextBoxHubRoutesSearch.IsEnabled = true;
            vcBorderRoutesSearchBox.IsEnabled = true;
            vcBorderRoutesSearchBox.Background = Brushes.Transparent;
        }
        /**
         * Show Hub routes no search results panel.
         */
        private void ShowHubRoutesNoSearchResultsPanel()
        {
            vcGridDetailsRoutesList.Visibility = Visibility.Collapsed;
            vcStackPanelDetailsNoRoutes.Visibility = Visibility.Collapsed;
            vcStackPanelDetailsNoRoutesSearchResults.Visibility = Visibility.Visible;
        }
        /**
         * Clear routes search results click event.
         */
        private void ClearRoutesSearchResults_Click(object sender, RoutedEventArgs e)
        {
            vcTextBoxHubRoutesSearch.Text = string.Empty;
        }
        /**
         * Send hyperlink request thru Process class.
         */
        private void Hyperlink_RequestNavigateToRoute(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute opens the URL with the system's default handler; failures are
                // ignored.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch
            {
                
            }
        }
        /**
         * Populate hub details routes table.
         */
        private void PopulateHubRouteTable(RoutesRequestInfo routesRequestInfo)
        {
            // Row 0 holds the IP, NETMASK and VIA headers; route i goes to row i + 1. Old rows are
            // cleared first.
            vcGridDetailsRoutesList.RowDefinitions.Clear();
            vcGridDetailsRoutesList.Children.Clear();
            vcGridDetailsRoutesList.RowDefinitions.Add(new RowDefinition());
            // headers
            Label labelIpHeader = new Label();
            labelIpHeader.Content = "IP";
            labelIpHeader.SetValue(Grid.ColumnProperty, 0);
            labelIpHeader.SetValue(Grid.RowProperty, 0);
            labelIpHeader.FontSize = 14;
            labelIpHeader.FontWeight = FontWeights.Medium;
            labelIpHeader.Margin = new Thickness(5, 0, 0, 0);
            labelIpHeader.Style = (Style)FindResource("Label.DefaultText");
            vcGridDetailsRoutesList.Children.Add(labelIpHeader);
            Label labelNetmaskHeader = new Label();
            labelNetmaskHeader.Content = "NETMASK";
            labelNetmaskHeader.SetValue(Grid.ColumnProperty, 1);
            labelNetmaskHeader.SetValue(Grid.RowProperty, 0);
            labelNetmaskHeader.FontSize = 14;
            labelNetmaskHeader.FontWeight = FontWeights.Medium;
            labelNetmaskHeader.Style = (Style)FindResource("Label.DefaultText");
            vcGridDetailsRoutesList.Children.Add(labelNetmaskHeader);
            Label labelViaHeader = new Label();
            labelViaHeader.Content = "VIA";
            labelViaHeader.SetValue(Grid.ColumnProperty, 2);
            labelViaHeader.SetValue(Grid.RowProperty, 0);
            labelViaHeader.FontSize = 14;
            labelViaHeader.FontWeight = FontWeights.Medium;
            labelViaHeader.Style = (Style)FindResource("Label.DefaultText");
            vcGridDetailsRoutesList.Children.Add(labelViaHeader);
            // fields
            for (int i = 0; i < routesRequestInfo.hubRoutes.Count; i++)
            {
                vcGridDetailsRoutesList.RowDefinitions.Add(new RowDefinition());
                Label labelIp = new Label();
                labelIp.SetValue(Grid.ColumnProperty, 0);
                labelIp.SetValue(Grid.RowProperty, i + 1);
                labelIp.Style = (Style)FindResource("Label.HubRoutesHyperlink");
                if (i == 0)
                {
                    labelIp.Margin = new Thickness(5, 0, 0, 0);
                }
                var tempRun = new Run(routesRequestInfo.hubRoutes[i].ipAddress);
                tempRun.ToolTip = "Open in web browser";
                var tempHyperlink = new Hyperlink(tempRun);
                tempHyperlink.NavigateUri = new Uri("http://" + WebUtility.UrlEncode(routesRequestInfo.hubRoutes[i].ipAddress));
                tempHyperlink.RequestNavigate += Hyperlink_RequestNavigateToRoute;
                labelIp.Content = tempHyperlink;
                vcGridDetailsRoutesList.Children.Add(labelIp);
                Label labelNetmask = new Label();
                labelNetmask.SetValue(Grid.ColumnProperty, 1);
                labelNetmask.SetValue(Grid.RowProperty, i + 1);
                labelNetmask.Style = (Style)FindResource("Label.HubRoutes");
                labelNetmask.Content = routesRequestInfo.hubRoutes[i].netmask;
                vcGridDetailsRoutesList.Children.Add(labelNetmask);
                Label labelVia = new Label();
                labelVia.SetValue(Grid.ColumnProperty, 2);
                labelVia.SetValue(Grid.RowProperty, i + 1);
                labelVia.Style = (Style)FindResource("Label.HubRoutes");
                var textBlockVia = new TextBlock();
                textBlockVia.Text = routesRequestInfo.hubRoutes[i].via;
                textBlockVia.ToolTip = routesRequestInfo.hubRoutes[i].via;
                textBlockVia.TextTrimming = TextTrimming.CharacterEllipsis;
                labelVia.Content = textBlockVia;
                vcGridDetailsRoutesList.Children.Add(labelVia);
                // A separator is drawn under every route but the last.
                if (i + 1 != routesRequestInfo.hubRoutes.Count)
                {
                    // separator
                    Border separator = new Border();
                    separator.SetValue(Grid.RowProperty, i + 1);
                    separator.BorderThickness = new Thickness(0,0,0,1);
                    separator.Margin = new Thickness(10, 0, 10, 0);
                    separator.Style = (Style)FindResource("Border.Separator");
                    vcGridDetailsRoutesList.Children.Add(separator);
                }
            }
        }
        /**
         * Populate quick hub details routes table.
         */
        private void PopulateQCHubRouteTable(QCRoutesRequestInfo qcRoutesRequestInfo)
        {
            // Same layout as PopulateHubRouteTable, with a NAME column instead of VIA.
            vcGridDetailsRoutesList.RowDefinitions.Clear();
            vcGridDetailsRoutesList.Children.Clear();
            vcGridDetailsRoutesList.RowDefinitions.Add(new RowDefinition());
            // headers
            Label labelIpHeader = new Label();
            labelIpHeader.Content = "IP";
            labelIpHeader.SetValue(Grid.ColumnProperty, 0);
            labelIpHeader.SetValue(Grid.RowProperty, 0);
            labelIpHeader.FontSize = 14;
            labelIpHeader.FontWeight = FontWeights.Medium;
            labelIpHeader.Margin = new Thickness(5, 0, 0, 0);
            labelIpHeader.Style = (Style)FindResource("Label.DefaultText");
            vcGridDetailsRoutesList.Children.Add(labelIpHeader);
            Label labelNetmaskHeader = new Label();
            labelNetmaskHeader.Content = "NETMASK";
            labelNetmaskHeader.SetValue(Grid.ColumnProperty, 1);
            labelNetmaskHeader.SetValue(Grid.RowProperty, 0);
            labelNetmaskHeader.FontSize = 14;
            labelNetmaskHeader.FontWeight = FontWeights.Medium;
            labelNetmaskHeader.Style = (Style)FindResource("Label.DefaultText");
            vcGridDetailsRoutesList.Children.Add(labelNetmaskHeader);
            Label labelNameHeader = new Label();
            labelNameHeader.Content = "NAME";
            labelNameHeader.SetValue(Grid.ColumnProperty, 2);
            labelNameHeader.SetValue(Grid.RowProperty, 0);
            labelNameHeader.FontSize = 14;
            labelNameHeader.FontWeight = FontWeights.Medium;
            labelNameHeader.Style = (Style)FindResource("Label.DefaultText");
            vcGridDetailsRoutesList.Children.Add(labelNameHeader);
            // fields
            for(int i = 0; i < qcRoutesRequestInfo.hubRoutes.Count; i++)
            {
                vcGridDetailsRoutesList.RowDefinitions.Add(new RowDefinition());
                Label labelIp = new Label();
                labelIp.SetValue(Grid.ColumnProperty, 0);
                labelIp.SetValue(Grid.RowProperty, i + 1);
                labelIp.Style = (Style)FindResource("Label.HubRoutesHyperlink");
                if (i == 0)
                {
                    labelIp.Margin = new Thickness(5, 0, 0, 0);
                }
                var tempRun = new Run(qcRoutesRequestInfo.hubRoutes[i].ipAddress);
                tempRun.ToolTip = "Open in web browser";
                var tempHyperlink = new Hyperlink(tempRun);
                tempHyperlink.NavigateUri = new Uri("http://" + WebUtility.UrlEncode(qcRoutesRequestInfo.hubRoutes[i].ipAddress));
                tempHyperlink.RequestNavigate += Hyperlink_RequestNavigateToRoute;
                labelIp.Content = tempHyperlink;
                vcGridDetailsRoutesList.Children.Add(labelIp);
                Label labelNetmask = new Label();
                labelNetmask.SetValue(Grid.ColumnProperty, 1);
                labelNetmask.SetValue(Grid.RowProperty, i + 1);
                labelNetmask.Style = (Style)FindResource("Label.HubRoutes");
                labelNetmask.Content = qcRoutesRequestInfo.hubRoutes[i].netmask;
                vcGridDetailsRoutesList.Children.Add(labelNetmask);
                Label labelName = new Label();
                labelName.SetValue(Grid.ColumnProperty, 2);
                labelName.SetValue(Grid.RowProperty, i + 1);
                labelName.Style = (Style)FindResource("Label.HubRoutes");
                var textBlockName = new TextBlock();
                textBlockName.Text = qcRoutesRequestInfo.hubRoutes[i].name;
                textBlockName.ToolTip = qcRoutesRequestInfo.hubRoutes[i].name;
                textBlockName.TextTrimming = TextTrimming.CharacterEllipsis;
                labelName.Content = textBlockName;
                vcGridDetailsRoutesList.Children.Add(labelName);
                if (i + 1 != qcRoutesRequestInfo.hubRoutes.Count)
                {
                    // separator
                    Border separator = new Border();
                    separator.SetValue(Grid.RowProperty, i + 1);
                    separator.BorderThickness = new Thickness(0, 0, 0, 1);
                    separator.Margin = new Thickness(10, 0, 10, 0);
                    separator.Style = (Style)FindResource("Border.Separator");
                    vcGridDetailsRoutesList.Children.Add(separator);
                }
            }
        }
        /**
         * Search routes TextBox KeyDown event.
         */
        private async void vcTextBoxHubRoutesSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                // Enter searches the routes at once and stops the pending debounce.
                _searchTimer!.Stop();
                await HubRoutesInitSearchAndDisplayAsync(vcTextBoxHubRoutesSearch.Text);
                vcTextBoxHubRoutesSearch.Focus();
            }
        }
        private async Task HubRoutesInitSearchAndDisplayAsync(string searchStr)
        {
            // Searches the routes of the hub shown on the details page, under the loading overlay.
            SetLoadingState(true);
            await HubRoutesSearchAndDisplayAsync(_session.currentHubDetailsId, searchStr);
            SetLoadingState(false);
        }
        private async Task HubRoutesSearchAndDisplayAsync(int hubId, string searchStr)
        {
            Common.CustomResult callResult = new Common.CustomResult();
            RoutesRequestInfo? activeRoutesRequestInfo = null;
            QCRoutesRequestInfo? qcRoutesRequestInfo = null;
            try
            {
                // Refetches the routes and keeps those whose ip, netmask or name/via contains
                // searchStr, ordinal and case-sensitive; an empty string matches every route.
                // Example: "10.0" keeps 10.0.0.1. Iterating a ToList copy allows removal from the
                // original list.
                callResult = await ApiManager.I.GetVpnHubDetailsAsync(hubId);
                if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                {
                    VpnHub hub = (VpnHub)callResult.resultObj;
                    // routes for qc
                    if (hub.quickHub == 1)
                    {
                        callResult = await ApiManager.I.GetQCVpnHubRoutesAsync(hubId);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                        {
                            qcRoutesRequestInfo = (QCRoutesRequestInfo)callResult.resultObj;
                            foreach(QCVpnHubRoutes qcVpnHubRoute in qcRoutesRequestInfo.hubRoutes.ToList())
                            {
                                if (!qcVpnHubRoute.ipAddress.Contains(searchStr) && !qcVpnHubRoute.netmask.Contains(searchStr) && !qcVpnHubRoute.name.Contains(searchStr))
                                {
                                    qcRoutesRequestInfo.hubRoutes.Remove(qcVpnHubRoute);
                                }
                            }
                            if (qcRoutesRequestInfo.hubRoutes.Count > 0)
                            {
                                PopulateQCHubRouteTable(qcRoutesRequestInfo);
                                ShowHubRoutesPanel();
                            }
                            else
                            {
                                // No match shows the no-results panel, leaving the search box
                                // enabled.
                                ShowHubRoutesNoSearchResultsPanel();
                            }
                        }
                    }
                    // active routes for regular hubs
                    else
                    {
                        callResult = await ApiManager.I.GetVpnHubActiveRoutesAsync(hubId);
                        if (callResult.outcome == Common.CustomResult.Outcome.Ok && callResult.resultObj != null)
                        {
                            activeRoutesRequestInfo = (RoutesRequestInfo)callResult.resultObj;
                            foreach (VpnHubRoutes vpnHubRoute in activeRoutesRequestInfo.hubRoutes.ToList())
                            {
                                if (!vpnHubRoute.ipAddress.Contains(searchStr) && !vpnHubRoute.netmask.Contains(searchStr) && !vpnHubRoute.via.Contains(searchStr))
                                {
                                    activeRoutesRequestInfo.hubRoutes.Remove(vpnHubRoute);
                                }
                            }
                            if (activeRoutesRequestInfo.hubRoutes.Count > 0)
                            {
                                PopulateHubRouteTable(activeRoutesRequestInfo);
                                ShowHubRoutesPanel();
                            }
                            else
                            {
                                ShowHubRoutesNoSearchResultsPanel();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "MainWindow.HubRoutesSearchAndDisplayAsync() exception");
            }
        }
        /**
         * Show/ hide connection stats labels.
         */
        private void ShowHubDetailsConnStats(bool show)
        {
            // The scroll viewer gets 600 units of height when connection stats are shown and 430
            // when hidden.
            if(show)
            {
                vcStackPanelConnectionStats.Visibility = Visibility.Visible;
                vcGridDetailsConnectionInfo.Visibility = Visibility.Visible;
                vcSVHubDetails.Height = 600;
            }
            else
            {
                vcStackPanelConnectionStats.Visibility = Visibility.Collapsed;
                vcGridDetailsConnectionInfo.Visibility = Visibility.Collapsed;
                vcSVHubDetails.Height = 430;
            }
        }
        /**
         * Image Refresh list KeyUp event.
         */
        private async void vcImageRefreshList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                // Reloads the unfiltered first page; the search text is cleared after the load.
                SetLoadingState(true);
                await PopulateFirstHubsPageAsync();
                vcTextBoxHubListSearch.Text = string.Empty;
                SetLoadingState(false);
            }
            else
            {
                e.Handled = true;
            }
        }
        /**
         * Image Refresh list MouseUp event.
         */
        private async void vcImageRefreshList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Same reload as the key handler, for a mouse click.
            SetLoadingState(true);
            await PopulateFirstHubsPageAsync();
            vcTextBoxHubListSearch.Text = string.Empty;
            SetLoadingState(false);
        }
        /**
         * Set username tooltip for "Logout" tab item.
         */
        private void SetLoggedinUserTooltip(string email)
        {
            // The hyperlink lives in the tab item's template, so it is looked up with
            // Template.FindName; failures are ignored.
            try
            {
                ((Hyperlink)vcMetroTabItemLogout.Template.FindName("vcHyperlinkLogout", vcMetroTabItemLogout)).ToolTip = "Logged in as: " + email;
            }
            catch { }
        }
        /**
         * Set username tooltip for "Logout" tab item.
         */
        private void vcHyperlinkLogout_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The tooltip is set only when an email is known.
                if (!string.IsNullOrEmpty(_session.accountInfo.email))
                {
                    ((Hyperlink)sender).ToolTip = "Logged in as: " + _session.accountInfo.email;
                }
            }
            catch { }
        }
        /**
         * Refresh list image KeyUp event.
         */
        private async void vcImageDetailsRefreshPage_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Enter)
            {
                SetLoadingState(true);
                // Reloads the details page of the stored hub id and clears the routes search text.
                await ShowHubDetailsPageAsync(_session.currentHubDetailsId);
                vcTextBoxHubRoutesSearch.Text = string.Empty;
                SetLoadingState(false);
            }
            else
            {
                e.Handled = true;
            }
        }
        /**
         * Refresh list image MouseUp event.
         */
        private async void vcImageDetailsRefreshPage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            SetLoadingState(true);
            await ShowHubDetailsPageAsync(_session.currentHubDetailsId);
            vcTextBoxHubRoutesSearch.Text = string.Empty;
            SetLoadingState(false);
        }
        /**
         * Main window MouseDown event.
         */
        private void vcMainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking an empty area of the window takes keyboard focus from any control.
            Keyboard.ClearFocus();
        }
        /**
         * Close main window event.;
         */
        private async void vcMainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Close order: a close already approved by LogoutAsync or by this handler passes;
                // with "close minimizes" on, the close is cancelled and the window goes to the
                // tray unless MainWindow.Tag holds true; a live connection asks before closing.
                if(_performClose)
                {
                    return;
                }
                if(Config.I.closeButtonMinimizes)
                {
                    if (App.Current.MainWindow.Tag == null || !(bool)App.Current.MainWindow.Tag)
                    {
                        // The close is cancelled and the window minimized to the tray; the app
                        // keeps running.
                        e.Cancel = true;
                        App.Current.MinimizeToTray();
                        return;
                    }
                }
                if (_session.vpnConnectionStatus.isConnected)
                {
                    SetLoadingState(true);
                    // Cancel keeps the window open, clears Tag and brings the window to the front.
                    var dialogResult = new UserDialog("You are still connected to '" + _session.vpnConnectionStatus.connectedHub!.name + "' VPN hub. Click 'OK' to disconnect and exit", UserDialog.mode.okCancelDialog, "Disconnect and exit?").ShowDialog();
                    if (dialogResult == false)
                    {
                        e.Cancel = true;
                        SetLoadingState(false);
                        App.Current.MainWindow.Tag = null;
                        App.Current.MainWindow.Activate();
                        return;
                    }
                    // The close is cancelled before the first await, because an async void handler
                    // returns to WPF there and WPF reads e.Cancel at that point. After
                    // disconnecting, _performClose lets the repeated Close pass.
                    e.Cancel = true;
                    _session.vpnConnectionStatus.isConnected = false;
                    StopQuickTimer();
                    await DisconnectFromCurrentVpnHubAsync(true);
                    App.Current.ShowWinNotification("Disconnected", _session.vpnConnectionStatus.connectedHub!.name, BalloonIcon.Info);
                    RemoveConnectedHub();
                    SetLoadingState(false);
                    _performClose = true;
                    this.Close();
                }
                if(App.Current.MainWindow != null)
                {
                    // Tag is cleared after each close attempt, so a true value applies to one
                    // close only.
                    App.Current.MainWindow.Tag = null;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "MainWindow.vcMainWindow_Closing() exception");
            }
        }
        /**
         * Set hub details page right margin;
         */
        private void SetDetailsPageRightMargin(int value)
        {
            var thickness = vcStackPanelHubDetailsPage.Margin;
            thickness.Right = value;
            vcStackPanelHubDetailsPage.Margin = thickness;
        }
        /**
         * Set hub details page right contnet margin;
         */
        private void SetDetailsPageContentRightMargin(int value)
        {
            var thickness = vcBorderHubGeneralDetails.Margin;
            thickness.Right = value;
            vcBorderHubGeneralDetails.Margin = thickness;
            thickness = vcBorderHubConnStatsGraph.Margin;
            thickness.Right = value;
            vcBorderHubConnStatsGraph.Margin = thickness;
            thickness = vcBorderHubConnStats.Margin;
            thickness.Right = value;
            vcBorderHubConnStats.Margin = thickness;
            thickness = vcBorderHubServer.Margin;
            thickness.Right = value;
            vcBorderHubServer.Margin = thickness;
            thickness = vcDockPanelRoutesSearch.Margin;
            thickness.Right = value;
            vcDockPanelRoutesSearch.Margin = thickness;
            thickness = vcBorderRoutes.Margin;
            thickness.Right = value;
            vcBorderRoutes.Margin = thickness;
        }
        /**
         * Set hub details ScrollView right margin;
         */
        private void SetDetailsSVRightMargin(int value)
        {
            var thickness = vcSVHubDetails.Margin;
            thickness.Right = value;
            vcSVHubDetails.Margin = thickness;
        }
        /**
         * Set hub details header right margin;
         */
        private void SetDetailsHeaderRightMargin(int value)
        {
            var thickness = vcGridDetailsHeader.Margin;
            thickness.Right = value;
            vcGridDetailsHeader.Margin = thickness;
        }
        /**
         * Hub details scrollbar visibility change event.
         */
        private void vcSVHubDetails_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scroll = e.OriginalSource as ScrollViewer;
            if(scroll != null)
            {
                // Visible scroll bar: page right margin 0, header 32, scroll viewer 0. Hidden:
                // page 16, header 0, scroll viewer −16.
                if (scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                {
                    SetDetailsPageRightMargin(0);
                    SetDetailsHeaderRightMargin(32);
                    SetDetailsSVRightMargin(0);
                }
                else
                {
                    SetDetailsPageRightMargin(16);
                    SetDetailsHeaderRightMargin(0);
                    SetDetailsSVRightMargin(-16);
                }
            }
        }
        /**
         * TextBox clear focus event.
         */
        private void vcTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // An emptied text box gives up logical focus in its focus scope; errors are
                // ignored.
                if (((TextBox)sender).Text.Length == 0)
                {
                    FocusManager.SetFocusedElement(FocusManager.GetFocusScope((TextBox)sender), null);
                }
            }
            catch
            {

            }
        }
        /**
         * Rows per page combo Box KeyDown event.
         */
        private void vcComboBoxRowsPerPage_KeyDown(object sender, KeyEventArgs e)
        {
            // Space opens or closes the rows-per-page drop-down.
            if (e.Key == Key.Space)
            {
                vcComboBoxRowsPerPage.IsDropDownOpen = !vcComboBoxRowsPerPage.IsDropDownOpen;
            }
        }
        /**
         * Metro tab control selection change event.
         */
        private void vcTabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from combo boxes inside the
            // tabs; only the tab control's own changes are handled.
            if (e.Source is TabControl)
            {
                if(vcTabItemVpnHubs.IsSelected)
                {
                    // Queued with BeginInvoke so it runs after the tab switch; the grid is made
                    // focusable only for the Focus call, which pulls focus off the previous tab's
                    // controls.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        vcGridMain.Focusable = true;
                        vcGridMain.Focus();
                        vcGridMain.Focusable = false;
                    }), null);
                }
                else if(vcTabItemSettings.IsSelected)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        vcGridSettings.Focusable = true;
                        vcGridSettings.Focus();
                        vcGridSettings.Focusable = false;
                    }), null);
                    // The settings controls are refreshed from Config each time the tab opens.
                    LoadSettingsTab();
                }
            }
        }

        /**
         * Settings: Notifications menu dropdown KeyDown event.
         */
        private void vcComboBoxSettingsNotifications_KeyDown(object sender, KeyEventArgs e)
        {
            // Space opens or closes the notifications drop-down.
            if (e.Key == Key.Space)
            {
                vcComboBoxSettingsNotifications.IsDropDownOpen = !vcComboBoxSettingsNotifications.IsDropDownOpen;
            }
        }

        /**
         * Settings: Log level menu dropdown KeyDown event.
         */
        private void vcComboBoxSettingsLogLevel_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                vcComboBoxSettingsLogLevel.IsDropDownOpen = !vcComboBoxSettingsLogLevel.IsDropDownOpen;
            }
        }

        /**
         * Load settings tab page.
         */
        private void LoadSettingsTab()
        {
            // Copies Config into the settings controls, each handler detached while its value is
            // set, so loading saves nothing and runs no handler. Each control sits in its own try.
            bool prevStartWithWinValue = Config.I.startWithWindows;
            vcLabelSettingsFileSizeError.Visibility = Visibility.Collapsed;

            // toggle switch: Enable start with windows
            try
            {
                vcToggleSwitchSettingsStartWithWin.Toggled -= vcToggleSwitchSettingsStartWithWin_Toggled;
                // Start with Windows is read from the system, not from Config: the result of
                // EnableOrCheckStartWithWindows(false, true) is taken as the present state, and
                // Config is corrected and saved only when it differed.
                if (Common.EnableOrCheckStartWithWindows(false, true))
                {
                    Config.I.startWithWindows = true;
                    vcToggleSwitchSettingsStartWithWin.IsOn = true;
                }
                else
                {
                    Config.I.startWithWindows = false;
                    vcToggleSwitchSettingsStartWithWin.IsOn = false;
                }
                if(Config.I.startWithWindows != prevStartWithWinValue)
                {
                    Config.I.SaveConfig();
                }
                vcToggleSwitchSettingsStartWithWin.Toggled += vcToggleSwitchSettingsStartWithWin_Toggled;
            }
            catch { }

            // toggle switch: Enable start minimized
            try
            {
                vcToggleSwitchSettingsStartMinimized.Toggled -= vcToggleSwitchSettingsStartMinimized_Toggled;
                vcToggleSwitchSettingsStartMinimized.IsOn = Config.I.startMinimized;
                vcToggleSwitchSettingsStartMinimized.Toggled += vcToggleSwitchSettingsStartMinimized_Toggled;
            }
            catch { }

            // toggle switch: Enable close button minimizes
            try
            {
                vcToggleSwitchSettingsCloseMinimizes.Toggled -= vcToggleSwitchSettingsCloseMinimizes_Toggled;
                vcToggleSwitchSettingsCloseMinimizes.IsOn = Config.I.closeButtonMinimizes;
                vcToggleSwitchSettingsCloseMinimizes.Toggled += vcToggleSwitchSettingsCloseMinimizes_Toggled;
            }
            catch{ }

            // switch between show and hide win32 notifications
            try
            {
                vcComboBoxSettingsNotifications.SelectionChanged -= vcComboBoxSettingsNotifications_SelectionChanged;
                vcComboBoxSettingsNotifications.SelectedIndex = Config.I.showWinNotifications;
                vcComboBoxSettingsNotifications.SelectionChanged += vcComboBoxSettingsNotifications_SelectionChanged;
            }
            catch{ }

            // switch between show and hide dialogs
            // toggle switch: Dialog dialogConnect
            try
            {
                vcToggleSwitchSettingsDialogConnect.Toggled -= vcToggleSwitchSettingsDialogConnect_Toggled;
                // Dialog switches show the inverse of the ignore flags: on means the dialog is
                // shown.
                vcToggleSwitchSettingsDialogConnect.IsOn = !Config.I.dialogIgnoreConnect;
                vcToggleSwitchSettingsDialogConnect.Toggled += vcToggleSwitchSettingsDialogConnect_Toggled;
            }
            catch { }
            // toggle switch: Dialog dialogConnectSession
            try
            {
                vcToggleSwitchSettingsDialogConnectSession.Toggled -= vcToggleSwitchSettingsDialogConnectSession_Toggled;
                vcToggleSwitchSettingsDialogConnectSession.IsOn = !Config.I.dialogIgnoreSessionConnect;
                vcToggleSwitchSettingsDialogConnectSession.Toggled += vcToggleSwitchSettingsDialogConnectSession_Toggled;
            }
            catch { }
            // toggle switch: Dialog dialogDisconnect
            try
            {
                vcToggleSwitchSettingsDialogDisonnect.Toggled -= vcToggleSwitchSettingsDialogDisonnect_Toggled;
                vcToggleSwitchSettingsDialogDisonnect.IsOn = !Config.I.dialogIgnoreDisconnect;
                vcToggleSwitchSettingsDialogDisonnect.Toggled += vcToggleSwitchSettingsDialogDisonnect_Toggled;
            }
            catch { }

            // toggle switch: Enable logging
            try
            {
                vcToggleSwitchSettingsLoggingEnable.Toggled -= vcToggleSwitchSettingsLoggingEnable_Toggled;
                vcToggleSwitchSettingsLoggingEnable.IsOn = Config.I.loggingEnabled;
                vcToggleSwitchSettingsLoggingEnable.Toggled += vcToggleSwitchSettingsLoggingEnable_Toggled;
            }
            catch { }

            // combo box: set log level
            try
            {
                vcComboBoxSettingsLogLevel.SelectionChanged -= vcComboBoxSettingsLogLevel_SelectionChanged;
                vcComboBoxSettingsLogLevel.SelectedIndex = Config.I.logLevel;
                vcComboBoxSettingsLogLevel.SelectionChanged += vcComboBoxSettingsLogLevel_SelectionChanged;
            }
            catch { }

            // The file size box gets the stored value and the allowed range as tooltip; the range
            // text is reused in the error messages.
            vcTextBoxSettingsLogFileSize.Text = Config.I.logFileSize.ToString();
            vcTextBoxSettingsLogFileSize.ToolTip = "Valid interval: [102400 - 1073741824]";
        }
        /**
         * Settings: Enable automatic startup toggle switch toggled event.;
         */
        private void vcToggleSwitchSettingsStartWithWin_Toggled(object sender, RoutedEventArgs e)
        {
            // setValue follows the switch: on asks to add the app to Windows startup, off to
            // remove it.
            bool setValue = false, writeConfig = false;
            // on
            if (vcToggleSwitchSettingsStartWithWin.IsOn)
            {
                setValue = true;
            }
            // off
            else
            {
                setValue = false;
            }
            // When changing the system setting fails, the switch is put back without raising
            // Toggled and an error is shown; the saved setting then stays as it was.
            if (!Common.EnableOrCheckStartWithWindows(setValue, false))
            {
                // stop event from firing
                vcToggleSwitchSettingsStartWithWin.Toggled -= vcToggleSwitchSettingsStartWithWin_Toggled;
                if (vcToggleSwitchSettingsStartWithWin.IsOn)
                {
                    // on
                    Common.I.ShowErrorMsg("Unable to setup application to start with Windows");
                    vcToggleSwitchSettingsStartWithWin.IsOn = false;
                }
                else
                {
                    // off
                    Common.I.ShowErrorMsg("Unable to remove application from Windows startup");
                    vcToggleSwitchSettingsStartWithWin.IsOn = true;
                }
                vcToggleSwitchSettingsStartWithWin.Toggled += vcToggleSwitchSettingsStartWithWin_Toggled;
            }
            else
            {
                writeConfig = true;
            }
            if(writeConfig)
            {
                Config.I.startWithWindows = setValue;
                Config.I.SaveConfig();
            }
        }
        /**
         * Settings: Enable minimized on startup toggle switch toggled event.;
         */
        private void vcToggleSwitchSettingsStartMinimized_Toggled(object sender, RoutedEventArgs e)
        {
            // Stores the switch state and saves the config.
            Config.I.startMinimized = vcToggleSwitchSettingsStartMinimized.IsOn;
            Config.I.SaveConfig();
        }
        /**
         * Settings: Close button minimizes toggle switch toggled event.;
         */
        private void vcToggleSwitchSettingsCloseMinimizes_Toggled(object sender, RoutedEventArgs e)
        {
            // Stores the switch state and saves it; the Closing and StateChanged handlers read
            // this flag.
            Config.I.closeButtonMinimizes = vcToggleSwitchSettingsCloseMinimizes.IsOn;
            Config.I.SaveConfig();
        }
        /**
         * Settings: Show/Hide Windows notifications dropdown selection changed event.;
         */
        private void vcComboBoxSettingsNotifications_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected index is stored as the notification setting and saved.
            Config.I.showWinNotifications = vcComboBoxSettingsNotifications.SelectedIndex;
            Config.I.SaveConfig();
        }

        /**
         * Settings: Show/ Hide connect dialog toggle switch changed event;
         */
        private void vcToggleSwitchSettingsDialogConnect_Toggled(object sender, RoutedEventArgs e)
        {
            // Switch on means show the dialog, so the ignore flag is its inverse.
            Config.I.dialogIgnoreConnect = !vcToggleSwitchSettingsDialogConnect.IsOn;
            Config.I.SaveConfig();
        }
        /**
         * Settings: Show/ Hide connect session dialog toggle switch changed event;
         */
        private void vcToggleSwitchSettingsDialogConnectSession_Toggled(object sender, RoutedEventArgs e)
        {
            // Inverse of the switch, as for the connect dialog.
            Config.I.dialogIgnoreSessionConnect = !vcToggleSwitchSettingsDialogConnectSession.IsOn;
            Config.I.SaveConfig();
        }
        /**
         * Settings: Show/ Hide disconnect dialog toggle switch changed event;
         */
        private void vcToggleSwitchSettingsDialogDisonnect_Toggled(object sender, RoutedEventArgs e)
        {
            Config.I.dialogIgnoreDisconnect = !vcToggleSwitchSettingsDialogDisonnect.IsOn;
            Config.I.SaveConfig();
        }
        /**
         * Settings: Enable logging toggle switch toggled event.;
         */
        private void vcToggleSwitchSettingsLoggingEnable_Toggled(object sender, RoutedEventArgs e)
        {
            // InitLog(true) applies the new logging setting right away.
            Config.I.loggingEnabled = vcToggleSwitchSettingsLoggingEnable.IsOn;
            Config.I.SaveConfig();
            Config.I.InitLog(true);
        }
        /**
         * Settings: Log level dropdown selection changed event.;
         */
        private void vcComboBoxSettingsLogLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected index is stored as the log level, which ConnectToVpnHubAsync also
            // reads; InitLog(true) applies it.
            Config.I.logLevel = vcComboBoxSettingsLogLevel.SelectedIndex;
            Config.I.SaveConfig();
            Config.I.InitLog(true);
        }

        /**
         * Settings: Log file size TextBox lost focus event.
         */
        private void vcTextBoxSettingsLogFileSize_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Validated on leaving the box, only when the text differs from the stored size. Empty
            // or non-numeric text, including "-5" which fails ulong parsing, or a value outside
            // Config.minLogFileSize..maxLogFileSize shows an error and keeps the old value; a
            // valid value is saved and logging reinitialised.
            ulong userValue = 0;
            if (!vcTextBoxSettingsLogFileSize.Text.Equals(Config.I.logFileSize.ToString()))
            {
                if (string.IsNullOrEmpty(vcTextBoxSettingsLogFileSize.Text))
                {
                    vcTextBlockSettingsFileSizeError.Text = $"Value cannot be empty. {vcTextBoxSettingsLogFileSize.ToolTip}";
                    vcLabelSettingsFileSizeError.Visibility = Visibility.Visible;
                    return;
                }
                else
                {
                    if(ulong.TryParse(vcTextBoxSettingsLogFileSize.Text, out userValue))
                    {
                        if(userValue > Config.maxLogFileSize || userValue < Config.minLogFileSize)
                        {
                            vcTextBlockSettingsFileSizeError.Text = vcTextBoxSettingsLogFileSize.ToolTip.ToString();
                            vcLabelSettingsFileSizeError.Visibility = Visibility.Visible;
                            return;
                        }
                    }
                    else
                    {
                        vcTextBlockSettingsFileSizeError.Text = "Positive numbers only";
                        vcLabelSettingsFileSizeError.Visibility = Visibility.Visible;
                        return;
                    }
                }
                vcLabelSettingsFileSizeError.Visibility = Visibility.Collapsed;
                Config.I.logFileSize = (long)userValue;
                Config.I.SaveConfig();
                Config.I.InitLog(true);
            }
        }
        /**
         * Adorner that darkens the adorned element.
         */
        public class DarkenAdorner : Adorner
        {
            /// <summary>
            /// Brush painted over the whole adorned element.
            /// </summary>
            public Brush DarkenBrush { get; set; }
            public DarkenAdorner(UIElement adornedElement) : base(adornedElement)
            {
                // Black at alpha 100 of 255, about 39% opacity; frozen, which makes the brush
                // read-only and usable from any thread.
                Brush darkenBrush = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0));
                darkenBrush.Freeze();
                DarkenBrush = darkenBrush;
            }
            protected override void OnRender(DrawingContext drawingContext)
            {
                // Covers the element's full render size from its top-left corner, with no outline
                // pen.
                drawingContext.DrawRectangle(DarkenBrush, null, new Rect(0, 0, AdornedElement.RenderSize.Width, AdornedElement.RenderSize.Height));
            }
        }
    }
}
