// Stand-in for the SOLRITRA service's data, which cannot be had: the signed-in account, its company, its VPN hubs
// with their clients, routes and sessions, the sign-in's codes and tokens, and the jobs behind the status channels.
// All of it is kept in memory and seeded at start; every member is used under the Lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SynoLix.API.Definitions;

namespace SolritraServer
{
    /// <summary>
    /// A VPN hub with what the service keeps about it beside the hub itself
    /// </summary>
    public class HubRecord
    {
        public VpnHub Hub { get; set; } = new VpnHub();

        public string ServerZone { get; set; } = string.Empty;

        // port of the hub's OpenVPN server on 127.0.0.1
        public int Port { get; set; }

        // unix time in seconds the hub's server started; 0 while it is off
        public long StartedAt { get; set; }

        public List<VpnUser> Users { get; set; } = new List<VpnUser>();

        public List<VpnHubRoutes> Routes { get; set; } = new List<VpnHubRoutes>();

        public List<QCVpnHubRoutes> QuickRoutes { get; set; } = new List<QCVpnHubRoutes>();

        public List<JObject> Sessions { get; set; } = new List<JObject>();
    }

    /// <summary>
    /// An access token and the refresh token handed out with it
    /// </summary>
    public class TokenGrant
    {
        public string AccessToken { get; set; } = string.Empty;

        public string RefreshToken { get; set; } = string.Empty;

        public int AccountId { get; set; }
    }

    /// <summary>
    /// Work started by an API call whose result is read through a status channel
    /// </summary>
    public class ChannelJob
    {
        public string Key { get; set; } = string.Empty;

        // the result element; null while the job is pending
        public JObject? Result { get; set; }
    }

    public class Store
    {
        /// <summary>
        /// An access token here stays valid until it is refreshed or revoked, although expires_in
        /// reports 3600; an OAuth server stops accepting it after that many seconds.
        /// </summary>
        public const int AccessTokenSeconds = 3600;

        // how long a channel job stays pending before its work is done
        private static readonly TimeSpan _jobDelay = TimeSpan.FromSeconds(1);

        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly Dictionary<string, TokenGrant> _byAccessToken = new Dictionary<string, TokenGrant>();
        private readonly Dictionary<string, TokenGrant> _byRefreshToken = new Dictionary<string, TokenGrant>();
        private readonly Dictionary<string, ChannelJob> _jobs = new Dictionary<string, ChannelJob>();

        public object Lock { get; } = new object();

        public AccountInfo Account { get; }

        public Company Company { get; }

        public List<HubRecord> Hubs { get; } = new List<HubRecord>();

        public Store()
        {
            long now = Now();

            Company = new Company
            {
                id = 77,
                remainingData = 5L * 1024 * 1024 * 1024,
            };

            Account = new AccountInfo
            {
                success = true,
                id = 4242,
                email = "taro.yamada@company.example",
                permissions = new List<string> { "view_vpn_hubs", "update_vpn_hubs", "view_vpn_hub_users", "view_vpn_hub_routes" },
                company = new Company { id = Company.id },
                termsConditions = true,
                tosAccepted = true,
                emailVerified = true,
            };

            string[,] hubs =
            {
                { "Tokyo Office", "Main office network\nFloors 3 and 4" },
                { "Osaka Branch", "Branch office" },
                { "Nagoya Factory", "" },
                { "Sapporo Lab", "Research lab" },
                { "Fukuoka Sales", "Sales team (closed)" },
                { "Home NAS", "" },
                { "Data Center A", "Primary servers" },
                { "Quick Support", "On-demand remote support" },
                { "Data Center B", "Backup servers" },
                { "Test Bench", "" },
                { "Yokohama Warehouse", "Inventory terminals" },
                { "Kobe Port Office", "Shipping desk" },
            };

            for (int i = 1; i <= hubs.GetLength(0); i++)
            {
                int hubId = 100 + i;
                int userBase = 1000 + i * 10;
                bool quick = hubId == 108;
                bool enabled = hubId != 105 && !quick;

                HubRecord record = new HubRecord();
                record.Hub = new VpnHub
                {
                    id = hubId,
                    name = hubs[i - 1, 0],
                    description = hubs[i - 1, 1],
                    enabled = enabled ? 1 : 0,
                    quickHub = quick ? 1 : 0,
                    createdAt = new DateTime(2024, 1, 10 + i, 9, 0, 0, DateTimeKind.Utc),
                    startTime = 0,
                    endTime = 0,
                };
                record.ServerZone = i % 2 == 1 ? "jp-east-1" : "jp-west-1";
                record.Port = 20000 + hubId;
                record.StartedAt = enabled ? now - i * 3600 : 0;

                // the account's own client: disabled on one hub, missing on another
                if (hubId != 104)
                {
                    record.Users.Add(new VpnUser { id = userBase + 1, objectId = Account.id, type = "solritra_user", name = Account.email, enabled = hubId == 103 ? 0 : 1 });
                }
                record.Users.Add(new VpnUser { id = userBase + 2, objectId = 5000 + userBase + 2, type = "device", name = "Office gateway", enabled = 1 });
                record.Users.Add(new VpnUser { id = userBase + 3, objectId = 5000 + userBase + 3, type = "device", name = "File server", enabled = 1 });
                if (hubId == 102)
                {
                    // another account's client on the same hub
                    record.Users.Add(new VpnUser { id = userBase + 4, objectId = 4343, type = "solritra_user", name = "hanako.suzuki@company.example", enabled = 1 });
                }

                record.Routes.Add(new VpnHubRoutes { ipAddress = $"10.{i}.0.0", netmask = "255.255.255.0", via = (userBase + 2).ToString(), state = "active" });
                record.Routes.Add(new VpnHubRoutes { ipAddress = $"10.{i}.10.0", netmask = "255.255.255.0", via = (userBase + 3).ToString(), state = "inactive" });
                if (hubId != 104)
                {
                    record.Routes.Add(new VpnHubRoutes { ipAddress = $"192.168.{i}.0", netmask = "255.255.255.0", via = (userBase + 1).ToString(), state = "active" });
                }

                if (quick)
                {
                    record.QuickRoutes.Add(new QCVpnHubRoutes { ipAddress = "172.16.8.0", netmask = "255.255.255.0", name = "Support desk" });
                    record.QuickRoutes.Add(new QCVpnHubRoutes { ipAddress = "172.16.9.0", netmask = "255.255.255.0", name = "Remote PC" });
                }

                if (hubId == 101)
                {
                    // the account is already connected to this hub from another device
                    JObject session = new JObject();
                    session["type"] = "solritra_user";
                    session["name"] = Account.email;
                    record.Sessions.Add(session);
                }

                Hubs.Add(record);
            }
        }

