using System;
using System.IO.Ports;
using System.Linq;
using System.Management;

namespace bradelio.Utils
{
    public class UsbUtils
    {
        /// <summary>
        /// Returns the first serial port whose Plug and Play caption contains "USB-SERIAL", or null
        /// if none does.
        /// </summary>
        public static string? GetCOMPort()
        {
            foreach (string port in SerialPort.GetPortNames())
            {
                // Backslashes and quotes are escaped so the port name cannot break the WQL string
                // literal. The caption ends in "(COMn)", so COM1 does not match COM10.
                string escapedPort = port.Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%(" + escapedPort + ")%'"))
                {
                    foreach (ManagementObject m in searcher.Get())
                    {
                        String caption = ((m["Caption"] == null) ? "" : m["Caption"].ToString());
                        if (caption.Contains("USB-SERIAL"))
                        {
                            return port;
                        }
                    }
                }
            }
            return null;
        }
    }
}
