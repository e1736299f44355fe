using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using Zenbedor.model;
using Zenbedor.lib;

namespace FendaRio.lib
{
    /// <summary>
    /// Keeps the pending payment list and the last country in IsolatedStorageSettings, writing to
    /// storage after every change.
    /// </summary>
    public class PaymentStorageWPImpl : PaymentStorage
    {
        private static string paymentsSettingKey = "ZenbedorPendingPaymentsList";
        private static string paymentCountrySettingKey = "ZenbedorPaymentCountrySetting";

        private IsolatedStorageSettings settings;

        public PaymentStorageWPImpl()
        {
            this.settings = IsolatedStorageSettings.ApplicationSettings;
            // Outdated entries are cleared each time an instance is made, so the list is pruned at
            // startup.
            RemoveOutdatedPayments();
        }

        /// <summary>
        /// Get latest country that was used for Premium SMS.
        /// </summary>
        /// <returns>String setting value for latest used country..</returns>
        public override string GetPaymentCountry()
        {
            string country = null;
            if (settings.Contains(paymentCountrySettingKey))
            {
                // Returns null when the country was never stored.
                settings.TryGetValue<string>(paymentCountrySettingKey, out country);
            }
            return country;
        }

        /// <summary>
        /// Store country value for latest used country.
        /// </summary>
        /// <param name="country">String: Latest used country.</param>
        public override void SetPaymentCountry(string country)
        {
            if (settings.Contains(paymentCountrySettingKey))
            {
                // The indexer is used for an existing key because Add throws when the key already
                // exists.
                settings[paymentCountrySettingKey] = country;
            }
            else
            {
                settings.Add(paymentCountrySettingKey, country);
            }
            settings.Save();
        }

        /// <summary>
        /// Add payment to application pending payment list.
        /// </summary>
        /// <param name="payment">Object of PendingPayment class.</param>
        public override void AddPendingPayment(PendingPayment payment)
        {
            if (settings.Contains(paymentsSettingKey))
            {
                List<PendingPayment> list = GetPendingPayments();
                int inListIndex = PaymentInPendingList(payment);
                // Matching is done by PaymentInPendingList; a replaced entry keeps its first
                // creation time so its age is measured from when it was first added.
                if (inListIndex > -1)
                {
                    // if the payment already exists then replace it
                    DateTime tempDate = list[inListIndex].created;
                    payment.created = tempDate;
                    list[inListIndex] = payment;
                }
                else
                {
                    // set creation date for payment before adding to the list
                    payment.created = DateTime.Now;
                    list.Add(payment);
                }
                settings[paymentsSettingKey] = list;
            }
            else
            {
                List<PendingPayment> list = new List<PendingPayment>();
                payment.created = DateTime.Now;
                list.Add(payment);
                settings.Add(paymentsSettingKey, list);
            }
            settings.Save();
        }

        /// <summary>
        /// Removes payment from application list.
        /// </summary>
        /// <param name="payment">Payment to be removed</param>
        public override void RemovePendingPayment(PendingPayment payment)
        {
            // Removing a payment that is not in the list leaves storage untouched.
            List<PendingPayment> list = GetPendingPayments();
            int inListIndex = PaymentInPendingList(payment);
            if (inListIndex >= 0)
            {
                list.RemoveAt(inListIndex);
                settings[paymentsSettingKey] = list;
                settings.Save();
            }
        }

        /// <summary>
        /// Remove all pending payments from application pending payment list.
        /// </summary>
        public override void ClearPendingPayments()
        {
            settings.Remove(paymentsSettingKey);
            settings.Save();
        }

        /// <summary>
        /// Gets a list of local pending payments.
        /// </summary>
        /// <returns>List of PendingPayment objects. Returns empty list if there are no pending payments.</returns>
        public override List<PendingPayment> GetPendingPayments()
        {
            // On a missing key this empty list is returned; callers changing it must store it back
            // for the change to persist.
            List<PendingPayment> list = new List<PendingPayment>();
            if (settings.Contains(paymentsSettingKey))
            {
                settings.TryGetValue<List<PendingPayment>>(paymentsSettingKey, out list);
            }
            return list;
        }

        /// <summary>
        /// Cleans up the pending payment list (to clean up bugs)
        /// </summary>
        public override void CleanUpPendingPayments()
        {
            try
            {
                List<PendingPayment> list = GetPendingPayments();
                List<int> toRemove = new List<int>();

                // first find out the bad ones
                for (int i = 0; i < list.Count; i++) {
                    PendingPayment payment = list[i];
                    if (payment.public_id == null || payment.public_id.Equals(""))
                    {
                        toRemove.Add(i);
                    }
                }
                // then remove payments from the list
                for (int i = toRemove.Count - 1; i >= 0; i--) {
                    list.RemoveAt(toRemove[i]);
                }

                settings[paymentsSettingKey] = list;
                settings.Save();
            }
            catch (Exception)
            {
                // On any failure the whole list is dropped instead of keeping data that may be
                // partly broken.
                ClearPendingPayments();
            }
        }
    }
}
