/*
 * Payment is the phone-specific subclass of PaymentPortable. The constructor first checks the user
 * identity capability. It then installs the phone storage into PaymentStorage.Instance, optionally
 * polls pending payments, and starts an upload of queued session data through Wutlar.SendData.
 * ShowBrowser subscribes PaymentCompleted to ZenbedorBrowser.Completed and navigates the root
 * frame to the browser page. PaymentCompleted then posts the result to the UI dispatcher and
 * raises Completed. The remaining overrides give the base class the user identifier, OS name and
 * version, SDK version and mobile operator strings.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using FendaRio.lib;
using System.Reflection;
using Microsoft.Phone.Info;
using Zenbedor;
using Zenbedor.lib;
using FendaRio.lib.wutlar;

namespace FendaRio
{
    /// <summary>
    /// The Windows Phone 7 specific implementation of the Payment class.
    /// </summary>
    public class Payment : Zenbedor.PaymentPortable
    {
        /// <summary>
        /// Also compared with the frame's current source in ZenbedorBrowserVisible, so the string
        /// must match it exactly.
        /// </summary>
        private static string browserUri = "/FendaRio;component/ZenbedorBrowser.xaml";
        /// <summary>
        /// GetUserIdentifier uses these two values. It accepts a property value only if it has at
        /// least 34 characters (32 + 2), and it keeps the 32 characters starting at index 2.
        /// </summary>
        private static readonly int ANIDLength = 32;
        private static readonly int ANIDOffset = 2;

        /// <summary>
        /// Raised in two places: directly from ShowBrowser when there is no network, and from
        /// PaymentCompleted through the dispatcher once the browser page reports its result.
        /// </summary>
        public override event EventHandler<PaymentEventArgs> Completed;

        public Payment(string serviceID, string serviceSecret) : base (serviceID, serviceSecret)
	    {
            // The check runs before any storage is assigned or any upload starts, so a missing
            // capability leaves no state behind.
            if (!CapabilityHelper.IsUserIdentityCapability)
            {
                throw new MissingCapabilityException(
                   "ID_CAP_IDENTITY_USER capability missing. " +
                   "Please add it to the application manifest.");
            }
            
            // Assigned before the pending-payment poll and the Wutlar upload below, so both run
            // after the phone storage is in place.
            PaymentStorage.Instance = new PaymentStorageWPImpl();
            if (this.autoCheckPendingPayments)
            {
                //Re-check any pending payments
                this.PollPendingPayments();
            }
            
            // Runs on every construction. SendData catches its own exceptions, so an upload
            // problem does not make the constructor fail.
            Wutlar.SendData();            
	    }

        protected override void ShowBrowser()
        {
            // Check for network connection.
            if (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.None)
            {
                // The browser is not opened and PaymentCompleted is not subscribed. The true
                // argument is passed along with the cancel reason.
                this.Completed(this, PaymentEventArgs.GetCancelledEvent("No Internet connection available", true));
                return; // unable to proceed with payment, no network connection
            }

            // The subscription is made before navigating, so a result reported by the browser page
            // reaches PaymentCompleted.
            ZenbedorBrowser.Completed += PaymentCompleted;
            PhoneApplicationFrame root = Application.Current.RootVisual as PhoneApplicationFrame;
            root.Navigate(new Uri(browserUri, UriKind.Relative));
        }

        /// <summary>
        /// Returns true only when the frame's current source string is exactly browserUri. Any
        /// exception, such as RootVisual not being a PhoneApplicationFrame, yields false.
        /// </summary>
        internal static bool ZenbedorBrowserVisible()
        {
            bool visible = false;
            try
            {
                PhoneApplicationFrame root = Application.Current.RootVisual as PhoneApplicationFrame;
                if (browserUri.Equals(root.CurrentSource.OriginalString))
                {
                    visible = true;
                }
            }
            catch (Exception e)
            {
                // do nothing
            }
            return visible;
        }

        protected override void PaymentCompleted(object sender, EventArgs e)
        {
            // BeginInvoke queues the call on the UI dispatcher, so Completed handlers run there
            // whatever thread reported the result.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.Completed(this, PaymentEventArgs.GetPaymentEvent(e));
            });
        }

        /// <summary>
        /// get unique user identifier from the ANID, or the device unique ID when no ANID is available
        /// </summary>
        /// <returns></returns>
        protected override string GetUserIdentifier()
        {
            string anid = string.Empty;
            object id;

            //Fetching anid for WP7 devices.
            UserExtendedProperties.TryGetValue("ANID", out id);
            // Example: a 40-character ANID value yields the characters at indexes 2 through 33. A
            // value shorter than 34 characters is ignored and leaves anid empty.
            if (id != null && id.ToString().Length >= (ANIDLength + ANIDOffset))
            {
                anid = id.ToString().Substring(ANIDOffset, ANIDLength);
            }

            //Fetching anid for WP8 devices.
            if (anid.Equals(string.Empty) && UserExtendedProperties.TryGetValue("ANID2", out id))
            {
                if (id != null && id.ToString().Length >= (ANIDLength + ANIDOffset))
                {
                    anid = id.ToString().Substring(ANIDOffset, ANIDLength);
                }
            }

            //Fetching anid when the user has bypassed the security question.
            if (anid.Equals(string.Empty) && DeviceExtendedProperties.TryGetValue("DeviceUniqueId", out id))
            {
                // Used only when neither ANID property produced a value. The raw device ID bytes
                // are Base64-encoded, so the identifier's format differs from the ANID case.
                anid = System.Convert.ToBase64String((byte[])id);
            }

            // If no source yields a value, the fixed string "Unknown" is returned, so callers
            // always receive a non-empty string.
            if (anid == null || anid.Equals(""))
            {
                anid = "Unknown";
            }
            return anid;
        }

        protected override string GetOSName()
        {
            return "winphone";
        }

        protected override string GetOSVersion()
        {
            // Only the major and minor parts are kept; for example, an OS version of 7.10.8107
            // gives "7.10".
            return Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;
        }

        protected override string GetSDKVersion()
        {
            string asmFullName = Assembly.GetCallingAssembly().FullName;
            AssemblyName asmName = new AssemblyName(asmFullName);
            Version asmVersion = asmName.Version;
            return asmVersion.Major + "." + asmVersion.Minor + "." + asmVersion.Build;
        }

        protected override string GetMobileOperator()
        {
            string operatorName = DeviceNetworkInformation.CellularMobileOperator;
            // A null operator name becomes an empty string, so callers get a non-null value.
            if (operatorName == null)
            {
                return string.Empty;
            }
            return operatorName;
        }

    }
}
