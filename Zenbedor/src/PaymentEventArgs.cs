/*
 * Carries the result of a payment as event arguments. The list constructor takes key/value pairs
 * and, by reflection, copies each value whose key matches a public field name into that field,
 * then keeps the list so GetValue can return any key, matched or not. GetCancelledEvent builds a
 * cancelled event through that constructor and then adds the error details, while the two-string
 * constructor sets only public_id and status.
 */
using System;
using System.Collections.Generic;
using Zenbedor.model;

namespace Zenbedor
{
    public class PaymentEventArgs : EventArgs
    {
        public string sender;
        public string country;
        public string currency;
        public string amount;
        public string price;
        public string user_share;
        public string cuid;
        public string service_id;
        public string mobile_operator;
        public string test;
        public string sig;
        public string revenue;
        public string btm_url;
        public bool retry;
        public string public_id;
        public string status;
        public bool is_navigation_error;
        public string error_message;

        private List<Parameters> _data;

        public PaymentEventArgs(List<Parameters> data)
        {
            this.is_navigation_error = false;
            this.retry = false;

            // Entries are applied in order, so a repeated key leaves the field holding its last
            // value, while GetValue returns the first.
            for (int i = 0; i < data.Count; i++)
            {
                try
                {
                    // GetField with only a name finds public fields alone, so no key can reach
                    // _data.
                    if (this.GetType().GetField(data[i].key) != null)
                    {
                        if (this.GetType().GetField(data[i].key).FieldType == typeof(Boolean))
                        {
                            // A bool field becomes true only for the exact text "true"; "True" or
                            // "1" gives false.
                            this.GetType().GetField(data[i].key).SetValue(this, data[i].value.Equals("true"));
                        }
                        else
                        {
                            this.GetType().GetField(data[i].key).SetValue(this, data[i].value);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // The caller's list is kept as is, so later changes to it show up in GetValue.
            this._data = data;
        }

        /// <summary>
        /// _data stays null here, so GetValue returns null for every key.
        /// </summary>
        public PaymentEventArgs(String public_id, String status)
        {
            this.public_id = public_id;
            this.status = status;
            this.is_navigation_error = false;
            this.retry = false;
        }

        public static PaymentEventArgs GetCancelledEvent(string message, bool isNavigationError)
        {
            var data = new List<Parameters>();

            var status = new Parameters();
            status.key = "status";
            status.value = PaymentStatus.Cancelled;
            data.Add(status);

            // Going through the list constructor makes GetValue("status") return "cancelled" as
            // well; the two fields are set afterwards because that constructor resets
            // is_navigation_error.
            var args = new PaymentEventArgs(data);
            args.is_navigation_error = isNavigationError;
            args.error_message = message;

            return args;
        }

        /// <summary>
        /// Hands on the PaymentEventArgs that the page or the status check raised; null for other
        /// event arguments.
        /// </summary>
        public static PaymentEventArgs GetPaymentEvent(EventArgs e)
        {
            return e as PaymentEventArgs;
        }

        public string GetValue(string key)
        {
            if (_data == null)
            {
                return null;
            }

            // The search is linear and case-sensitive, and the first entry with the key wins.
            for (int i = 0; i < _data.Count; i++)
            {
                if (_data[i].key.Equals(key))
                {
                    return _data[i].value;
                }
            }

            return null;
        }
    }
}
