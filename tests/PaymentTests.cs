using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using FendaRio;
using Microsoft.Phone.Controls;
using Xunit;
using Zenbedor;
using Zenbedor.model;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PaymentTests
    {
        private PhoneApplicationFrame frame;

        public PaymentTests()
        {
            // The app's part: the application with its frame, and the domain pointed at this machine.
            Application app = new Application();
            this.frame = new PhoneApplicationFrame();
            app.RootVisual = this.frame;
            new MainViewModel().baseDomain = "http://127.0.0.1:9";
        }

        [Fact]
        public void WidgetUrlIsSortedEscapedAndSigned()
        {
            Payment payment = new Payment("svc-1", "s3cret");
            payment.AddParameter("stale", "x");
            payment.ClearParameters();
            payment.AddParameter("product", "Gold coins");
            payment.AddParameter("amount", "1&2");
            payment.AddParameter("os", "other");

            Uri url = new Uri(PaymentPortable.ViewModel.URL);
            Assert.Equal("http://127.0.0.1:9/api/in-app-payments/windows/1/new/svc-1", url.GetLeftPart(UriPartial.Path));
            Assert.Contains("?amount=1%262&", url.Query);
            Assert.Contains("&product=Gold%20coins&", url.Query);

            List<string> keys = new List<string>();
            string signed = "";
            string sig = null;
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
            Assert.Equal(new[] { "amount", "callback_url", "mo_operator", "os", "os_version", "product", "sdk_version", "user_identifier", "v" }, keys);
            Assert.Contains("os=winphone", signed);
            string expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed + "s3cret"))).ToLower();
            Assert.Equal(expected, sig);
        }
    }
}
