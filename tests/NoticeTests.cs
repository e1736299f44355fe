/*
 * Tests the notice client against a local Gateway server and the message box the client shows. The
 * first test rewrites the notice file the server returns and expects one notice taken from the
 * first ad's entries when the flag is true, and none when it is false or when the address answers
 * 404. The second swaps standard input and output around MessageboxShow, so that one line answers
 * the box and the launchers' prints can be read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NotificationPhone;
using StubServer;
using Xunit;

namespace Tests
{
    public class NoticeTests
    {
        private static readonly string ad = "{\"info\":[" +
            "{\"type\":\"App\",\"title\":\"Game\",\"action\":\"Get\",\"des\":\"New game\",\"link\":\"app-1\"}," +
            "{\"type\":\"Web\",\"title\":\"News\",\"action\":\"Read\",\"des\":\"This week\",\"link\":\"https://www.example.com/news\"}]}";

        [Fact]
        public void GetDataDrawsOneNoticeFromTheFirstAd()
        {
            string file = Path.GetTempFileName();
            int port = GatewayFixture.FreePort();
            Gateway gateway = new Gateway(port, file);
            gateway.Start();
            try
            {
                string url = "http://127.0.0.1:" + port + "/notices";
                File.WriteAllText(file, "{\"boolean\":true,\"ads\":[" + ad + ",{\"info\":[{\"title\":\"Other ad\"}]}]}");
                InfoNotification notice = Assert.Single(new RestAPI().GetData(url).Result);
                // Either entry of the first ad may come back, so only the pairing of title and
                // link is fixed; the second ad is never chosen.
                Assert.Contains(notice.title, new[] { "Game", "News" });
                Assert.Equal(notice.title == "Game" ? "app-1" : "https://www.example.com/news", notice.link);

                File.WriteAllText(file, "{\"boolean\":false,\"ads\":[" + ad + "]}");
                Assert.Empty(new RestAPI().GetData(url).Result);
                Assert.Empty(new RestAPI().GetData(url + "/missing").Result);
            }
            finally
            {
                gateway.Stop();
                File.Delete(file);
            }
        }

        private static string Show(string answer, string type, string link)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter shown = new StringWriter();
            // One line answers the box: 1 is the left button, 2 the right.
            Console.SetIn(new StringReader(answer + "\n"));
            Console.SetOut(shown);
            try
            {
                new RestAPI().MessageboxShow(type, "Title", "Open", "Text", link);
            }
            finally
            {
                // Restored in finally so later tests write to the real console again.
                Console.SetIn(input);
                Console.SetOut(output);
            }
            return shown.ToString();
        }

        [Fact]
        public void MessageboxLeftButtonOpensTheLink()
        {
            Assert.Contains("store page: app-1", Show("1", "App", "app-1"));
            Assert.Contains("browser: https://www.example.com/news", Show("1", "Web", "https://www.example.com/news"));
            // The right button opens nothing, so no launcher line appears.
            Assert.DoesNotContain("phone opens", Show("2", "App", "app-1"));
        }
    }
}
