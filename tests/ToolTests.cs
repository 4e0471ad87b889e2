using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using com.lanlato.VHost.VHostSocket.ServerManager;
using com.lanlato.VHost.VHostSocket.VHostManager;
using com.lanlato.vhost.VHostSocket.VHostSystemService;
using Xunit;

namespace VHostSystem.Tests
{
    /// <summary>Running tools, IIS's reset command, ping, files, downloads, scripts and the update check.</summary>
    public class ToolTests : HostState
    {
        /// <summary>
        /// Serves the given files on 127.0.0.1 at the port of the service's updateurl, those under
        /// /chunked/ without a length.
        /// </summary>
        private sealed class HttpServer : IDisposable
        {
            private readonly HttpListener m_listener = new HttpListener();

            public HttpServer(Dictionary<string, string> files)
            {
                // Only one listener can hold this prefix at a time, so each test disposes its
                // server before another test creates one.
                m_listener.Prefixes.Add("http://127.0.0.1:8086/");
                m_listener.Start();
                // A background thread answers requests one at a time. Once Close stops the
                // listener, GetContext throws and the thread returns.
                new Thread(() =>
                {
                    while (m_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = m_listener.GetContext(); }
                        catch (HttpListenerException) { return; }
                        catch (ObjectDisposedException) { return; }
                        string body;
                        // The dictionary is read on every request, so a test can change a served
                        // body while the server is running. A path that is not in it gets 404 with
                        // the body not found.
                        context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                        byte[] bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                        // Paths under /chunked/ carry no Content-Length, so the client has to read
                        // until the stream ends.
                        if (context.Request.Url.AbsolutePath.StartsWith("/chunked/"))
                            context.Response.SendChunked = true;
                        else
                            context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                m_listener.Close();
            }
        }

        private const string Url = "http://127.0.0.1:8086";

        private string script(string name)
        {
            string path = Path.Combine(StateDir, name);
            // The script does nothing but write ran into <name>.ran, which is the file ran() looks
            // for.
            File.WriteAllText(path, "#!/bin/sh\necho ran > \"" + path + ".ran\"\n");
            // The script is made executable through Server.execute itself, with a 5-second limit.
            Server.execute("/bin/chmod", "+x \"" + path + "\"", 5);
            return path;
        }

        private static bool ran(string script)
        {
            // Checks every 100 ms, up to 50 times, which is about five seconds in all.
            for (int i = 0; i < 50 && !File.Exists(script + ".ran"); i++)
                Thread.Sleep(100);
            return File.Exists(script + ".ran");
        }

        [Fact]
        public void tools_run_and_give_their_output()
        {
            Assert.Equal("hello world\n", Server.execute("/bin/echo", "hello world", 5));
            // A missing tool yields error text in the returned output instead of an exception.
            Assert.Contains("Cannot find the specified file", Server.execute("/no/such/tool", "", 5));
            // analyzeIISLog runs the given tool with the log name as its argument, so echo prints
            // that name back.
            Assert.Equal("a.log\n", Server.analyzeIISLog("/bin/echo", "a.log"));
            System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
            // The third argument is a time limit in seconds. sleep 30 is cut off after 1 second
            // and gives empty output, well inside the 10-second bound.
            Assert.Equal("", Server.execute("/bin/sleep", "30", 1));
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10));
            string started = script("started.sh");
            // With no time limit given, the call may return before the script has run, hence the
            // wait on ran().
            Server.execute(started, "");
            Assert.True(ran(started));
        }

        [Fact]
        public void iisreset_restarts_iis()
        {
            // The expected output is the reset command's stop lines followed by its start lines.
            Assert.Equal("Attempting stop...\nInternet services successfully stopped\nAttempting start...\nInternet services successfully restarted\n", Server.resetIIS());
        }

        [Fact]
        public void ping_replies_from_this_machine_and_names_a_host_it_cannot_find()
        {
            // Two echoes of 48 bytes produce one header line and two reply lines. Splitting with
            // RemoveEmptyEntries drops any blank lines.
            string[] lines = Server.ping("127.0.0.1", 2, 48, 1000, 64, false).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Ping 127.0.0.1 with 48 bytes of data:", lines[0]);
            Assert.Equal(3, lines.Length);
            Assert.All(lines.Skip(1), line => Assert.StartsWith("Reply from 127.0.0.1: bytes=48 ", line));
            // Names under .invalid never resolve, so ping returns a message instead of throwing.
            Assert.StartsWith("can not get IP of no-such-host.invalid:", Server.ping("no-such-host.invalid", 1, 32, 1000, 64, false));
        }

        [Fact]
        public void a_file_is_read_while_its_writer_holds_it()
        {
            string path = Path.Combine(StateDir, "held.log");
            // FileShare.Read lets readers open the file while this write handle is held. The test
            // passes only if readFile opens with a share mode that allows the existing writer.
            using (FileStream writer = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                byte[] line = Encoding.UTF8.GetBytes("still writing\n");
                writer.Write(line, 0, line.Length);
                // Without Flush, the line could still sit in the FileStream buffer, and readFile
                // would see an empty file.
                writer.Flush();
                Assert.Equal("still writing\n", Server.readFile(path));
            }
        }

