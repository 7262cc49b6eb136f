/*
 * Wraps the remote service's REST endpoints behind one shared ApiManager, whose static HttpClients
 * and cancellation source serve every caller. A public client with the api base address fetches
 * the root document without authentication. A private client sends absolute URLs through
 * AuthenticationHandler, which attaches the bearer token and, on a 401, refreshes tokens once and
 * resends. Most methods return a Common.CustomResult that starts as Failed and is upgraded to Ok,
 * TimedOut or Exception; several get back a meta.channel value and poll it on the status address
 * every 500 ms until the entry at index 1 of data[id] reports "completed" or waitTimeout
 * milliseconds pass. Every request carries the shared cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynoLix.API.Definitions;
using SynoLix.Auth;
using Serilog;

namespace SynoLix.API
{
    public class ApiManager
    {
        // Setup our singleton instance
        private static ApiManager _instance = null;

        // Reuse our HttpClient for performance
        private static HttpClient _apiClientPublic = null;
        /// <summary>
        /// Has no BaseAddress, so every call through it builds an absolute URL from
        /// Common.GetSolritraBaseUrl, which lets one client reach the api, status and account
        /// addresses. Its handler adds the bearer header and the single refresh retry.
        /// </summary>
        private static HttpClient _apiClientPrivate = null;

        // Setup our cancellation token and source
        private static CancellationTokenSource _cancelTokenSource = null;

        /// <summary>
        /// Order matters only in that the cancellation source must exist before any request runs,
        /// because every method reads _cancelTokenSource.Token when it sends.
        /// </summary>
        private ApiManager()
        {
            // Initialize our public HttpClient
            InitPublicClient();

            // Initialize our private HttpClient
            InitPrivateClient();

            // Initialize our CancellationToken
            ResetCancelToken();
        }

        /// <summary>
        /// Gives the public client the api address as BaseAddress, so a GetAsync with an empty
        /// relative URI requests that base URL itself; IsSolritraApiUpAsync and GetServerTimeAsync
        /// both rely on this.
        /// </summary>
        private void InitPublicClient()
        {
            // Configure our HTTP instance
            _apiClientPublic = new HttpClient();
            _apiClientPublic.BaseAddress = new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api));
            // Caps each single HTTP exchange at 10 seconds. This is separate from the waitTimeout
            // of the polling loops: a loop with a 10000 ms budget can still spend up to 10 more
            // seconds inside one poll.
            _apiClientPublic.Timeout = TimeSpan.FromSeconds(10);
            // Every request from this client asks for JSON, matching the JObject and JsonConvert
            // parsing done on the responses.
            _apiClientPublic.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Wraps sends in AuthenticationHandler, so callers never set the Authorization header
        /// themselves; the token is read anew on each send, so a refreshed token takes effect
        /// without rebuilding the client.
        /// </summary>
        private void InitPrivateClient()
        {
            // Configure our HTTP instance
            _apiClientPrivate = new HttpClient(new AuthenticationHandler());
            // Same 10 second per-request cap as the public client; the waitTimeout of a polling
            // method does not shorten it.
            _apiClientPrivate.Timeout = TimeSpan.FromSeconds(10);
            _apiClientPrivate.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Creates the instance, and with it both clients and the first cancellation source, on the
        /// first read, then returns that same instance on every later read.
        /// </summary>
        public static ApiManager I
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ApiManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Cancels the current source, so every in-flight request holding its token stops, and so
        /// does any request started later, until ResetCancelToken installs a new source. Any
        /// exception thrown by Cancel is swallowed, so a caller never sees a failure from this
        /// method.
        /// </summary>
        public void CancelAllPendingRequests()
        {
            // Cancel any pending HTTP requests
            try
            {
                _cancelTokenSource.Cancel();
            }
            catch (Exception)
            {
                // DO NOTHING
            }
        }

        /// <summary>
        /// Requests started after this call get the new, uncancelled token; requests already
        /// running keep the token they were given when they started.
        /// </summary>
        public void ResetCancelToken()
        {
            _cancelTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Yields true only when the root URL answers with a success code and a JSON object that
        /// has a 'build' key. A non-success status, a body that is not a JSON object, a network
        /// error or a cancellation all leave the result false.
        /// </summary>
        public async Task<bool> IsSolritraApiUpAsync()
        {
            bool retVal = false;
            string responseContent = string.Empty;

            try
            {
                // An empty relative URI resolves to the public client's BaseAddress, so this
                // requests the API root itself.
                HttpResponseMessage response = await _apiClientPublic.GetAsync(string.Empty, _cancelTokenSource.Token);
                // Each request logs status, method and final URI at Verbose level, so these lines
                // appear only when the logger's minimum level admits Verbose.
                Log.Verbose($"ApiManager.IsSolritraApiUpAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");
                
                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.IsSolritraApiUpAsync(), response.Content: {responseContent}", responseContent);

                    // SOLRITRA doesn't publicly expose a REST endpoint which can be used to validate availability,
                    // but the root URL / Homepage does return JSON which contains a 'build' property that
                    // isn't available anywhere else.  Check for the existence of that property
                    if (JObject.Parse(responseContent.ToLower()).TryGetValue("build", out _))
                    {
                        // Reached only when the whole body, lowercased before parsing, is a JSON
                        // object containing 'build'. Because of the lowercasing, a key spelled
                        // 'Build' or 'BUILD' also counts.
                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including parse errors and cancellation, is logged at Debug and
                // swallowed, so callers only ever see false.
                Log.Debug(ex, $"ApiManager.IsSolritraApiUpAsync(), exception");
            }
            return retVal;
        }

        /// <summary>
        /// Reads the same root document as IsSolritraApiUpAsync and deserializes it into
        /// ServerInfo. Unlike the other methods it never sets Failed first, so on a non-success
        /// status the outcome keeps whatever CustomResult starts with and resultObj stays unset.
        /// </summary>
        public async Task<Common.CustomResult> GetServerTimeAsync()
        {
            HttpResponseMessage response = null;
            Common.CustomResult result = new Common.CustomResult();
            string responseContent = string.Empty;

            try
            {
                response = await _apiClientPublic.GetAsync(string.Empty, _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetServerTimeAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetServerTimeAsync(), response.Content: {responseContent}", responseContent);

                    // On success resultObj holds the ServerInfo object, which callers must cast
                    // back from object.
                    result.resultObj = JsonConvert.DeserializeObject<ServerInfo>(responseContent);
                    result.outcome = Common.CustomResult.Outcome.Ok;
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetServerTimeAsync(), exception");
                // An HttpRequestException wrapping a TimeoutException becomes TimedOut with no
                // exception attached; any other becomes Exception with the exception stored so the
                // caller can inspect it. The catch blocks of the later methods repeat this same
                // mapping.
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetServerTimeAsync(), exception");
                // The general catch applies the same inner-exception test, so a JSON parse error
                // or a cancellation from the shared token lands here and is reported as Exception
                // unless it wraps a TimeoutException.
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches one page of hubs: startIndex becomes offset and length becomes limit. With the
        /// defaults the first 10 hubs are asked for, with no exclusion and no search filter. On
        /// success resultObj is the whole HubsRequestInfo, not just the hub list.
        /// </summary>
        public async Task<Common.CustomResult> GetVpnHubsListAsync(uint startIndex = 0, uint length = 10, int excludeHubId = -1, string searchStr = "")
        {
            HttpResponseMessage response = null;
            HubsRequestInfo hubRequest = null;
            Common.CustomResult result = new Common.CustomResult();
            string responseContent = string.Empty;

            try
            {
                // Setting Failed first means a non-success status, or a body whose success flag is
                // false, ends as Failed rather than as CustomResult's default.
                result.outcome = Common.CustomResult.Outcome.Failed;
                string filterQueryString = string.Empty;

                // -1 is the "no exclusion" value; any other id, including 0, adds an exclude_id
                // filter.
                if (excludeHubId != -1)
                {
                    filterQueryString = $"&exclude_id={excludeHubId}";
                }
                if (!string.IsNullOrEmpty(searchStr))
                {
                    // The search term is URL-encoded, so spaces and '&' cannot break the query;
                    // WebUtility.UrlEncode turns a space into '+'. The search only covers the name
                    // and description fields.
                    filterQueryString += $"&search-fields=name,description&q=" + WebUtility.UrlEncode(searchStr);
                }

                // For example, startIndex 20, length 10, excludeHubId 5 and searchStr "a b" append
                // "vpn/hubs?offset=20&limit=10&exclude_id=5&search-fields=name,description&q=a+b"
                // straight after the base URL's string form. Because nothing is inserted between
                // them, the base string must end in '/'.
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs?offset={startIndex}&limit={length}{filterQueryString}", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetVpnHubsListAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetVpnHubsListAsync(), response.Content: {responseContent}", responseContent);

                    hubRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    // A 2xx reply can still carry success=false in its body, and that case stays
                    // Failed.
                    if (hubRequest.success)
                    {
                        result.outcome = Common.CustomResult.Outcome.Ok;
                        result.resultObj = hubRequest;
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetVpnHubsListAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetVpnHubsListAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the caller's own entry among the hub's users, enables it if needed and allowed,
        /// asks for its connection config, then polls the returned channel until the config is
        /// ready. On Ok, resultObj is the config text as a string. No matching user yields
        /// ErrorVpnHubClientAccess, and a disabled user with enableUser false yields
        /// ErrorVpnHubClientDisabled.
        /// </summary>
        public async Task<Common.CustomResult> GetVpnConfigAsync(int hubId,int accUserId, uint waitTimeout = 10000, bool enableUser = true)
        {
            HttpResponseMessage response = null;
            UserRequestInfo userRequest = null;
            Common.CustomResult result = new Common.CustomResult();
            JObject jsonResult = null;
            string responseContent = string.Empty;
            Stopwatch watch = new Stopwatch();
            bool userExists = false;
            try
            {
                // Replaces result with the lookup's own result. If that outcome isn't Ok, none of
                // the later branches run and the lookup's Failed, TimedOut or Exception is
                // returned unchanged.
                result = await GetHubUserInfoAsync(hubId);

                if (result.outcome == Common.CustomResult.Outcome.Ok)
                {
                    userRequest = (UserRequestInfo)result.resultObj;
                    result.ResetState();

                    if (userRequest.success)
                    {
                        // A user matches only when objectId equals accUserId and type is exactly
                        // "solritra_user", case-sensitive. Only the first match is handled,
                        // because the unconditional break at the end of its block leaves the loop.
                        foreach (VpnUser user in userRequest.vpnUsers)
                        {
                            if (user.objectId == accUserId && user.type.Equals("solritra_user"))
                            {
                                userExists = true;
                                // Anything other than 1 counts as disabled.
                                if (user.enabled != 1)
                                {
                                    if (enableUser)
                                    {
                                        // Enabling runs its own polling with EnableVpnUserAsync's
                                        // default 10000 ms budget, not this method's waitTimeout,
                                        // so the whole call can take about the two budgets added
                                        // together.
                                        result = await EnableVpnUserAsync(user.id);

                                        if (result.outcome != Common.CustomResult.Outcome.Ok)
                                        {
                                            // A failed, timed-out or faulted enable is passed
                                            // straight back, and the config is never requested.
                                            return result;
                                        }
                                        result.ResetState();
                                    }
                                    else
                                    {
                                        // Returned without any further request, so a caller can
                                        // tell this case apart from a missing user.
                                        result.outcome = Common.CustomResult.Outcome.ErrorVpnHubClientDisabled;
                                        return result;
                                    }
                                }
                                // From here any early break out of the user block leaves Failed,
                                // unless the timeout check after polling turns it into TimedOut.
                                result.outcome = Common.CustomResult.Outcome.Failed;
                                // The config is asked for by the hub-user record's id (user.id),
                                // not by the account-level accUserId that was matched.
                                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/users/config?vpn_hub_users={user.id}", _cancelTokenSource.Token);
                                Log.Verbose($"ApiManager.GetVpnConfigAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                                // Leaving the foreach here keeps userExists true, so the outcome
                                // stays Failed rather than becoming ErrorVpnHubClientAccess.
                                if (!response.IsSuccessStatusCode) break;

                                responseContent = await response.Content.ReadAsStringAsync();
                                Log.Verbose($"ApiManager.GetVpnConfigAsync(), response.Content: {responseContent}", responseContent);

                                HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                                // The body's meta.channel is the key for the status polling below;
                                // a body with success false ends the attempt as Failed.
                                if (!fetchRequest.success) break;

                                // Each pass waits 500 ms before asking, so with the default 10000
                                // ms budget there are at most about 20 polls, fewer when the
                                // requests themselves are slow.
                                watch.Restart();
                                while (watch.ElapsedMilliseconds < waitTimeout)
                                {
                                    await Task.Delay(500);

                                    // Polls go to the status address, not the api address; they
                                    // still use the private client, so the bearer token and
                                    // refresh retry apply.
                                    response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                                    Log.Verbose($"ApiManager.GetVpnConfigAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");
                                    
                                    if (!response.IsSuccessStatusCode) break;

                                    responseContent = await response.Content.ReadAsStringAsync();
                                    // The content may hold the connection config with its keys, so only its length is logged
                                    Log.Verbose($"ApiManager.GetVpnConfigAsync(), response.Content length: {responseContent.Length}");

                                    jsonResult = JObject.Parse(responseContent);
                                    // A poll whose body reports success false stops polling at
                                    // once with Failed, instead of retrying until the deadline.
                                    if (!(bool)jsonResult["success"])
                                    {
                                        break;
                                    }

                                    // data is keyed by the hub-user id as a string, and the code
                                    // reads its element at index 1; while that array has one
                                    // element or none, the loop keeps waiting.
                                    if (jsonResult["data"][user.id.ToString()].Count() > 1)
                                    {
                                        // The status comparison ignores case, so "Completed"
                                        // counts too. Any other status simply means polling
                                        // continues.
                                        string status = jsonResult["data"][user.id.ToString()][1]["status"].ToString();

                                        if (status.ToLower().Equals("completed"))
                                        {
                                            // We need to get our data here
                                            result.resultObj = (string)jsonResult["data"][user.id.ToString()][1]["open_vpn_config"]["content"];
                                            // Only a completed entry yields Ok; the config content
                                            // has already been stored as a string in resultObj.
                                            result.outcome = Common.CustomResult.Outcome.Ok;
                                            break;
                                        }
                                    }
                                }
                                // Stopping the watch freezes the elapsed time used by the check
                                // below.
                                watch.Stop();

                                // TimedOut is reported only when the budget ran out without
                                // success; a break caused by a failed poll before the deadline
                                // leaves Failed.
                                if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                                {
                                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                                }
                                // Whatever the result, only this first matching user is ever
                                // tried.
                                break;
                            }
                        }
                        // Also reached when the hub has no users at all, and only when the user
                        // list lookup itself succeeded.
                        if (userExists == false)
                        {
                            result.outcome = Common.CustomResult.Outcome.ErrorVpnHubClientAccess;
                        }
                    }
                }                
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetVpnConfigAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetVpnConfigAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Does the same as GetVpnConfigAsync for a quick hub, but skips the user lookup and enable
        /// step. The config is requested directly from the quick-hubs path, and polling is keyed by
        /// hubId instead of a hub-user id. On Ok, resultObj is the config text.
        /// </summary>
        public async Task<Common.CustomResult> GetQCVpnConfigAsync(int hubId, uint waitTimeout = 10000)
        {
            HttpResponseMessage response = null;
            Common.CustomResult result = new Common.CustomResult();
            JObject jsonResult = null;
            string responseContent = string.Empty;
            Stopwatch watch = new Stopwatch();
            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;

                // One request both names the hub and returns the channel; there is no per-user id
                // in this path.
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/quick-hubs/{hubId}/users/config", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetQCVpnConfigAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetQCVpnConfigAsync(), response.Content: {responseContent}", responseContent);

                    HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (fetchRequest.success)
                    {
                        watch.Restart();
                        while (watch.ElapsedMilliseconds < waitTimeout)
                        {
                            await Task.Delay(500);

                            response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                            Log.Verbose($"ApiManager.GetQCVpnConfigAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                            if (!response.IsSuccessStatusCode) break;

                            responseContent = await response.Content.ReadAsStringAsync();
                            // The content may hold the connection config with its keys, so only its length is logged
                            Log.Verbose($"ApiManager.GetQCVpnConfigAsync(), response.Content length: {responseContent.Length}");

                            jsonResult = JObject.Parse(responseContent);
                            if (!(bool)jsonResult["success"])
                            {
                                break;
                            }

                            // Here the status entry is read at data[hubId][1]; while that array
                            // has one element or none, the loop keeps waiting.
                            if (jsonResult["data"][hubId.ToString()].Count() > 1)
                            {
                                string status = jsonResult["data"][hubId.ToString()][1]["status"].ToString();

                                if (status.ToLower().Equals("completed"))
                                {
                                    // We need to get our data here
                                    result.resultObj = (string)jsonResult["data"][hubId.ToString()][1]["open_vpn_config"]["content"];
                                    result.outcome = Common.CustomResult.Outcome.Ok;
                                    break;
                                }
                            }
                        }
                        watch.Stop();

                        // As in the other polling methods, TimedOut replaces Failed only when the
                        // budget ran out; an early break leaves Failed.
                        if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            result.outcome = Common.CustomResult.Outcome.TimedOut;
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetQCVpnConfigAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetQCVpnConfigAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the hub's user list as a UserRequestInfo in resultObj. GetVpnConfigAsync calls
        /// it to find the caller's entry, and GetVpnHubActiveRoutesAsync calls it to map route ids
        /// to names. Ok requires both a 2xx status and success true in the body.
        /// </summary>
        public async Task<Common.CustomResult> GetHubUserInfoAsync(int hubId)
        {
            Common.CustomResult result = new Common.CustomResult();
            HttpResponseMessage response = null;
            UserRequestInfo userRequest = null;
            string responseContent = string.Empty;
            try
            {
                // Failed is preset so that a non-success status or a success=false body needs no
                // extra branch.
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/users?vpn_hub_id={hubId}", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetHubUserInfoAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetHubUserInfoAsync(), response.Content: {responseContent}", responseContent);

                    userRequest = JsonConvert.DeserializeObject<UserRequestInfo>(responseContent);

                    // resultObj is set only on success; on any other outcome it keeps
                    // CustomResult's initial value.
                    if (userRequest.success)
                    {
                        result.outcome = Common.CustomResult.Outcome.Ok;
                        result.resultObj = userRequest;
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetHubUserInfoAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetHubUserInfoAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Switches a hub on with a PUT to its toggle path, then polls the returned channel until
        /// the hub's status entry is completed. On Ok nothing is placed in resultObj. A positive
        /// quickHubDuration adds a duration field; zero or a negative value sends only the enabled
        /// flag.
        /// </summary>
        public async Task<Common.CustomResult> EnableVpnHubAsync(int hubId, uint waitTimeout = 10000, long quickHubDuration = 0)
        {
            Common.CustomResult result = new Common.CustomResult();
            HttpResponseMessage response = null;
            Stopwatch watch = new Stopwatch();
            JObject jsonResult = null;
            string responseContent = string.Empty;
            StringContent reqContent = null;

            try
            {
                if (quickHubDuration > 0)
                {
                    // The doubled braces produce literal JSON braces, so quickHubDuration 3600
                    // sends {"duration": 3600, "enabled": true}. The value is written as a plain
                    // number with no unit attached.
                    reqContent = new StringContent($"{{\"duration\": {quickHubDuration}, \"enabled\": true}}", Encoding.ASCII, "application/json");
                }
                else
                {
                    reqContent = new StringContent("{\"enabled\":true}", Encoding.ASCII, "application/json");
                }
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.PutAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/{hubId}/toggle", reqContent, _cancelTokenSource.Token);
                // This log line also includes the request body, read back from the StringContent
                // that was sent.
                Log.Verbose($"ApiManager.EnableVpnHubAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}, {response.RequestMessage.Content.ReadAsStringAsync().Result}");


                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.EnableVpnHubAsync(), response.Content: {responseContent}", responseContent);

                    HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (fetchRequest.success)
                    {
                        watch.Restart();
                        while (watch.ElapsedMilliseconds < waitTimeout)
                        {
                            await Task.Delay(500);

                            response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                            Log.Verbose($"ApiManager.EnableVpnHubAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                            if (!response.IsSuccessStatusCode) break;

                            responseContent = await response.Content.ReadAsStringAsync();
                            Log.Verbose($"ApiManager.EnableVpnHubAsync(), response.Content: {responseContent}", responseContent);

                            jsonResult = JObject.Parse(responseContent);
                            if ((!(bool)jsonResult["success"]))
                            {
                                break;
                            }

                            // Completion is read from data[hubId][1], the same layout the config
                            // methods use.
                            if (jsonResult["data"][hubId.ToString()].Count() > 1)
                            {
                                string status = jsonResult["data"][hubId.ToString()][1]["status"].ToString();

                                if (status.ToLower().Equals("completed"))
                                {
                                    
                                    // Only the outcome marks success; callers of this method get
                                    // no object back.
                                    result.outcome = Common.CustomResult.Outcome.Ok;
                                    break;
                                }
                            }
                        }
                        watch.Stop();

                        if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            result.outcome = Common.CustomResult.Outcome.TimedOut;
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.EnableVpnHubAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.EnableVpnHubAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Enables one hub-user record with a POST to its toggle path, where hubs use PUT, then
        /// polls until that user's status entry is completed. In this class it is called only by
        /// GetVpnConfigAsync. On Ok, resultObj is true.
        /// </summary>
        private async Task<Common.CustomResult> EnableVpnUserAsync(int userId, uint waitTimeout = 10000)
        {
            Common.CustomResult result = new Common.CustomResult();
            HttpResponseMessage response = null;
            Stopwatch watch = new Stopwatch();
            JObject jsonResult = null;
            string responseContent = string.Empty;
            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                // The body always asks for enabled true; this method cannot disable a user.
                response = await _apiClientPrivate.PostAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/users/{userId}/toggle", new StringContent("{\"enabled\":true}", Encoding.ASCII, "application/json"), _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.EnableVpnUserAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}, {response.RequestMessage.Content.ReadAsStringAsync().Result}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.EnableVpnUserAsync(), response.Content: {responseContent}", responseContent);

                    HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (fetchRequest.success)
                    {
                        watch.Restart();
                        while (watch.ElapsedMilliseconds < waitTimeout)
                        {
                            await Task.Delay(500);

                            response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                            Log.Verbose($"ApiManager.EnableVpnUserAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                            if (!response.IsSuccessStatusCode) break;

                            responseContent = await response.Content.ReadAsStringAsync();
                            Log.Verbose($"ApiManager.EnableVpnUserAsync(), response.Content: {responseContent}", responseContent);

                            jsonResult = JObject.Parse(responseContent);
                            if ((!(bool)jsonResult["success"]))
                            {
                                break;
                            }

                            // The status entry is keyed by the userId passed in, as a string.
                            if (jsonResult["data"][userId.ToString()].Count() > 1)
                            {
                                string status = jsonResult["data"][userId.ToString()][1]["status"].ToString();

                                if (status.ToLower().Equals("completed"))
                                {

                                    result.outcome = Common.CustomResult.Outcome.Ok;
                                    // true is stored only on success, so callers that check
                                    // resultObj alone still see it unset on failure.
                                    result.resultObj = true;
                                    break;
                                }
                            }
                        }
                        watch.Stop();

                        if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            result.outcome = Common.CustomResult.Outcome.TimedOut;
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.EnableVpnUserAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.EnableVpnUserAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Reports in resultObj whether the hub currently has at least one session of type
        /// "solritra_user". resultObj is set to false before any request, so a failure, timeout or
        /// exception also carries false. Ok means the check completed, whether the answer is true
        /// or false.
        /// </summary>
        public async Task<Common.CustomResult> DoesVpnHubSessionExistAsync(int hubId, uint waitTimeout = 10000)
        {
            HttpResponseMessage response = null;
            Common.CustomResult result = new Common.CustomResult();
            Stopwatch watch = new Stopwatch();
            string responseContent = string.Empty;
            JObject jsonResult = null;

            try
            {
                // The false default here is what keeps resultObj a bool on every return path that
                // gets past this line.
                result.resultObj = false;
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/{hubId}/sessions", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.DoesVpnHubSessionExistAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {

                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.DoesVpnHubSessionExistAsync(), response.Content: {responseContent}", responseContent);

                    HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (fetchRequest.success)
                    {
                        watch.Restart();
                        while (watch.ElapsedMilliseconds < waitTimeout)
                        {
                            await Task.Delay(500);

                            response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                            Log.Verbose($"ApiManager.DoesVpnHubSessionExistAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");
                            
                            if (!response.IsSuccessStatusCode) break;

                            responseContent = await response.Content.ReadAsStringAsync();
                            Log.Verbose($"ApiManager.DoesVpnHubSessionExistAsync(), response.Content: {responseContent}", responseContent);

                            jsonResult = JObject.Parse(responseContent);
                            if (!(bool)jsonResult["success"])
                            {
                                break;
                            }

                            if (jsonResult["data"][hubId.ToString()].Count() > 1)
                            {
                                string status = jsonResult["data"][hubId.ToString()][1]["status"].ToString();
                                string type = jsonResult["data"][hubId.ToString()][1]["type"].ToString();

                                // All three must hold: a completed status, a type of
                                // "vpn_sessions" (both compared ignoring case) and a present
                                // vpn_sessions field. Otherwise polling continues.
                                if (status.ToLower().Equals("completed") && type.ToLower().Equals("vpn_sessions") && jsonResult["data"][hubId.ToString()][1]["vpn_sessions"] != null)
                                {
                                    result.outcome = Common.CustomResult.Outcome.Ok;
                                    // An empty session list still gives Ok, with resultObj left
                                    // false.
                                    if (jsonResult["data"][hubId.ToString()][1]["vpn_sessions"].Count() > 0)
                                    {
                                        for (int i = 0; i < jsonResult["data"][hubId.ToString()][1]["vpn_sessions"].Count(); i++)
                                        {
                                            // The first session whose type is "solritra_user",
                                            // ignoring case, sets true and stops the scan;
                                            // sessions of other types are ignored.
                                            if (jsonResult["data"][hubId.ToString()][1]["vpn_sessions"][i]["type"].ToString().ToLower().Equals("solritra_user"))
                                            {
                                                result.resultObj = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Once a completed sessions entry is seen, polling ends
                                    // whether a matching session was found or not.
                                    break;
                                }
                            }


                        }
                        watch.Stop();

                        if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            result.outcome = Common.CustomResult.Outcome.TimedOut;
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "DoesVpnHubSessionExistAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "DoesVpnHubSessionExistAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up one hub by id. resultObj becomes that hub's object only if the body reports
        /// success, exactly one match, and that match's id equals hubId. Zero matches, several
        /// matches or a different id all leave Failed.
        /// </summary>
        public async Task<Common.CustomResult> GetVpnHubDetailsAsync(int hubId)
        {
            Common.CustomResult result = new Common.CustomResult();
            HubsRequestInfo request = null;
            HttpResponseMessage response = null;
            string responseContent = string.Empty;

            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs?id={hubId}", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetVpnHubDetailsAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetVpnHubDetailsAsync(), response.Content: {responseContent}", responseContent);

                    request = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    // The && chain is evaluated left to right, so vpnHubs[0] is read only after
                    // success is true and total equals 1.
                    if (request.success && request.meta.total == 1 && request.vpnHubs[0].id == hubId)
                    {
                        result.resultObj = request.vpnHubs[0];
                        result.outcome = Common.CustomResult.Outcome.Ok;
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetVpnHubDetailsAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetVpnHubDetailsAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Requests hub info and polls its channel. Unlike the config methods, once data[hubId] has
        /// a second element, a status other than completed ends polling at once with Failed instead
        /// of waiting. On Ok, resultObj is the HubRequestInfo object.
        /// </summary>
        public async Task<Common.CustomResult> GetVpnHubInfoAsync(int hubId, uint waitTimeout = 10000)
        {
            Common.CustomResult result = new Common.CustomResult();
            HttpResponseMessage response = null;
            HubRequestInfo hubInfo = null;
            Stopwatch watch = new Stopwatch();
            JObject jsonResult = null;
            string responseContent = string.Empty;
            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/{hubId}/info", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetVpnHubInfoAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetVpnHubInfoAsync(), response.Content: {responseContent}", responseContent);

                    HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (fetchRequest.success)
                    {
                        watch.Restart();
                        while (watch.ElapsedMilliseconds < waitTimeout)
                        {
                            await Task.Delay(500);

                            response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                            Log.Verbose($"ApiManager.GetVpnHubInfoAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                            if (!response.IsSuccessStatusCode) break;

                            responseContent = await response.Content.ReadAsStringAsync();
                            Log.Verbose($"ApiManager.GetVpnHubInfoAsync(), response.Content: {responseContent}", responseContent);

                            jsonResult = JObject.Parse(responseContent);
                            if (!(bool)jsonResult["success"])
                            {
                                break;
                            }

                            // Parse the "data" -> "<hub-id>" -> 1 portion as HubRequestInfo
                            if (jsonResult["data"][hubId.ToString()].Count() > 1)
                            {
                                // The element at index 1 is mapped straight onto HubRequestInfo,
                                // so its status and other fields come from the same JSON object.
                                hubInfo = jsonResult["data"][hubId.ToString()][1].ToObject<HubRequestInfo>();
                                // The status test ignores case.
                                if (!hubInfo.status.ToLower().Equals("completed"))
                                {
                                    break;
                                }

                                result.outcome = Common.CustomResult.Outcome.Ok;
                                result.resultObj = hubInfo;
                                break;
                            }
                        }
                        watch.Stop();

                        if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            result.outcome = Common.CustomResult.Outcome.TimedOut;
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetVpnHubInfoAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetVpnHubInfoAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the hub's routes with every non-active route removed and each remaining route's
        /// via field replaced by the matching user's name. If no user matches, via becomes an empty
        /// string. On Ok, resultObj is the modified RoutesRequestInfo.
        /// </summary>
        public async Task<Common.CustomResult> GetVpnHubActiveRoutesAsync(int hubId, uint waitTimeout = 10000)
        {
            Common.CustomResult result = new Common.CustomResult();
            HttpResponseMessage response = null;
            UserRequestInfo userRequest = null;
            Stopwatch watch = new Stopwatch();
            JObject jsonResult = null;
            string responseContent = string.Empty;
            // Caches each via id's resolved name for this call, so the user list is scanned once
            // per distinct id however many routes share it.
            Dictionary<string, string> viaIds = new Dictionary<string, string>();
            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs/routes?vpn_hub_id={hubId}", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetVpnHubActiveRoutesAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetVpnHubActiveRoutesAsync(), response.Content: {responseContent}", responseContent);

                    HubsRequestInfo fetchRequest = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (fetchRequest.success)
                    {
                        watch.Restart();
                        while (watch.ElapsedMilliseconds < waitTimeout)
                        {
                            await Task.Delay(500);

                            response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.status))}channel/{fetchRequest.meta.channel}", _cancelTokenSource.Token);
                            Log.Verbose($"ApiManager.GetVpnHubActiveRoutesAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                            if (!response.IsSuccessStatusCode) break;

                            responseContent = await response.Content.ReadAsStringAsync();
                            Log.Verbose($"ApiManager.GetVpnHubActiveRoutesAsync(), response.Content: {responseContent}", responseContent);

                            jsonResult = JObject.Parse(responseContent);
                            if (!(bool)jsonResult["success"])
                            {
                                break;
                            }

                            if (jsonResult["data"][hubId.ToString()].Count() > 1)
                            {
                                // First check if the status is completed
                                RoutesRequestInfo routeRequest = jsonResult["data"][hubId.ToString()][1].ToObject<RoutesRequestInfo>();
                                // A status other than completed ends polling with Failed at once;
                                // it is not retried.
                                if (!routeRequest.status.ToLower().Equals("completed"))
                                {
                                    break;
                                }

                                // Now lookup our users to acquire the name of the user accessing the connection
                                if (routeRequest.hubRoutes.Count > 0)
                                {
                                    // The user list is fetched only when there are routes to
                                    // label. With no routes, userRequest stays null, which is
                                    // harmless because the loop below then has nothing to walk.
                                    result = await GetHubUserInfoAsync(hubId);
                                    if (result.outcome == Common.CustomResult.Outcome.Ok)
                                    {
                                        userRequest = (UserRequestInfo)result.resultObj;
                                        if (userRequest.success == false)
                                        {
                                            // The lookup's Ok is turned back into Failed, and the
                                            // break leaves polling without labelling any route.
                                            result.outcome = Common.CustomResult.Outcome.Failed;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // On a failed lookup, result now holds that lookup's
                                        // outcome, such as TimedOut or Exception, and that is what
                                        // this method reports unless the budget check after the
                                        // loop turns it into TimedOut.
                                        break;
                                    }
                                }

                                // Build the list of connected clients, which we'll determine via the route state
                                foreach (VpnHubRoutes route in routeRequest.hubRoutes.ToList())
                                {
                                    // The loop walks a ToList copy, so removing from
                                    // routeRequest.hubRoutes inside it does not disturb the
                                    // enumeration. The state test ignores case, so "Active" is
                                    // kept too.
                                    if (!route.state.ToLower().Equals("active"))
                                    {
                                        routeRequest.hubRoutes.Remove(route);
                                        continue;
                                    }

                                    // Here we'll attach the name of the connection user
                                    if (!viaIds.ContainsKey(route.via))
                                    {
                                        // The empty entry is stored before searching, so a via id
                                        // with no matching user resolves to an empty string and is
                                        // not searched for again.
                                        viaIds.Add(route.via, string.Empty);
                                        foreach (VpnUser user in userRequest.vpnUsers)
                                        {
                                            // Matches by comparing user.id as a string with via: a
                                            // via of "42" picks the user whose id is 42 and caches
                                            // that user's name.
                                            if (user.id.ToString().Equals(route.via))
                                            {
                                                viaIds[route.via] = user.name;
                                                break;
                                            }
                                        }
                                    }
                                    // After this line via holds a display name, not an id, so
                                    // callers cannot recover the original id from the returned
                                    // routes.
                                    route.via = viaIds[route.via];
                                }

                                result.resultObj = routeRequest;
                                result.outcome = Common.CustomResult.Outcome.Ok;
                                break;
                            }
                        }
                        watch.Stop();

                        if (watch.ElapsedMilliseconds > waitTimeout && result.outcome != Common.CustomResult.Outcome.Ok)
                        {
                            result.outcome = Common.CustomResult.Outcome.TimedOut;
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetVpnHubActiveRoutesAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetVpnHubActiveRoutesAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches a quick hub's routes in a single request with no channel polling. It is accepted
        /// only when the body reports success and meta.total is exactly 1, and then resultObj is
        /// the whole QCRoutesRequestInfo.
        /// </summary>
        public async Task<Common.CustomResult> GetQCVpnHubRoutesAsync(int hubId)
        {
            Common.CustomResult result = new Common.CustomResult();
            QCRoutesRequestInfo request = null;
            HttpResponseMessage response = null;
            string responseContent = string.Empty;

            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/quick-hubs/{hubId}/routes", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetQCVpnHubRoutesAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetQCVpnHubRoutesAsync(), response.Content: {responseContent}", responseContent);

                    request = JsonConvert.DeserializeObject<QCRoutesRequestInfo>(responseContent);

                    if (request.success && request.meta.total == 1)
                    {
                        result.resultObj = request;
                        result.outcome = Common.CustomResult.Outcome.Ok;
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetQCVpnHubRoutesAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetQCVpnHubRoutesAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps the signed-in account's state onto outcomes: Ok with the AccountInfo, a terms or
        /// email prompt, or ApiLoginNeeded. A 401 only gets here after AuthenticationHandler has
        /// already tried one token refresh and resend.
        /// </summary>
        public async Task<Common.CustomResult> GetAccountInfoAsync()
        {
            Common.CustomResult result = new Common.CustomResult();
            AccountInfo info = null;
            string responseContent = string.Empty;
            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                HttpResponseMessage response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}user", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetAccountInfoAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                // The body is read and parsed before the status check, because the 403 branch
                // below needs the errors list from an error reply.
                responseContent = await response.Content.ReadAsStringAsync();
                Log.Verbose($"ApiManager.GetAccountInfoAsync(), response.Content: {responseContent}", responseContent);
                info = JsonConvert.DeserializeObject<AccountInfo>(responseContent);

                if (response.IsSuccessStatusCode)
                {
                    if (info.success)
                    {
                        // Ok requires all three flags. When only tosAccepted is false the outcome
                        // is AccountAcceptTos; every other combination gives AccountAcceptTosTc.
                        if (!(info.termsConditions && info.tosAccepted && info.emailVerified))
                        {
                            // If we get here, it means that the account still has pending policies
                            // to accept or its email to verify
                            if (!info.tosAccepted && info.termsConditions && info.emailVerified)
                            {
                                result.outcome = Common.CustomResult.Outcome.AccountAcceptTos;
                            }
                            else
                            {
                                // For example, termsConditions true, tosAccepted false and
                                // emailVerified false lands here, because an unverified email
                                // rules out the AccountAcceptTos case.
                                result.outcome = Common.CustomResult.Outcome.AccountAcceptTosTc;
                            }
                        }
                        else
                        {
                            // Success!
                            result.resultObj = info;
                            result.outcome = Common.CustomResult.Outcome.Ok;
                        }
                    }
                    else // Account is not validated
                    {
                        // A 2xx reply with success false changes the outcome only when it carries
                        // an "unauthorized" code, compared ignoring case; any other error code
                        // leaves Failed.
                        if (info.errors != null)
                        {
                            foreach (Error error in info.errors)
                            {
                                // Fail-safe in some situations where the http error code may be wrong.  
                                if (error.code.ToLower().Equals("unauthorized"))
                                {
                                    result.outcome = Common.CustomResult.Outcome.ApiLoginNeeded;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Determine whether we need to login via browser or verification of the email
                else
                {
                    // 401 means the refresh and resend in AuthenticationHandler did not produce an
                    // authorized reply, so the user has to sign in again.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Call returns unauthorized, so a new login is needed
                        result.outcome = Common.CustomResult.Outcome.ApiLoginNeeded;
                    }
                    else if (response.StatusCode == HttpStatusCode.Forbidden && info != null && info.success == false && info.errors != null)
                    {
                        // Call returns forbidden because email not verified.
                        foreach (Error error in info.errors)
                        {
                            // On 403 only the "email_not_verified" code, compared ignoring case,
                            // is recognized; any other 403 or status keeps Failed.
                            if (error.code.ToLower().Equals("email_not_verified"))
                            {
                                result.outcome = Common.CustomResult.Outcome.AccountAcceptTosTc;
                                break;
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetAccountInfoAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetAccountInfoAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the company record for companyId. On success resultObj is company.remainingData as
        /// returned by the API, with no conversion applied here.
        /// </summary>
        public async Task<Common.CustomResult> GetDataPackRemainingAsync(int companyId)
        {
            Common.CustomResult result = new Common.CustomResult();
            CompanyRequestInfo request = null;
            HttpResponseMessage response = null;
            string responseContent = string.Empty;
            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}companies/{companyId}", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.GetDataPackRemainingAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.GetDataPackRemainingAsync(), response.Content: {responseContent}", responseContent);

                    request = JsonConvert.DeserializeObject<CompanyRequestInfo>(responseContent);

                    if (request.success == true)
                    {
                        result.resultObj = request.company.remainingData;
                        result.outcome = Common.CustomResult.Outcome.Ok;
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.GetDataPackRemainingAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.GetDataPackRemainingAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Posts an empty JSON object to token/revoke on the account address through the private
        /// client, so the current bearer token is attached to the request. The outcome is Ok on any
        /// 2xx reply; the body is not read.
        /// </summary>
        public async Task<Common.CustomResult> LogoutAsync()
        {
            Common.CustomResult result = new Common.CustomResult();
            HttpResponseMessage response = null;
            string responseContent = string.Empty;

            try
            {
                result.outcome = Common.CustomResult.Outcome.Failed;
                response = await _apiClientPrivate.PostAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.account))}token/revoke", new StringContent("{}", Encoding.ASCII, "application/json"), _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.LogoutAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}, {response.RequestMessage.Content.ReadAsStringAsync().Result}");

                if (response.IsSuccessStatusCode)
                {
                    result.outcome = Common.CustomResult.Outcome.Ok;
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Debug(httpException, "ApiManager.LogoutAsync(), exception");
                if (httpException.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = httpException;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApiManager.LogoutAsync(), exception");
                if (ex.InnerException is TimeoutException)
                {
                    result.outcome = Common.CustomResult.Outcome.TimedOut;
                }
                else
                {
                    result.outcome = Common.CustomResult.Outcome.Exception;
                    result.exception = ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only if all four fixed permission names appear in permissions, compared
        /// exactly and case-sensitively by List.Contains. An empty list gives false, and extra
        /// entries are ignored.
        /// </summary>
        public bool AccountHasRequiredPermissions(List<string> permissions)
        {
            bool retVal = true;
            List<string> requiredPermissions = new List<string>();

            requiredPermissions.Add("view_vpn_hubs");
            requiredPermissions.Add("update_vpn_hubs");
            requiredPermissions.Add("view_vpn_hub_users");
            requiredPermissions.Add("view_vpn_hub_routes");

            foreach (string requiredPermission in requiredPermissions)
            {
                // The first missing name settles the answer, so the remaining names are not
                // checked.
                if (!permissions.Contains(requiredPermission))
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Treats a hub as existing unless the service says otherwise: false only when a 2xx reply
        /// has success true and meta.total is 0. A non-success status, a success=false body or any
        /// exception, including cancellation, returns true.
        /// </summary>
        public async Task<bool> DoesVpnHubExistAsync(int hubId)
        {
            bool retVal = true;
            HubsRequestInfo request = null;
            HttpResponseMessage response = null;
            string responseContent = string.Empty;

            try
            {
                response = await _apiClientPrivate.GetAsync($"{new Uri(Common.GetSolritraBaseUrl(Common.SolritraAddressType.api))}vpn/hubs?id={hubId}", _cancelTokenSource.Token);
                Log.Verbose($"ApiManager.DoesVpnHubExistAsync(), {response.StatusCode}, {response.RequestMessage.Method}, {response.RequestMessage.RequestUri}");

                if (response.IsSuccessStatusCode)
                {
                    responseContent = await response.Content.ReadAsStringAsync();
                    Log.Verbose($"ApiManager.DoesVpnHubExistAsync(), response.Content: {responseContent}", responseContent);

                    request = JsonConvert.DeserializeObject<HubsRequestInfo>(responseContent);

                    if (request.success && request.meta.total == 0)
                    {
                        retVal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and dropped, and the true default is returned.
                Log.Debug(ex, "ApiManager.DoesVpnHubExistAsync(), exception");
            }
            return retVal;
        }

        /// <summary>
        /// Sits between the private HttpClient and the network, setting the bearer header on every
        /// send and, on a 401, asking Authorize.I to refresh tokens before resending the same
        /// request.
        /// </summary>
        public class AuthenticationHandler : DelegatingHandler
        {
            /// <summary>
            /// Bounds the loop below, so one 401 leads to at most one refresh and one resend.
            /// </summary>
            private const int _maxRefreshAttempts = 1;

            /// <summary>
            /// The parameterless form wraps a new HttpClientHandler, which does the actual network
            /// send.
            /// </summary>
            public AuthenticationHandler() : this(new HttpClientHandler())
            {
            }

            protected AuthenticationHandler(HttpMessageHandler innerHandler) : base(innerHandler)
            {
            }

            /// <summary>
            /// The header is set before the first send, so a request never leaves without the
            /// current access token. If the refresh fails, the caller gets the original 401
            /// response unchanged; if it succeeds, the caller gets the resend's response, whatever
            /// its status.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request = this.SetAuthToken(request);
                HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

                // Check if a token refresh is needed
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // With one attempt, a resend that again returns 401 is passed to the caller as
                    // is; no further refresh is tried.
                    for (int i = 0; i < _maxRefreshAttempts; i++)
                    {
                        // It is
                        if (await Authorize.I.RefreshTokensAsync() == true)
                        {
                            // Resend based on new token
                            response.Dispose();
                            // The same request object is reused, with its Authorization header
                            // overwritten by the token produced by the refresh.
                            request = this.SetAuthToken(request);
                            response = await base.SendAsync(request, cancellationToken);
                        }
                    }
                }
                return response;
            }

            /// <summary>
            /// Reads accessToken from Authorize.GetAuthInfo() at every call, so a token changed by
            /// a refresh or a new login is used on the next send.
            /// </summary>
            private HttpRequestMessage SetAuthToken(HttpRequestMessage request)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Authorize.GetAuthInfo().accessToken);
                return request;
            }
        }
    }
}
