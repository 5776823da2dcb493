/*
 * Two static network helpers: one picks the machine's preferred local IPv4 address from its
 * interfaces, the other tests whether a URL can be opened.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace CoreLibraries.Common
{
    public class NetworkUtils
    {
        /// <summary>
        /// Retrieves the "main" local IP on the machine,
        /// the one through which a basic GET request would go.
        /// </summary>
        public static string GetLocalIp()
        {
            // Holds the best fallback so far; a DNS-eligible non-DHCP address replaces a
            // non-DNS-eligible one, never the reverse, and the first of each kind wins.
            UnicastIPAddressInformation match = null;
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var iface in interfaces)
            {
                if (iface.OperationalStatus != OperationalStatus.Up)
                    continue;

                var ipProps = iface.GetIPProperties();
                // Interfaces with no gateway address are skipped entirely.
                if (ipProps.GatewayAddresses.Count == 0)
                    continue;

                var addresses = ipProps.UnicastAddresses;
                foreach (var addrInfo in addresses)
                {
                    if (addrInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    if (IPAddress.IsLoopback(addrInfo.Address))
                        continue;

                    if (!addrInfo.IsDnsEligible)
                    {
                        if (match == null)
                            match = addrInfo;
                        continue;
                    }

                    // The best IP is the IP got from DHCP server
                    if (addrInfo.PrefixOrigin != PrefixOrigin.Dhcp)
                    {
                        if (match == null || !match.IsDnsEligible)
                            match = addrInfo;
                        continue;
                    }

                    // A DNS-eligible DHCP address on an up interface with a gateway returns at
                    // once and ends the search.
                    return addrInfo.Address.ToString();
                }
            }

            // With no candidate at all, the loopback address is returned, so the result is never
            // null.
            return match == null ? "127.0.0.1" : match.Address.ToString();
        }

        public static bool TryCheckInternetAvailability(string urlToCheck, bool hostOnly = false)
        {
            bool result = false;
            if (hostOnly)
            {
                var uri = new Uri(urlToCheck);
                urlToCheck = uri.Scheme + "://" + uri.Host;
            }

            try
            {
                using (var client = new WebClient())
                {
                    // Opening a readable stream counts as available; the stream is closed at once,
                    // and any exception yields false.
                    using (client.OpenRead(urlToCheck))
                    {
                        result = true;
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }
    }
}
