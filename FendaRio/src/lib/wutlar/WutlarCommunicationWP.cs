/*
 * Uploads stored sessions one at a time, sending each as JSON in a PUT request to the base URL
 * followed by the session id and "/stats". The call chain is SendDataToWutlar, then BeginSend,
 * which sets the flag and opens the request stream asynchronously. Next come
 * GetRequestStreamCallback and StartRequest, which write the first session, and finally
 * RequestCompleted. RequestCompleted clears the flag and, on a 200 OK response, removes the first
 * session and starts the next upload. The flag is static and shared by all instances, and
 * Wutlar.AddEvent also reads it.
 */
using System;
using FendaRio.lib.wutlar;
using System.Net;
using System.IO;
using System.Text;
using Zenbedor.model;
using System.Collections.Generic;

namespace FendaRio.lib.wutlar
{
    class WutlarCommunicationWP
    {
        string baseURL = null;
        WutlarStorageWP storage = null;

        /// <summary>
        /// Static, so at most one upload chain is in progress across all instances. AddEvent checks
        /// it before changing a stored session.
        /// </summary>
        public static bool sendingDataInProgress = false;

        public WutlarCommunicationWP(string baseURL, WutlarStorageWP storage)
        {
            this.baseURL = baseURL;
            this.storage = storage;
        }

        public virtual void SendDataToWutlar()
        {
            try
            {
                if (sendingDataInProgress)
                {
                    return;  // must not send in parallel
                }
                List<PaymentSession> storageItems = this.storage.GetItems();
                this.BeginSend(storageItems);
            }
            catch (Exception e)
            {
                sendingDataInProgress = false;
            }
        }

        public virtual void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // Items are read again in the callback from the same storage instance, which
                // normally returns the cached list.
                List<PaymentSession> storageItems = this.storage.GetItems();
                this.StartRequest(asynchronousResult, storageItems);
            }
            catch (Exception e)
            {
                sendingDataInProgress = false;
            }
        }

        protected void BeginSend(List<PaymentSession> items)
        {
            // An empty list sends nothing and leaves the flag unchanged.
            if (items.Count < 1)
            {
                return;
            }

            // If the first session has no id, nothing is sent and that session stays first.
            if (items[0].i.id != null)
            {
                sendingDataInProgress = true;

                // No separator is added, so baseURL must already end with whatever should come
                // before the id.
                string receiverURL = this.baseURL + items[0].i.id + "/stats";
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(receiverURL);

                webRequest.Method = "PUT";
                webRequest.ContentType = "application/json";
                webRequest.Accept = "application/json";

                webRequest.BeginGetRequestStream(new AsyncCallback(this.GetRequestStreamCallback), webRequest);
            }

        }

        protected void StartRequest(IAsyncResult asynchronousResult, List<PaymentSession> items)
        {
            //Called after request stream acquired.
            HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            Stream postStream = webRequest.EndGetRequestStream(asynchronousResult);

            //Serialize the storage item and write it to the request stream.
            byte[] serializedItem = storage.GetSerializedItem(items[0]);
            postStream.Write(serializedItem, 0, serializedItem.Length);
            postStream.Dispose();

            webRequest.BeginGetResponse(this.RequestCompleted(), webRequest);
        }

        private AsyncCallback RequestCompleted()
        {
            return (result =>
            {
                // The flag is cleared before the response is checked, so a failure or a non-OK
                // status also ends the upload. The unsent session stays first for the next
                // SendData call.
                sendingDataInProgress = false;

                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)result.AsyncState;
                    HttpWebResponse resp = (HttpWebResponse)webRequest.EndGetResponse(result);
                    if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        // The first session is removed only after a 200 OK response, which is why
                        // StartRequest always sends item 0.
                        this.storage.RemoveFirstItem();
                        if (this.storage.GetItems().Count > 0)
                        {
                            // send next when successful and storage not empty
                            this.SendDataToWutlar();
                        }
                    }
                    resp.Close();
                }
                catch (Exception e)
                {
                    // request failed
                }
            });
        }

    }
}
