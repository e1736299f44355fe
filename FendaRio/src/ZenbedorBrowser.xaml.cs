/*
 * Hosts a web browser that loads the payment widget URL from the shared view model, showing a
 * loading bar while pages load, and turns script notifications from the widget into payment
 * actions. Notifications count only when the browser's current page has the widget's scheme, host
 * and port; each is parsed into a method name and key/value data. "paymentInit" stores the payment
 * public ID in PaymentPortable.CurrentPaymentPublicID, and every later method needs it. "sendSMS"
 * records a pending payment and opens the SMS composer, "close" raises Completed at once, and a
 * billed or failed "statusChange" raises it after a delay. Navigation failure and the back key
 * raise Completed with a cancelled event.
 */
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using Zenbedor;
using Zenbedor.model;
using Zenbedor.lib;
using System.Windows.Resources;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Phone.Tasks;
using FendaRio.lib.wutlar;

namespace FendaRio
{
    public partial class ZenbedorBrowser
        : PhoneApplicationPage
    {
        public ZenbedorBrowser()
        {
            InitializeComponent();
            // Both the bindings and BrowserLoaded read the same view model, so its URL must be set
            // before this page loads.
            DataContext = Zenbedor.PaymentPortable.ViewModel;
            
            ZenbedorWebBrowser.Loaded += BrowserLoaded;
            ZenbedorWebBrowser.LoadCompleted += ZenbedorWebBrowser_LoadCompleted;
            ZenbedorWebBrowser.Navigating += BrowserNavigating;
            ZenbedorWebBrowser.Navigated += BrowserNavigated;
            ZenbedorWebBrowser.NavigationFailed += BrowserNavigationFailed;
        }

        private void ZenbedorWebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
        }

        /// <summary>
        /// Static, so subscribers are shared by every instance of this page; the sender is the page
        /// that raised it.
        /// </summary>
        public static event EventHandler Completed;

        private Timer completedTimer;

        private void BrowserLoaded(object sender, RoutedEventArgs e)
        {
            // The notification handler is attached before the first Navigate, so messages sent
            // while the widget page first loads are not missed.
            ZenbedorWebBrowser.ScriptNotify += new EventHandler<NotifyEventArgs>(HandleNotifications);
            ZenbedorWebBrowser.Navigate(new Uri(Zenbedor.PaymentPortable.ViewModel.URL, UriKind.Absolute));
        }

        private void BrowserNavigating(object sender, NavigatingEventArgs e)
        {
            // Between Navigating and Navigated only the loading bar shows, so a half-loaded page
            // is never visible.
            loadingBar.Visibility = System.Windows.Visibility.Visible;
            ZenbedorWebBrowser.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void BrowserNavigated(object sender, NavigationEventArgs e)
        {
            loadingBar.Visibility = System.Windows.Visibility.Collapsed;
            ZenbedorWebBrowser.Visibility = System.Windows.Visibility.Visible;
        }

        private void BrowserNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            loadingBar.Visibility = System.Windows.Visibility.Collapsed;
            ZenbedorWebBrowser.Visibility = System.Windows.Visibility.Collapsed;
            // Both views stay hidden after a failure, and the error is flagged as a navigation
            // error.
            failed(true, "Browser navigation failed");
        }

        private void failed(bool isNavigationError, string errorMessage)
        {
            // The flag separates browser or protocol failures (true) from the user leaving by the
            // back key (false).
            Completed(this, Zenbedor.PaymentEventArgs.GetCancelledEvent(errorMessage, isNavigationError));
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // don't allow the user to navigate
            // out of the web view after payment is started
            failed(false, null);
            // Cancelling keeps this page in place; only the cancelled Completed event is raised.
            e.Cancel = true;
        }

