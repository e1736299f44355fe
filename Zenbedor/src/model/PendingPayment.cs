/*
 * JSON status record for one payment, also kept in the stored pending list. status is compared
 * with PaymentStatus values, retry_after becomes a timer delay in milliseconds, created drives the
 * one-day expiry, and notify feeds the event arguments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace Zenbedor.model
{
    [DataContract]
    public class PendingPayment
    {
        [DataMember]
        public String url { get; set; }
        [DataMember]
        public String status { get; set; }
        [DataMember]
        public Boolean retry { get; set; }
        [DataMember]
        public String public_id { get; set; }
        [DataMember]
        public String retry_after { get; set; }
        [DataMember]
        public DateTime created { get; set; }
        [DataMember]
        public List<Parameters> notify { get; set; }
    }
}
