using SynoLix.OpenVPN;
using Xunit;

namespace SynoLix.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ExtractVpnProtocolTagsIPv6AndNeedsTheRemoteLine()
        {
            string config = "client\r\ndev tun\r\nremote 2001:db8:0:0:0:0:0:1 443 tcp-client\r\nremote 10.0.0.1 1194 udp\r\n";

            Assert.Equal("TCP-CLIENTv6", Tools.ExtractVpnProtocol(config, "2001:db8:0:0:0:0:0:1", "443"));
            Assert.Equal(string.Empty, Tools.ExtractVpnProtocol(config, "10.0.0.1", "1195"));
        }
    }
}
