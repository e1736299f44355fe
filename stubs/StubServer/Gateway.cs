// Stand-in for the payment gateway and the notice service: a small HTTP server on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace StubServer
{
    public class Gateway
    {
        public const string APIPath = "/api/in-app-payments/windows/1/";

        private HttpListener listener = new HttpListener();
        private string noticesFile;
        private Dictionary<string, Dictionary<string, object>> payments = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// The statistics bodies received, each as payment public id and body.
        /// </summary>
        public List<KeyValuePair<string, string>> Stats = new List<KeyValuePair<string, string>>();

        public Gateway(int port, string noticesFile)
        {
            this.noticesFile = noticesFile;
            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            Gateway gateway = new Gateway(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            gateway.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            Thread thread = new Thread(this.Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        /// <summary>
        /// What the status check answers for a payment, instead of unpaid. Only a test's own call sets it.
        /// </summary>
        public void SetPayment(string publicID, string status, bool retry, string retryAfter, Dictionary<string, string> notify)
        {
            Dictionary<string, object> payment = new Dictionary<string, object>();
            payment["public_id"] = publicID;
            payment["status"] = status;
            payment["retry"] = retry;
            payment["retry_after"] = retryAfter;
            if (notify != null)
            {
                List<Dictionary<string, string>> pairs = new List<Dictionary<string, string>>();
                foreach (KeyValuePair<string, string> pair in notify)
                {
                    pairs.Add(new Dictionary<string, string> { { "key", pair.Key }, { "value", pair.Value } });
                }
                payment["notify"] = pairs;
            }
            lock (this.payments)
            {
                this.payments[publicID] = payment;
            }
        }

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                this.Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = null;
            string type = "application/json";

            if (context.Request.HttpMethod == "GET" && path.StartsWith(APIPath + "new/"))
            {
                // The widget page; its script messages come from the app's side here.
                body = "<html><body><h1>Payment widget</h1></body></html>";
                type = "text/html";
            }
            else if (context.Request.HttpMethod == "GET" && path.StartsWith(APIPath) && path.EndsWith(".json"))
            {
                string publicID = path.Substring(APIPath.Length, path.Length - APIPath.Length - ".json".Length);
                Dictionary<string, object> payment;
                lock (this.payments)
                {
                    if (!this.payments.TryGetValue(publicID, out payment))
                    {
                        payment = new Dictionary<string, object> { { "public_id", publicID }, { "status", "pending" }, { "retry", false } };
                    }
                }
                body = JsonSerializer.Serialize(payment);
            }
            else if (context.Request.HttpMethod == "PUT" && path.StartsWith(APIPath) && path.EndsWith("/stats"))
            {
                string publicID = path.Substring(APIPath.Length, path.Length - APIPath.Length - "/stats".Length);
                string stats = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine("stats " + publicID + " " + stats);
                lock (this.Stats)
                {
                    this.Stats.Add(new KeyValuePair<string, string>(publicID, stats));
                }
                body = "{}";
            }
            else if (context.Request.HttpMethod == "GET" && path == "/notices" && this.noticesFile != null)
            {
                body = File.ReadAllText(this.noticesFile);
            }

            if (body == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = type;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }
}
