// Example app: fetches a news notice from the address given and shows it; the message box reads
// its answer from standard input.
using System;
using System.Collections.Generic;
using NotificationPhone;

namespace NotificationExample
{
    class Program
    {
        static void Main(string[] args)
        {
            RestAPI api = new RestAPI();
            List<InfoNotification> notices = api.GetData(args[0]).Result;
            Console.WriteLine(notices.Count + " notice(s)");
            foreach (InfoNotification notice in notices)
            {
                Console.WriteLine("type=" + notice.type + " title=" + notice.title + " action=" + notice.action +
                    " des=" + notice.des + " link=" + notice.link);
                api.MessageboxShow(notice.type, notice.title, notice.action, notice.des, notice.link);
            }
        }
    }
}
