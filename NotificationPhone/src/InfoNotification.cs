/*
 * Fetches notification entries from a JSON endpoint and shows one of them in a phone message box.
 * GetData requests the URL and deserializes the reply into the RootObject model. When its boolean
 * flag is true, it copies one randomly chosen entry of the first ad into an InfoNotification, so
 * the list it returns holds at most one item. MessageboxShow takes that entry's fields as separate
 * arguments and, when the left button is tapped, opens either a store page or a web browser on its
 * link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.Phone.Tasks;

namespace NotificationPhone
{
    public class InfoNotification
    {
        public string type { get; set; }
        public string title { get; set; }
        public string action { get; set; }
        public string des { get; set; }
        public string link { get; set; }
    }

    public class RestAPI
    {
        /// <summary>
        /// Any exception, including network, JSON or index errors, is swallowed and the empty list
        /// is returned. Callers therefore cannot tell a failure from a false flag.
        /// </summary>
        public async Task<List<InfoNotification>> GetData(string url)
        {
            List<InfoNotification> lst = new List<InfoNotification>();
            try
            {
                using HttpClient http = new HttpClient();
                // The current time, in the current culture's format, is appended as the id query
                // value, so successive requests use different URLs.
                var response = await http.GetAsync(url + "?which=news&id=" + DateTime.Now);
                var result = await response.Content.ReadAsStringAsync();
                var root = JsonConvert.DeserializeObject<RootObject>(result);
                if (root.boolean == true)
                {
                    InfoNotification notice = new InfoNotification();
                    // Next's upper bound is exclusive, so with 3 entries i is 0, 1 or 2. Only the
                    // first ad's entries are ever considered.
                    int i = new Random().Next(0, root.ads[0].info.Count);
                    notice.type = root.ads[0].info[i].type;
                    notice.title = root.ads[0].info[i].title;
                    notice.action = root.ads[0].info[i].action;
                    notice.des = root.ads[0].info[i].des;
                    notice.link = root.ads[0].info[i].link;
                    lst.Add(notice);
                }
            }
            catch (Exception ex)
            {
            }
            return (lst);
        }

        /// <summary>
        /// The box is shown without waiting for the user. The choice is handled later in the
        /// Dismissed handler, which captures type and link.
        /// </summary>
        public void MessageboxShow(string type, string title, string action, string des, string link)
        {
            try
            {
                // The left button carries the entry's action text, and the right button carries a
                // fixed Cancel label.
                CustomMessageBox messageBox = new CustomMessageBox()
                {
                    Caption = title,
                    Message = des,
                    LeftButtonContent = action,
                    RightButtonContent = "Cancel",
                };

                messageBox.Dismissed += (sender, e) =>
                {
                    switch (e.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            // The comparison is case-sensitive. For "App" the link is a store
                            // content identifier; any other type needs an absolute URI for the Uri
                            // constructor, else nothing is opened.
                            if (type == "App")
                            {
                                try
                                {
                                    MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                                    marketplaceDetailTask.ContentIdentifier = link;
                                    marketplaceDetailTask.Show();
                                }
                                catch(Exception ex)
                                { }
                            }
                            else
                            {
                                try
                                {
                                    WebBrowserTask webBrowserTask = new WebBrowserTask();
                                    webBrowserTask.Uri = new Uri(link);
                                    webBrowserTask.Show();
                                }
                                catch(Exception ex)
                                { }
                            }
                            break;
                        // Cancel and any other way of dismissing the box do nothing.
                        case CustomMessageBoxResult.RightButton:

                            break;
                        default:
                            break;
                    }
                };
                messageBox.Show();

            }
            catch (Exception ex)
            { }
           
        }

    }
}
