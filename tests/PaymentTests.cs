/*
 * Drives payments from start to end through the phone platform classes, with a Gateway server on a
 * free loopback port answering the widget page, status checks and statistics uploads. Each test
 * gets a fresh application and frame, points the domain at the server and clears stored pending
 * payments; the widget's part is played by sending JSON messages through the browser control's
 * Notify. Results are gathered from the Completed and PaymentCheckCompleted events into two lists,
 * and WaitFor polls for those that arrive later. Parallel runs are off for the assembly because
 * the tests share static state: the domain, the network type, the payment storage and the
 * statistics file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using FendaRio;
using FendaRio.lib;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using StubServer;
using Xunit;
using Zenbedor;
using Zenbedor.lib;
using Zenbedor.model;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in gateway on a free loopback port, for all the tests of a class.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        public Gateway Gateway;
        public string Domain;

        public GatewayFixture()
        {
            // The port is probed once; the Gateway takes it back out of this Domain string.
            this.Domain = "http://127.0.0.1:" + FreePort();
            this.Gateway = new Gateway(new Uri(this.Domain).Port, null);
            this.Gateway.Start();
        }

        /// <summary>
        /// Binds a listener to port 0 so the system picks an unused loopback port, reads it and
        /// releases it; tests also use it for an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopped here so the Gateway or the test can bind the port itself.
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            this.Gateway.Stop();
        }
    }

    public class PaymentTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// The isolated storage file with the statistics sessions not yet uploaded, a
        /// DataContractSerializer list of PaymentSession.
        /// </summary>
        private static readonly string statsFile = "ZenbedorWutlarStorage/PaymentSessions.xml";

        private GatewayFixture stub;
        private PhoneApplicationFrame frame;
        /// <summary>
        /// Filled under a lock by the handlers, since delayed results arrive while the test thread
        /// polls.
        /// </summary>
        private List<PaymentEventArgs> completed = new List<PaymentEventArgs>();
        /// <summary>
        /// May hold null, for a check whose request failed.
        /// </summary>
        private List<PaymentEventArgs> checks = new List<PaymentEventArgs>();

        public PaymentTests(GatewayFixture stub)
        {
            // The app's part: the application with its frame, and the domain pointed at the stand-in.
            this.stub = stub;
            Application app = new Application();
            this.frame = new PhoneApplicationFrame();
            app.RootVisual = this.frame;
            new MainViewModel().baseDomain = stub.Domain;
            NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.Wireless80211;
            // Instance may be null here; when it exists, pending payments left by earlier tests
            // are removed.
            if (PaymentStorage.Instance != null)
            {
                PaymentStorage.Instance.ClearPendingPayments();
            }
        }

        /// <summary>
        /// Every call builds a new Payment with the same service id and secret; some tests call it
        /// only for what construction does, such as rechecking pending payments and uploading
        /// statistics.
        /// </summary>
        private Payment Start()
        {
            Payment payment = new Payment("svc-1", "s3cret");
            payment.Completed += (sender, e) => { lock (this.completed) { this.completed.Add(e); } };
            payment.PaymentCheckCompleted += (sender, e) => { lock (this.checks) { this.checks.Add(e); } };
            return payment;
        }

        /// <summary>
        /// Builds the widget message from pairs taken two at a time: Notify("paymentInit",
        /// "public_id", "x") sends
        /// {"method":"paymentInit","data":[{"key":"public_id","value":"x"}]}, and Notify("close")
        /// an empty data list. Values go in as they are, so none may hold a quote.
        /// </summary>
        private void Notify(string method, params string[] pairs)
        {
            string data = "";
            for (int i = 0; i < pairs.Length; i += 2)
            {
                data += (i > 0 ? "," : "") + "{\"key\":\"" + pairs[i] + "\",\"value\":\"" + pairs[i + 1] + "\"}";
            }
            // Needs a page in the frame; the test handlers never go back, so the page stays open
            // after the widget's close.
            PhoneApplicationPage page = (PhoneApplicationPage)this.frame.Content;
            ((WebBrowser)((Grid)page.Content).Children[0]).Notify("{\"method\":\"" + method + "\",\"data\":[" + data + "]}");
        }

        /// <summary>
        /// Polls every 20 ms for up to ten seconds, then asserts once more, so a condition still
        /// false fails the test instead of hanging.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        private static string StatsFileText()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(statsFile))
            {
                // No file yet reads as empty text.
                return "";
            }
            try
            {
                using (StreamReader reader = new StreamReader(store.OpenFile(statsFile, FileMode.Open)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IsolatedStorageException)
            {
                // An upload writes the file just now.
                Thread.Sleep(20);
                // Retries with no limit until the file can be opened.
                return StatsFileText();
            }
        }

        [Fact]
        public void WidgetUrlIsSortedEscapedAndSigned()
        {
            Payment payment = this.Start();
            payment.AddParameter("stale", "x");
            // The stale parameter must be gone, as the key list below shows.
            payment.ClearParameters();
            payment.AddParameter("product", "Gold coins");
            // The '&' must appear escaped as %26 in the address, while the signature is over the
            // unescaped value.
            payment.AddParameter("amount", "1&2");
            // The caller's os is replaced: the signed string holds os=winphone and the key appears
            // once.
            payment.AddParameter("os", "other");

            Uri url = new Uri(PaymentPortable.ViewModel.URL);
            Assert.Equal(this.stub.Domain + "/api/in-app-payments/windows/1/new/svc-1", url.GetLeftPart(UriPartial.Path));
            Assert.Contains("?amount=1%262&", url.Query);
            Assert.Contains("&product=Gold%20coins&", url.Query);

            List<string> keys = new List<string>();
            string signed = "";
            string sig = null;
            // Rebuilds the signed string from each pair but sig, in the order given, as key=value
            // with no separator and the value unescaped; amount=1%262 contributes "amount=1&2".
            foreach (string pair in url.Query.Substring(1).Split('&'))
            {
                string[] kv = pair.Split('=');
                if (kv[0] == "sig")
                {
                    sig = kv[1];
                    continue;
                }
                keys.Add(kv[0]);
                signed += kv[0] + "=" + Uri.UnescapeDataString(kv[1]);
            }
            // Keys come sorted, with the ones the payment adds itself mixed in among the caller's.
            Assert.Equal(new[] { "amount", "callback_url", "mo_operator", "os", "os_version", "product", "sdk_version", "user_identifier", "v" }, keys);
            Assert.Contains("os=winphone", signed);
            // MD5 over the joined pairs followed by the secret; Convert.ToHexString gives upper
            // case, so ToLower matches the lower-case sig.
            string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed + "s3cret"))).ToLower();
            Assert.Equal(expected, sig);
        }

        [Fact]
        public void ShowOpensTheWidgetPage()
        {
            Payment payment = this.Start();
            payment.Show();

            // Show has put a ZenbedorBrowser page in the frame, whose first Grid child is the
            // browser aimed at the widget address.
            ZenbedorBrowser page = Assert.IsType<ZenbedorBrowser>(this.frame.Content);
            WebBrowser browser = (WebBrowser)((Grid)page.Content).Children[0];
            Assert.Equal(PaymentPortable.ViewModel.URL, browser.Source.AbsoluteUri);
            Assert.Equal(Visibility.Visible, browser.Visibility);
            // The page loads from the server here, so nothing completes yet.
            Assert.Empty(this.completed);
        }

        [Fact]
        public void StartRefusesWithoutCapabilityAndShowWithoutNetwork()
        {
            // With no manifest beside the binaries, constructing a Payment must throw
            // MissingCapabilityException.
            string manifest = Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml");
            File.Move(manifest, manifest + ".off");
            try
            {
                Assert.Throws<MissingCapabilityException>(() => new Payment("svc-1", "s3cret"));
            }
            finally
            {
                // Moved back in finally so later tests still find the manifest.
                File.Move(manifest + ".off", manifest);
            }

            Payment payment = this.Start();
            // Without a network Show must open no page and complete at once, cancelled, as a
            // navigation error.
            NetworkInterface.NetworkInterfaceType = NetworkInterfaceType.None;
            payment.Show();

            Assert.Null(this.frame.Content);
            PaymentEventArgs e = Assert.Single(this.completed);
            Assert.Equal("cancelled", e.status);
            Assert.True(e.is_navigation_error);
            Assert.Equal("No Internet connection available", e.error_message);
        }

        [Fact]
        public void WidgetConversationStoresPendingAndCompletes()
        {
            Payment payment = this.Start();
            payment.Show();
            // Gives the conversation its public id, which the later close reports.
            Notify("paymentInit", "public_id", "conv-1");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is caught to read the SMS launcher's print.
            Console.SetOut(output);
            try
            {
                Notify("sendSMS", "shortcode", "1234", "content", "PAY 42", "country", "LV");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("SMS compose: to 1234: PAY 42", output.ToString());
            // The sendSMS message also stores its country and a pending payment.
            Assert.Equal("LV", PaymentStorage.Instance.GetPaymentCountry());
            Assert.Equal("pending", Assert.Single(PaymentStorage.Instance.GetPendingPayments()).status);

            // Status waiting with retry, then close: Completed comes once, with the last status
            // and the id from paymentInit.
            Notify("statusChange", "status", "waiting", "retry", "true");
            Notify("close");
            PaymentEventArgs closed = Assert.Single(this.completed);
            Assert.Equal("waiting", closed.status);
            Assert.Equal("conv-1", closed.public_id);

            // An ok status after close brings a second Completed, carrying the amount from the
            // message.
            Notify("statusChange", "status", "ok", "amount", "5");
            // The delayed Completed still comes after a collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Not raised yet right after the collection: the second result comes on a delay, which
            // WaitFor below waits out.
            Assert.Single(this.completed);
            WaitFor(() => this.completed.Count == 2);
            Assert.Equal("ok", this.completed[1].status);
            Assert.Equal("5", this.completed[1].amount);
        }

        [Fact]
        public void WidgetErrorsAndBackKeyCancel()
        {
            // The page fails to load where nothing answers; the widget's messages still reach it.
            new MainViewModel().baseDomain = "http://127.0.0.1:" + GatewayFixture.FreePort();
            Payment payment = this.Start();
            // The failed load gives the first Completed during Show.
            payment.Show();
            // Each of these adds one Completed in order: close before any paymentInit, paymentInit
            // without a public id, close after a proper paymentInit (with id err-1), and the back
            // key; the paymentInit with an id adds none.
            Notify("close");
            Notify("paymentInit");
            Notify("paymentInit", "public_id", "err-1");
            Notify("close");
            this.frame.PressBackKey();

            Assert.Equal(5, this.completed.Count);
            Assert.Equal("Browser navigation failed", this.completed[0].error_message);
            Assert.Equal("Payment was not started from the web widget", this.completed[1].error_message);
            Assert.Equal("Payment public ID was not received", this.completed[2].error_message);
            Assert.Equal("err-1", this.completed[3].public_id);
            Assert.False(this.completed[3].is_navigation_error);
            // The back key cancels with no error message and no navigation error.
            Assert.Null(this.completed[4].error_message);
            Assert.False(this.completed[4].is_navigation_error);
            foreach (PaymentEventArgs e in this.completed)
            {
                Assert.Equal("cancelled", e.status);
            }
        }

        [Fact]
        public void CheckPaymentStatusAsksTheGateway()
        {
            Payment payment = this.Start();
            // The server answers pending for an id it has no entry for.
            payment.CheckPaymentStatus("check-1");
            WaitFor(() => this.checks.Count == 1);
            Assert.Equal("pending", this.checks[0].status);

            // The notify pairs reach the result, which exposes amount from them.
            this.stub.Gateway.SetPayment("check-1", "ok", false, null, new Dictionary<string, string> { { "amount", "5" } });
            payment.CheckPaymentStatus("check-1");
            WaitFor(() => this.checks.Count == 2);
            Assert.Equal("ok", this.checks[1].status);
            Assert.Equal("check-1", this.checks[1].public_id);
            Assert.Equal("5", this.checks[1].amount);

            // Nothing listens on a fresh free port, so the request fails and the handler gets
            // null.
            new MainViewModel().baseDomain = "http://127.0.0.1:" + GatewayFixture.FreePort();
            payment.CheckPaymentStatus("check-1");
            WaitFor(() => this.checks.Count == 3);
            Assert.Null(this.checks[2]);
        }

        [Fact]
        public void PendingPaymentsAreRecheckedAtStart()
        {
            // Called before PaymentStorage.Instance is used, since Instance may be null until
            // then.
            this.Start();
            string[] ids = { "pend-ok", "pend-cancelled", "pend-retry" };
            foreach (string id in ids)
            {
                PendingPayment pending = new PendingPayment();
                pending.public_id = id;
                pending.status = "pending";
                PaymentStorage.Instance.AddPendingPayment(pending);
            }
            this.stub.Gateway.SetPayment("pend-ok", "ok", false, null, null);
            this.stub.Gateway.SetPayment("pend-cancelled", "cancelled", false, null, null);
            // The third stays pending with retry set, so its check is repeated.
            this.stub.Gateway.SetPayment("pend-retry", "pending", true, "500", null);

            // The second Start rechecks all three: only pend-ok completes, and pend-cancelled
            // leaves the pending list with no event.
            this.Start();
            WaitFor(() => this.completed.Count == 1 && PaymentStorage.Instance.GetPendingPayments().Count == 2);
            Assert.Equal("pend-ok", this.completed[0].public_id);
            Assert.Equal("ok", this.completed[0].status);
            // PaymentInPendingList gives the index of the id, -1 when it is absent.
            Assert.Equal(-1, PaymentStorage.Instance.PaymentInPendingList(new PendingPayment { public_id = "pend-cancelled" }));

            Thread.Sleep(100);
            // The retry still runs after a collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Switched to failed only after the pause and the collection, so the repeated check
            // must be what reports it.
            this.stub.Gateway.SetPayment("pend-retry", "failed", false, null, null);
            WaitFor(() => this.completed.Count == 2);
            Assert.Equal("pend-retry", this.completed[1].public_id);
            Assert.Equal("failed", this.completed[1].status);
        }

        [Fact]
        public void StorageKeepsCountryAndPendingEntries()
        {
            Payment payment = this.Start();
            PaymentStorage.Instance.SetPaymentCountry("EE");
            // The later country replaces the earlier, and Show puts it in the widget address as
            // country_code.
            PaymentStorage.Instance.SetPaymentCountry("LV");
            payment.Show();
            Assert.Contains("country_code=LV", PaymentPortable.ViewModel.URL);

            PendingPayment first = new PendingPayment { public_id = "store-1", status = "pending" };
            PaymentStorage.Instance.AddPendingPayment(first);
            DateTime created = first.created;
            // Same id as first: the test expects the newer status but the first entry's created
            // time.
            PaymentStorage.Instance.AddPendingPayment(new PendingPayment { public_id = "store-1", status = "failed" });
            PaymentStorage.Instance.AddPendingPayment(new PendingPayment { public_id = "" });
            PaymentStorage.Instance.AddPendingPayment(new PendingPayment { public_id = "store-old" });
            // Made two days old, this entry is among those cleanup must drop along with the empty
            // id.
            PaymentStorage.Instance.GetPendingPayments()[2].created = DateTime.Now.AddDays(-2);

            PaymentStorage.Instance.CleanUpPendingPayments();
            // A new storage object is made before reading again; the list must still be the
            // cleaned one.
            new PaymentStorageWPImpl();
            PendingPayment kept = Assert.Single(PaymentStorage.Instance.GetPendingPayments());
            Assert.Equal("failed", kept.status);
            Assert.Equal(created, kept.created);
            PaymentStorage.Instance.RemovePendingPayment(kept);
            Assert.Empty(PaymentStorage.Instance.GetPendingPayments());
        }

        [Fact]
        public void StatisticsAreUploadedAndRemovedAfterTheirOk()
        {
            // Sessions of earlier tests and runs are sent first, so that no upload of theirs
            // rewrites the file later.
            this.Start();
            // Waits until sessions of earlier tests and runs are uploaded before the file is
            // cleared.
            WaitFor(() => !StatsFileText().Contains("<PaymentSession>"));
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists(statsFile))
            {
                // Deleted so the file holds only this test's session.
                store.DeleteFile(statsFile);
            }
            Payment payment = this.Start();
            payment.AddParameter("product", "Coins");
            // The product is given twice; the upload later carries the last value, Gems.
            payment.AddParameter("product", "Gems");
            payment.Show();
            Notify("paymentInit", "public_id", "stats-1");
            // Going back ends the session, which is then stored under stats-1.
            this.frame.GoBack();
            Assert.Contains("stats-1", StatsFileText());

            // Not uploaded where the gateway answers no 200.
            new MainViewModel().baseDomain = this.stub.Domain + "/missing";
            this.Start();
            // A second for the failing upload to run; the session must still be in the file.
            Thread.Sleep(1000);
            Assert.Contains("stats-1", StatsFileText());

            new MainViewModel().baseDomain = this.stub.Domain;
            this.Start();
            // The file is read once the upload is in and its removal written.
            WaitFor(() => this.stub.Gateway.Stats.Exists(s => s.Key == "stats-1"));
            Thread.Sleep(200);
            WaitFor(() => !StatsFileText().Contains("stats-1"));
            // Exactly one upload for stats-1, holding the service id, the close event and the
            // parameters.
            KeyValuePair<string, string> sent = Assert.Single(this.stub.Gateway.Stats, s => s.Key == "stats-1");
            Assert.Contains("\"service_id\":\"svc-1\"", sent.Value);
            Assert.Contains("Close payment page", sent.Value);
            Assert.Contains("\"Value\":\"Gems\"", sent.Value);

            // Two sessions for one payment, as stored while an upload was running: both are sent.
            List<PaymentSession> sessions = new List<PaymentSession>();
            foreach (string action in new[] { "first copy", "second copy" })
            {
                sessions.Add(new PaymentSession { i = new PaymentInfo { id = "stats-2" }, l = new List<PaymentEvent> { new PaymentEvent { e = action } } });
            }
            // Writes the file directly in the format the storage reads, replacing its content.
            using (Stream file = store.OpenFile(statsFile, FileMode.Create))
            using (XmlWriter writer = XmlWriter.Create(file))
            {
                new DataContractSerializer(typeof(List<PaymentSession>)).WriteObject(writer, sessions);
            }
            this.Start();
            // Both copies must arrive, not one per public id.
            WaitFor(() => this.stub.Gateway.Stats.FindAll(s => s.Key == "stats-2").Count == 2);
            Assert.Contains(this.stub.Gateway.Stats, s => s.Value.Contains("first copy"));
            Assert.Contains(this.stub.Gateway.Stats, s => s.Value.Contains("second copy"));
        }

        [Fact]
        public void EventArgsAreBuiltFromData()
        {
            List<Parameters> data = new List<Parameters>();
            // The capitalised "True" must leave retry false.
            data.Add(new Parameters { key = "retry", value = "True" });
            data.Add(new Parameters { key = "status", value = "ok" });
            data.Add(new Parameters { key = "extra", value = "x" });
            data.Add(new Parameters { key = "is_navigation_error", value = null });
            PaymentEventArgs e = new PaymentEventArgs(data);
            Assert.False(e.retry);
            Assert.Equal("ok", e.status);
            // A key with no field of its own stays readable through GetValue; an absent key gives
            // null.
            Assert.Equal("x", e.GetValue("extra"));
            Assert.Null(e.GetValue("missing"));
            // GetPaymentEvent returns the same object for PaymentEventArgs and null for any other
            // EventArgs.
            Assert.Same(e, PaymentEventArgs.GetPaymentEvent(e));
            Assert.Null(PaymentEventArgs.GetPaymentEvent(EventArgs.Empty));
        }
    }
}