        void HandleNotifications(object sender, NotifyEventArgs e)
        {
            // Every exception below is swallowed, including the ArgumentException from
            // startPayment, so a malformed message is dropped without a response.
            try
            {
                if (!IsFromPaymentWidget())
                {
                    return;
                }

                ZenbedorWebResponse response = WebResponseParser.deserializeString(e.Value);
                
                // Handled before the public ID check below because this is the message that sets
                // the ID; a duplicate public_id key keeps its last value.
                if (response.method.Equals("paymentInit"))
                {
                    string public_id = null;
                    for (int i = 0; i < response.data.Count; i++)
                    {
                        if (response.data[i].key.Equals("public_id"))
                        {
                            public_id = response.data[i].value;
                        }
                    }
                    if (public_id != null && !public_id.Equals(""))
                    {
                        PaymentPortable.CurrentPaymentPublicID = public_id;
                        Wutlar.AddEvent("Open payment page");
                    }
                    else
                    {
                        failed(true, "Payment public ID was not received");
                    }
                    return;
                }

                // The country is stored even when the message is then rejected for lacking a
                // public ID.
                PaymentEventArgs args = new PaymentEventArgs(response.data);
                args.public_id = PaymentPortable.CurrentPaymentPublicID;
                if (args.country != null)
                {
                    PaymentStorage.Instance.SetPaymentCountry(args.country);
                }
                // Any method other than paymentInit that arrives before a successful paymentInit
                // ends the payment as a failure.
                if (PaymentPortable.CurrentPaymentPublicID == null)
                {
                    failed(true, "Payment was not started from the web widget");
                    return;
                }

                if (response.method.Equals("sendSMS"))
                {
                    startPayment(response.data);
                }
                else if (response.method.Equals("close"))
                {
                    // A close without a status falls back to the stored pending payment; after
                    // sendSMS, for example, that entry holds Pending, so Completed reports Pending
                    // rather than Cancelled.
                    if (args.status == null)
                    {
                        PendingPayment tempPayment = new PendingPayment();
                        tempPayment.public_id = PaymentPortable.CurrentPaymentPublicID;
                        int inListIndex = PaymentStorage.Instance.PaymentInPendingList(tempPayment);
                        if (inListIndex > -1 && PaymentStorage.Instance.GetPendingPayments()[inListIndex].status != null)
                        {
                            args.status = PaymentStorage.Instance.GetPendingPayments()[inListIndex].status;
                        }
                        else
                        {
                            args.status = PaymentStatus.Cancelled;
                        }
                    }
                    Completed(this, args);
                }
                else if (response.method.Equals("statusChange"))
                {
                    // Only statuses marked retry are stored; AddPendingPayment replaces an entry
                    // with the same public ID and keeps its creation time.
                    if (args.status != null && args.retry)
                    {
                        PendingPayment tempPayment = new PendingPayment();
                        tempPayment.public_id = PaymentPortable.CurrentPaymentPublicID;
                        tempPayment.status = args.status;
                        tempPayment.retry = true;
                        PaymentStorage.Instance.AddPendingPayment(tempPayment);
                    }
                    if (args.status != null) {
                        // Other statuses raise nothing here and wait for a later close message.
                        if (args.status.Equals(PaymentStatus.Billed) || args.status.Equals(PaymentStatus.Failed))
                        {
                            // The timer is kept in a field so that it is not collected before it
                            // fires; ScheduleCompleted runs once on a thread pool thread after
                            // showSuccessSeconds, e.g. 3 gives a 3000 ms delay.
                            this.completedTimer = new Timer(ScheduleCompleted, args, PaymentPortable.ViewModel.showSuccessSeconds * 1000, Timeout.Infinite);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only the origin is compared, so a page at another path on the widget's scheme, host and
        /// port is still accepted.
        /// </summary>
        private bool IsFromPaymentWidget()
        {
            Uri source = ZenbedorWebBrowser.Source;
            if (source == null || !source.IsAbsoluteUri)
            {
                return false;
            }
            Uri widget = new Uri(Zenbedor.PaymentPortable.ViewModel.URL, UriKind.Absolute);
            return string.Equals(source.Scheme, widget.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(source.Host, widget.Host, StringComparison.OrdinalIgnoreCase)
                && source.Port == widget.Port;
        }

        private void ScheduleCompleted(object state)
        {
            // The timer callback runs on a thread pool thread, so the event is moved to the UI
            // thread, and it is raised only if there are subscribers.
            Dispatcher.BeginInvoke(
                () => { 
                            PaymentEventArgs args = state as PaymentEventArgs;
                            if (Completed != null)
                            {
                                Completed(this, args);
                            }
                      });
        }

        private void startPayment(List<Parameters> data)
        {
            // If the browser is not shown, no pending payment is stored and no SMS is composed.
            if (!Payment.ZenbedorBrowserVisible())
            {
                return;
            }

            // add pending payment
            PendingPayment tempPayment = new PendingPayment();
            tempPayment.public_id = PaymentPortable.CurrentPaymentPublicID;
            tempPayment.status = PaymentStatus.Pending;
            tempPayment.retry = true;
            PaymentStorage.Instance.AddPendingPayment(tempPayment);

            string receiver = null;
            string body = null;
            // A repeated key keeps its last value.
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].key.Equals("shortcode"))
                {
                    receiver = data[i].value;
                }
                if (data[i].key.Equals("content"))
                {
                    body = data[i].value;
                }
            }

            if (body == null)
            {
                // The pending payment above is already saved when this throws, and the caller
                // swallows the exception.
                throw new ArgumentException("Message body must be set", "body");
            }
            if (receiver == null)
            {
                throw new ArgumentException("Message receiver must be set", "receiver");
            }

            SmsComposeTask smsComposeTask = new SmsComposeTask
            {
                To = receiver,
                Body = body
            };
            // Opens the messaging app with the number and text filled in; the user still has to
            // send it.
            smsComposeTask.Show();
        }

        private void invokeJavaScriptInWebBrowser()
        {
            var items = new object[] { "Returning from native" };
            var results = items.Select(c => c.ToString()).ToArray();
            // Calls the page's setMessage script function with one string argument.
            ZenbedorWebBrowser.InvokeScript("setMessage", results);
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            Wutlar.AddEvent("Close payment page");
            base.OnNavigatingFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // "Open payment page" is also recorded when paymentInit arrives, so one visit can log
            // it twice.
            Wutlar.AddEvent("Open payment page");
            base.OnNavigatedTo(e);
        }
    }
}
