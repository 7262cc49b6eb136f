/*
 * Signs the user in through OpenID Connect with the system browser and a local HTTP listener,
 * refreshes tokens and clears them. Every path writes to one static AuthInfo record. LoginAsync
 * starts a listener on an unused loopback port and builds the OidcClient with that address as its
 * redirect. It then opens the browser at the login URL and polls until ListenerCallback stores the
 * incoming request. Finally it answers the browser with an HTML page and exchanges the redirect
 * query for tokens. One shared CancellationTokenSource aborts the wait, and once it is cancelled
 * GetAuthInfo reports an error until ResetCancelToken replaces it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Serilog;

namespace SynoLix.Auth
{
    // Refresh Token: 長命のトークン。アプリケーションが正規のものであるという認証を受けた後にのみ、認可サーバのTokenエンドポイントにリクエストを発行する際に送信する、という条件のもと、取得できるものである。

    public class Authorize
    {
        /// <summary>
        /// Holds the latest login or refresh outcome. Only the single instance in _authInfo is ever
        /// returned, so callers holding it see later updates.
        /// </summary>
        public class AuthInfo
        {
            public string accessToken { get; set; }
            public string refreshToken { get; set; }
            public string error { get; set; }
            public DateTimeOffset accessTokenExpiration { get; set; }
            public DateTimeOffset? authenticationTime { get; set; }
            public bool isError { get; set; }

            /// <summary>
            /// authenticationTime starts as a default DateTimeOffset rather than null, so it is
            /// non-null until a login result overwrites it.
            /// </summary>
            public AuthInfo()
            {
                this.accessToken = string.Empty;
                this.refreshToken = string.Empty;
                this.error = string.Empty;
                this.accessTokenExpiration = new DateTimeOffset();
                this.authenticationTime = new DateTimeOffset();
                this.isError = false;
            }
        }


        /// <summary>
        /// Created on the first read of I, and the only instance, since the constructor is private.
        /// </summary>
        private static Authorize? _instance;

        /// <summary>
        /// Written by ListenerCallback on the listener's thread and read by the polling loop in
        /// LoginAsync; null means no request has been captured yet.
        /// </summary>
        private static HttpListenerContext? _httpContext;

        /// <summary>
        /// Rebuilt on every login and reused by RefreshTokensAsync.
        /// </summary>
        private static OidcClient? _oidcClient;
        private static LoginResult? _loginResult;
        /// <summary>
        /// Once cancelled it stays cancelled, because only ResetCancelToken replaces it.
        /// </summary>
        private static CancellationTokenSource _cancelTokenSource;

        private static AuthInfo _authInfo = new AuthInfo();

        private static string _authority = Common.GetSolritraBaseUrl(Common.SolritraAddressType.account);

        /// <summary>
        /// HTML page returned to the browser after the redirect arrives.
        /// </summary>
        private string _responseString = Properties.Resources.LoginOk_html;

        private Authorize()
        {
            this.ResetCancelToken();
        }

        public static Authorize I
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new();
                }
                return _instance;
            }
        }

        /// <summary>
        /// アクセストークンの更新・Web認証を含むすべての認証系処理をキャンセルする
        /// </summary>
        public void CancelAllPendingRequests()
        {
            try
            {
                // Any exception from Cancel is swallowed, so this call never throws.
                _cancelTokenSource.Cancel();
            }
            catch {}
        }

        /// <summary>
        /// _cancelTokenSourceを初期化する
        /// </summary>
        public void ResetCancelToken()
        {
            // A cancelled source cannot be reused, so a new one is needed before another login;
            // otherwise the wait loop would stop at once.
            _cancelTokenSource = new CancellationTokenSource();
        }

        private void InitOidcClient(string redirectUri)
        {
            // The redirect address must equal the listener prefix, or the browser's redirect would
            // not reach this process.
            _oidcClient = new OidcClient(new OidcClientOptions
            {
                Authority = _authority,
                ClientId = "YOUR_CLIENT_ID",
                RedirectUri = redirectUri,
                Scope = "vpn_hubs:read vpn_hubs:write vpn_hub_users:read vpn_hub_users:write vpn_hub_routes:read",
                FilterClaims = false,
            });
        }

        /// <summary>
        /// ログイン処理のスロー。タイムアウト秒数経つと例外を発生する
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        /// <exception cref="TaskCanceledException"></exception>
        /// <exception cref="TimeoutException"></exception>
        public async Task<AuthInfo> LoginAsync(uint timeout = 5)
        {
            var stopwatch = new Stopwatch();

            var httpServer = new HttpListener();

            uint redirectPort = Common.GetUnusedPort();

            string redirectUri = $"http://127.0.0.1:{redirectPort}/";

            Log.Debug("LoginAsync(), redirectUri: " + redirectUri);

            httpServer.Prefixes.Add(redirectUri);
            // The listener runs before the browser opens, so the redirect cannot arrive before
            // anything is listening.
            httpServer.Start();

            try
            {
                this.InitOidcClient(redirectUri);

                // authState carries the values the response must match and is passed back to
                // ProcessResponseAsync below.
                var authState = await _oidcClient.PrepareLoginAsync(null, _cancelTokenSource.Token);

                // UseShellExecute lets the operating system open the URL in the default browser.
                Process.Start(new ProcessStartInfo(authState.StartUrl)
                {
                    UseShellExecute = true,
                });

                // Clears any context left by an earlier login, so the loop waits for a fresh
                // request.
                _httpContext = null;
                var res = httpServer.BeginGetContext(ListenerCallback, httpServer);

                stopwatch.Start();
                // Waiting for HTTP request, and for the callback to take it
                while ((stopwatch.Elapsed.TotalSeconds < timeout) && (res.IsCompleted == false || _httpContext == null) && (_cancelTokenSource.Token.IsCancellationRequested == false))
                {
                    // Polls every 100 ms, so a 5 second timeout allows about 50 checks. Cancelling
                    // during the delay throws TaskCanceledException out of this method.
                    await Task.Delay(100, _cancelTokenSource.Token);
                }

                // Cancellation is checked first, then a missing request, so a timeout is reported
                // only when nothing arrived.
                if (_cancelTokenSource.Token.IsCancellationRequested)
                {
                    throw (new TaskCanceledException());
                }
                else if (res.IsCompleted == false)
                {
                    throw new TimeoutException();
                }

                if (_httpContext == null)
                {
                    // The request completed but the callback failed to obtain its context.
                    throw (new TaskCanceledException());
                }

                // Sends an HTTP response to the browser.
                var response = _httpContext.Response;
                var responseOutput = response.OutputStream;
                var buffer = Encoding.UTF8.GetBytes(_responseString);

                // The length is the UTF-8 byte count, which differs from the character count for
                // non-ASCII page text.
                response.ContentLength64 = buffer.Length;
                await responseOutput.WriteAsync(buffer, 0, buffer.Length);
                // Closing the stream completes the response the browser is waiting for.
                responseOutput.Close();

                // The redirect's query string holds the authorization response, which is validated
                // against authState.
                _loginResult = await _oidcClient.ProcessResponseAsync(_httpContext.Request.Url!.Query, authState);

                // トークンをファイルに保存
                SetAuthInfo(_loginResult);
            }
            finally
            {
                // Runs on success, timeout, cancellation and errors alike. A callback that fires
                // after this sees IsListening false and leaves _httpContext alone.
                httpServer.Close();
            }

            return GetAuthInfo();
        }

        // HTTPリクエストを受け取った時に実行されるイベントハンドラ
        // HttpListenerContextはHTTPリクエスト + HTTPレスポンスを保持している
        private static void ListenerCallback(IAsyncResult result)
        {
            HttpListener? listener = null;
            try
            {
                listener = (HttpListener?)result.AsyncState;
                // The listener has been closed by LoginAsync, so there is no request to take.
                if (listener?.IsListening == false)
                {
                    return;
                }
                _httpContext = listener?.EndGetContext(result);
            }
            catch (Exception ex)
            {
                // Leaving null makes LoginAsync throw TaskCanceledException.
                _httpContext = null;
                Log.Debug(ex, $"Authorize.ListenerCallback(): exception");
            }
        }

        /// <summary>
        /// Memory is overwritten even when the login failed, but tokens are written to the
        /// configuration only on success, so a failure keeps the saved login.
        /// </summary>
        private static void SetAuthInfo(LoginResult loginResult)
        {
            _authInfo.accessToken = loginResult.AccessToken;
            _authInfo.refreshToken = loginResult.RefreshToken;
            _authInfo.error = loginResult.Error;
            _authInfo.accessTokenExpiration = loginResult.AccessTokenExpiration;
            _authInfo.authenticationTime = loginResult.AuthenticationTime;
            _authInfo.isError = loginResult.IsError;

            if (!loginResult.IsError)
            {
                Config.I.SaveLoginInfo(_authInfo.accessToken, _authInfo.refreshToken);
            }
        }

        /// <summary>
        /// アクセストークン・リフレッシュトークンを外部からセットする
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="refreshToken"></param>
        public void SetAuthTokens(string accessToken, string refreshToken)
        {
            _authInfo.accessToken = accessToken;
            _authInfo.refreshToken = refreshToken;
            // Expiration and error text keep their previous values.
            _authInfo.isError = false;
        }

        /// <summary>
        /// ログイン結果を取得する
        /// </summary>
        /// <returns>ログイン結果情報</returns>
        public static AuthInfo GetAuthInfo()
        {
            // After cancellation every call reports an error, whatever the tokens hold.
            if (_cancelTokenSource.Token.IsCancellationRequested)
                _authInfo.isError = true;

            return _authInfo;
        }

        /// <summary>
        /// トークンをリフレッシュする
        /// </summary>
        /// <returns>処理結果。トークンの更新に成功したらtrue。それ以外の場合はfalseを返す。</returns>
        public async Task<bool> RefreshTokensAsync()
        {
            bool result = false;

            if (_oidcClient == null)
            {
                // No login has run in this session; a refresh sends only the refresh token, so no
                // redirect is reached on this path.
                this.InitOidcClient("foobar");
                Log.Debug("Authorize.RefreshTokensAsync(), LoginWindow");
            }
            else
            {
                Log.Debug("Authorize.RefreshTokensAsync()");
            }

            // Uses whatever refresh token is held, including one supplied through SetAuthTokens.
            var response = await _oidcClient.RefreshTokenAsync(_authInfo.refreshToken);

            if (response.IsError == false)
            {
                // トークンの更新に成功
                _authInfo.accessToken = response.AccessToken;
                // The returned refresh token replaces the old one and is saved with the access
                // token.
                _authInfo.refreshToken = response.RefreshToken;
                _authInfo.accessTokenExpiration = response.AccessTokenExpiration;
                _authInfo.isError = false;
                _authInfo.error = string.Empty;

                // toikenを設定ファイルに保存
                Config.I.SaveLoginInfo(_authInfo.accessToken, _authInfo.refreshToken);

                result = true;
            }
            else
            {
                // トークンの更新に失敗
                _authInfo.isError = response.IsError;
                // The old tokens are kept; only the error state changes.
                _authInfo.error = response.Error;
            }

            return result;
        }

        /// <summary>
        /// ログイン結果をforgetする。
        /// </summary>
        public void ForgetAllTokens()
        {
            _authInfo.accessToken = string.Empty;
            _authInfo.refreshToken = string.Empty;
            _authInfo.error = string.Empty;
            // Setting expiration to the current time marks the cleared access token as already
            // expired.
            _authInfo.accessTokenExpiration = DateTimeOffset.Now;
            _authInfo.authenticationTime = DateTimeOffset.Now;
            _authInfo.isError = false;

            // トークンを設定ファイルに保存
            Config.I.SaveLoginInfo(_authInfo.accessToken, _authInfo.refreshToken);
        }
    }
}
