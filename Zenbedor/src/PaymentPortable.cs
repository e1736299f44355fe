/*
 * Drives in-app payments from a platform subclass: the constructor fills one static MainViewModel
 * that all instances share, and Show opens the payment browser. Status checks go out as
 * asynchronous HTTP GETs whose JSON replies are read as PendingPayment. CheckPaymentStatus reports
 * through the PaymentCheckCompleted event. PollPendingPayments walks the stored pending list, and
 * PendingPaymentCheckCallback then schedules a one-shot retry timer, reports a billed or failed
 * result through PaymentCompleted, or drops a cancelled payment from storage. The
 * paymentInProgress flag, set by Show, suspends this background polling while a payment is on
 * screen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Runtime.Serialization.Json;

using Zenbedor.lib;
using Zenbedor.model;

namespace Zenbedor
{
    public abstract class PaymentPortable
    {
        /// <summary>
        /// Static, so every instance reads the view model of whichever instance was constructed
        /// last.
        /// </summary>
        private static MainViewModel viewModel;

        public static MainViewModel ViewModel
        {
            get
            {
                return viewModel;
            }
        }

        public static String CurrentPaymentPublicID { get; set; }

        /// <summary>
        /// Milliseconds since the Unix epoch, from the tick difference divided by 10,000 ticks per
        /// millisecond; one second after that instant gives 10,000,000 ticks and returns 1000.
        /// </summary>
        public static long GetTimeStamp()
        {
            Int64 timestamp = DateTime.UtcNow.Ticks - DateTime.Parse("01/01/1970 00:00:00").Ticks;
			timestamp /= TimeSpan.TicksPerMillisecond;
			return timestamp;
        }

        /// <summary>
        /// Backing delegate for PaymentCheckCompleted, changed only through the compare-exchange
        /// loops in its accessors.
        /// </summary>
        private EventHandler<PaymentEventArgs> paymentCheckCompletedHandler;

        /// <summary>
        /// Keeps each payment's retry timer referenced, so that it is not collected before it fires.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Timer> retryTimers = new ConcurrentDictionary<string, Timer>();

        /// <summary>
        /// Starts a non-blocking GET for the payment's JSON status; the answer is handled later in
        /// CheckPaymentStatusCallback, not before this method returns.
        /// </summary>
        public void CheckPaymentStatus(string public_id)
        {
            // The t query value changes every millisecond, so each status URL differs from the one
            // before.
            string url = ViewModel.checkStatusBaseURL + public_id + ".json?t=" + GetTimeStamp();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.BeginGetResponse(CheckPaymentStatusCallback(), request);
        }

        public abstract event EventHandler<PaymentEventArgs> Completed;

        protected bool paymentInProgress;
        protected readonly bool autoCheckPendingPayments;

        protected abstract void PaymentCompleted(object sender, EventArgs e);
        protected abstract void ShowBrowser();

        protected internal abstract string GetUserIdentifier();
        protected internal abstract string GetOSName();
        protected internal abstract string GetOSVersion();
        protected internal abstract string GetSDKVersion();
        protected internal abstract string GetMobileOperator();

        /// <summary>
        /// Stores the credentials in the shared view model and then calls the abstract getters
        /// through UpdateViewModelURLData; as this is a base constructor, those overrides run
        /// before the subclass constructor body, so they must not depend on fields it sets.
        /// </summary>
        public PaymentPortable(string serviceID, string serviceSecret)
        {
            viewModel = new MainViewModel();

            viewModel.serviceSecret = serviceSecret;
            viewModel.serviceID = serviceID;

            UpdateViewModelURLData();
            CurrentPaymentPublicID = null;

            paymentInProgress = false;
            autoCheckPendingPayments = true;
        }

        /// <summary>
        /// Builds the callback for one background status check; it reads its request back from
        /// AsyncState.
        /// </summary>
        private AsyncCallback PendingPaymentCheckCallback()
        {
            return delegate(IAsyncResult result)
            {
                try
                {
                    // A payment opened by Show in the meantime takes precedence: the response is
                    // still ended and closed to release the connection, but its content is
                    // ignored.
                    if (paymentInProgress)
                    {
                        (result.AsyncState as HttpWebRequest).EndGetResponse(result).Close();
                        return;
                    }

                    HttpWebRequest request = (result.AsyncState as HttpWebRequest);
                    WebResponse response = request.EndGetResponse(result);
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PendingPayment));
                    PendingPayment payment = (PendingPayment)ser.ReadObject(response.GetResponseStream());
                    response.Close();

                    // The payment may have left storage while the request was out; then nothing
                    // more is done.
                    int paymentIndex = PaymentStorage.Instance.PaymentInPendingList(payment);
                    if (paymentIndex < 0)
                    {
                        return;
                    }

                    if (payment.retry)
                    {
                        // retry_after is used as a due time in milliseconds with Timeout.Infinite
                        // as the period, so the timer fires once and calls CheckPendingPayment
                        // again; storing it under public_id replaces any earlier timer for that
                        // payment.
                        retryTimers[payment.public_id] = new Timer(this.CheckPendingPayment, payment, Convert.ToInt32(payment.retry_after), Timeout.Infinite);
                    }
                    else if (payment.status.Equals(PaymentStatus.Billed) || payment.status.Equals(PaymentStatus.Failed))
                    {
                        PaymentEventArgs e = new PaymentEventArgs(payment.public_id, payment.status);
                        // When the server sent notify data, the arguments are rebuilt from that
                        // list and status and public_id are then set on top.
                        if (payment.notify != null)
                        {
                            e = new PaymentEventArgs(payment.notify);
                            e.status = payment.status;
                            e.public_id = payment.public_id;
                        }

                        PaymentCompleted("async", e);

                    }
                    else if (payment.status.Equals(PaymentStatus.Cancelled))
                    {
                        PaymentStorage.Instance.RemovePendingPayment(payment);
                    }
                }
                catch (WebException)
                {
                }
            };
        }

        /// <summary>
        /// Entry point for both the initial poll and each retry timer, so state arrives as object;
        /// payments no longer stored are skipped, and no request is sent while a payment is on
        /// screen.
        /// </summary>
        private void CheckPendingPayment(object state)
        {
            PendingPayment pendingPayment = state as PendingPayment;

            int paymentIndex = PaymentStorage.Instance.PaymentInPendingList(pendingPayment);
            if (paymentIndex < 0)
            {
                return;
            }

            string url = ViewModel.checkStatusBaseURL + pendingPayment.public_id + ".json?t=" + GetTimeStamp();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            if (!paymentInProgress)
            {
                request.BeginGetResponse(PendingPaymentCheckCallback(), request);
            }
        }

        private string GetTimeStampString()
        {
            return GetTimeStamp().ToString();
        }

        /// <summary>
        /// Every outcome goes to the PaymentCheckCompleted handler: parsed arguments on success and
        /// null after a WebException, so subscribers must accept a null argument; the handler is
        /// invoked directly, so it needs a subscriber before CheckPaymentStatus is called.
        /// </summary>
        private AsyncCallback CheckPaymentStatusCallback()
        {
            return delegate (IAsyncResult result)
            {
                try
                {
                    HttpWebRequest request = (result.AsyncState as HttpWebRequest);
                    WebResponse response = request.EndGetResponse(result);
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PendingPayment));

                    PendingPayment payment = (PendingPayment)ser.ReadObject(response.GetResponseStream());
                    response.Close();

                    PaymentEventArgs e = new PaymentEventArgs(payment.public_id,payment.status);
                    if (payment.notify != null)
                    {
                        e = new PaymentEventArgs(payment.notify);
                        e.status = payment.status;
                        e.public_id = payment.public_id;
                    }

                    this.paymentCheckCompletedHandler(this, e);
                }
                catch (WebException)
                {
                    this.paymentCheckCompletedHandler(this, null);
                }
            };
        }

        /// <summary>
        /// Both accessors read the current delegate, combine or remove value, and publish the
        /// result with CompareExchange; if another thread changed the field meanwhile, the returned
        /// value differs from comparand and the loop retries from it.
        /// </summary>
        public event EventHandler<PaymentEventArgs> PaymentCheckCompleted
        {
            add
            {
                EventHandler<PaymentEventArgs> handler = paymentCheckCompletedHandler;
                EventHandler<PaymentEventArgs> comparand;
                do
                {
                    comparand = handler;
                    EventHandler<PaymentEventArgs> updated = (EventHandler<PaymentEventArgs>)System.Delegate.Combine(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler<PaymentEventArgs>>(ref paymentCheckCompletedHandler, updated, comparand);
                } while (handler != comparand);
            }
            remove
            {
                EventHandler<PaymentEventArgs> handler = paymentCheckCompletedHandler;
                EventHandler<PaymentEventArgs> comparand;
                do
                {
                    comparand = handler;
                    EventHandler<PaymentEventArgs> updated = (EventHandler<PaymentEventArgs>)System.Delegate.Remove(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler<PaymentEventArgs>>(ref paymentCheckCompletedHandler, updated, comparand);
                } while (handler != comparand);
            }
        }

        /// <summary>
        /// Keeps the caller's list itself, so later changes the caller makes to it also reach URL.
        /// </summary>
        public void SetParameters(List<KeyValuePair<string, string>> parameters)
        {
            viewModel.parameters = parameters;
        }

        public void AddParameter(string key, string value)
        {
            viewModel.AddParameter(key, value);
        }

        public void ClearParameters()
        {
            viewModel.parameters = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Clears the last payment ID and marks a payment as in progress before the browser opens,
        /// which halts background polling; the stored country is copied so URL can add
        /// country_code.
        /// </summary>
        public void Show()
        {
            CurrentPaymentPublicID = null;
            paymentInProgress = true;

            viewModel.CountryCode = PaymentStorage.Instance.GetPaymentCountry();
            ShowBrowser();
        }

        /// <summary>
        /// Copies the platform values that URL sends as fixed query parameters.
        /// </summary>
        protected void UpdateViewModelURLData()
        {
            viewModel.userIdentifier = GetUserIdentifier();
            viewModel.SDKVersion = GetSDKVersion();
            viewModel.OSName = GetOSName();
            viewModel.OSVersion = GetOSVersion();
            viewModel.MobileOperator = GetMobileOperator();
        }

        /// <summary>
        /// Starts a status check for each stored pending payment; if reading the stored data or
        /// starting a check throws, the whole pending store is cleaned up.
        /// </summary>
        protected void PollPendingPayments()
        {
            try
            {
                List<PendingPayment> payments = PaymentStorage.Instance.GetPendingPayments();
                if (payments.Count > 0)
                {
                    for (int i = 0; i < payments.Count; i++)
                    {
                        CheckPendingPayment(payments[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // Something wrong with the data, just clean it up.
                PaymentStorage.Instance.CleanUpPendingPayments();
            }
        }
    }
}
