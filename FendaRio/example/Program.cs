// Example app: starts a payment on the phone stand-in and plays the widget's and the user's part
// from standard input.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FendaRio;
using Microsoft.Phone.Controls;
using Zenbedor;
using Zenbedor.model;

namespace FendaRioExample
{
    class Program
    {
        /// <summary>
        /// Shared with the handlers: the input loop finds the open page through it, and
        /// PaymentCompleted takes that page away with GoBack.
        /// </summary>
        private static PhoneApplicationFrame frame;
        /// <summary>
        /// Set by PaymentCompleted; Main waits on it at the end only while a page is still open.
        /// </summary>
        private static ManualResetEvent completed = new ManualResetEvent(false);
        /// <summary>
        /// Reset before each check and set by PaymentCheckCompleted, so a check waits for its own
        /// answer and not an earlier one.
        /// </summary>
        private static ManualResetEvent checkCompleted = new ManualResetEvent(false);

        /// <summary>
        /// Arguments: domain, service id, secret, then key=value parameters. Input lines: a JSON
        /// widget message, "back", or "check public_id".
        /// </summary>
        static void Main(string[] args)
        {
            Application app = new Application();
            frame = new PhoneApplicationFrame();
            app.RootVisual = frame;
            new MainViewModel().baseDomain = args[0];

            Payment payment = new Payment(args[1], args[2]);
            for (int i = 3; i < args.Length; i++)
            {
                // Splits at the first '=' only: "note=a=b" gives key note and value a=b.
                string[] pair = args[i].Split('=', 2);
                payment.AddParameter(pair[0], pair[1]);
            }
            // Attached before Show because Show can already raise Completed, as it does without a
            // network.
            payment.Completed += PaymentCompleted;
            payment.PaymentCheckCompleted += PaymentCheckCompleted;
            payment.Show();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "back")
                {
                    frame.PressBackKey();
                }
                else if (line.StartsWith("check "))
                {
                    checkCompleted.Reset();
                    payment.CheckPaymentStatus(line.Substring("check ".Length));
                    checkCompleted.WaitOne(5000);
                }
                else if (line.StartsWith("{"))
                {
                    // No page once the payment completed and the handler went back, or the back
                    // key closed it.
                    PhoneApplicationPage page = frame.Content as PhoneApplicationPage;
                    if (page == null)
                    {
                        Console.WriteLine("no payment page open");
                        continue;
                    }
                    // The browser is the first child of the page's Grid, as the payment page lays
                    // it out; another layout makes these casts throw.
                    WebBrowser browser = (WebBrowser)((Grid)page.Content).Children[0];
                    browser.Notify(line);
                }
            }

            // A page still open at end of input may still complete, so wait up to five seconds
            // before exiting.
            if (frame.Content != null)
            {
                completed.WaitOne(5000);
            }
        }

        private static void PaymentCompleted(object sender, PaymentEventArgs e)
        {
            Print("Completed", e);
            frame.GoBack();
            completed.Set();
        }

        private static void PaymentCheckCompleted(object sender, PaymentEventArgs e)
        {
            // Null means the status request got no answer, as when nothing listens at the domain.
            if (e == null)
            {
                Console.WriteLine("PaymentCheckCompleted: web error");
            }
            else
            {
                Print("PaymentCheckCompleted", e);
            }
            checkCompleted.Set();
        }

        private static void Print(string name, PaymentEventArgs e)
        {
            Console.WriteLine(name + ": status=" + e.status + " public_id=" + e.public_id +
                " is_navigation_error=" + e.is_navigation_error + " error_message=" + e.error_message);
        }
    }
}
