/*
 * Finds the local network interface that shares a network with a remote device and pairs the
 * matching IPv4 address with that device's address. A static factory walks every interface the
 * system reports and returns on the first match. Instances share only the static instance slot,
 * which Dispose clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValmeTec
{
    public class NetworkAdapter : IDisposable
    {
        private static NetworkAdapter instance;

        public const string LocalIp = "127.0.0.1";
        public IPAddress IpAddress;
        public IPAddress DesinationAddress;
        private readonly string description;

        private NetworkAdapter(IPAddress destinationAddress)
        {
        }

        public void Dispose()
        {
            if (instance != null)
            {
                instance = null;
            }
        }

        public long LinkSpeed { get { return 0; } }

        private long GetLinkSpeed()
        {
            return 0;
        }

        public static NetworkAdapter GetNetworkAdapterForDestination(IPAddress remoteIpAddress)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in adapters)
            {
                IPInterfaceProperties properties = networkInterface.GetIPProperties();
                // Unicast addresses go in first, so when several candidates fall inside the remote
                // network, the interface's own addresses win over the gateway and DNS entries
                // appended below.
                List<IPAddress> addresses = properties.UnicastAddresses.Select(v => v.Address).ToList();
                GatewayIPAddressInformation gateway = properties.GatewayAddresses.FirstOrDefault();
                if (gateway != null)
                {
                    addresses.Add(gateway.Address);
                }
                addresses.AddRange(properties.DnsAddresses);
                // Only IPv4 candidates are tested, and the match may be a gateway or DNS server
                // address rather than one assigned to this interface.
                var insideRange = addresses.FirstOrDefault((g) =>
                {
                    return g.AddressFamily == AddressFamily.InterNetwork && CustomIPNetworkAddr.HasSameNetworkAs(g, remoteIpAddress);
                });
                if (insideRange != null)
                {
                    return new NetworkAdapter(remoteIpAddress)
                    {
                        IpAddress = insideRange,
                        DesinationAddress = remoteIpAddress,
                    };
                }
            }
            // When no interface matched, IpAddress and DesinationAddress keep their defaults,
            // because the constructor sets no fields.
            return new NetworkAdapter(IPAddress.Any);
        }
    }
}
