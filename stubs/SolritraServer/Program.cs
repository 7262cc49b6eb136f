// Stand-in for the SOLRITRA service (API, status channels and sign-in), which cannot be had: serves under one root
// the three bases SOLRITRA VPN uses, /api/, /status/ and /account/, on 127.0.0.1 only. Point the client at it with
// SOLRITRA_BASE_URL=http://127.0.0.1:5080. The replies are the client's own definitions (src/API/Definitions.cs)
// written with Newtonsoft.Json; the sign-in is a plain OAuth code flow (PKCE is not checked) that signs in the seeded account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynoLix.API.Definitions;

namespace SolritraServer
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        private static readonly Store _store = new Store();

        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        private static readonly string[] _scopes =
        {
            "vpn_hubs:read", "vpn_hubs:write", "vpn_hub_users:read", "vpn_hub_users:write", "vpn_hub_routes:read",
        };

        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

            // 127.0.0.1 unless told otherwise with --urls
            if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }

            WebApplication app = builder.Build();

            app.Use(RequireBearerAsync);

            // api/
            app.MapGet("/api/", GetServerInfo);
            app.MapGet("/api/user", GetAccount);
            app.MapGet("/api/companies/{id:int}", GetCompany);
            app.MapGet("/api/vpn/hubs", GetHubs);
            app.MapGet("/api/vpn/hubs/users", GetHubUsers);
            app.MapGet("/api/vpn/hubs/users/config", GetHubUserConfig);
            app.MapPost("/api/vpn/hubs/users/{userId:int}/toggle", ToggleHubUserAsync);
            app.MapGet("/api/vpn/hubs/routes", GetHubRoutes);
            app.MapPut("/api/vpn/hubs/{id:int}/toggle", ToggleHubAsync);
            app.MapGet("/api/vpn/hubs/{id:int}/sessions", GetHubSessions);
            app.MapGet("/api/vpn/hubs/{id:int}/info", GetHubInfo);
            app.MapGet("/api/vpn/quick-hubs/{id:int}/users/config", GetQuickHubConfig);
            app.MapGet("/api/vpn/quick-hubs/{id:int}/routes", GetQuickHubRoutes);

            // status/
            app.MapGet("/status/channel/{channel}", GetChannel);

            // account/
            app.MapGet("/account/.well-known/openid-configuration", GetDiscovery);
            app.MapGet("/account/jwks", GetJwks);
            // Unlike an OAuth server, which rejects a request with an unknown client_id or
            // redirect_uri, this stub checks neither and sends a code to any redirect_uri given.
            app.MapGet("/account/authorize", Authorize);
            app.MapPost("/account/token", IssueTokenAsync);
            app.MapGet("/account/userinfo", GetUserInfo);
            app.MapPost("/account/token/revoke", RevokeTokens);

            app.Run();
        }

        // ---- replies ----

        private static IResult Json(object value, int statusCode = StatusCodes.Status200OK)
        {
            return Results.Text(JsonConvert.SerializeObject(value, _jsonSettings), "application/json", Encoding.UTF8, statusCode);
        }

        private static IResult Failure(int statusCode, string code)
        {
            return Json(new { success = false, errors = new[] { new Error { code = code } } }, statusCode);
        }

        /// <summary>
        /// The answer to a call whose result is read through a status channel
        /// </summary>
        private static IResult ChannelStarted(string channel)
        {
            HubsRequestInfo reply = new HubsRequestInfo();
            reply.success = true;
            reply.meta.channel = channel;
            return Json(reply);
        }

        private static JObject Completed(string type)
        {
            JObject result = new JObject();
            result["status"] = "completed";
            result["type"] = type;
            return result;
        }

        private static JObject OpenVpnConfigResult(HubRecord record)
        {
            JObject result = Completed("open_vpn_config");
            JObject config = new JObject();
            config["content"] = Store.MakeOpenVpnConfig(record);
            result["open_vpn_config"] = config;
            return result;
        }

        private static int? QueryInt(HttpRequest request, string name)
        {
            int value;
            if (int.TryParse(request.Query[name].ToString(), out value))
            {
                return value;
            }
            return null;
        }

        private static async Task<JObject> ReadJsonBodyAsync(HttpRequest request)
        {
            using StreamReader reader = new StreamReader(request.Body, Encoding.UTF8);
            return JObject.Parse(await reader.ReadToEndAsync());
        }

        // ---- bearer tokens ----

        private static string? GetBearerToken(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return header.Substring("Bearer ".Length).Trim();
            }
            return null;
        }

        private static TokenGrant? FindGrant(HttpRequest request)
        {
            string? token = GetBearerToken(request);
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            lock (_store.Lock)
            {
                return _store.FindByAccessToken(token);
            }
        }

        /// <summary>
        /// Answers 401 to a call under api/ (but api/ itself) or status/ without a valid access token
        /// </summary>
        private static async Task RequireBearerAsync(HttpContext context, RequestDelegate next)
        {
            PathString rest;
            bool api = context.Request.Path.StartsWithSegments("/api", out rest) && rest.HasValue && rest.Value != "/";
            bool status = context.Request.Path.StartsWithSegments("/status");

            if ((api || status) && FindGrant(context.Request) == null)
            {
                context.Response.Headers.WWWAuthenticate = "Bearer";
                await Failure(StatusCodes.Status401Unauthorized, "unauthorized").ExecuteAsync(context);
                return;
            }
            await next(context);
        }

        // ---- api/ ----

        private static IResult GetServerInfo()
        {
            return Json(new { build = "solritra-stand-in-1.0", server_time = Store.Now() });
        }

        private static IResult GetAccount()
        {
            lock (_store.Lock)
            {
                return Json(_store.Account);
            }
        }

        private static IResult GetCompany(int id)
        {
            lock (_store.Lock)
            {
                if (id != _store.Company.id)
                {
                    return Failure(StatusCodes.Status404NotFound, "not_found");
                }
                CompanyRequestInfo reply = new CompanyRequestInfo();
                reply.success = true;
                reply.company = _store.Company;
                return Json(reply);
            }
        }

        private static IResult GetHubs(HttpRequest request)
        {
            HubsRequestInfo reply = new HubsRequestInfo();
            reply.success = true;

            lock (_store.Lock)
            {
                _store.ExpireQuickHubs();
                IEnumerable<VpnHub> hubs = _store.Hubs.Select(h => h.Hub);

                if (request.Query.ContainsKey("id"))
                {
                    int? id = QueryInt(request, "id");
                    reply.vpnHubs = hubs.Where(h => h.id == id).ToList();
                    reply.meta.total = reply.vpnHubs.Count;
                    return Json(reply);
                }

                int offset = QueryInt(request, "offset") ?? 0;
                int limit = QueryInt(request, "limit") ?? 10;

                int? excludeId = QueryInt(request, "exclude_id");
                if (excludeId != null)
                {
                    hubs = hubs.Where(h => h.id != excludeId);
                }

                // search-fields=name,description&q=
                string search = request.Query["q"].ToString();
                if (!string.IsNullOrEmpty(search))
                {
                    string[] fields = request.Query["search-fields"].ToString().Split(',');
                    hubs = hubs.Where(h => (fields.Contains("name") && h.name.Contains(search, StringComparison.OrdinalIgnoreCase))
                        || (fields.Contains("description") && h.description.Contains(search, StringComparison.OrdinalIgnoreCase)));
                }

                List<VpnHub> found = hubs.ToList();
                reply.meta.total = found.Count;
                reply.vpnHubs = found.Skip(offset).Take(limit).ToList();
                return Json(reply);
            }
        }

        private static IResult GetHubUsers(HttpRequest request)
        {
            int hubId = QueryInt(request, "vpn_hub_id") ?? 0;
            lock (_store.Lock)
            {
                HubRecord? record = _store.FindHub(hubId);
                if (record == null)
                {
                    return Failure(StatusCodes.Status404NotFound, "not_found");
                }
                UserRequestInfo reply = new UserRequestInfo();
                reply.success = true;
                reply.vpnUsers = record.Users;
                return Json(reply);
            }
        }

        /// <summary>
        /// Starts a channel job on a hub client, keyed by the client's id
        /// </summary>
        private static IResult StartUserJob(int userId, Func<HubRecord, VpnUser, JObject> work)
        {
            lock (_store.Lock)
            {
                VpnUser? user;
                HubRecord? record = _store.FindHubOfUser(userId, out user);
                if (record == null || user == null)
                {
                    return Failure(StatusCodes.Status404NotFound, "not_found");
                }
                return ChannelStarted(_store.StartJob(userId.ToString(), () => work(record, user)));
            }
        }

        private static IResult GetHubUserConfig(HttpRequest request)
        {
            return StartUserJob(QueryInt(request, "vpn_hub_users") ?? 0, (record, user) =>
            {
                if (user.enabled != 1)
                {
                    JObject failed = new JObject();
                    failed["status"] = "failed";
                    failed["type"] = "open_vpn_config";
                    failed["error"] = "vpn_hub_user_disabled";
                    return failed;
                }
                return OpenVpnConfigResult(record);
            });
        }

        private static async Task<IResult> ToggleHubUserAsync(int userId, HttpRequest request)
        {
            JObject body = await ReadJsonBodyAsync(request);
            bool enabled = (bool?)body["enabled"] ?? false;
            return StartUserJob(userId, (record, user) =>
            {
                user.enabled = enabled ? 1 : 0;
                return Completed("vpn_hub_user_toggle");
            });
        }

        /// <summary>
        /// Starts a channel job on a hub, keyed by the hub's id
        /// </summary>
        private static IResult StartHubJob(int hubId, Func<HubRecord, JObject> work)
        {
            lock (_store.Lock)
            {
                HubRecord? record = _store.FindHub(hubId);
                if (record == null)
                {
                    return Failure(StatusCodes.Status404NotFound, "not_found");
                }
                return ChannelStarted(_store.StartJob(hubId.ToString(), () => work(record)));
            }
        }

        private static IResult GetHubRoutes(HttpRequest request)
        {
            return StartHubJob(QueryInt(request, "vpn_hub_id") ?? 0, record =>
            {
                RoutesRequestInfo result = new RoutesRequestInfo();
                result.status = "completed";
                result.hubRoutes = record.Routes;
                return JObject.FromObject(result);
            });
        }

        private static async Task<IResult> ToggleHubAsync(int id, HttpRequest request)
        {
            JObject body = await ReadJsonBodyAsync(request);
            bool enabled = (bool?)body["enabled"] ?? false;
            long duration = (long?)body["duration"] ?? 0;

            return StartHubJob(id, record =>
            {
                long now = Store.Now();
                VpnHub hub = record.Hub;
                hub.enabled = enabled ? 1 : 0;
                record.StartedAt = enabled ? (record.StartedAt == 0 ? now : record.StartedAt) : 0;
                // a quick hub runs for the duration it is started with
                if (hub.quickHub == 1 && (duration > 0 || !enabled))
                {
                    hub.startTime = enabled ? now : 0;
                    hub.endTime = enabled ? now + duration : 0;
                }
                return Completed("vpn_hub_toggle");
            });
        }

        private static IResult GetHubSessions(int id)
        {
            return StartHubJob(id, record =>
            {
                JObject result = Completed("vpn_sessions");
                result["vpn_sessions"] = new JArray(record.Sessions.Select(s => s.DeepClone()));
                return result;
            });
        }

        private static IResult GetHubInfo(int id)
        {
            return StartHubJob(id, record =>
            {
                _store.ExpireQuickHubs();
                bool online = record.Hub.enabled == 1;
                HubRequestInfo result = new HubRequestInfo();
                result.status = "completed";
                result.hubInfo.visualName = record.Hub.name;
                result.hubInfo.state = online ? "online" : "offline";
                result.hubInfo.serverZone = record.ServerZone;
                result.hubInfo.startedAt = online ? record.StartedAt : 0;
                return JObject.FromObject(result);
            });
        }

        private static IResult GetQuickHubConfig(int id)
        {
            return StartHubJob(id, OpenVpnConfigResult);
        }

        private static IResult GetQuickHubRoutes(int id)
        {
            lock (_store.Lock)
            {
                HubRecord? record = _store.FindHub(id);
                if (record == null || record.Hub.quickHub != 1)
                {
                    return Failure(StatusCodes.Status404NotFound, "not_found");
                }
                // meta.total counts the quick hub, as the client expects exactly one
                QCRoutesRequestInfo reply = new QCRoutesRequestInfo();
                reply.success = true;
                reply.meta.total = 1;
                reply.hubRoutes = record.QuickRoutes;
                return Json(reply);
            }
        }

        // ---- status/ ----

        private static IResult GetChannel(string channel)
        {
            lock (_store.Lock)
            {
                ChannelJob? job = _store.FindJob(channel);
                if (job == null)
                {
                    return Json(new { success = false }, StatusCodes.Status404NotFound);
                }
                JArray entries = new JArray();
                JObject pending = new JObject();
                pending["status"] = "pending";
                entries.Add(pending);
                if (job.Result != null)
                {
                    entries.Add(job.Result.DeepClone());
                }
                JObject data = new JObject();
                data[job.Key] = entries;
                JObject reply = new JObject();
                reply["success"] = true;
                reply["data"] = data;
                return Json(reply);
            }
        }

        // ---- account/ ----

        private static string GetAuthority(HttpRequest request)
        {
            return $"{request.Scheme}://{request.Host}{request.PathBase}/account/";
        }

        private static IResult GetDiscovery(HttpRequest request)
        {
            string authority = GetAuthority(request);
            return Json(new
            {
                issuer = authority,
                authorization_endpoint = authority + "authorize",
                token_endpoint = authority + "token",
                userinfo_endpoint = authority + "userinfo",
                jwks_uri = authority + "jwks",
                scopes_supported = _scopes,
                response_types_supported = new[] { "code" },
                response_modes_supported = new[] { "query" },
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
                subject_types_supported = new[] { "public" },
                id_token_signing_alg_values_supported = new[] { "RS256" },
                token_endpoint_auth_methods_supported = new[] { "none" },
                code_challenge_methods_supported = new[] { "S256" },
                claims_supported = new[] { "sub" },
            });
        }

        private static IResult GetJwks()
        {
            // no id_token is ever issued, so there is no key to publish
            return Json(new { keys = new object[0] });
        }

        // no sign-in page: the user is the seeded account, sent back to the client at once with a code
        private static IResult Authorize(HttpRequest request)
        {
            Dictionary<string, string?> answer = new Dictionary<string, string?>();
            lock (_store.Lock)
            {
                answer["code"] = _store.IssueCode();
            }
            answer["state"] = request.Query["state"].ToString();
            return Results.Redirect(QueryHelpers.AddQueryString(request.Query["redirect_uri"].ToString(), answer));
        }

        private static IResult TokenError(string error)
        {
            return Json(new { error = error }, StatusCodes.Status400BadRequest);
        }

        private static async Task<IResult> IssueTokenAsync(HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            string grantType = form["grant_type"].ToString();
            TokenGrant? tokens = null;

            lock (_store.Lock)
            {
                if (grantType == "authorization_code")
                {
                    if (!_store.TakeCode(form["code"].ToString()))
                    {
                        return TokenError("invalid_grant");
                    }
                    tokens = _store.IssueTokens(_store.Account.id);
                }
                else if (grantType == "refresh_token")
                {
                    tokens = _store.Refresh(form["refresh_token"].ToString());
                    if (tokens == null)
                    {
                        return TokenError("invalid_grant");
                    }
                }
                else
                {
                    return TokenError("unsupported_grant_type");
                }
            }

            return Json(new
            {
                access_token = tokens.AccessToken,
                token_type = "Bearer",
                expires_in = Store.AccessTokenSeconds,
                refresh_token = tokens.RefreshToken,
                scope = string.Join(' ', _scopes),
            });
        }

        private static IResult GetUserInfo(HttpRequest request)
        {
            TokenGrant? grant = FindGrant(request);
            if (grant == null)
            {
                return Failure(StatusCodes.Status401Unauthorized, "unauthorized");
            }
            return Json(new { sub = grant.AccountId.ToString() });
        }

        private static IResult RevokeTokens(HttpRequest request)
        {
            TokenGrant? grant = FindGrant(request);
            if (grant == null)
            {
                return Failure(StatusCodes.Status401Unauthorized, "unauthorized");
            }
            lock (_store.Lock)
            {
                _store.Revoke(grant);
            }
            return Json(new { success = true });
        }
    }
}
