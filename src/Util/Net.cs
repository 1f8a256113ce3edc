using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NSEC.Core.Util
{
    public static class Net
    {
        /// <summary>
        /// The IPv4 address of the first interface that is up and not loopback, else null.
        /// </summary>
        public static string GetLocalActivateIP()
        {
            try
            {
                // The first match in the order the OS reports interfaces wins; the rest are
                // ignored.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    // Interfaces with only IPv6 addresses are skipped.
                    var address = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                    {
                        return address.Address.ToString();
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
