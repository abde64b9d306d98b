/*
 * Stand-in for the maker's IP address helper (Ion.Framework.Helpers), which cannot be had: an
 * IPAddress wrapper with value equality and the multicast test the project uses.
 */
using System;
using System.Net;

namespace Ion.Framework.Helpers
{
    public class IPAddressEx : IEquatable<IPAddressEx>
    {
        public static readonly IPAddressEx Any = new IPAddressEx(IPAddress.Any);

        private readonly IPAddress m_Address;

        public IPAddressEx(IPAddress address)
        {
            m_Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        public IPAddressEx(byte[] address) : this(new IPAddress(address))
        {
        }

        public static IPAddressEx Parse(string address)
        {
            return new IPAddressEx(IPAddress.Parse(address));
        }

        public static explicit operator IPAddress(IPAddressEx address)
        {
            return address?.m_Address;
        }

        /// <summary>
        /// True for an IPv4 address in 224.0.0.0/4.
        /// </summary>
        public bool IsIPv4Multicast
        {
            get
            {
                return m_Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && (m_Address.GetAddressBytes()[0] & 0xF0) == 0xE0;
            }
        }

        public bool Equals(IPAddressEx other)
        {
            return other != null && m_Address.Equals(other.m_Address);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IPAddressEx);
        }

        public override int GetHashCode()
        {
            return m_Address.GetHashCode();
        }

        public override string ToString()
        {
            return m_Address.ToString();
        }
    }
}
