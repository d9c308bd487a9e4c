/*
 * Reads four identifiers of the local machine once, in the constructor: processor ID, disk serial
 * number, the MAC address of a working network interface, and total physical memory. Each value is
 * fetched inside Read, which turns any exception into an empty string. Wmi runs a WMI query and
 * returns the trimmed property of the first object only.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;

namespace dortatia
{
    /// <summary>
    /// 本机硬件信息,读不到的值为空字符串
    /// </summary>
    public class Computer
    {
        public string CpuID = "";

        public string DiskID = "";

        public string MacAddress = "";

        public string TotalPhysicalMemory = "";

        public Computer()
        {
            // Wmi stops at the first Win32_Processor object, so on a machine with several
            // processors only one ID is kept.
            CpuID = Read(() => Wmi("Win32_Processor", "ProcessorId"));

            DiskID = Read(() => Wmi("Win32_DiskDrive", "SerialNumber"));

            // The first interface in enumeration order that is up and not loopback wins;
            // PhysicalAddress.ToString gives bare hex digits with no separators.
            MacAddress = Read(() =>
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        return ni.GetPhysicalAddress().ToString();
                    }
                }
                return "";
            });

            // The value is the byte count written as decimal text.
            TotalPhysicalMemory = Read(() => new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory.ToString());
        }

        /// <summary>
        /// 第一个WMI对象的属性值
        /// </summary>
        private static string Wmi(string wmiclass, string property)
        {
            // The query text is built by concatenation, for example "SELECT SerialNumber FROM
            // Win32_DiskDrive".
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiclass))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Returning inside the loop keeps only the first object; Convert.ToString
                    // turns a null property into an empty string.
                    return Convert.ToString(mo[property]).Trim();
                }
            }
            return "";
        }

        private static string Read(Func<string> read)
        {
            try
            {
                return read();
            }
            catch
            {
                // A bare catch swallows every exception, so a failed read looks the same as a
                // missing value.
                return "";
            }
        }
    }
}
