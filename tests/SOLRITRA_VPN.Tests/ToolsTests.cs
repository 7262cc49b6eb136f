/*
 * Checks ExtractVpnProtocol against a config with CRLF line endings, IPv6 addresses written both
 * long and short, and ports that share a prefix.
 */
using SynoLix.OpenVPN;
using Xunit;

namespace SynoLix.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void ExtractVpnProtocolTagsIPv6AndNeedsTheRemoteLine()
        {
            string config = "client\r\ndev tun\r\nremote 2001:db8:0:0:0:0:0:1 443 tcp-client\r\nremote 2001:db8::1 443 udp\r\nremote 10.0.0.1 8080 tcp-client\r\nremote 10.0.0.1 80 udp\r\nremote 10.0.0.1 1194 udp\r\n";

            Assert.Equal("TCP-CLIENTv6", Tools.ExtractVpnProtocol(config, "2001:db8:0:0:0:0:0:1", "443"));
            // The address is matched as written, so the short form picks the udp line and not the
            // long-form tcp-client line.
            Assert.Equal("UDPv6", Tools.ExtractVpnProtocol(config, "2001:db8::1", "443"));
            // the port is matched whole, not as the start of a longer one
            Assert.Equal("UDPv4", Tools.ExtractVpnProtocol(config, "10.0.0.1", "80"));
            // When no remote line matches, the result is an empty string.
            Assert.Equal(string.Empty, Tools.ExtractVpnProtocol(config, "10.0.0.1", "1195"));
        }
    }
}
