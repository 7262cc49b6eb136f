/*
 * Drives the shared OVPNDaemonManager.I against live openvpn processes set up by OpenVpnPeers.
 * Each test opens its own peers, calls Connect to the management port and then LoginAsync before
 * anything else. It then polls GetVpnConnectionInfoAsync, watches TransferInfoUpdated, or calls
 * ExitDaemonAsync. Because the manager is a single shared instance, every event handler a test
 * adds is removed again before the test ends.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SynoLix.OpenVPN;
using Xunit;
using static SynoLix.Common;
using static SynoLix.OpenVPN.OVPNDaemonManager;

namespace SynoLix.Tests
{
    /// <summary>
    /// OVPNDaemonManager against a real openvpn management interface, called as MainWindow calls it
    /// </summary>
    public class OVPNDaemonManagerTests
    {
        [Fact]
        public async Task ConnectsWithTheRightPasswordAndReportsTheConnectedState()
        {
            using OpenVpnPeers peers = new OpenVpnPeers();

            await ConnectAsync(peers);
            // A wrong password gives TimedOut, not a separate refusal outcome.
            Assert.Equal(CustomResult.Outcome.TimedOut, (await OVPNDaemonManager.I.LoginAsync("wrong password")).outcome);

            // a refused login takes a new management connection, as MainWindow retries it
            await ConnectAsync(peers);
            Assert.Equal(CustomResult.Outcome.Ok, (await OVPNDaemonManager.I.LoginAsync(OpenVpnPeers.Password)).outcome);

            ConnectionInfo info = await WaitForStatusAsync(ConnectionStatus.Connected);
            // The reported remote address and port are the peer's, taken from the client config.
            Assert.Equal("127.0.0.1", info.remoteIpAddress);
            Assert.Equal(peers.PeerPort.ToString(), info.remotePort);
            Assert.Equal("UDPv4", Tools.ExtractVpnProtocol(peers.Config, info.remoteIpAddress, info.remotePort));
        }

        [Fact]
        public async Task WaitAfterARestartReportsNoStaleReason()
        {
            using OpenVpnPeers peers = new OpenVpnPeers(peerAnswers: false);
            await ConnectAsync(peers);
            Assert.Equal(CustomResult.Outcome.Ok, (await OVPNDaemonManager.I.LoginAsync(OpenVpnPeers.Password)).outcome);

            // The first restart after the unanswered handshake carries the reason tls-error.
            Assert.Equal("tls-error", (await WaitForStatusAsync(ConnectionStatus.Reconnecting)).description);
            // The Wait state that follows the restart has an empty description, so the earlier
            // tls-error reason is not carried into it.
            Assert.Equal(string.Empty, (await WaitForStatusAsync(ConnectionStatus.Wait)).description);
        }

        [Fact]
        public async Task ByteCountsReachTheTransferInfoAndItsEventWhileTheStateIsPolled()
        {
            using OpenVpnPeers peers = new OpenVpnPeers();
            int updates = 0;
            EventHandler<EventArgs> onUpdate = (sender, e) => updates++;
            OVPNDaemonManager.I.TransferInfoUpdated += onUpdate;
            try
            {
                await ConnectAsync(peers);
                Assert.Equal(CustomResult.Outcome.Ok, (await OVPNDaemonManager.I.LoginAsync(OpenVpnPeers.Password)).outcome);

                // the tunnel pings every second, so each second adds bytes both ways; meanwhile the state is polled on
                // the connection that the byte count monitor reads, and every poll gets its reply
                TransferInfo transferInfo = OVPNDaemonManager.I.GetCachedTransferInfo();
                Stopwatch watch = Stopwatch.StartNew();
                // The loop polls until both directions hold a value above zero, or until 30
                // seconds pass. The same cached TransferInfo is read on every pass, so passing
                // shows the manager updates that object in place.
                while (!(transferInfo.GetDownData().Any(v => v > 0) && transferInfo.GetUpData().Any(v => v > 0)) && watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    // Each poll must return Ok, showing that state requests still get their
                    // replies while the byte count monitor reads the same connection.
                    Assert.Equal(CustomResult.Outcome.Ok, (await OVPNDaemonManager.I.GetVpnConnectionInfoAsync()).outcome);
                }
                Assert.Contains(transferInfo.GetDownData(), v => v > 0);
                Assert.Contains(transferInfo.GetUpData(), v => v > 0);
                Assert.True(updates > 0);
            }
            finally
            {
                // The handler is removed in the finally block because the manager is shared; if it
                // stayed attached, it would keep counting during later tests.
                OVPNDaemonManager.I.TransferInfoUpdated -= onUpdate;
            }
        }

        [Fact]
        public async Task ExitEndsOpenVpnAndThenReportsTheLostConnection()
        {
            using OpenVpnPeers peers = new OpenVpnPeers();
            await ConnectAsync(peers);
            Assert.Equal(CustomResult.Outcome.Ok, (await OVPNDaemonManager.I.LoginAsync(OpenVpnPeers.Password)).outcome);

            // exit once the byte count monitor runs, which reads the same connection
            TaskCompletionSource updated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult is used because the event fires again and again, and only the first
            // call completes the task.
            EventHandler<EventArgs> onUpdate = (sender, e) => updated.TrySetResult();
            OVPNDaemonManager.I.TransferInfoUpdated += onUpdate;
            // WaitAsync throws TimeoutException if no update arrives within 10 seconds.
            await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
            OVPNDaemonManager.I.TransferInfoUpdated -= onUpdate;

            Assert.Equal(CustomResult.Outcome.Ok, (await OVPNDaemonManager.I.ExitDaemonAsync()).outcome);
            // The openvpn client process itself must exit, not just the management connection.
            Assert.True(peers.Client.WaitForExit(10000));

            Stopwatch watch = Stopwatch.StartNew();
            // The loop waits up to 5 seconds for the manager to see the closed connection; the
            // assertion after it decides the result.
            while (OVPNDaemonManager.I.IsConnected() && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                await Task.Delay(100);
            }
            Assert.Equal(CustomResult.Outcome.ErrorVpnConnectionInfo, (await OVPNDaemonManager.I.GetVpnConnectionInfoAsync()).outcome);
        }

        // connects as MainWindow does, retrying while openvpn opens its management port
        private static async Task ConnectAsync(OpenVpnPeers peers)
        {
            CustomResult result = new CustomResult();
            // There are up to 20 tries, each after a 250 ms delay, which gives openvpn about 5
            // seconds to open its management port.
            for (int retry = 0; retry < 20 && result.outcome != CustomResult.Outcome.Ok; retry++)
            {
                await Task.Delay(250);
                result = OVPNDaemonManager.I.Connect("127.0.0.1", peers.ManagementPort);
            }
            Assert.Equal(CustomResult.Outcome.Ok, result.outcome);
        }

        // polls the state as MainWindow does while it connects
        private static async Task<ConnectionInfo> WaitForStatusAsync(ConnectionStatus status)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                CustomResult result = await OVPNDaemonManager.I.GetVpnConnectionInfoAsync();
                // A result that is not Ok counts as "not yet" and is polled again instead of
                // failing the test.
                if (result.outcome == CustomResult.Outcome.Ok && ((ConnectionInfo)result.resultObj!).status == status)
                {
                    return (ConnectionInfo)result.resultObj;
                }
                await Task.Delay(200);
            }
            // The timeout message names the status that never appeared.
            throw new TimeoutException($"openvpn did not report {status}");
        }
    }
}