        /// <summary>
        /// The current unix time in seconds
        /// </summary>
        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public HubRecord? FindHub(int hubId)
        {
            ExpireQuickHubs();
            return Hubs.FirstOrDefault(h => h.Hub.id == hubId);
        }

        /// <summary>
        /// Finds a hub client and the hub it belongs to
        /// </summary>
        public HubRecord? FindHubOfUser(int userId, out VpnUser? user)
        {
            ExpireQuickHubs();
            foreach (HubRecord record in Hubs)
            {
                user = record.Users.FirstOrDefault(u => u.id == userId);
                if (user != null)
                {
                    return record;
                }
            }
            user = null;
            return null;
        }

        /// <summary>
        /// Turns off the quick hubs whose time has run out
        /// </summary>
        public void ExpireQuickHubs()
        {
            long now = Now();
            foreach (HubRecord record in Hubs)
            {
                if (record.Hub.quickHub == 1 && record.Hub.endTime != 0 && record.Hub.endTime <= now)
                {
                    record.Hub.enabled = 0;
                    record.Hub.startTime = 0;
                    record.Hub.endTime = 0;
                    record.StartedAt = 0;
                }
            }
        }

        /// <summary>
        /// The OpenVPN client configuration of a hub
        /// </summary>
        public static string MakeOpenVpnConfig(HubRecord record)
        {
            StringBuilder config = new StringBuilder();
            config.Append($"# SOLRITRA VPN hub {record.Hub.id}: {record.Hub.name} (stand-in)\n");
            config.Append("client\n");
            config.Append("dev tun\n");
            config.Append("proto udp\n");
            config.Append($"remote 127.0.0.1 {record.Port} udp\n");
            config.Append("nobind\n");
            config.Append("persist-key\n");
            config.Append("persist-tun\n");
            config.Append("verb 3\n");
            return config.ToString();
        }

        /// <summary>
        /// Returns a new random string fit for a URL
        /// </summary>
        public static string NewSecret()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public string IssueCode()
        {
            string code = NewSecret();
            _codes.Add(code);
            return code;
        }

        /// <summary>
        /// Takes an authorization code: it can be taken only once
        /// </summary>
        public bool TakeCode(string code)
        {
            return _codes.Remove(code);
        }

        public TokenGrant IssueTokens(int accountId)
        {
            TokenGrant grant = new TokenGrant
            {
                AccessToken = NewSecret(),
                RefreshToken = NewSecret(),
                AccountId = accountId,
            };
            _byAccessToken[grant.AccessToken] = grant;
            _byRefreshToken[grant.RefreshToken] = grant;
            return grant;
        }

        /// <summary>
        /// Finds the grant of an access token
        /// </summary>
        public TokenGrant? FindByAccessToken(string accessToken)
        {
            TokenGrant? grant;
            _byAccessToken.TryGetValue(accessToken, out grant);
            return grant;
        }

        /// <summary>
        /// Exchanges a refresh token for a new pair; the old pair is retired
        /// </summary>
        public TokenGrant? Refresh(string refreshToken)
        {
            TokenGrant? grant;
            if (!_byRefreshToken.TryGetValue(refreshToken, out grant))
            {
                return null;
            }
            Revoke(grant);
            return IssueTokens(grant.AccountId);
        }

        public void Revoke(TokenGrant grant)
        {
            _byAccessToken.Remove(grant.AccessToken);
            _byRefreshToken.Remove(grant.RefreshToken);
        }

        /// <summary>
        /// Starts a channel job for the key; its work is done, and its result kept, once the job's delay has passed
        /// </summary>
        /// <returns>the channel to read the job through</returns>
        public string StartJob(string key, Func<JObject> work)
        {
            string channel = Guid.NewGuid().ToString("N");
            ChannelJob job = new ChannelJob
            {
                Key = key,
            };
            _jobs[channel] = job;

            _ = CompleteLaterAsync(job, work);
            return channel;
        }

        private async Task CompleteLaterAsync(ChannelJob job, Func<JObject> work)
        {
            await Task.Delay(_jobDelay);
            lock (Lock)
            {
                job.Result = work();
            }
        }

        public ChannelJob? FindJob(string channel)
        {
            ChannelJob? job;
            _jobs.TryGetValue(channel, out job);
            return job;
        }
    }
}
