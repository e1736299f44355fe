/*
 * Json.NET model of the notification reply: a root with a boolean flag and ads, each ad holding
 * entries with InfoNotification's five text fields.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace NotificationPhone
{
    public class Info
    {
        public string type { get; set; }
        public string title { get; set; }
        public string action { get; set; }
        public string des { get; set; }
        public string link { get; set; }
    }

    public class Ad
    {
        public List<Info> info { get; set; }
    }

    public class RootObject
    {
        public bool boolean { get; set; }
        public List<Ad> ads { get; set; }
    }
}
