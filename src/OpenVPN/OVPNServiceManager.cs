namespace SynoLix.OpenVPN
{
    using System;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using static SynoLix.Common;

    /// <summary>
    /// Provides an interface the OpenVPN service
    /// </summary>
    public class OVPNServiceManager : IDisposable
    {
        /// <summary>
        /// Stays null if the constructor's pipe creation fails.
        /// </summary>
        private NamedPipeClientStream _client;
        private CancellationTokenSource _cancelTokenSource;


        /// <summary>
        /// Initializes instance of class and creates a new open_vpn_service pipe
        /// </summary>
        public OVPNServiceManager(string pipeName = "openvpn\\service")
        {
            // Use '.' to resolve to local computer
            try
            {
                _client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "OVPNServiceManager(): unable to create new NamedPipeClientStream");
            }

            // This token has no timeout; StartOpenVPNInstanceAsync replaces it with a timed one,
            // which any later ConnectAsync then also uses.
            _cancelTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Connects to the openvpnserv service via named pipe
        /// </summary>
        /// <param name="timeout">integer timeout value; default value is 2000 ms</param>
        /// <returns>CustomResult</returns>
        public async Task<CustomResult> ConnectAsync(int timeout = 2000)
        {
            // set default results
            CustomResult result = new CustomResult();
            // Returned as is only when the pipe reports not connected after ConnectAsync returns;
            // a connect timeout throws and is reported as Exception.
            result.outcome = CustomResult.Outcome.TimedOut;

            try
            {
                if (IsConnected())
                {
                    // try to put into message read mode if not already
                    if (_client.ReadMode != PipeTransmissionMode.Message)
                    {
                        // Message read mode can only be set on a connected pipe, so it is set here
                        // rather than in the constructor.
                        _client.ReadMode = PipeTransmissionMode.Message;
                    }

                    result.outcome = CustomResult.Outcome.Ok;

                    return result;
                }

                await _client.ConnectAsync(timeout, _cancelTokenSource.Token);

                if (IsConnected())
                {
                    // try to put into message read mode
                    if (_client.ReadMode != PipeTransmissionMode.Message)
                    {
                        _client.ReadMode = PipeTransmissionMode.Message;
                    }

                    result.outcome = CustomResult.Outcome.Ok;

                    return result;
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
        /// Determines whether the service pipe connection is open
        /// </summary>
        /// <returns>true if client is connected; false otherwise</returns>
        public bool IsConnected()
        {
            return _client.IsConnected;
        }

        /// <summary>
        /// Sends a start command to the OpenVPN service via the named pipe
        /// </summary>
        /// <param name="cmd">start command to send</param>
        /// <param name="timeout">integer timeout value; default value is 2000 ms</param>
        /// <returns>CustomResult; on success, resultObj holds the process id</returns>
        public async Task<CustomResult> StartOpenVPNInstanceAsync(string cmd, int timeout = 2000)
        {
            // set default results
            CustomResult result = new CustomResult();

            // use 4k buffers
            byte[] readBuff = new byte[4 * 1024];
            // Commands and replies are exchanged as UTF-16 little-endian text.
            var decoder = Encoding.Unicode.GetDecoder();
            char[] textBuff = new char[4 * 1024];

            byte[] writeBuff;
            int buffBytes = 0;
            int numChars = 0;
            string reply = string.Empty;

            result.outcome = CustomResult.Outcome.TimedOut;

            // refresh cancellation token, cancelled after the timeout
            _cancelTokenSource = new CancellationTokenSource(timeout);

            Serilog.Log.Debug("OVPNServiceManager.StartOpenVPNInstanceAsync(), cmd={@cmd}", cmd);

            try
            {
                // A closed or read-only pipe returns the TimedOut default without writing
                // anything.
                if (!IsConnected() || !_client.CanWrite)
                {
                    return result;
                }

                // encode cmd to write
                writeBuff = Encoding.Unicode.GetBytes(cmd);

                // write and flush stream
                await _client.WriteAsync(writeBuff, 0, writeBuff.Length, _cancelTokenSource.Token);
                _client.Flush();
                // Blocks the calling thread until the service has read every written byte, and
                // ignores the cancellation token.
                _client.WaitForPipeDrain();

                // read from the service, it may not write back a reply
                // only read if the service opens the connection to ovpn
                reply = string.Empty;

                // In message mode one reply may span several 4 KB reads; IsMessageComplete stays
                // false until the last part arrives.
                do
                {
                    // read byte into buffer
                    buffBytes = await _client.ReadAsync(readBuff, 0, 4 * 1024, _cancelTokenSource.Token);
                    if (buffBytes > 0)
                    {
                        // decode byte buffer into char array
                        numChars = decoder.GetChars(readBuff, 0, buffBytes, textBuff, 0, true);

                        reply += new string(textBuff, 0, numChars);
                    }
                } while (buffBytes > 0 && _client.IsMessageComplete == false);

                // A zero-byte read means the pipe closed with no reply, so the outcome stays
                // TimedOut.
                if (buffBytes > 0)
                {
                    Serilog.Log.Verbose("StartOpenVPNInstanceAsync, reply=" + reply);

                    // if reply contains the 'Open VPN... started' string, process was started succesfully
                    if (reply.Contains("0x00000000") && reply.Contains("Process ID"))
                    {
                        string[] tokens = reply.Split('\n');
                        // Only a three-line reply is accepted. A middle line of 0x1A2C gives
                        // process id 6700, and a non-hex middle line throws and is reported as
                        // Exception.
                        if (tokens.Length == 3)
                        {
                            result.resultObj = Convert.ToInt32(tokens[1], 16);

                            result.outcome = CustomResult.Outcome.Ok;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // no reply within the timeout
            }
            catch (Exception e)
            {
                result.outcome = CustomResult.Outcome.Exception;
                result.exception = e;
            }

            return result;
        }

        /// <summary>
        /// Disconnects and disposes of the service pipe connection
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_client != null)
                {
                    Serilog.Log.Debug("OVPNServiceManager.Dispose()");
                    if (IsConnected())
                    {
                        // Cancels pending reads and writes before the stream is disposed under
                        // them.
                        CancelAllPendingRequests();
                    }

                    _client.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancels all pending operations requests
        /// </summary>
        public void CancelAllPendingRequests()
        {
            try
            {
                // Cancel can throw if the source was disposed or a callback fails; such errors are
                // ignored.
                _cancelTokenSource.Cancel();
            }
            catch { }
        }
    }
}
