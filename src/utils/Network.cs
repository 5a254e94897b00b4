using System.Linq;
using System.Net.NetworkInformation;

namespace evranex.com.utils
{
    /// <summary>State of the machine's network connection.</summary>
    public static class Network
    {
        #region Properties

        /// <summary>True when a network connection other than loopback is up.</summary>
        public static bool IsAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        /// <summary>Hardware address of the first active non-loopback interface (hex digits), or "" when there is none; the device id of analytics.</summary>
        public static string MACAddress
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(s => s.Length > 0) ?? string.Empty;
            }
        }

        #endregion
    }
}
