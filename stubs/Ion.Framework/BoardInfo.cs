/*
 * Stand-in for the maker's board-information device interface (Ion.Framework), which cannot be
 * had. It reads the MAC address of this machine's network interface of the same name, and gives
 * zeros where there is none.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Ion.Framework
{
    public enum BoardInfoBoard
    {
        BoardInfoBoard_Auto
    }

    public enum BoardInfoCpu
    {
        BoardInfoCpu_Auto
    }

    /// <summary>
    /// Network interfaces by name: BoardInfoNetIf_Eth0 is "eth0", BoardInfoNetIf_wlan0_1 is
    /// "wlan0_1".
    /// </summary>
    public enum BoardInfoNetIf
    {
        BoardInfoNetIf_Eth0,
        BoardInfoNetIf_Eth1,
        BoardInfoNetIf_wlan0,
        BoardInfoNetIf_wlan0_1,
        BoardInfoNetIf_wlan0_2,
        BoardInfoNetIf_wlan0_3,
        BoardInfoNetIf_wlan0_4,
        BoardInfoNetIf_wlan0_5,
        BoardInfoNetIf_wlan0_6
    }

    public class BoardInfoMacAddress
    {
        public byte[] data = new byte[6];
    }

    public static class BoardInfoWrapper
    {
        /// <summary>
        /// Fills mac with the address of the interface named by netIf; returns false and leaves
        /// zeros when this machine has no such interface.
        /// </summary>
        public static bool GetMacAddress(BoardInfoBoard board, BoardInfoCpu cpu, BoardInfoNetIf netIf, ref BoardInfoMacAddress mac)
        {
            string name = netIf.ToString().Substring("BoardInfoNetIf_".Length).ToLowerInvariant();
            Array.Clear(mac.data, 0, mac.data.Length);
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
            if (nic == null)
                return false;
            byte[] address = nic.GetPhysicalAddress().GetAddressBytes();
            Array.Copy(address, mac.data, Math.Min(address.Length, mac.data.Length));
            return true;
        }
    }
}