        [Fact]
        public void downloads_are_written_checked_and_read()
        {
            // the product's installer makes C:\Inetpub\wwwroot\system\exe; here it lies in the working folder
            Directory.CreateDirectory("C:/Inetpub/wwwroot/system/exe");
            // The chunked copy of the package checks that getFile also works when the response
            // sends no length.
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "/package.rar", "package bytes" },
                { "/chunked/package.rar", "package bytes" },
                { "/versions.xml", "<versions><version><ver>7.0.8.2</ver></version><version><ver>7.0.8.3</ver></version></versions>" },
                { "/config.xml", "<config><setting><uncompress>5</uncompress><other>9</other></setting></config>" }
            };
            using (new HttpServer(files))
            {
                string package = Path.Combine(StateDir, "package.rar");
                // With an empty digest, the download is accepted and written to the given path.
                Assert.True(ServerUpgrade.getFile(Url + "/package.rar", package, ""));
                Assert.Equal("package bytes", File.ReadAllText(package));
                string md5 = new WebSitesManager().MD5_Encode("package bytes");
                // FileGetter gives the upper-case form of the MD5 that MD5_Encode gives in lower
                // case for the same text.
                Assert.Equal(md5.ToUpperInvariant(), FileGetter.getMD5code(package));
                // The lower-case digest still matches the downloaded file, so the digest
                // comparison ignores case.
                Assert.True(ServerUpgrade.getFile(Url + "/chunked/package.rar", package, md5));
                // A digest that the downloaded file does not match makes getFile return false and
                // delete the file.
                Assert.False(ServerUpgrade.getFile(Url + "/package.rar", package, "00000000000000000000000000000000"));
                Assert.False(File.Exists(package));
                // A 404 makes getFile throw, with the URL in the message, rather than return
                // false.
                Exception missing = Assert.Throws<Exception>(() => ServerUpgrade.getFile(Url + "/missing.rar", package, ""));
                Assert.StartsWith("Download file " + Url + "/missing.rar failed!", missing.Message);

                // Versions are listed in document order after Versions:, each followed by a
                // semicolon.
                Assert.Equal("Versions:7.0.8.2;7.0.8.3;", new ServerUpgrade().getLocalVersion(Url + "/versions.xml"));
                Assert.Equal("5;", ServerUpgrade.getUnCompressNum(Url + "/config.xml"));
                // Only the uncompress value is returned; a missing config gives an empty string
                // instead of an exception.
                Assert.Equal("", ServerUpgrade.getUnCompressNum(Url + "/missing.xml"));
            }
        }

        [Fact]
        public void scripts_are_started_and_a_missing_one_is_refused()
        {
            // Each starter runs a shell script. true means the script was started, and ran()
            // confirms that it actually executed.
            string update = script("update.sh"), restore = script("restore.sh"), service = script("service.sh");
            Assert.True(ServerUpgrade.doUpdate(update));
            Assert.True(ServerUpgrade.doRestore(restore));
            Assert.True(WebSitesServices.doUpdate(service));
            Assert.True(ran(update) && ran(restore) && ran(service));
            // A path with no file behind it is refused with false, not with an exception, by all
            // three starters.
            Assert.False(ServerUpgrade.doUpdate(Path.Combine(StateDir, "none.sh")));
            Assert.False(ServerUpgrade.doRestore(Path.Combine(StateDir, "none.sh")));
            Assert.False(WebSitesServices.doUpdate(Path.Combine(StateDir, "none.sh")));
        }

        [Fact]
        public void the_update_check_compares_the_newest_served_version_with_the_setting()
        {
            // checkupdate reads the version it compares against from the settings loaded here.
            Config.LoadConfig();
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { "/ver.xml", "<versions><version><ver>0.9</ver></version><version><ver>1.1</ver></version></versions>" },
                { "/WebSite(Socket).rar", "update package" }
            };
            using (new HttpServer(files))
            {
                // Both files below serve 1.1, yet the answers differ: the result follows the last
                // version listed. With 1.1 last it returns true, and with 1.0 last it returns
                // false.
                Assert.True(new WebSitesServices().checkupdate());
                files["/ver.xml"] = "<versions><version><ver>1.1</ver></version><version><ver>1.0</ver></version></versions>";
                Assert.False(new WebSitesServices().checkupdate());

                string package = Path.Combine(StateDir, "update.rar");
                // This getFile takes no digest; it writes the body to the given path and returns
                // true.
                Assert.True(WebSitesServices.getFile(Url + "/WebSite(Socket).rar", package));
                Assert.Equal("update package", File.ReadAllText(package));
            }
        }

        [Fact]
        public void directory_security_refuses_a_missing_folder_and_has_no_acls_here()
        {
            string missing = Path.Combine(StateDir, "missing");
            Exception e = Assert.Throws<Exception>(() => Security.addDirectorySecurity(missing, "Users", FileSystemRights.Read, AccessControlType.Allow, InheritanceFlags.None, PropagationFlags.None));
            // The message is the text shown, with the missing path between its two parts; the
            // rule-array overload throws the same message.
            Assert.Equal("目录" + missing + "不存在", e.Message);
            FileSystemAccessRule[] rules = { new FileSystemAccessRule("Users", FileSystemRights.Read, AccessControlType.Allow) };
            Assert.Equal("目录" + missing + "不存在", Assert.Throws<Exception>(() => Security.addDirectorySecurity(missing, rules)).Message);
            // For a folder that exists, both overloads return false on the host these tests run
            // on.
            Assert.False(Security.addDirectorySecurity(StateDir, rules));
            Assert.False(Security.addDirectorySecurity(StateDir, "Users", FileSystemRights.Read, AccessControlType.Allow, InheritanceFlags.None, PropagationFlags.None));
        }
    }
}
