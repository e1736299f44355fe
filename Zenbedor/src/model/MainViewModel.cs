/*
 * Holds the settings for a payment session and builds the signed URL the payment page opens with.
 * Domain values come from the static Configuration, so setting baseDomain changes them for every
 * view model. URL merges fixed platform parameters, caller parameters and the country code, sorts
 * them by key, escapes them into the query string, and signs the unescaped pairs together with
 * serviceSecret.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace Zenbedor.model
{
    public class MainViewModel
    {
        //Domain settings
        public string baseDomain
        {
            get { return configuration.Configuration.PaymentDomain; }
            set {  configuration.Configuration.PaymentDomain = value; }
        }
        /// <summary>
        /// Same value as checkStatusBaseURL: the domain plus the API path.
        /// </summary>
        public string paymentSessionBaseURL
        {
            get { return baseDomain + configuration.Configuration.APIPath; }
        }

        /// <summary>
        /// URL appends serviceID to this address.
        /// </summary>
        public string baseURL
        {
            get {return baseDomain + configuration.Configuration.APIPath+"new/"; }
        }

        // Number of seconds to show success or failure message before returning.
        public int showSuccessSeconds {
            get { return 3; }
        }

        public string serviceID { get; set; }

        public string serviceSecret { get; set; }

        internal string userIdentifier { get; set; }
        internal string SDKVersion { get; set; }
        internal string OSName { get; set; }
        internal string OSVersion { get; set; }
        internal string MobileOperator { get; set; }
        internal string CountryCode { get; set; }

        internal string checkStatusBaseURL
        {
            get { return baseDomain + configuration.Configuration.APIPath; }
        }

        List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Orders pairs by key with string.CompareTo, so the signed string and the query string
        /// follow the same order.
        /// </summary>
        private static int CompareKeys(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
        {
            return a.Key.CompareTo(b.Key);
        }

        public List<KeyValuePair<string, string>> parameters
        {
            get
            {
                return this._parameters;
            }
            set
            {
                this._parameters = value;
            }
        }

        public void AddParameter(string key, string value)
        {
            _parameters.Add(new KeyValuePair<string, string>(key, value));
        }

        public string URL
        {
            get
            {
                List<KeyValuePair<string, string>> newParams = new List<KeyValuePair<string, string>>();

                newParams.Add(new KeyValuePair<string, string>("callback_url", "http://native"));
                newParams.Add(new KeyValuePair<string, string>("user_identifier", userIdentifier));
                newParams.Add(new KeyValuePair<string, string>("os", OSName));
                newParams.Add(new KeyValuePair<string, string>("os_version", OSVersion));
                newParams.Add(new KeyValuePair<string, string>("sdk_version", SDKVersion));
                newParams.Add(new KeyValuePair<string, string>("mo_operator", MobileOperator));
                newParams.Add(new KeyValuePair<string, string>("v", "win8"));

                // A caller parameter whose key is already present is dropped and the first one
                // wins, so caller parameters cannot replace the fixed keys.
                String[] fixedKeys = { "callback_url", "user_identifier", "os", "os_version", "sdk_version", "mo_operator"};

                List<String> keyList = new List<string>(fixedKeys);
                foreach (KeyValuePair<string, string> param in this.parameters)
                {
                    if (!keyList.Contains(param.Key))
                    {
                        newParams.Add(param);
                        keyList.Add(param.Key);
                    }
                }

                // The stored country is added only when the caller gave no country_code.
                if (CountryCode != null && !keyList.Contains("country_code"))
                {
                    newParams.Add(new KeyValuePair<string, string>("country_code", CountryCode));
                }

                newParams.Sort(CompareKeys);

                // unmd5 joins the raw key=value pairs with no separator, so a=1 and b=2 give
                // a=1b=2, while the URL gets the escaped forms.
                string unmd5 = "";
                string url = baseURL + serviceID;
                string separator = "?";
                foreach (KeyValuePair<string, string> newParam in newParams)
                {
                    string paramUrl = Uri.EscapeDataString(newParam.Key) + "=" + Uri.EscapeDataString(newParam.Value);
                    
                    url += separator + paramUrl;
                    separator = "&";
                    unmd5 += newParam.Key + "=" + newParam.Value;
                }

                // The secret is appended after the sorted pairs before hashing; sig always follows
                // an ampersand because at least seven parameters precede it.
                String md5 = Zenbedor.lib.MD5Core.GetHashString(unmd5 + this.serviceSecret);
                url += "&sig=" + md5.ToLower();
                return url;
            }
        }
    }
}
