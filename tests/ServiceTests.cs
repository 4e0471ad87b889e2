using System.Text;
using Xunit;

namespace VHostSystem.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private static string request(string encoding, string action)
        {
            return "<?xml version=\"1.0\" encoding=\"" + encoding + "\"?><scp><command><action>" + action
                + "</action></command><security><cltrid>1</cltrid></security></scp>";
        }

        [Fact]
        public void an_action_that_names_no_handler_is_answered_4000()
        {
            string reply = Encoding.UTF8.GetString(ServiceFixture.send(Encoding.UTF8.GetBytes(request("UTF-8", "no:such"))));
            Assert.Contains("<result code=\"4000\">", reply);
            Assert.Contains("can not find this method:nosuch", reply);
            Assert.Contains("ServerManager Version[", reply);
        }

        [Fact]
        public void a_request_that_is_not_xml_is_answered_xml_parse_error()
        {
            string reply = Encoding.UTF8.GetString(ServiceFixture.send(Encoding.UTF8.GetBytes("<?xml <scp>not xml</scp>")));
            Assert.Contains("<result code=\"4000\">", reply);
            Assert.Contains("xml parse error", reply);
        }

        [Fact]
        public void the_reply_is_in_the_encoding_that_the_request_declares()
        {
            Encoding gb2312 = Encoding.GetEncoding("GB2312");
            byte[] reply = ServiceFixture.send(gb2312.GetBytes(request("GB2312", "no:such")));
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"gb2312\"?>", gb2312.GetString(reply));
        }
    }
}
