/*
 * Finds the machine's local IPv4 address and checks port numbers. GetLocalIp first asks the OS
 * which local address would route to an external probe host. It then falls back to scanning active
 * interfaces, preferring a non-virtual one with an IPv4 gateway, and returns an empty string only
 * after logging that both ways failed. The port helpers split into a format and range check and a
 * bind test of whether a TCP port is free right now.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Telbenix.Client
{
    public static class ClientNetworkUtility
    {
        /// <summary>
        /// Matched as lowercase substrings of an interface's name or description, so "vEthernet
        /// (WSL)" hits both "vethernet" and "wsl".
        /// </summary>
        private static readonly string[] s_VirtualNetworkInterfaceTokens = new string[]
        {
            "hyper-v",
            "hyperv",
            "vethernet",
            "wsl",
            "docker desktop",
            "docker",
            "virtualbox",
            "vmware",
            "virtual ethernet",
            "default switch",
            "tap-windows",
            "tunngle",
            "fortinet"
        };

        public static string GetLocalIp()
        {
            var ipFromSocket = GetLocalIPFromSocket();
            if (string.IsNullOrEmpty(ipFromSocket) == false)
            {
                return ipFromSocket;
            }

            var ipFromInterface = GetLocalIPFromNetworkInterface();
            if (string.IsNullOrEmpty(ipFromInterface) == false)
            {
                return ipFromInterface;
            }

            UnityEngine.Debug.LogError("failed to get local IP address.");
            return string.Empty;
        }

        private static string GetLocalIPFromSocket()
        {
            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0);
                // Connecting a UDP socket sends no packet; it only makes the OS pick the outgoing
                // route. The probe address (environment override, else a public DNS host on port
                // 53) therefore need not answer.
                socket.Connect(Environment.GetEnvironmentVariable("TELBENIX_ROUTE_PROBE_IP") ?? "8.8.8.8", 53);
                
                // A null here, like the empty string after the catch, counts as failure in
                // GetLocalIp and leads to the interface scan.
                return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
            }
            catch (Exception e)
            {
                // do nothing
            }

            return string.Empty;
        }

        private static string GetLocalIPFromNetworkInterface()
        {
            try
            {
                string fallbackIp = null;

                // Interfaces are skipped if they are loopback, tunnel, not up, lack a usable IPv4
                // address, or are named like a virtual adapter. The first remaining interface with
                // an IPv4 default gateway wins at once; otherwise the first remaining one is kept
                // as the fallback.
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) 
                    {
                        continue;
                    }

                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }
                    
                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    if (!TryGetEligibleIpv4Unicast(networkInterface, out var ipStr))
                    {
                        continue;
                    }

                    if (IsLikelyVirtualNetworkInterface(networkInterface))
                    {
                        continue;
                    }

                    if (HasIpv4DefaultGateway(networkInterface.GetIPProperties()))
                    {
                        return ipStr;
                    }

                    if (fallbackIp == null)
                    {
                        fallbackIp = ipStr;
                    }
                }

                return fallbackIp ?? string.Empty;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("failed to find IP address from network interface\n" + $"exception: {e}");
            }

            return string.Empty;
        }

        private static bool TryGetEligibleIpv4Unicast(NetworkInterface networkInterface, out string ipv4)
        {
            ipv4 = string.Empty;

            // Returns the first IPv4 unicast address that is neither loopback nor link-local; ipv4
            // stays empty when it returns false.
            foreach (var ip in networkInterface.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                if (IPAddress.IsLoopback(ip.Address))
                {
                    continue;
                }

                var ipStr = ip.Address.ToString();
                // 169.254.x.x addresses are link-local ones an interface assigns itself when it
                // has no configured address.
                if (ipStr.StartsWith("169.254"))
                {
                    continue;
                }

                ipv4 = ipStr;
                return true;
            }

            return false;
        }

        private static bool IsLikelyVirtualNetworkInterface(NetworkInterface networkInterface)
        {
            var name = networkInterface.Name.ToLowerInvariant();
            var description = networkInterface.Description.ToLowerInvariant();

            foreach (var token in s_VirtualNetworkInterfaceTokens)
            {
                if (name.Contains(token) || description.Contains(token))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasIpv4DefaultGateway(IPInterfaceProperties properties)
        {
            foreach (var gateway in properties.GatewayAddresses)
            {
                if (gateway.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                var address = gateway.Address;
                if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.None))
                {
                    continue;
                }

                var bytes = address.GetAddressBytes();
                if (bytes.Length == 4 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Whitespace-only, non-integer and out-of-range strings all fail; for example "8080"
        /// passes, while "0" and "65000" do not.
        /// </summary>
        public static bool IsValidPort(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                return false;
            }

            if (!int.TryParse(port, out var portNum))
            {
                return false;
            }

            // Accepts 1 through 60000, inclusive, the range a saved server info takes.
            if (portNum < 1 || portNum > 60000)
            {
                return false;
            }

            return true;
        }

        public static bool IsPortAvailable(int port)
        {
            try
            {
                // Binding a listener on all addresses succeeds only if no other socket holds the
                // port. It is stopped at once, so the check reserves nothing and reflects only
                // that moment.
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch
            {
                // Other failures also count as unavailable, including a port outside 0 to 65535,
                // which the TcpListener constructor rejects.
                return false;
            }
        }

        public static bool IsPortAvailable(string port)
        {
            // Only parseability is checked here, not the 1 to 60000 range of IsValidPort.
            if (!int.TryParse(port, out var portNum))
            {
                return false;
            }

            return IsPortAvailable(portNum);
        }
    }
}
