/*
 * JSON reply shape read by WebResponseParser: a method string plus a list of key/value Parameters,
 * the same type that PendingPayment uses for notify.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace Zenbedor.model
{
    [DataContract]
    [KnownType(typeof(List<Parameters>))]
    public class ZenbedorWebResponse
    {
        [DataMember]
        public String method { get; set; }
        [DataMember]
        public List<Parameters> data { get; set; }
    }

    [DataContract]
    public class Parameters
    {
        [DataMember]
        public String key { get; set; }
        [DataMember]
        public String value { get; set; }
    }
}
