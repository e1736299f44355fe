/*
 * Records payment-session telemetry and starts its upload. AddEvent attaches a timestamped event
 * to the stored session for the current payment public ID. If there is no such session, it creates
 * a new one holding device and app details from GetInfo plus the payment parameters. SendData
 * pairs a storage with a communication object and starts sending queued sessions. Each call
 * creates a new WutlarStorageWP, so no cache is shared between calls and each instance reads the
 * file on first use. The helpers read an assembly version, the device unique ID and attributes of
 * the App element in WMAppManifest.xml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Phone.Info; //for device specific info
using System.Windows; // for Deployment
using System.Xml;
using System.Reflection;
using System.Globalization;
using Zenbedor.model;
using Microsoft.Phone.Net.NetworkInformation;
using FendaRio.lib;

namespace FendaRio.lib.wutlar
{
    class Wutlar
    {
        internal static void SendData()
        {
            try
            {
                // The same storage instance is given to the communication object, so its callbacks
                // read and trim this instance's cached list.
                WutlarStorageWP storage = new WutlarStorageWP();
                WutlarCommunicationWP comm = new WutlarCommunicationWP(
                    Zenbedor.PaymentPortable.ViewModel.paymentSessionBaseURL,
                    storage);
                comm.SendDataToWutlar();
            }
            catch (Exception e)
            {
                // do nothing
            }
        }

        internal static void AddEvent(string action)
        {
            // Without a current payment public ID nothing is recorded.
            if (Zenbedor.PaymentPortable.CurrentPaymentPublicID == null)
            {
                return;  // session not yet established or erroneous payment
            }

            WutlarStorageWP storage = new WutlarStorageWP();
            PaymentSession session = storage.FindItemByPaymentPublicID(Zenbedor.PaymentPortable.CurrentPaymentPublicID);
            PaymentEvent evnt = new PaymentEvent();

            evnt.ts = Zenbedor.PaymentPortable.GetTimeStamp();
            evnt.e = action;

            // While an upload is in progress, even an existing session is not updated. A new
            // session is appended instead, so two entries can share one id, and ItemInStorage
            // later resolves that id to the last one.
            if (session != null && (!WutlarCommunicationWP.sendingDataInProgress))  // no updates while sending to avoid changing files/arrays during read      
            {
                session.l.Add(evnt);  // add new event to session
                storage.UpdateItem(session);  // store updated session to storage
            }
            else
            {
                // no existing session for current public ID or sending in progress, store new session with event
                session = new PaymentSession();
                session.i = GetInfo();
                session.l = new List<PaymentEvent>();
                session.l.Add(evnt);
                session.p = new Dictionary<string, string>();
                // A repeated parameter key keeps its last value.
                List<KeyValuePair<string, string>> paymentPublicParameters = Zenbedor.PaymentPortable.ViewModel.parameters;
                if (paymentPublicParameters != null)
                {
                    for (int i = 0; i < paymentPublicParameters.Count; i++)
                    {
                        session.p[paymentPublicParameters[i].Key] = paymentPublicParameters[i].Value;
                    }
                }
                // AddItem appends at the end, so new sessions are uploaded after all older ones.
                storage.AddItem(session);
            }
        }

        private static string GetVersion(Assembly a)
        {
            string asmFullName = a.FullName;
            AssemblyName asmName = new AssemblyName(asmFullName);
            Version asmVersion = asmName.Version;
            return string
                .Concat(
                     asmVersion.Major, ".",
                     asmVersion.Minor, ".",
                     asmVersion.Build
                );
        }

        /// <summary>
        /// Returns the Base64 form of the DeviceUniqueId bytes, or an empty string if that property
        /// is unavailable. Unlike the identifier in Payment, it has no ANID step and no "Unknown"
        /// fallback.
        /// </summary>
        protected static string GetDeviceID()
        {
            string deviceID = string.Empty;
            object id;

            //Fetching the device unique ID.
            if (deviceID.Equals(string.Empty) && DeviceExtendedProperties.TryGetValue("DeviceUniqueId", out id))
            {
                deviceID = System.Convert.ToBase64String((byte[])id);
            }

            return deviceID;
        }

        private static PaymentInfo GetInfo()
        {
            PaymentInfo info = new PaymentInfo();
            // Set before the try block so the returned info still carries the public ID if a later
            // property read throws. Fields after a failing line keep their default values.
            info.id = Zenbedor.PaymentPortable.CurrentPaymentPublicID;

            try
            {

                TimeZoneInfo timezone = TimeZoneInfo.Local;

                info.id = Zenbedor.PaymentPortable.CurrentPaymentPublicID;
                info.ts = Zenbedor.PaymentPortable.GetTimeStamp();
                info.scw = System.Windows.Application.Current.Host.Content.ActualWidth;
                info.sch = System.Windows.Application.Current.Host.Content.ActualHeight;
                // These three values are fixed constants rather than queried from the device.
                info.sim = true;
                info.nfc = false;
                info.touch = true;
                info.model = DeviceStatus.DeviceName; // i.e. "RM-801"; also "Device.Name" for manuf.model name
                info.osversion = DeviceStatus.DeviceFirmwareVersion;
                info.osbuild = Environment.OSVersion.Version.ToString();
                info.locale = CultureInfo.CurrentUICulture.Name;
                info.package = GetAppAttribute("Title"); // app name
                // Wireless80211 or Ethernet is reported as "wifi". Every other interface type,
                // including None, is reported as "mobile".
                info.network = NetworkInterface.NetworkInterfaceType.Equals(NetworkInterfaceType.Wireless80211) ||
                    NetworkInterface.NetworkInterfaceType.Equals(NetworkInterfaceType.Ethernet)
                   ? "wifi" : "mobile";
                info.service_id = Zenbedor.PaymentPortable.ViewModel.serviceID;
                info.b = GetAppAttribute("Version"); // Application Version
                // GetCallingAssembly here refers to the assembly that called GetInfo.
                info.v = GetVersion(Assembly.GetCallingAssembly()); // API version
                info.brand = DeviceStatus.DeviceManufacturer; // manufacturer
                info.anid = GetDeviceID(); // device unique ID
                info.mo_operator = DeviceNetworkInformation.CellularMobileOperator; // operator or SIM
                info.roaming_enabled = DeviceNetworkInformation.IsCellularDataRoamingEnabled;
                info.network_available = DeviceNetworkInformation.IsNetworkAvailable;
                info.hardware = DeviceStatus.DeviceHardwareVersion;
                info.memory = DeviceStatus.DeviceTotalMemory;
                info.memory_usage = DeviceStatus.ApplicationCurrentMemoryUsage; // memory usage of the app
                info.publisher = GetAppAttribute("Publisher"); // dev.acc
                info.publisher_id = GetAppAttribute("PublisherID");
                info.package_id = GetAppAttribute("ProductID");
                info.timezone = timezone.DisplayName;
                info.location = null;	 // geo location
            }
            catch (Exception e)
            {
            }

            return info;
        }

        /// <summary>
        /// Returns the named attribute of the first App element in the app manifest. It returns
        /// null if the attribute is absent or if anything fails.
        /// </summary>
        private static string GetAppAttribute(string attributeName)
        {
            try
            {
                // Load the WMAppManifest.xml file for this project
                string manifestFileName = "WMAppManifest.xml";
                string headerNode = "App";

                // Create an Xml reader
                using (XmlReader reader = XmlReader.Create(Application.GetResourceStream(new Uri(manifestFileName, UriKind.Relative)).Stream))
                {
                    // Advance the first node we find with that name
                    reader.ReadToDescendant(headerNode);

                    // Make sure it was found
                    if (!reader.IsStartElement())
                    {
                        // This exception is caught by the catch block below, so a missing App
                        // element also results in null.
                        throw new FormatException(manifestFileName + " is missing " + headerNode);
                    }

                    return reader.GetAttribute(attributeName);
                }
            }
            catch (Exception e)
            {
                // do nothing
            }

            return null;
        }

    }
}
