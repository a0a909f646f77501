using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorlaTor.Core;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// A second openvpn on 127.0.0.1 for the service's connections: a TLS server on a TUN device
    /// with a self-signed certificate, that lets in user "user" with password "secret" and gives
    /// the client an address of 198.18.77.0/24; it pushes no routes and the client pulls none. It
    /// runs from a copy named ovpn-peer, since the service ends every process named openvpn before
    /// it starts its own. For the same reason, test runs on one machine take turns with it.
    /// </summary>
    public sealed class OpenVpnPeer : IDisposable
    {
        /// <summary>
        /// The server's name in the client's template; the tests' client resolves it to 127.0.0.1.
        /// </summary>
        public const string Name = "peer.vpn.test";

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ovpn-peer-" + Guid.NewGuid().ToString("N"));
        private static readonly string TurnFile = Path.Combine(Path.GetTempPath(), "dorlator-openvpn-tests.turn");
        private readonly Process process;

        public OpenVpnPeer()
        {
            TakeTurn();
            Directory.CreateDirectory(dir);
            Run("openssl", $"req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 1 -subj /CN=peer -keyout {dir}/key.pem -out {dir}/cert.pem");
            File.Copy(DorlaTorProcess.OpenVpnExePath, Path.Combine(dir, "ovpn-peer"));
            Run("chmod", $"+x {dir}/ovpn-peer");
            File.WriteAllText(Path.Combine(dir, "check.sh"), "[ \"$(sed -n 1p \"$1\")\" = user ] && [ \"$(sed -n 2p \"$1\")\" = secret ]\n");

            var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint) probe.Client.LocalEndPoint).Port;
            probe.Close();
            File.WriteAllLines(Path.Combine(dir, "server.conf"), new[]
            {
                "mode server", "tls-server", "dev tun", "proto udp4", "local 127.0.0.1", $"port {port}",
                "topology subnet", "ifconfig 198.18.77.1 255.255.255.0", "ifconfig-pool 198.18.77.2 198.18.77.9 255.255.255.0",
                "push \"topology subnet\"", $"ca {dir}/cert.pem", $"cert {dir}/cert.pem", $"key {dir}/key.pem", "dh none",
                "verify-client-cert none", "script-security 2", $"auth-user-pass-verify \"/bin/sh {dir}/check.sh\" via-file",
                $"log {dir}/server.log", "verb 3",
            });
            ClientTemplate = string.Join("\n", "client", "dev tun", "proto udp4", "nobind", $"remote {{$DNS}} {port}",
                "remote-random", $"ca {dir}/cert.pem", "verify-x509-name peer name", "auth-user-pass", "route-nopull", "verb 3");

            process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "ovpn-peer"), $"--config {dir}/server.conf") { UseShellExecute = false });
            if (!SpinWait.SpinUntil(() => Log.Contains("Initialization Sequence Completed"), Timeout))
            {
                Dispose();
                throw new InvalidOperationException("The openvpn peer did not start: " + Log);
            }
        }

        /// <summary>
        /// The client config the service is given as its OpenVPN template.
        /// </summary>
        public string ClientTemplate { get; }

        private string Log => File.Exists(Path.Combine(dir, "server.log")) ? File.ReadAllText(Path.Combine(dir, "server.log")) : "";

        /// <summary>
        /// Waits (at most three minutes) until no other living test process holds the turn file,
        /// then holds it.
        /// </summary>
        private static void TakeTurn()
        {
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (true)
            {
                try
                {
                    using (var file = new FileStream(TurnFile, DateTime.UtcNow < deadline ? FileMode.CreateNew : FileMode.Create))
                    using (var writer = new StreamWriter(file))
                    {
                        writer.Write(Process.GetCurrentProcess().Id);
                    }

                    return;
                }
                catch (IOException)
                {
                    string holder;
                    try
                    {
                        holder = File.ReadAllText(TurnFile);
                    }
                    catch (IOException)
                    {
                        holder = "";
                    }

                    if (int.TryParse(holder, out var id) && !Directory.Exists("/proc/" + id))
                    {
                        File.Delete(TurnFile);
                    }

                    Thread.Sleep(500);
                }
            }
        }

        private static void Run(string file, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit((int) Timeout.TotalMilliseconds) || p.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{file} {arguments} failed: {error.Result}");
                }
            }
        }

        public void Dispose()
        {
            // Its TUN device goes with it.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit((int) Timeout.TotalMilliseconds);
            }

            Directory.Delete(dir, true);
            File.Delete(TurnFile);
        }
    }
}
