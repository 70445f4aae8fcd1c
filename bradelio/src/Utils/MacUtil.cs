/*
 * Returns the hardware address of the first interface that is neither loopback nor tunnel, as
 * dash-separated hex bytes, or the fixed fallback string when none qualifies or enumeration
 * throws.
 */
using System;
using System.Net.NetworkInformation;

namespace bradelio.Utils
{
    public sealed class MacUtil
    {
        public static string GetMacByNetworkInterface()
        {
            try
            {
                NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < nis.Length; i++)
                {
                    // Which adapter wins depends on the order GetAllNetworkInterfaces returns.
                    if (nis[i].NetworkInterfaceType == NetworkInterfaceType.Loopback || nis[i].NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    return BitConverter.ToString(nis[i].GetPhysicalAddress().GetAddressBytes());
                }
            }
            catch (Exception ex)
            {
            }
            return "00-00-00-00-00-00";
        }
    }
}
