/*
 * Abstract persistence for the payment country and the pending-payment list, reached through the
 * static Instance, which a platform subclass must set before use. Subclasses get XmlSerializer
 * helpers to store the list as an XML string and read it back, and Deserialize returns an empty
 * list when parsing fails. Lookup by public_id and one-day expiry are built on GetPendingPayments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Zenbedor.model;

namespace Zenbedor.lib
{
    public abstract class PaymentStorage
    {
        public static PaymentStorage Instance { get; set; }

        public abstract void SetPaymentCountry(string country);
        public abstract string GetPaymentCountry();

        public abstract void AddPendingPayment(PendingPayment payment);
        public abstract void RemovePendingPayment(PendingPayment payment);
        public abstract List<PendingPayment> GetPendingPayments();

        public abstract void ClearPendingPayments();
        public abstract void CleanUpPendingPayments();

        protected PaymentStorage()
        {
        }

        /// <summary>
        /// Uses the runtime type of obj, so a List&lt;PendingPayment&gt; written here can be read
        /// back by GetDeserialized.
        /// </summary>
        protected static string Serialize(object obj)
        {
            using (var stringwriter = new System.IO.StringWriter())
            {
                var serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(stringwriter, obj);
                return stringwriter.ToString();
            }
        }

        protected static List<PendingPayment> Deserialize(String xml)
        {
            List<PendingPayment> result = new List<PendingPayment>();
            try
            {
                result = GetDeserialized(xml);
            }
            catch (Exception ex)
            {
            }
            return result;
        }

        protected static List<PendingPayment> GetDeserialized(String xml)
        {
            List<PendingPayment> result = new List<PendingPayment>();
            using (StringReader reader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(List<PendingPayment>));
                result = (List<PendingPayment>)serializer.Deserialize(reader);
            }
            return result;
        }

        /// <summary>
        /// Returns the index of the first stored entry with the same public_id, skipping null
        /// entries; it returns -1 when nothing matches or when reading or comparing throws.
        /// </summary>
        public int PaymentInPendingList(PendingPayment payment)
        {
            try
            {
                IList<PendingPayment> pending = GetPendingPayments();
                for (int i = 0; i < pending.Count; i++)
                {
                    if (pending[i] != null)
                    {
                        if (pending[i].public_id.Equals(payment.public_id))
                        {
                            return i;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return -1;
        }

        /// <summary>
        /// Walks backwards so that removing an entry does not shift those still to be visited;
        /// entries created more than one day before the local time are removed, and the list is
        /// fetched from storage again at each step.
        /// </summary>
        public void RemoveOutdatedPayments()
        {
            for (int i = GetPendingPayments().Count - 1; i >= 0; i--)
            {
                if (GetPendingPayments()[i].created < DateTime.Now.AddDays(-1))
                {
                    RemovePendingPayment(GetPendingPayments()[i]);
                }
            }
        } 
    }
}
