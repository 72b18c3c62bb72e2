/*
 * Finds which of this machine's IPv4 addresses best matches a given remote address, and sends
 * Wake-on-LAN packets. GetMyIpAddress caches a lazily computed lookup for one remote address at a
 * time. Initialise subscribes to network address changes, which clear that cache, and Shutdown
 * unsubscribes. The lookup resolves the machine name through DNS, keeps the IPv4 results and picks
 * the one that shares the most leading bytes with the remote address. The string overload of
 * SendWakeOnLanPacket turns a hex MAC into six bytes for the byte overload, which broadcasts the
 * packet.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Globalization;

namespace ValmeTec
{
    public static class NetworkUtils
    {
        public const string LocalIp = "127.0.0.1";
        public const string LocalhostString = "localhost";

        /// <summary>
        /// Cached lookup result for myIpAddressRemote; null means the next GetMyIpAddress call must
        /// build a new one.
        /// </summary>
        private static Lazy<string> myIpAddress;
        // The remote address that myIpAddress was chosen for.
        private static IPAddress myIpAddressRemote;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialise()
        {
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Shutdown()
        {
            NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NetworkAddressChanged( object sender, EventArgs args )
        {
            // Clearing the cache makes the next GetMyIpAddress call look up the address again,
            // even for the same remote address.
            myIpAddress = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPAddress GetMyIpAddressOnSameNetworkAs(IPAddress remoteAddress)
        {
            var address = OnGetMyIpAddress(remoteAddress);

            // This path does not use the cache. When the lookup returns null, IPAddress.Parse
            // throws ArgumentNullException.
            return IPAddress.Parse(address);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMyIpAddress(IPAddress remoteIpAddress)
        {
            // static object.Equals handles nulls, so two null remote addresses count as equal and
            // reuse the cache.
            if (myIpAddress == null || !Equals(myIpAddressRemote, remoteIpAddress))
            {
                var lazyIpAddress = new Lazy<string>(() => OnGetMyIpAddress(remoteIpAddress));

                // In theory, this could be accessed from multiple threads at once? so... yeah?
                myIpAddress = lazyIpAddress;
                myIpAddressRemote = remoteIpAddress;
            }

            // Value runs the lookup on first access only. A null result stays cached until the
            // address changes or the remote address differs.
            return myIpAddress.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string OnGetMyIpAddress( IPAddress remoteAddress )
        {
            Devel.LogInfo("Getting the IP address for this machine...");
            var address = GetIpAddressForHost(Environment.MachineName, remoteAddress);
            Devel.LogInfo("This machine's public IP address is {0}", address);

            return address;
        }

        // Gets the local computer's IP address by enumerating all IP addresses for this host
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetIpAddressForHost(string hostname, IPAddress remoteEndPoint)
        {
            try
            {
                // Ugh apparently this sometimes throws.
                var myHostEntries = Dns.GetHostAddresses(hostname);
                var ipv4Entries = Array.FindAll(myHostEntries, IsIPv4);

                // With no IPv4 entries, the method falls through to the final return null.
                if (ipv4Entries.Length > 0)
                {
                    if (remoteEndPoint == null)
                    {
                        // A null remote becomes 0.0.0.0. Ties never replace the current best, so
                        // the first non-loopback entry usually wins.
                        remoteEndPoint = IPAddress.Any;
                    }

                    IPAddress best = null;

                    foreach (var hostEntry in ipv4Entries)
                    {
                        if (hostEntry.ToString() != LocalIp)
                        {
                            if (best == null || SortByCommonNetworkAddress(remoteEndPoint, best, hostEntry))
                            {
                                best = hostEntry;
                            }
                        }
                    }

                    // Falls back to loopback only when every IPv4 entry was 127.0.0.1.
                    var result = (best != null) ? best.ToString() : LocalIp;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Devel.LogError(ex, "GetIpAddressForHost {0} failed", hostname);

                return null;
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendWakeOnLanPacket(byte[] mac)
        {
            using (var client = new UdpClient())
            {
                client.Connect(IPAddress.Broadcast, 40000);

                // 102 bytes: six 0xff bytes, then 16 copies of the MAC. Repeat 1 fills offsets
                // 6–11 and repeat 16 fills 96–101, so only mac[0..5] are read.
                var packet = new byte[17 * 6];

                // ffffffffffff
                for (var i = 0; i < 6; i++)
                {
                    packet[i] = 0xff;
                }

                for (var repeat = 1; repeat <= 16; repeat++)
                {
                    for (var i = 0; i < 6; i++)
                    {
                        packet[repeat * 6 + i] = mac[i];
                    }
                }

                client.Send(packet, packet.Length);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendWakeOnLanPacket(string mac)
        {
            mac = mac.Replace(":", "");
            // Example: "AA:BB:CC:DD:EE:FF" becomes 0x0000AABBCCDDEEFF. Other separators such as
            // dashes are left in and make the parse fail.
            var value = long.Parse(
                mac,
                NumberStyles.HexNumber,
                CultureInfo.CurrentCulture.NumberFormat
            );

            var macBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                // GetBytes gives 8 bytes least significant first on little-endian machines.
                // Reversing them puts the two zero high bytes first, so Skip(2) leaves the six MAC
                // bytes in order.
                Array.Reverse(macBytes);
            }
            SendWakeOnLanPacket( macBytes.Skip(2).ToArray() );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static private bool SortByCommonNetworkAddress( System.Net.IPAddress reference, System.Net.IPAddress current, System.Net.IPAddress candidate )
        {
            // True only when the candidate shares strictly more leading bytes with the reference
            // than the current best does.
            return CountCommonAddressPrefixLength( reference, current ) < CountCommonAddressPrefixLength( reference, candidate );
        }

        // Returns the number of leading identical bytes (=network address length?)
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CountCommonAddressPrefixLength( IPAddress first, IPAddress second )
        {
            int count = 0;
            var firstBytes = first.GetAddressBytes();
            var secondBytes = second.GetAddressBytes();
            // Comparing an IPv4 address with an IPv6 address checks only the first 4 bytes.
            var length = Math.Min( firstBytes.Length, secondBytes.Length );

            for ( var index = 0; index < length; index++ ) {
                if ( firstBytes[ index ] != secondBytes[ index ] ) { break; }
                ++count;
            }

            return count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static private bool IsIPv4( System.Net.IPAddress address )
        {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
