/*
 * Tests the request, response, Base64, MD5 and logging helpers that work without the network
 * service. The constructor loads the settings before every test, because the helpers write into
 * Config.LogPath while they run. Log checks find their file through today(), so the file name
 * depends on the local date at the moment of the check.
 */
using System;
using System.IO;
using System.Text;
using com.lanlato.VHost.VHostSocket.VHostManager;
using com.lanlato.vhost.VHostSocket.VHostSystemService;
using Xunit;

namespace VHostSystem.Tests
{
    public class VHostManagerTests
    {
        public VHostManagerTests()
        {
            // the service loads its settings before anything logs
            Config.LoadConfig();
        }

        private static string today(string prefix)
        {
            // The name is the prefix, then the local date in yyyy-MM-dd form, then .txt, which
            // matches the dated files the log writers are expected to create.
            return prefix + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        }

        [Fact]
        public void a_request_read_from_a_stream_gives_its_elements_and_logs_no_password()
        {
            // The action has spaces around it, and getCommandElement is expected to return it
            // trimmed.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><scp><command><action> get:webseites </action>"
                + "<PassWord>secret-word</PassWord></command><data><domain>a.example</domain></data>"
                + "<security><cltrid>7</cltrid></security></scp>";
            // Reading the request also writes it to the work log, which is checked below.
            XMLRequest request = new XMLRequest(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "UTF-8");

            Assert.Equal("get:webseites", request.getCommandElement("action"));
            Assert.Equal("a.example", request.getDataElement("domain"));
            Assert.Equal("7", request.getSecuElement("cltrid"));
            // A missing element gives string.Empty, not null.
            Assert.Equal(string.Empty, request.getCommandElement("missing"));
            Assert.Equal("utf-8", request.XmlEncoding.WebName);
            string log = File.ReadAllText(Path.Combine(Config.LogPath, today("work_")));
            // The logged request keeps the PassWord element but replaces its content with ***.
            Assert.Contains("<PassWord>***</PassWord>", log);
            Assert.DoesNotContain("secret-word", log);
        }

        [Fact]
        public void a_request_without_a_declaration_is_utf8()
        {
            // With no declaration, the encoding falls back to UTF-8.
            Assert.Equal("utf-8", new XMLRequest("<scp><command><action>a:b</action></command></scp>").XmlEncoding.WebName);
        }

        [Fact]
        public void a_response_gives_the_same_document_as_bytes_as_a_string_and_on_a_stream()
        {
            // A response built with no encoding argument is expected to declare and write GB2312.
            XMLResponse response = new XMLResponse();
            response.Command = "getwebseites";
            response.ResultCode = 2000;
            response.ResultMsg = "网站";
            // The entries of the dictionary become child elements inside an element named by the
            // first argument, which gives <site><domain>a.example</domain></site>.
            response.addResponseData("site", new System.Collections.Generic.Dictionary<string, string> { { "domain", "a.example" } });

            byte[] bytes = response.toBytes();
            MemoryStream stream = new MemoryStream();
            response.writeToStream(stream);
            Encoding gb2312 = Encoding.GetEncoding("GB2312");
            string text = gb2312.GetString(bytes);

            // All three outputs must agree: the stream receives the same bytes as toBytes, and
            // those bytes decoded as GB2312 equal toXmlString.
            Assert.Equal(bytes, stream.ToArray());
            Assert.Equal(text, response.toXmlString());
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"gb2312\"?>", text);
            Assert.Contains("<command>getwebseites</command>", text);
            Assert.Contains("<result code=\"2000\">", text);
            Assert.Contains("<msg>网站</msg>", text);
            Assert.Contains("<site>", text);
            Assert.Contains("<domain>a.example</domain>", text);
        }

        [Fact]
        public void base64_encodes_and_decodes_and_gives_back_text_that_is_not_base64()
        {
            IEncryptionDecryption codec = new EncryptionDecryption();
            Assert.Equal("5rWL6K+VIGFiYw==", codec.encode("测试 abc"));
            Assert.Equal("测试 abc", codec.decode("5rWL6K+VIGFiYw=="));
            // Input that is not valid Base64 comes back unchanged, without an exception.
            Assert.Equal("not base64!", codec.decode("not base64!"));
        }

        [Fact]
        public void md5_gives_the_lower_case_hex_digest()
        {
            // The digest of abc is expected as 32 lower-case hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", new WebSitesManager().MD5_Encode("abc"));
        }

        [Fact]
        public void logwriter_writes_its_three_forms_into_the_log_folder()
        {
            // Each line of the work and error logs carries ClientIP in brackets after a bracketed
            // prefix.
            Config.ClientIP = "192.0.2.9";
            LogWriter.writeLog("an error line", true);
            LogWriter.writeLog("a work line", false);
            Assert.Contains("][192.0.2.9]an error line", File.ReadAllText(Path.Combine(Config.LogPath, today("error_"))));
            Assert.Contains("][192.0.2.9]a work line", File.ReadAllText(Path.Combine(Config.LogPath, today("work_"))));

            // The form that takes a file name and false replaces the file, so after two writes
            // only the second line remains.
            LogWriter.writeLog("named.txt", "first", false);
            LogWriter.writeLog("named.txt", "second", false);
            Assert.Equal("second" + Environment.NewLine, File.ReadAllText(Path.Combine(Config.LogPath, "named.txt")));

            string path = Path.Combine(Config.LogPath, "by-path.txt");
            File.Delete(path);
            // The form that takes a path appends, adding one line per call. The earlier Delete
            // makes the expected text start from an empty file.
            LogWriter.writeLog(path, "one");
            LogWriter.writeLog(path, "two");
            Assert.Equal("one" + Environment.NewLine + "two" + Environment.NewLine, File.ReadAllText(path));
        }

        [Fact]
        public void the_service_log_is_written_in_the_working_folder()
        {
            // SLogWriter writes into the current working folder, not Config.LogPath, and its error
            // form writes an error_ file there.
            SLogWriter.saveLog("service line");
            try { throw new InvalidOperationException("broken"); }
            catch (Exception e) { SLogWriter.saveLog("service failure", e); }
            SLogWriter.writeLog("service error", true);
            string log = File.ReadAllText(today("VHostSystemLog_"));
            Assert.Contains("]service line", log);
            Assert.Contains("]service failure", log);
            Assert.Contains("TargetSite:the_service_log_is_written_in_the_working_folder", log);
            Assert.Contains("]service error", File.ReadAllText(today("error_")));
        }
    }
}
