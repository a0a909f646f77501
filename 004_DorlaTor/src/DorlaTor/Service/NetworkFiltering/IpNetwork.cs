using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace DorlaTor.Service.NetworkFiltering
{
    public class IpNetwork
    {
        /// <summary>
        /// Ip Address of network
        /// </summary>
        public IPAddress IP { get; }

        /// <summary>
        /// mask in cidr (0-32 for IPv4, 0-128 for IPv6)
        /// </summary>
        public byte Cidr { get; }

        /// <summary>
        /// Initializes a new instance of  <see cref="IpNetwork"/> class
        /// </summary>
        /// <param name="ipaddress">The Ip Address</param>
        /// <param name="cidr">Cidr: the network mask in cidr notation</param>
        public IpNetwork(IPAddress ipaddress, byte cidr)
        {

            // Any family other than InterNetwork gets the 128-bit limit, so an IPv4 address with
            // cidr 33 throws while an IPv6 address with 33 is accepted.
            var lenght = ipaddress.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;

            if (cidr > lenght)
            {
                // Thrown before any property is set, so no instance with an out-of-range prefix is
                // created.
                throw new ArgumentOutOfRangeException("CIDR");
            }

            IP = ipaddress;
            Cidr = cidr;
            
        }

        public static IpNetwork[] PrivateIPv4Range { get; } = Parse("10.0.0.0/8", "172.16.0.0/12", "169.254.0.0/16", "192.168.0.0/16");
        /// <summary>
        /// Unique local (fc00::/7), link-local (fe80::/10) and multicast (ff00::/8) ranges.
        /// </summary>
        public static IpNetwork[] PrivateIPv6Range { get; } = Parse("fc00::/7", "fe80::/10", "ff00::/8");

        /// <summary>
        /// Parses each string in order, so the first bad entry throws and no array is returned.
        /// </summary>
        private static IpNetwork[] Parse(params string[] input)
        {
            var result = new List<IpNetwork>();
            foreach (string inputString in input)
            {
                result.Add(Parse(inputString));
            }
            return result.ToArray();
        }

        internal static IpNetwork Parse(string input)
        {
            // Split Ip and Cidr
            var parts = input.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new ArgumentException("Unexpected CIDR format. Expected: 192.168.0.1/24", nameof(input));
            }

            // Parse Ip & Cidr
            var ip = IPAddress.Parse(parts[0]);
            var cidr = Convert.ToByte(parts[1]);

            // return IpNetwork
            return new IpNetwork(ip, cidr);
        }

        /// <summary>
        /// A null other gives false: with a non-null IP, IP.Equals(null) is false, and with a null
        /// IP the lifted byte comparison against null is false.
        /// </summary>
        protected bool Equals(IpNetwork other)
        {
            if (IP == null && other?.IP == null) return Cidr == other?.Cidr;
            if (IP == null && other?.IP != null) return false;
            return IP.Equals(other?.IP) && Cidr == other?.Cidr;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((IpNetwork)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplication binds before XOR, so the IP hash is scaled by 397 and then mixed
                // with Cidr; unchecked lets the product wrap instead of throwing.
                return (IP != null ? IP.GetHashCode() : 0) * 397 ^ Cidr.GetHashCode();
            }
        }

        /// <summary>
        /// Calls the static object.Equals, which handles null and same-reference cases before
        /// dispatching to the override.
        /// </summary>
        public static bool operator ==(IpNetwork left, IpNetwork right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(IpNetwork left, IpNetwork right)
        {
            return !Equals(left, right);
        }
    }
}
