namespace SynoLix.GUI
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Shapes;
    using MahApps.Metro.Controls;
    using SynoLix.API.Definitions;

    /// <summary>
    /// Represents a session that encapsulates hub list, connection status, and other settings
    /// </summary>
    public class Session
    {
        private static Session _instance;

        /// <summary>
        /// Provides quick caching for SOLRITRA VPN Hub list
        /// </summary>
        public HubsRequestInfo hubsRequestInfo;

        /// <summary>
        /// Provides quick caching for internal UI hub properties
        /// </summary>
        public List<InternalGuiHubObj> internalGuiHubList;

        /// <summary>
        /// Provides quick session management for the amount of records per page
        /// </summary>
        public uint hubsListRecordsPerPage = 10;

        /// <summary>
        /// Provides quick session management for the current hubs list page
        /// </summary>
        public uint currentHubsListPage;


        /// <summary>
        /// Provides quick access for VPN connection status access
        /// </summary>
        public VpnConnectionStatus vpnConnectionStatus;

        /// <summary>
        /// Provides quick access for OpenVPN password storage
        /// </summary>
        public string ovpnMngPassFilePath;

        /// <summary>
        /// Provides quick access to hub details dialog
        /// </summary>
        public int currentHubDetailsId;


        /// <summary>
        /// Provides quick caching for the account info
        /// </summary>
        public AccountInfo accountInfo;

        /// <summary>
        /// Provides quick caching for the login info
        /// </summary>
        public Common.LoginInfo cachedLoginInfo;

        /// <summary>
        /// Creates a new session and initializes its values
        /// </summary>
        private Session()
        {
            // Starts as not connected with no hub. ResetVpnConnectionStatus returns to this same
            // state.
            vpnConnectionStatus = new VpnConnectionStatus();
            
            cachedLoginInfo = new Common.LoginInfo();

            // The management password file lives under the config base path. Connect writes a
            // fresh password here, and disconnect reads it back to log in to the running daemon,
            // so both must use this one path.
            ovpnMngPassFilePath = System.IO.Path.Combine(Config.I.GetConfigBasePath(), "mngPass.txt");
        }

        /// <summary>
        /// Gets the singleton instance of this class
        /// </summary>
        /// <returns>current instance if already created; otherwise, create a new instance and return it</returns>
        public static Session I
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Session();
                    return _instance;
                }
                else
                {
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Resets the cached VPN connection status
        /// </summary>
        public void ResetVpnConnectionStatus()
        {
            // Replaces the whole object instead of clearing its fields, so a caller still holding
            // the previous status object keeps the old values.
            vpnConnectionStatus = new VpnConnectionStatus();
        }

        /// <summary>
        /// Removes the connected hub from the cached hub list
        /// </summary>
        public void CheckAndRemoveConnectedHub()
        {
            // Works on the shared instance. Requires connectedHub to be set whenever isConnected
            // is true, because its id is read without a null check.
            if (_instance.vpnConnectionStatus.isConnected)
            {
                if (_instance.hubsRequestInfo != null && _instance.hubsRequestInfo.vpnHubs.Count > 0)
                {
                    // ToList takes a copy so the hub can be removed from vpnHubs while looping.
                    foreach (VpnHub hub in _instance.hubsRequestInfo.vpnHubs.ToList())
                    {
                        if (hub.id == _instance.vpnConnectionStatus.connectedHub.id)
                        {
                            _instance.hubsRequestInfo.vpnHubs.Remove(hub);
                            // meta.total counts hubs on all pages. It is lowered by one so the
                            // inactive count stays in step with the removed row. Only the first
                            // match is removed.
                            _instance.hubsRequestInfo.meta.total--;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Move the hub from the request and browsing to the cached and connected
        /// </summary>
        public void MoveHubToConnectedLists(int hubId)
        {
            // Moves the hub out of the cached page and into the connection status, together with
            // its UI row objects. If hubId is not on the cached page nothing changes, connectedHub
            // included.
            if (_instance.hubsRequestInfo != null && _instance.hubsRequestInfo.vpnHubs.Count > 0)
            {
                foreach (VpnHub hub in _instance.hubsRequestInfo.vpnHubs.ToList())
                {
                    if (hub.id == hubId)
                    {
                        _instance.vpnConnectionStatus.connectedHub = hub;
                        // AddConnectedHub reuses this same UI object for the connected row, so it
                        // is taken out of internalGuiHubList here.
                        _instance.vpnConnectionStatus.internalGuiConnectedHubObj = GetAndRemoveInternalHub(hubId);
                        _instance.hubsRequestInfo.vpnHubs.Remove(hub);
                        _instance.hubsRequestInfo.meta.total--;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the respective "serialized" hub given the hub id
        /// </summary>
        /// <param name="hubId">hub id to look for</param>
        /// <returns>the removed UI hub object; null if not found</returns>
        private InternalGuiHubObj GetAndRemoveInternalHub(int hubId)
        {
            // Rows are matched by the toggle switch Tag, which holds the hub id as a boxed int.
            // The unboxing cast throws if Tag holds any other type. Requires internalGuiHubList to
            // be non-null. Returns null when no row matches.
            foreach (InternalGuiHubObj hub in _instance.internalGuiHubList.ToList())
            {
                if ((int)hub.toggleSwitchConnect.Tag == hubId)
                {
                    _instance.internalGuiHubList.Remove(hub);
                    return hub;
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves the respective runtime hub (VpnHub object) given the hub id
        /// </summary>
        /// <param name="hubId">hub id to look for</param>
        /// <returns>the matching hub; a new empty hub if not found</returns>
        public VpnHub GetVpnHub(int hubId)
        {
            // Starts with an empty hub so the method never returns null. For an id that is not on
            // the cached page, callers get the VpnHub defaults.
            VpnHub vpnHub = new VpnHub();

            if (_instance.hubsRequestInfo != null && _instance.hubsRequestInfo.vpnHubs.Count > 0)
            {
                foreach (VpnHub hub in _instance.hubsRequestInfo.vpnHubs)
                {
                    if (hub.id == hubId)
                    {
                        vpnHub = hub;
                        break;
                    }
                }
            }
            return vpnHub;
        }


        /// <summary>
        /// Provides a serialized UI structure model for each hub in the collection
        /// </summary>
        public class InternalGuiHubObj
        {
            public Border borderHover { get; set; }
            public RowDefinition rowDefinition { get; set; }
            public Ellipse ellipseStatus { get; set; }
            public WrapPanel wrapPanelHub { get; set; }
            public StackPanel stackPanelHub { get; set; }
            public Label labelHubName { get; set; }
            public TextBlock textBlockHubName { get; set; }
            public StackPanel stackPanelHubNameAndQC{ get; set; }
            public Label labelHubDescription { get; set; }
            public TextBlock textBlockHubDescription { get; set; }
            public Border borderQuickBadge { get; set; }
            public Label labelQuickBadge { get; set; }
            public StackPanel stackPanelQuickTimer { get; set; }
            public Label labelQuickTimer { get; set; }
            public TextBlock textBlockQuickTimer { get; set; }
            public ToggleSwitch toggleSwitchConnect { get; set; }
            public Image imageDetails { get; set; }
            public Border borderSeparator { get; set; }

            /// <summary>
            /// Every part is created here, so a part a hub lacks is an empty placeholder, never
            /// null. The list code relies on this: a borderQuickBadge with no Child marks a hub
            /// that is not a quick hub. An empty textBlockHubDescription marks a hub without a
            /// description.
            /// </summary>
            public InternalGuiHubObj()
            {
                borderHover = new Border();

                rowDefinition = new RowDefinition();

                ellipseStatus = new Ellipse();

                wrapPanelHub = new WrapPanel();
                stackPanelHub = new StackPanel();
                labelHubName = new Label();
                textBlockHubName = new TextBlock();

                stackPanelHubNameAndQC = new StackPanel();
                labelHubDescription = new Label();
                textBlockHubDescription = new TextBlock();

                borderQuickBadge = new Border();
                labelQuickBadge = new Label();

                stackPanelQuickTimer = new StackPanel();
                labelQuickTimer = new Label();
                textBlockQuickTimer = new TextBlock();

                toggleSwitchConnect = new ToggleSwitch();

                imageDetails = new Image();

                borderSeparator = new Border();
            }
        }

        /// <summary>
        /// Provides a quick access to the current connection status for the SOLRITRA VPN Client
        /// </summary>
        public class VpnConnectionStatus
        {
            /// <summary>
            /// The monitor loop in MainWindow runs while this is true. Code that ends a connection
            /// clears it before disconnecting, so the loop stops on its next pass.
            /// </summary>
            public bool isConnected { get; set; }

            /// <summary>
            /// Holds the row UI taken from the inactive list when the hub was connected. Null while
            /// nothing is connected.
            /// </summary>
            public InternalGuiHubObj internalGuiConnectedHubObj { get; set; }
            public VpnHub connectedHub { get; set; }
            /// <summary>
            /// Empty, not null, when unknown. The details page shows it only when it is non-empty.
            /// </summary>
            public string protocol { get; set; }

            public VpnConnectionStatus()
            {
                isConnected = false;
                internalGuiConnectedHubObj = null;
                connectedHub = null;
                protocol = string.Empty;
            }
        }
    }
}
