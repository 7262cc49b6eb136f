using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SynoLix
{
    /// <summary>
    /// Provides the shared helpers and result types of the application (the WPF-only members are in Common.Gui.cs)
    /// </summary>
    public partial class Common
    {
        private static Common? _instance;

        // environment setting that points the service's three addresses at another base, such as the stand-in server
        public const string BaseUrlVariable = "SOLRITRA_BASE_URL";

        private const string _startupRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string _startupRunValue = "SOLRITRA VPN";

        public static Common I
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Common();
                }
                return _instance;
            }
        }

        private Common()
        {
        }

        /// <summary>
        /// Returns the base address of the given SOLRITRA service
        /// </summary>
        /// <param name="addressType">service to address</param>
        /// <returns>absolute URL ending in '/'</returns>
        public static string GetSolritraBaseUrl(SolritraAddressType addressType)
        {
            string? baseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return $"https://{addressType}.vpn.example/";
            }
            return $"{baseUrl.TrimEnd('/')}/{addressType}/";
        }

        /// <summary>
        /// Returns a TCP port that is free on 127.0.0.1
        /// </summary>
        public static uint GetUnusedPort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped before returning,
            // so the port is known to be free only at that moment.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            uint port = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Removes the given prefix from the start of the line
        /// </summary>
        /// <returns>the line without the prefix; the line as it is if it doesn't start with it</returns>
        public static string RemoveSubstringStart(string line, string prefix)
        {
            if (line.StartsWith(prefix))
            {
                return line.Substring(prefix.Length);
            }
            return line;
        }

        /// <summary>
        /// Determines whether a process of the given name is running
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// Determines whether the process of the given id is running and has the given name
        /// </summary>
        public static bool IsProcessRunning(int pid, string processName)
        {
            try
            {
                using Process process = Process.GetProcessById(pid);
                // The name check stops a reused id belonging to another program from counting;
                // ProcessName has no ".exe". Any error, such as an exited process or denied
                // access, counts as not running.
                return !process.HasExited && process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ends every process of the given name
        /// </summary>
        /// <returns>true if they all ended; false otherwise</returns>
        public async Task<bool> TaskKillProcessByNameAsync(string processName)
        {
            bool result = true;
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                // The &= keeps going after a failure, so every process is still tried. No matching
                // process gives true.
                result &= await KillProcessAsync(process);
            }
            return result;
        }

        /// <summary>
        /// Ends the process of the given id
        /// </summary>
        /// <returns>true if it ended; false otherwise</returns>
        public async Task<bool> TaskKillProcessByPidAsync(int pid)
        {
            try
            {
                return await KillProcessAsync(Process.GetProcessById(pid));
            }
            catch (ArgumentException)
            {
                // no process has this id
                return true;
            }
        }

        private static async Task<bool> KillProcessAsync(Process process)
        {
            using (process)
            {
                try
                {
                    // Ends the whole process tree, then waits up to 5 seconds; a timeout cancels
                    // the wait with an exception and gives false. The process object is disposed
                    // either way.
                    process.Kill(true);
                    using CancellationTokenSource cancelTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await process.WaitForExitAsync(cancelTokenSource.Token);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Common.KillProcessAsync(), exception");
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds or removes the application in the current user's startup programs, or only checks whether it is there
        /// </summary>
        /// <param name="enable">add if true; remove otherwise</param>
        /// <param name="checkOnly">only check whether the application starts with Windows</param>
        /// <returns>with checkOnly, whether it is there; otherwise, whether the change succeeded</returns>
        public static bool EnableOrCheckStartWithWindows(bool enable, bool checkOnly = false)
        {
            // The Run key is opened writable only when changing it. A missing key gives null: the
            // check reads false, removing succeeds, and adding throws and returns false.
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_startupRunKey, !checkOnly);
                if (checkOnly)
                {
                    return key?.GetValue(_startupRunValue) != null;
                }
                if (enable)
                {
                    // The path is quoted so that spaces in it survive when Windows runs the value.
                    key!.SetValue(_startupRunValue, $"\"{Environment.ProcessPath}\"");
                }
                else if (key?.GetValue(_startupRunValue) != null)
                {
                    key.DeleteValue(_startupRunValue);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Common.EnableOrCheckStartWithWindows(), exception");
                return false;
            }
        }

        /// <summary>
        /// Writes the OS, .NET and application versions into the log
        /// </summary>
        public void PrintEnvInfoToLog()
        {
            Log.Information("OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
            Log.Information(".NET: " + RuntimeInformation.FrameworkDescription);
            Log.Information("SOLRITRA VPN version: " + Assembly.GetEntryAssembly()?.GetName().Version);
        }

        /// <summary>
        /// Provides the SOLRITRA services
        /// </summary>
        public enum SolritraAddressType
        {
            api,
            status,
            account,
        }

        /// <summary>
        /// Provides the result of a call: its outcome, the object it returns and the exception it caught
        /// </summary>
        public class CustomResult
        {
            /// <summary>
            /// ResetState leaves outcome at Failed, so a result nobody sets reads as failure.
            /// </summary>
            public Outcome outcome;
            public object? resultObj;
            public Exception? exception;

            public CustomResult()
            {
                ResetState();
            }

            public void ResetState()
            {
                outcome = Outcome.Failed;
                resultObj = null;
                exception = null;
            }

            /// <summary>
            /// Provides the outcomes
            /// </summary>
            public enum Outcome
            {
                /// <summary>
                /// Failed is 0, the default of an Outcome field.
                /// </summary>
                Failed = 0,
                Ok,
                TimedOut,
                Exception,
                ErrorVpnHubClientAccess,
                ErrorVpnHubClientDisabled,
                ErrorVpnConnectionInfo,
                ErrorRemoteOpenVPN,
                AccountAcceptTos,
                AccountAcceptTosTc,
                ApiLoginNeeded,
            }
        }

        /// <summary>
        /// Provides the download and upload amounts of the last seconds
        /// </summary>
        public class TransferInfo
        {
            private readonly int _window;
            private readonly List<double> _down = new List<double>();
            private readonly List<double> _up = new List<double>();

            /// <param name="window">number of values kept</param>
            public TransferInfo(int window)
            {
                _window = window;
            }

            public void Add(double down, double up)
            {
                // One lock, on _down, guards both lists, so they always have the same length and
                // index i of each comes from the same Add.
                lock (_down)
                {
                    _down.Add(down);
                    _up.Add(up);
                    // Drops one pair per Add, so the lists never exceed window values. A window of
                    // 0 or less keeps none.
                    if (_down.Count > _window)
                    {
                        _down.RemoveAt(0);
                        _up.RemoveAt(0);
                    }
                }
            }

            public void ResetState()
            {
                lock (_down)
                {
                    _down.Clear();
                    _up.Clear();
                }
            }

            /// <returns>the last download amounts, oldest first</returns>
            public List<double> GetDownData()
            {
                lock (_down)
                {
                    // A copy is returned, so callers can read it while Add runs.
                    return new List<double>(_down);
                }
            }

            /// <returns>the last upload amounts, oldest first</returns>
            public List<double> GetUpData()
            {
                lock (_down)
                {
                    return new List<double>(_up);
                }
            }
        }

        /// <summary>
        /// Provides the access and refresh tokens, kept in the config file encrypted for the current Windows user
        /// </summary>
        public class LoginInfo
        {
            private string _encryptedData = string.Empty;
            private string _accessToken = string.Empty;
            private string _refreshToken = string.Empty;

            /// <summary>
            /// Encrypts the "access:refresh" token pair and keeps the tokens
            /// </summary>
            /// <returns>true on success; false otherwise</returns>
            public bool EncryptData(string data)
            {
                try
                {
                    // Encrypted with Windows data protection for the current user, so only the
                    // same Windows account can decrypt it, and stored as Base64. The tokens are
                    // kept only once encryption succeeds.
                    _encryptedData = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser));
                    SetTokens(data);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Common.LoginInfo.EncryptData(), exception");
                    return false;
                }
            }

            public string GetEncryptedData()
            {
                return _encryptedData;
            }

            /// <summary>
            /// Decrypts the token pair that EncryptData made and keeps the tokens
            /// </summary>
            public void DecryptData(string data)
            {
                try
                {
                    SetTokens(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser)));
                    // Set only after decryption succeeds. On failure the previous tokens and
                    // encrypted data stay, and the error is only logged.
                    _encryptedData = data;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Common.LoginInfo.DecryptData(), exception");
                }
            }

            public string GetAccessToken()
            {
                return _accessToken;
            }

            public string GetRefreshToken()
            {
                return _refreshToken;
            }

            private void SetTokens(string data)
            {
                // Splits at the first ':'. "a:b:c" gives access "a" and refresh "b:c", and with no
                // ':' both become empty.
                int separator = data.IndexOf(':');
                _accessToken = separator < 0 ? string.Empty : data.Substring(0, separator);
                _refreshToken = separator < 0 ? string.Empty : data.Substring(separator + 1);
            }
        }
    }
}
