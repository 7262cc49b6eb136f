using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SynoLix.API.Definitions
{
    /// <summary>
    /// The signed-in account: GET {api}user
    /// </summary>
    public class AccountInfo
    {
        public bool success { get; set; }

        public List<Error>? errors { get; set; }

        public int id { get; set; }

        public string email { get; set; } = string.Empty;

        public List<string> permissions { get; set; } = new List<string>();

        public Company company { get; set; } = new Company();

        [JsonProperty("terms_conditions")]
        public bool termsConditions { get; set; }

        [JsonProperty("tos_accepted")]
        public bool tosAccepted { get; set; }

        [JsonProperty("email_verified")]
        public bool emailVerified { get; set; }
    }

    /// <summary>
    /// An error the API reports
    /// </summary>
    public class Error
    {
        public string code { get; set; } = string.Empty;
    }

    /// <summary>
    /// A company: the account's, and GET {api}companies/{id}
    /// </summary>
    public class Company
    {
        public int id { get; set; }

        [JsonProperty("remaining_data")]
        public long remainingData { get; set; }
    }

    /// <summary>
    /// GET {api}companies/{id}
    /// </summary>
    public class CompanyRequestInfo
    {
        public bool success { get; set; }

        [JsonProperty("data")]
        public Company company { get; set; } = new Company();
    }

    /// <summary>
    /// GET {api}: the server's build and time
    /// </summary>
    public class ServerInfo
    {
        [JsonProperty("server_time")]
        public long serverTime { get; set; }
    }

    /// <summary>
    /// The paging and channel information of a reply
    /// </summary>
    public class Meta
    {
        public int total { get; set; }

        public string channel { get; set; } = string.Empty;
    }

    /// <summary>
    /// GET {api}vpn/hubs, and the replies that answer through a channel
    /// </summary>
    public class HubsRequestInfo
    {
        public bool success { get; set; }

        public Meta meta { get; set; } = new Meta();

        [JsonProperty("data")]
        public List<VpnHub> vpnHubs { get; set; } = new List<VpnHub>();
    }

    /// <summary>
    /// A VPN hub
    /// </summary>
    public class VpnHub
    {
        public int id { get; set; }

        public string name { get; set; } = string.Empty;

        public string description { get; set; } = string.Empty;

        public int enabled { get; set; }

        [JsonProperty("quick_hub")]
        public int quickHub { get; set; }

        [JsonProperty("created_at")]
        public DateTime createdAt { get; set; }

        // unix time in seconds; 0 when the quick hub is not started
        [JsonProperty("start_time")]
        public long startTime { get; set; }

        [JsonProperty("end_time")]
        public long endTime { get; set; }
    }

    /// <summary>
    /// GET {api}vpn/hubs/users?vpn_hub_id={id}
    /// </summary>
    public class UserRequestInfo
    {
        public bool success { get; set; }

        [JsonProperty("data")]
        public List<VpnUser> vpnUsers { get; set; } = new List<VpnUser>();
    }

    /// <summary>
    /// A client of a VPN hub
    /// </summary>
    public class VpnUser
    {
        public int id { get; set; }

        // id of the account for a "solritra_user"
        [JsonProperty("object_id")]
        public int objectId { get; set; }

        public string type { get; set; } = string.Empty;

        public string name { get; set; } = string.Empty;

        public int enabled { get; set; }
    }

    /// <summary>
    /// The channel result of GET {api}vpn/hubs/{id}/info
    /// </summary>
    public class HubRequestInfo
    {
        public string status { get; set; } = string.Empty;

        [JsonProperty("vpn_hub_info")]
        public HubInfo hubInfo { get; set; } = new HubInfo();
    }

    /// <summary>
    /// The state of a VPN hub's server
    /// </summary>
    public class HubInfo
    {
        [JsonProperty("visual_name")]
        public string visualName { get; set; } = string.Empty;

        public string state { get; set; } = string.Empty;

        [JsonProperty("server_zone")]
        public string serverZone { get; set; } = string.Empty;

        // unix time in seconds; 0 when offline
        [JsonProperty("started_at")]
        public long startedAt { get; set; }
    }

    /// <summary>
    /// The channel result of GET {api}vpn/hubs/routes?vpn_hub_id={id}
    /// </summary>
    public class RoutesRequestInfo
    {
        public string status { get; set; } = string.Empty;

        [JsonProperty("data")]
        public List<VpnHubRoutes> hubRoutes { get; set; } = new List<VpnHubRoutes>();
    }

    /// <summary>
    /// A route of a VPN hub
    /// </summary>
    public class VpnHubRoutes
    {
        [JsonProperty("ip_address")]
        public string ipAddress { get; set; } = string.Empty;

        public string netmask { get; set; } = string.Empty;

        // id of the hub client the route goes through; ApiManager replaces it with the client's name
        public string via { get; set; } = string.Empty;

        public string state { get; set; } = string.Empty;
    }

    /// <summary>
    /// GET {api}vpn/quick-hubs/{id}/routes
    /// </summary>
    public class QCRoutesRequestInfo
    {
        public bool success { get; set; }

        public Meta meta { get; set; } = new Meta();

        [JsonProperty("data")]
        public List<QCVpnHubRoutes> hubRoutes { get; set; } = new List<QCVpnHubRoutes>();
    }

    /// <summary>
    /// A route of a quick hub
    /// </summary>
    public class QCVpnHubRoutes
    {
        [JsonProperty("ip_address")]
        public string ipAddress { get; set; } = string.Empty;

        public string netmask { get; set; } = string.Empty;

        public string name { get; set; } = string.Empty;
    }
}
