// Stand-in for the Telnet package, PrimS.Telnet (not served here): a line-oriented client over a real TCP
// connection, as OVPNDaemonManager uses it to talk to the OpenVPN management interface.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrimS.Telnet
{
    /// <summary>
    /// A TCP client that sends lines and reads what arrives; a background receiver keeps what arrives until it is read
    /// </summary>
    public class Client : IDisposable
    {
        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _stream;
        private readonly CancellationToken _token;
        private readonly StringBuilder _received = new StringBuilder();
        private volatile bool _closed;

        /// <summary>
        /// Opens the connection to host and port
        /// </summary>
        public Client(string host, int port, CancellationToken token)
        {
            _token = token;
            _tcpClient = new TcpClient();
            _tcpClient.ConnectAsync(host, port, token).AsTask().GetAwaiter().GetResult();
            _stream = _tcpClient.GetStream();
            _ = ReceiveAsync();
        }

        /// <summary>
        /// Whether the connection is open: false once the other side has closed it or it was disposed
        /// </summary>
        public bool IsConnected
        {
            get { return !_closed && _tcpClient.Connected; }
        }

        /// <summary>
        /// Sends the text and a line feed
        /// </summary>
        public async Task WriteLineAsync(string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\n");
            await _stream.WriteAsync(bytes, 0, bytes.Length, _token);
        }

        /// <summary>
        /// Returns what arrives until nothing has arrived for the given time
        /// </summary>
        public async Task<string> ReadAsync(TimeSpan timeout)
        {
            StringBuilder text = new StringBuilder();
            Stopwatch quiet = Stopwatch.StartNew();
            while (quiet.Elapsed < timeout && !_token.IsCancellationRequested)
            {
                string part = TakeReceived();
                if (part.Length > 0)
                {
                    text.Append(part);
                    quiet.Restart();
                }
                else
                {
                    await Task.Delay(1);
                }
            }
            return text.Append(TakeReceived()).ToString();
        }

        /// <summary>
        /// Returns what arrives until it holds the terminator or the time is up
        /// </summary>
        public async Task<string> TerminatedReadAsync(string terminator, TimeSpan timeout)
        {
            StringBuilder text = new StringBuilder();
            Stopwatch watch = Stopwatch.StartNew();
            while (!text.ToString().Contains(terminator) && watch.Elapsed < timeout && !_token.IsCancellationRequested)
            {
                string part = TakeReceived();
                if (part.Length > 0)
                {
                    text.Append(part);
                }
                else
                {
                    await Task.Delay(1);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Closes the connection
        /// </summary>
        public void Dispose()
        {
            _closed = true;
            _tcpClient.Dispose();
        }

        // takes what has arrived so far
        private string TakeReceived()
        {
            lock (_received)
            {
                string text = _received.ToString();
                _received.Clear();
                return text;
            }
        }

        // keeps what arrives until the other side closes the connection
        private async Task ReceiveAsync()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await _stream.ReadAsync(buffer, 0, buffer.Length, _token).ConfigureAwait(false)) > 0)
                {
                    lock (_received)
                    {
                        _received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                }
            }
            catch (Exception)
            {
                // the connection was closed or the token cancelled
            }
            _closed = true;
        }
    }
}
