// Stand-in for the phone platform: launchers, device information and the network state.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Tasks
{
    public class SmsComposeTask
    {
        public string To { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            // Only prints in this stub; the phone's Show opens the messaging app with To and Body
            // filled in.
            Console.WriteLine("phone opens SMS compose: to " + this.To + ": " + this.Body);
        }
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            Console.WriteLine("phone opens store page: " + this.ContentIdentifier);
        }
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Console.WriteLine("phone opens browser: " + this.Uri);
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static string DeviceName
        {
            // This and the next four values are fixed in this stub; the phone reports its own.
            get { return "Stand-in phone"; }
        }

        public static string DeviceFirmwareVersion
        {
            get { return "1.0"; }
        }

        public static string DeviceManufacturer
        {
            get { return "Stand-in"; }
        }

        public static string DeviceHardwareVersion
        {
            get { return "1.0"; }
        }

        public static long DeviceTotalMemory
        {
            get { return 1024L * 1024 * 1024; }
        }

        public static long ApplicationCurrentMemoryUsage
        {
            get { return GC.GetTotalMemory(false); }
        }
    }

    /// <summary>
    /// None by default; the host may set values.
    /// </summary>
    public static class DeviceExtendedProperties
    {
        public static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            return Values.TryGetValue(propertyName, out propertyValue);
        }
    }

    /// <summary>
    /// None by default; the host may set values.
    /// </summary>
    public static class UserExtendedProperties
    {
        public static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            return Values.TryGetValue(propertyName, out propertyValue);
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None,
        Ethernet,
        Wireless80211
    }

    public static class NetworkInterface
    {
        /// <summary>
        /// The host may set it; None means no network.
        /// </summary>
        public static NetworkInterfaceType NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
    }

    public static class DeviceNetworkInformation
    {
        public static string CellularMobileOperator
        {
            get { return null; }
        }

        public static bool IsCellularDataRoamingEnabled
        {
            get { return false; }
        }

        public static bool IsNetworkAvailable
        {
            // Follows the settable field here; the phone reports the real network state.
            get { return NetworkInterface.NetworkInterfaceType != NetworkInterfaceType.None; }
        }
    }
}
