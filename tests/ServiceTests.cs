/*
 * Sends XML requests over TCP to the service that ServiceFixture starts on port 7777, then checks
 * the reply's result codes, messages and encoding. The collection attribute shares that one
 * running service across these tests, while HostState gives each test its own state folder, so
 * every test starts from the seeded host.
 */
using System;
using System.Text;
using com.lanlato.VHost.VHostSocket.ServerManager;
using Xunit;

namespace VHostSystem.Tests
{
    [Collection("service")]
    public class ServiceTests : HostState
    {
        /// <summary>
        /// The encoding named in the declaration is only text here. Each caller must encode the
        /// resulting string with that same encoding before sending it.
        /// </summary>
        private static string request(string encoding, string action, string password = "")
        {
            return "<?xml version=\"1.0\" encoding=\"" + encoding + "\"?><scp><command><action>" + action
                + "</action><PassWord>" + password + "</PassWord></command><security><cltrid>1</cltrid></security></scp>";
        }

        private static string siteList(string password)
        {
            // The request declares UTF-8, so the reply is decoded as UTF-8.
            return Encoding.UTF8.GetString(ServiceFixture.send(Encoding.UTF8.GetBytes(request("UTF-8", "get:webseites", password))));
        }

        [Fact]
        public void the_site_list_gives_the_host_headers_of_the_running_sites()
        {
            Server.createWebSite("61", "named", "80", "/srv/n", "n.example", false);
            Server.getWebSiteByID("61").addBindDomain("www.n.example");
            Server.createWebSite("62", "any", "80", "/srv/a", "", false);
            Server.createWebSite("63", "stopped", "80", "/srv/s", "s.example", false);
            Server.getWebSiteByID("63").Stop();

            // The password is sent entity-escaped, so the service sees it only after XML
            // unescaping. The expected list holds the headers of the running sites in creation
            // order, *.*.*.* for site 62 which has no header, and nothing for the stopped site 63.
            string reply = siteList("&lt;password&gt;");
            Assert.Contains("<result code=\"2000\">", reply);
            Assert.Contains("<msg>n.example;www.n.example;*.*.*.*;</msg>", reply);
            Assert.Contains("<result code=\"50000\">", siteList("wrong"));
        }

        [Fact]
        public void a_wrong_password_when_no_site_runs_is_answered_password_error()
        {
            // No site was created in this test, so only the password check can produce the answer.
            string reply = siteList("wrong");
            Assert.Contains("<result code=\"50000\">", reply);
            Assert.Contains("<msg>PassWord is Error!</msg>", reply);
        }

        [Fact]
        public void an_action_that_names_no_handler_is_answered_4000()
        {
            string reply = Encoding.UTF8.GetString(ServiceFixture.send(Encoding.UTF8.GetBytes(request("UTF-8", "no:such"))));
            Assert.Contains("<result code=\"4000\">", reply);
            // The handler name is the action with its colon removed, so no:such is reported as
            // nosuch.
            Assert.Contains("can not find this method:nosuch", reply);
            Assert.Contains("ServerManager Version[", reply);
        }

        [Fact]
        public void a_utf8_character_split_between_two_reads_stays_whole()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(request("UTF-8", "no:测试"));
            // The split falls just after 0xE6, the first of the three UTF-8 bytes of 测. The
            // service's first read therefore ends in the middle of a character.
            int split = Array.IndexOf(bytes, (byte)0xE6) + 1;
            Assert.Contains("can not find this method:no测试", Encoding.UTF8.GetString(ServiceFixture.send(bytes, split)));
        }

        [Fact]
        public void a_request_that_is_not_xml_is_answered_xml_parse_error()
        {
            // The declaration never closes, so parsing fails, yet the service still answers with a
            // 4000 result rather than dropping the connection.
            string reply = Encoding.UTF8.GetString(ServiceFixture.send(Encoding.UTF8.GetBytes("<?xml <scp>not xml</scp>")));
            Assert.Contains("<result code=\"4000\">", reply);
            Assert.Contains("xml parse error", reply);
        }

        [Fact]
        public void the_reply_is_in_the_encoding_that_the_request_declares()
        {
            Encoding gb2312 = Encoding.GetEncoding("GB2312");
            byte[] reply = ServiceFixture.send(gb2312.GetBytes(request("GB2312", "no:such")));
            // The reply's declaration names gb2312 in lower case, and its bytes decode as GB2312.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"gb2312\"?>", gb2312.GetString(reply));
        }
    }
}
