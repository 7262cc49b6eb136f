namespace SynoLix.OpenVPN
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using Microsoft.Win32;

    /// <summary>
    /// Provides methods to access miscellaneous functions not elsewhere categorized
    /// </summary>
    public class Tools
    {
        /// <summary>
        /// Returns the path where all OpenVPN binaries are located
        /// </summary>
        /// <returns>OpenVPN bin path</returns>
        public static string GetOpenVPNBinPath()
        {
            string path = string.Empty;

            RegistryKey key = null;
            RegistryKey baseKey = null;
            try
            {
                // first try 64bit registry view
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                key = baseKey.OpenSubKey(@"SOFTWARE\OpenVPN");
                if (key != null)
                {
                    // For example, an exe_path of C:\OpenVPN\bin\openvpn.exe gives C:\OpenVPN\bin.
                    // A missing exe_path value throws, so the result is empty and the 32-bit view
                    // is not tried.
                    path = System.IO.Path.GetDirectoryName(key.GetValue("exe_path").ToString());
                }
                else
                {
                    // Closes the 64-bit handle before the variable is reused, so only one base key
                    // is open at a time.
                    baseKey.Close();
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    key = baseKey.OpenSubKey(@"SOFTWARE\OpenVPN");
                    if (key != null)
                    {
                        path = System.IO.Path.GetDirectoryName(key.GetValue("exe_path").ToString());
                    }
                }
            }
            catch { }
            finally
            {
                key?.Close();
                baseKey?.Close();
            }

            return path;
        }

        /// <summary>
        /// Extracts the VPN protocol based on the given VPN configuration string, ip address, and port number
        /// </summary>
        /// <param name="vpnConfig">VPN configuration string to extract from</param>
        /// <param name="ip">hub IP address to use</param>
        /// <param name="port">hub port to use</param>
        /// <returns>upper-case protocol with an address family tag; empty if not found</returns>
        public static string ExtractVpnProtocol(string vpnConfig, string ip, string port)
        {
            string protocol = string.Empty;
            // The trailing space keeps port 119 from matching a line with port 1194.
            string findme = "remote " + ip + " " + port + " ";
            string[] lines;
            string tag = string.Empty;

            try
            {
                // get the address family
                IPAddress address;
                if (IPAddress.TryParse(ip, out address))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // make a best-effort determination it is a valid formed IPv4
                        if (ip.Length > 6 && ip.Contains('.'))
                        {
                            lines = ip.Split('.');
                            if (lines.Length == 4)
                            {
                                if (lines[0].Length > 0 && lines[1].Length > 0 && lines[2].Length > 0 && lines[3].Length > 0)
                                {
                                    tag = "v4";
                                }
                            }
                        }
                    }
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (ip.Contains(':'))
                        {
                            // best-effort determination it is a valid formed IPv6
                            tag = "v6";
                        }
                    }
                }

                // extract protocol
                lines = vpnConfig.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (string oneline in lines)
                {
                    if (oneline.StartsWith(findme))
                    {
                        // Reusing lines does not disturb the foreach, which keeps enumerating the
                        // original array.
                        lines = oneline.Split(' ');
                        if (lines.Length >= 4)
                        {
                            protocol = lines[3].ToUpper() + tag;
                            break;
                        }
                    }
                }
            }
            catch { }

            return protocol;
        }
    }
}
