/*
 * Data contracts written and read as JSON by DataContractJsonSerializer, each member keyed by its
 * own name. PaymentSession groups a plugin string, a list of PaymentEvent entries, one PaymentInfo
 * and a string dictionary, while PaymentInfo is a flat set of numbers, flags and strings.
 */
using System.Collections.Generic;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Zenbedor.model
{
    /// <summary>
    /// KnownType declares the nested list and PaymentInfo types to the serializer.
    /// </summary>
    [DataContract]
    [KnownType(typeof(PaymentInfo))]
    [KnownType(typeof(List<PaymentEvent>))]
    public class PaymentSession
    {
        /// <summary>
        /// A public field, where the other members are properties; both kinds are serialized.
        /// </summary>
        [DataMember]
        public string plugin;

        [DataMember]
        public List<PaymentEvent> l { get; set; }

        [DataMember]
        public PaymentInfo i { get; set; }

        [DataMember]
        public Dictionary<string, string> p { get; set; }
    }

    [DataContract]
    public class PaymentEvent
    {
        [DataMember]
        public long ts { get; set; }

        [DataMember]
        public string e { get; set; }
    }

    [DataContract]
    public class PaymentInfo
    {
        /// <summary>
        /// The initializers give zero, false or null, so members that are never set are written
        /// with those values.
        /// </summary>
        [DataMember]
        public long ts = 0;

        [DataMember]
        public double scw = 0;

        [DataMember]
        public double sch = 0;

        [DataMember]
        public long memory = 0;

        [DataMember]
        public long memory_usage = 0;

        [DataMember]
        public bool sim = false;

        [DataMember]
        public bool nfc = false;

        [DataMember]
        public bool roaming_enabled = false;

        [DataMember]
        public bool network_available = false;

        [DataMember]
        public bool touch = false;

        [DataMember]
        public string model = null;

        [DataMember]
        public string osversion = null;

        [DataMember]
        public string osbuild = null;

        [DataMember]
        public string locale = null;

        [DataMember]
        public string package = null;

        [DataMember]
        public string network = null;

        [DataMember]
        public string id = null;

        [DataMember]
        public string service_id = null;

        [DataMember]
        public string b = null;

        [DataMember]
        public string v = null;

        [DataMember]
        public string brand = null;

        [DataMember]
        public string anid = null;

        [DataMember]
        public string location = null;

        [DataMember]
        public string mo_operator = null;

        [DataMember]
        public string hardware = null;

        [DataMember]
        public string publisher = null;

        [DataMember]
        public string publisher_id = null;

        [DataMember]
        public string package_id = null;

        [DataMember]
        public string timezone = null;

        [DataMember]
        public string plugin = null;
    }
}
