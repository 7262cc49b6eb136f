namespace SynoLix.OpenVPN
{
    using PrimS.Telnet;
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using static SynoLix.Common;

    /// <summary>
    /// OVPNDaemonManager provides a context manager (singleton) to interact with the OpenVPN daemon
    /// </summary>
    public class OVPNDaemonManager
    {
        private static OVPNDaemonManager _instance;

        private static Client _client;
        private static string _hostName;
        private static int _port;
        private static string _password;

        private static ConnectionInfo _connectionInfo;

        // provides a general cancellation token source
        private static CancellationTokenSource _cancelTokenSource;

        // provides a cancellation token source specific for monitoring cancellation
        private static CancellationTokenSource _monitorCancelTokenSource;

        // lets one of the byte count monitor and the requests read the shared connection at a time
        private static readonly SemaphoreSlim _readLock = new SemaphoreSlim(1, 1);

        // keeps what a request read for the byte count monitor, which parses the notifications in it
        private static string _pendingOutput = string.Empty;

        // provides general transfer info stats
        private static TransferInfo _transferInfo;
        public event EventHandler<EventArgs> TransferInfoUpdated;


        public OVPNDaemonManager()
        {
            // All state is static, so constructing any instance replaces the token sources,
            // connection info and transfer info shared with the singleton.
            _cancelTokenSource = new CancellationTokenSource();
            _monitorCancelTokenSource = new CancellationTokenSource();

            _connectionInfo = new ConnectionInfo();

            _transferInfo = new TransferInfo(60);
        }


        /// <summary>
        /// Gets the singleton instance of this class
        /// </summary>
        /// <returns>current instance if already created; otherwise, create a new instance and return it</returns>
        public static OVPNDaemonManager I
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new OVPNDaemonManager();
                    return _instance;
                }
                else
                {
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Connects to the OVPN daemon using a telnet client
        /// </summary>
        /// <param name="host">OVPN daemon hostname or IP address</param>
        /// <param name="port">OVPN daemon port number</param>
        /// <returns>CustomResult</returns>
        public CustomResult Connect(string host, int port)
        {
            // set default results
            CustomResult result = new CustomResult();
            result.outcome = CustomResult.Outcome.TimedOut;

            try
            {
                // The old client is disposed before it is replaced, which also stops its monitor.
                if (_client != null)
                {
                    Serilog.Log.Verbose("OVPNDaemonManager.Connect(): a client exists, disconnecting it");
                    Disconnect();
                }

                // cancel any monitoring activity
                try
                {
                    // Exceptions from Cancel are ignored so that connecting can go on.
                    _monitorCancelTokenSource.Cancel();
                }
                catch { }

                // refresh the cancel token
                _cancelTokenSource = new CancellationTokenSource();
                // The client gets the fresh token, because Dispose cancelled the previous one
                // through CancelAllPendingRequests.
                _client = new Client(host, port, _cancelTokenSource.Token);

                // If the client is created but not connected, the result stays TimedOut. Host and
                // port are cached only on success.
                if (IsConnected())
                {
                    result.outcome = CustomResult.Outcome.Ok;

                    // cache host and port
                    _hostName = host;
                    _port = port;
                }
            }
            catch (Exception e)
            {
                result.outcome = CustomResult.Outcome.Exception;
                result.exception = e;
            }

            // This runs on every path, including after an exception, so a FATAL from the previous
            // session doesn't carry over.
            _connectionInfo.ClearError();

            return result;
        }

        /// <summary>
        /// Sends the password command to the OVPN daemon over an existing telnet client
        /// </summary>
        /// <param name="pass">OVPN daemon password</param>
        /// <returns>CustomResult</returns>
        public async Task<CustomResult> LoginAsync(string pass, int timeout = 2000)
        {
            // set default results
            CustomResult result = new CustomResult();

            string expectedStr = string.Empty;
            string output = string.Empty;

            result.outcome = CustomResult.Outcome.TimedOut;

            Serilog.Log.Verbose($"OVPNDaemonManager.LoginAsync(): waiting for password prompt with a timeout value of {timeout} ms, attempt #1");

            try
            {
                // send a new line to simulate a CR for better detection of the password text prompt
                await _client.WriteLineAsync(Environment.NewLine);

                expectedStr = "ENTER PASSWORD:";
                output = await _client.ReadAsync(TimeSpan.FromMilliseconds(timeout));

                // If no prompt arrives within the timeout, nothing is sent and the result stays
                // TimedOut.
                if (output.Contains(expectedStr))
                {
                    // on some PCs, we get immedately the password prompt, so wait for it again
                    Serilog.Log.Verbose("OVPNDaemonManager.LoginAsync(): sending pass, attempt #1");

                    await _client.WriteLineAsync(pass);

                    output = await _client.ReadAsync(TimeSpan.FromMilliseconds(timeout));
                    if (output.Contains(expectedStr))
                    {
                        Serilog.Log.Verbose($"OVPNDaemonManager.LoginAsync(): waiting for password prompt with timeout value of {timeout} ms, attempt #2");
                        Serilog.Log.Verbose("OVPNDaemonManager.LoginAsync(): sending pass, attempt #2");

                        await _client.WriteLineAsync(pass);
                    }

                    Serilog.Log.Verbose("OVPNDaemonManager.LoginAsync(): waiting for correct pass message");

                    // wait for the reply string 'SUCCESS: password is correct'
                    expectedStr = "password is correct";

                    // After a repeated password the output still holds the prompt, so a further
                    // read is needed to see the confirmation.
                    if (!output.Contains(expectedStr))
                    {
                        // read the output only if we didn't enter the password
                        output = await _client.ReadAsync(TimeSpan.FromMilliseconds(timeout));
                    }

                    if (output.Contains(expectedStr))
                    {
                        // set the resulting is success
                        result.outcome = CustomResult.Outcome.Ok;

                        // cache password
                        _password = pass;

                        // enable byte count reporting every 1 second
                        Serilog.Log.Verbose("OVPNDaemonManager.LoginAsync(): turning byte count reporting on");
                        // Replies to these three commands are not read here. The monitor picks
                        // them up, which is why it ignores the bytecount reply.
                        await _client.WriteLineAsync("bytecount 1");
                        await Task.Delay(100);

                        // OVPN's hold flag interferes with killing their own executable, so set it to off
                        Serilog.Log.Verbose("OVPNDaemonManager.LoginAsync(): setting hold flag to off");
                        await _client.WriteLineAsync("hold off");
                        await Task.Delay(100);

                        // release the hold flag if any
                        Serilog.Log.Verbose("OVPNDaemonManager.LoginAsync(): releasing hold flag");
                        await _client.WriteLineAsync("hold release");
                        await Task.Delay(100);

                        // Connect cancelled the previous source. The loop checks this field on
                        // every iteration, so it needs a fresh, uncancelled source before it
                        // starts.
                        _monitorCancelTokenSource = new CancellationTokenSource();

                        // monitor the byte count in a separate thread
                        Parallel.Invoke(() =>
                        {
                            MonitorByteCount();
                        });
                    }
                }
            }
            catch (Exception e)
            {
                result.outcome = CustomResult.Outcome.Exception;
                result.exception = e;
            }

            return result;
        }

        /// <summary>
        /// Send the exit command to the OVPN daemon
        /// </summary>
        /// <param name="timeout">integer timeout value; default value is 2000 ms</param>
        /// <returns>CustomResult</returns>
        public async Task<CustomResult> ExitDaemonAsync(int timeout = 2000)
        {
            // set default results
            CustomResult result = new CustomResult();

            string expectedStr = string.Empty;
            string output = string.Empty;

            result.outcome = CustomResult.Outcome.TimedOut;

            Serilog.Log.Verbose($"OVPNDaemonManager.ExitDaemonAsync(): sending SIGTERM with a timeout value of {timeout} ms");

            try
            {
                // The write and the read are done under the lock, so the monitor can't consume
                // this reply. Whatever else was read is passed on to the monitor through
                // _pendingOutput.
                await _readLock.WaitAsync();

                await _client.WriteLineAsync("signal SIGTERM");

                // wait for the reply string 'SUCCESS: signal SIGTERM thrown'
                expectedStr = "SUCCESS: signal SIGTERM thrown";
                output = await _client.TerminatedReadAsync(expectedStr, TimeSpan.FromMilliseconds(timeout));
                _pendingOutput += output;

                if (output.Contains(expectedStr))
                {
                    result.outcome = CustomResult.Outcome.Ok;
                }
            }
            catch (Exception e)
            {
                result.outcome = CustomResult.Outcome.Exception;
                result.exception = e;
            }
            finally
            {
                _readLock.Release();
            }

            return result;
        }

        /// <summary>
        /// Retrieves the current connection status
        /// </summary>
        /// <param name="timeout">integer timeout value; default value is 2000 ms</param>
        /// <returns>fills the #_connectionInfo object reference and returns the object in the CustomResult.resultObj field</returns>
        public async Task<CustomResult> GetVpnConnectionInfoAsync(int timeout = 2000)
        {
            // set default results
            CustomResult result = new CustomResult();

            // set default values
            string expectedStr = string.Empty;
            string output = string.Empty;
            string status = string.Empty;
            string description = string.Empty;
            string[] tokens = new string[1];

            // for quick exit from cache request
            result.outcome = CustomResult.Outcome.TimedOut;

            try
            {
                await _readLock.WaitAsync();

                // This return still goes through finally, so the lock is released.
                if (!IsConnected())
                {
                    result.outcome = CustomResult.Outcome.ErrorVpnConnectionInfo;
                    return result;
                }

                Serilog.Log.Verbose($"OVPNDaemonManager.GetVpnConnectionInfoAsync(): sending 'state 1' with a timeout value of {timeout} ms");

                await _client.WriteLineAsync("state 1");

                // wait for the reply string 'END'
                expectedStr = "END";

                output = await _client.TerminatedReadAsync(expectedStr, TimeSpan.FromMilliseconds(timeout));
                _pendingOutput += output;
                
                if (output.Contains(expectedStr))
                {
                    // parse the entire output by lines
                    foreach (string oneline in output.Split('\n'))
                    {
                        if (oneline.Contains(","))
                        {
                            // parse the entire line by commas
                            // unix time,
                            // state name,
                            // optional state description,
                            // optional tun/tap local IPv4 address,
                            // optional address of remote server,
                            // optional port of remote server
                            tokens = oneline.Split(',');
                            // Only lines with at least six fields are used, for example
                            // "t,CONNECTED,SUCCESS,a,b,p", which gives status CONNECTED. The last
                            // such line wins. If there is none, the status is empty and maps to
                            // Undefined, while the addresses keep their earlier values.
                            if (tokens.Length > 5)
                            {
                                status = tokens[1];
                                description = tokens[2];
                                
                                _connectionInfo.localIpAddress = tokens[3];
                                _connectionInfo.remoteIpAddress = tokens[4];
                                _connectionInfo.remotePort = tokens[5];
                            }
                        }
                    }

                    switch (status)
                    {
                        case "CONNECTING":
                            _connectionInfo.status = ConnectionStatus.Connecting;
                            break;
                        case "WAIT":
                            _connectionInfo.status = ConnectionStatus.Wait;
                            _connectionInfo.description = description;
                            break;
                        case "AUTH":
                            _connectionInfo.status = ConnectionStatus.Auth;
                            break;
                        case "GET_CONFIG":
                            _connectionInfo.status = ConnectionStatus.GetConfig;
                            break;
                        case "ASSIGN_IP":
                            _connectionInfo.status = ConnectionStatus.AssignIp;
                            break;
                        case "ADD_ROUTES":
                            _connectionInfo.status = ConnectionStatus.AddRoutes;
                            break;
                        case "CONNECTED":
                            _connectionInfo.status = ConnectionStatus.Connected;
                            break;
                        case "RECONNECTING":
                            _connectionInfo.status = ConnectionStatus.Reconnecting;
                            _connectionInfo.description = description;
                            break;
                        case "EXITING":
                            _connectionInfo.status = ConnectionStatus.Exiting;
                            _connectionInfo.description = description;
                            break;
                        case "RESOLVE":
                            _connectionInfo.status = ConnectionStatus.Resolve;
                            break;
                        case "TCP_CONNECT":
                            _connectionInfo.status = ConnectionStatus.TcpConnect;
                            break;
                        case "AUTH_PENDING":
                            _connectionInfo.status = ConnectionStatus.AuthPending;
                            break;
                        default:
                            _connectionInfo.status = ConnectionStatus.Undefined;
                            break;
                    }

                    // The description is kept only for the states that set it above. Every other
                    // state clears it, so a stale reason isn't shown.
                    if (_connectionInfo.status != ConnectionStatus.Reconnecting && 
                        _connectionInfo.status != ConnectionStatus.Exiting &&
                        _connectionInfo.status != ConnectionStatus.Wait)
                    {
                        _connectionInfo.description = string.Empty;
                    }

                    result.outcome = CustomResult.Outcome.Ok;

                    result.resultObj = _connectionInfo;

                    Serilog.Log.Verbose("OVPNDaemonManager.GetVpnConnectionInfoAsync()._connectionInfo='{@_connectionInfo}'", _connectionInfo);
                }
            }
            catch (Exception e)
            {
                result.outcome = CustomResult.Outcome.Exception;
                result.exception = e;
            }
            finally
            {
                _readLock.Release();
            }

            return result;
        }

        /// <summary>
        /// This is an async void loop, so every failure must be caught inside the loop, or it would
        /// go unobserved. It runs until the client drops or the monitor token is cancelled, and it
        /// is the only reader of asynchronous notifications.
        /// </summary>
        private async void MonitorByteCount()
        {
            string output = string.Empty;
            string byteCountStr = string.Empty;
            string errorStr = string.Empty;

            string[] tokens = new string[1];

            double currentValueDown;
            double currentValueUp;
            double diffValueDown = 0;
            double diffValueUp = 0;
            double previousValueUp = 0;
            double previousValueDown = 0;


            Serilog.Log.Verbose("OVPNDaemonManager.MonitorByteCount(): starting monitoring");

            _transferInfo.ResetState();
            // Drops text left over from a previous session, so its counters can't produce a delta
            // in this one.
            _pendingOutput = string.Empty;

            while (IsConnected() && !_monitorCancelTokenSource.IsCancellationRequested)
            {
                try
                {
                    await _readLock.WaitAsync();
                    try
                    {
                        // Earlier text that requests appended goes first, so notifications are
                        // parsed in the order they arrived. The 1 ms timeout only collects what is
                        // already buffered, and the one-second delay below sets the pace.
                        output = _pendingOutput + await _client.ReadAsync(TimeSpan.FromMilliseconds(1));
                        // Cleared while the lock is still held, so a request can't append text
                        // that is then wiped without being parsed.
                        _pendingOutput = string.Empty;
                    }
                    finally
                    {
                        _readLock.Release();
                    }
                    
                    // default values assigned to zero
                    diffValueUp = diffValueDown = 0;

                    // parse byte count

                    byteCountStr = ">BYTECOUNT:";
                    if (output.Contains(byteCountStr))
                    {
                        // parse the entire output by lines
                        foreach (string oneline in output.Split('\n'))
                        {
                            if (oneline.Contains(byteCountStr))
                            {
                                // parse the entire line by commas
                                string[] bytes = RemoveSubstringStart(oneline, byteCountStr).Split(',');
                                if (bytes.Length == 2)
                                {
                                    try
                                    {
                                        // Parsed with the invariant culture so the user's locale
                                        // separators don't matter. A value that fails to parse
                                        // skips the whole line, leaving both diffs at zero and
                                        // both baselines unchanged.
                                        currentValueDown = double.Parse(bytes[0], CultureInfo.InvariantCulture);
                                        // The first sample only sets the baseline and yields no
                                        // delta. A counter that drops, for example after a
                                        // restart, also yields zero for that second instead of a
                                        // negative rate. Example: previous 1000 and current 1500
                                        // give a diff of 500.
                                        if (previousValueDown > 0)
                                        {
                                            if ((currentValueDown - previousValueDown) > 0)
                                            {
                                                diffValueDown = (currentValueDown - previousValueDown);
                                            }
                                        }
                                        previousValueDown = currentValueDown;

                                        currentValueUp = double.Parse(bytes[1], CultureInfo.InvariantCulture);
                                        if (previousValueUp > 0)
                                        {

                                            if ((currentValueUp - previousValueUp) > 0)
                                            {
                                                diffValueUp = (currentValueUp - previousValueUp);
                                            }
                                        }
                                        previousValueUp = currentValueUp;
                                    }
                                    catch { }
                                }
                            }
                        }
                    }

                    // parse fatals
                    errorStr = ">FATAL:";
                    if (output.Contains(errorStr))
                    {
                        // parse the entire output by lines
                        foreach (string oneline in output.Split('\n'))
                        {
                            if (oneline.Contains(errorStr))
                            {
                                // Only the first FATAL line in a read is kept. The error stays
                                // until Connect clears it.
                                _connectionInfo.error = RemoveSubstringStart(oneline, errorStr);
                                break;
                            }
                        }
                    }

                    // An iteration whose output holds the reply to "bytecount 1" adds no sample at
                    // all, even if it also contains a BYTECOUNT line.
                    if (!output.Contains("SUCCESS: bytecount interval changed"))
                    {
                        // update the cache info and let others know that it has changed
                        _transferInfo.Add(diffValueDown, diffValueUp);

                        OnTransferInfoUpdated(new EventArgs());
                    }


                    // When monitoring is cancelled, this throws. The catch below logs it, and the
                    // loop condition then ends the loop.
                    await Task.Delay(1000, _monitorCancelTokenSource.Token);
                }
                catch (Exception e)
                {
                    Serilog.Log.Debug(e, "OVPNDaemonManager.MonitorByteCount(): exception");
                    Serilog.Log.Verbose("OVPNDaemonManager.MonitorByteCount().output: " + output);
                }
            }
        }

        /// <summary>
        /// Determines whether the OVPN daemon connection is opened
        /// </summary>
        /// <returns>true if client is connected; false otherwise</returns>
        public bool IsConnected()
        {
            if (_client != null && _client.IsConnected)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Provides a public access to Dispose
        /// </summary>
        public void Disconnect()
        {
            // cancel any monitoring activity
            try
            {
                _monitorCancelTokenSource.Cancel();
            }
            catch { }

            Dispose();
        }

        /// <summary>
        /// Disconnects and disposes of the OVPN daemon connection
        /// </summary>
        private void Dispose()
        {
            try
            {
                if (_client != null)
                {
                    Serilog.Log.Verbose("OVPNDaemonManager.Dispose()");
                    // Cancellation happens only while connected. A dropped client is disposed
                    // without cancelling.
                    if (IsConnected())
                    {
                        CancelAllPendingRequests();
                    }

                    // After Dispose the field is set to null, so IsConnected returns false and
                    // later calls don't dispose the same client again. All exceptions are
                    // swallowed.
                    _client.Dispose();

                    // reset the instance
                    _client = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancels all pending operations requests
        /// </summary>
        public void CancelAllPendingRequests()
        {
            // Each Cancel has its own try, so a failure on the first still lets the monitor be
            // cancelled.
            try
            {
                _cancelTokenSource.Cancel();
            }
            catch { }

            try
            {
                _monitorCancelTokenSource.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached connection info
        /// </summary>
        /// <returns>cached connection info</returns>
        public ConnectionInfo GetCachedConnectionInfo()
        {
            return _connectionInfo;
        }

        // raises the TransferInfoUpdated event
        private void OnTransferInfoUpdated(EventArgs e)
        {
            TransferInfoUpdated?.Invoke(this, e);
        }

        // returns the cached transfer info
        public TransferInfo GetCachedTransferInfo()
        {
            return _transferInfo;
        }

        /// <summary>
        /// Provide a data structure for quick access to the connection info
        /// </summary>
        public class ConnectionInfo
        {
            public ConnectionStatus status { get; set; }
            public string description { get; set; }

            public string localIpAddress { get; set; }
            public string remoteIpAddress { get; set; }
            public string remotePort { get; set; }

            public string error { get; set; }

            public ConnectionInfo()
            {
                ResetInfo();
                description = string.Empty;
                ClearError();
            }

            public void ResetInfo()
            {
                status = ConnectionStatus.Undefined;
                localIpAddress = string.Empty;
                remoteIpAddress = string.Empty;
                remotePort = string.Empty;
            }

            public void ClearError()
            {
                error = string.Empty;
            }

            /// <summary>
            /// This reads the manager's shared _connectionInfo, not this instance's own
            /// description. The two are the same object only for the instance the manager holds.
            /// </summary>
            public bool IsNetworkReachable()
            {
                bool reachable = true;

                // have an error that indicates the network is not reachable
                if (_connectionInfo.description.Contains("network-unreachable"))
                {
                    reachable = false;
                }

                return reachable;
            }
        }
        
        /// <summary>
        /// Provides an enumeration for the connection states
        /// </summary>
        public enum ConnectionStatus
        {
            /// <summary>
            /// Undefined covers any state name that isn't matched, and a missing state line.
            /// </summary>
            Undefined = -1,
            Connecting = 0,
            Wait = 1,
            Auth = 2,
            GetConfig = 3,
            AssignIp = 4,
            AddRoutes = 5,
            Connected = 6,
            Reconnecting = 7,
            Exiting = 8,
            Resolve = 9,
            TcpConnect = 10,
            AuthPending = 11
        }
    }
}
