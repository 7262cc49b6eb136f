using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SynoLix;
using SynoLix.OpenVPN;

namespace SynoLix.Tests
{
    /// <summary>
    /// Two real openvpn processes joined in a point-to-point tunnel on 127.0.0.1 (no tun device: --dev null).
    /// The client is started as MainWindow starts it: a config file, the management interface on 127.0.0.1
    /// with a password file, and --management-hold. Both processes end when this is disposed.
    /// Without an answering peer, the client is a TLS client whose handshake nobody answers: it waits (WAIT), gives
    /// up after its one-second handshake window and restarts (RECONNECTING,tls-error), over and over.
    /// </summary>
    public sealed class OpenVpnPeers : IDisposable
    {
        /// <summary>
        /// The client reads this same text from its management password file.
        /// </summary>
        public const string Password = "0123456789abcdef";

        private readonly string _dir = Directory.CreateTempSubdirectory("solritra-test-").FullName;
        private readonly Process? _peer;

        public Process Client { get; }
        /// <summary>
        /// Three separate ports: management, the peer's listening port, and the client's local
        /// port.
        /// </summary>
        public int ManagementPort { get; } = (int)Common.GetUnusedPort();
        public int PeerPort { get; } = (int)Common.GetUnusedPort();
        public string Config { get; }

        public OpenVpnPeers(bool peerAnswers = true)
        {
            int clientPort = (int)Common.GetUnusedPort();
            string keyPath = Path.Combine(_dir, "static.key");
            if (peerAnswers)
            {
                // The shared static key must exist before either side starts, hence the wait.
                Run("--genkey", "secret", keyPath).WaitForExit();
                string common = $"--dev null --proto udp --local 127.0.0.1 --secret {keyPath} --cipher AES-256-CBC --ping 1 --verb 3";
                // Splitting on spaces requires the temp paths to hold no space. The peer listens
                // on PeerPort and sends to clientPort, which is the reverse of the client config.
                _peer = Run($"{common} --lport {PeerPort} --remote 127.0.0.1 {clientPort} --log {Path.Combine(_dir, "peer.log")}".Split(' '));

                Config = $"dev null\nproto udp\nremote 127.0.0.1 {PeerPort} udp\nlocal 127.0.0.1\nlport {clientPort}\nsecret {keyPath}\ncipher AES-256-CBC\nping 1\nverb 3\n";
            }
            else
            {
                using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                using X509Certificate2 cert = new CertificateRequest("CN=client", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                string certPath = Path.Combine(_dir, "client.crt");
                File.WriteAllText(certPath, cert.ExportCertificatePem());
                File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
                // SHA-256 hash as colon-separated hex pairs: "AB-CD" becomes "AB:CD".
                string fingerprint = BitConverter.ToString(cert.GetCertHash(HashAlgorithmName.SHA256)).Replace('-', ':');

                // Nothing listens on PeerPort here, so the handshake never completes. hand-window
                // 1 makes it restart every second.
                Config = $"client\ndev null\nproto udp\nremote 127.0.0.1 {PeerPort} udp\nnobind\ncert {certPath}\nkey {keyPath}\npeer-fingerprint {fingerprint}\nhand-window 1\nverb 3\n";
            }
            string configPath = Path.Combine(_dir, "hub.ovpn");
            string passPath = Path.Combine(_dir, "mngPass.txt");
            File.WriteAllText(configPath, Config);
            File.WriteAllText(passPath, Password);
            // --management-hold keeps openvpn from connecting until it is released through the
            // management interface.
            Client = Run("--config", configPath, "--management", "127.0.0.1", ManagementPort.ToString(), passPath, "--management-hold", "--log", Path.Combine(_dir, "client.log"));
        }

        private static Process Run(params string[] args)
        {
            return Process.Start(new ProcessStartInfo("openvpn", args))!;
        }

        public void Dispose()
        {
            // The shared manager is disconnected before openvpn is killed under it.
            OVPNDaemonManager.I.Disconnect();
            // _peer is null when peerAnswers is false.
            foreach (Process? process in new[] { Client, _peer })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                process?.Dispose();
            }
            Directory.Delete(_dir, true);
        }
    }
}
