// Stand-in for Forward.Toolkit: identifies this PC to the exam server.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Forward.Toolkit.WMI
{
    public static class MachineInfo
    {
        /// <summary>A stable id from the machine name and the first network card's address.</summary>
        public static string GetPCUniqueID()
        {
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0) ?? "";
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + mac))).ToString();
        }

        /// <summary>The processor's identifier where Windows gives one, else the machine name.</summary>
        public static string GetCPUId()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? Environment.MachineName;
        }
    }
}
