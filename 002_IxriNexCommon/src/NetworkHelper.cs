using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IxriNex.Helpers
{
    /// <summary>
    /// Finds the IPv4 address of the interface that carries the default route.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// Loopback is the fallback when no interface qualifies.
        /// </summary>
        public static IPAddress GetDefaultLocalIPAddress() => GetDefaultAddress()?.Address ?? IPAddress.Loopback;

        /// <summary>
        /// The address with every host bit set, e.g. 192.168.1.255 for 192.168.1.10/24.
        /// </summary>
        public static IPAddress GetDefaultBroadcastAddress()
        {
            var unicast = GetDefaultAddress();
            if (unicast == null)
                return IPAddress.Loopback;

            byte[] address = unicast.Address.GetAddressBytes();
            byte[] mask = unicast.IPv4Mask.GetAddressBytes();
            for (int i = 0; i < address.Length; i++)
                address[i] |= (byte)~mask[i];
            return new IPAddress(address);
        }

        private static UnicastIPAddressInformation GetDefaultAddress()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down or loopback are skipped.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    var properties = nic.GetIPProperties();
                    // The interface must have an IPv4 gateway other than 0.0.0.0. The first such
                    // interface in enumeration order wins.
                    if (!properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                        continue;

                    var unicast = properties.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (unicast != null)
                        return unicast;
                }
            }
            catch (NetworkInformationException)
            {
            }

            return null;
        }
    }
}
