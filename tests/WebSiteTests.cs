/*
 * Checks the site model behind Server and WebSite: creating, finding and deleting sites, binding
 * domains and IPs, virtual directories, run state, properties, the ASP.NET version, error pages
 * and modes, and application pools. Each call to site() looks the site up again, so every check
 * after a change reads what was stored rather than a cached object. HostState gives each test a
 * fresh state folder, and onIIS6 runs part of a test under the IIS 6 marker so that its results
 * can be set against the IIS 7.5 ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.lanlato.VHost.VHostSocket.ServerManager;
using Xunit;

namespace VHostSystem.Tests
{
    public class WebSiteTests : HostState
    {
        private static WebSite site(string id)
        {
            // Throws for an id that does not exist; the delete and duplicate-id tests rely on
            // that.
            return Server.getWebSiteByID(id);
        }

        [Fact]
        public void sites_are_created_found_listed_and_deleted()
        {
            Server.createWebSite("11", "one", "80", "/srv/one", "one.example", false);
            // This overload also takes the IPs to bind, and its final flag is read back below as
            // AccessScript true.
            Server.createWebSite("12", "two", "8080", "/srv/two", "two.example", new List<string> { "192.0.2.2", "192.0.2.3" }, true);
            WebSite created;
            // The new site comes back through the out parameter, and the call returns true.
            Assert.True(Server.tryCreateWebSite("13", "three", "80", "/srv/three", "three.example", false, out created));
            Assert.Equal("/srv/three", created.RootPath);

            Assert.Equal(new Dictionary<string, string> { { "one", "11" }, { "two", "12" }, { "three", "13" } }, Server.getAllWebSiteNameAndId());
            Assert.Equal("/srv/two", site("12").RootPath);
            Assert.True(site("12").AccessScript);
            Assert.Equal(new List<string> { "192.0.2.2", "192.0.2.3" }, site("12").getIPList());
            Assert.Equal("two", Server.getWebSiteByDomain("two.example").ServerComment);
            // An unknown domain gives null, while an unknown id throws.
            Assert.Null(Server.getWebSiteByDomain("none.example"));

            Assert.True(Server.deleteWebSite("12"));
            Assert.False(Server.getAllWebSiteNameAndId().ContainsKey("two"));
            Assert.ThrowsAny<Exception>(() => site("12"));
        }

        [Fact]
        public void a_site_id_that_exists_is_refused()
        {
            Server.createWebSite("11", "one", "80", "/srv/one", "one.example", false);
            WebSite created;
            // For a taken id, the try form returns false with a null out value, the plain form
            // throws, and site 11 keeps its name.
            Assert.False(Server.tryCreateWebSite("11", "again", "80", "/srv/again", "again.example", false, out created));
            Assert.Null(created);
            Assert.ThrowsAny<Exception>(() => Server.createWebSite("11", "again", "80", "/srv/again", "again.example", false));
            Assert.Equal("one", site("11").ServerComment);
        }

        [Fact]
        public void domains_are_bound_removed_and_reset()
        {
            Server.createWebSite("21", "domains", "80", "/srv/d", "a.example", false);
            site("21").addBindDomain("b.example");
            // The three forms bind with no IP, with a list of IPs, or with one IP; each new domain
            // is appended to the end of getDomainList.
            site("21").addBindDomain("c.example", new List<string> { "192.0.2.5" });
            site("21").addBindDomain("d.example", "192.0.2.6");
            Assert.Equal(new List<string> { "a.example", "b.example", "c.example", "d.example" }, site("21").getDomainList());

            site("21").removeBindDomain("b.example");
            Assert.Equal(new List<string> { "a.example", "c.example", "d.example" }, site("21").getDomainList());

            // resetDomain drops every existing domain and leaves only the one given.
            site("21").resetDomain("e.example");
            Assert.Equal(new List<string> { "e.example" }, site("21").getDomainList());
            site("21").resetDomain("f.example", new List<string> { "192.0.2.9", "192.0.2.10" });
            Assert.Equal(new List<string> { "192.0.2.9" }, site("21").getIPList());
            site("21").resetDomain("g.example", "192.0.2.11");
            Assert.Equal(new List<string> { "192.0.2.11" }, site("21").getIPList());
            Assert.Equal(new List<string> { "g.example" }, site("21").getDomainList());
            // An empty list is refused with this message, and nothing is changed.
            Exception e = Assert.Throws<Exception>(() => site("21").resetDomain("h.example", new List<string>()));
            Assert.Equal("ip address list is empty", e.Message);
        }

        [Fact]
        public void ips_are_bound_removed_and_reset()
        {
            Server.createWebSite("22", "ips", "80", "/srv/i", "a.example", false);
            site("22").addBindDomain("b.example", "192.0.2.5");
            // For a.example, bound without an IP, getIPListEx gives "1" where getIPList gives an
            // empty string.
            Assert.Equal(new List<string> { "1", "192.0.2.5" }, site("22").getIPListEx());

            // The binding uses the address itself as its host header, so the address also appears
            // in getDomainList.
            site("22").addBindIP("192.0.2.7");
            Assert.Equal(new List<string> { "", "192.0.2.5", "192.0.2.7" }, site("22").getIPList());
            Assert.Contains("192.0.2.7", site("22").getDomainList());
            site("22").removeBindIP("192.0.2.7");
            Assert.Equal(new List<string> { "", "192.0.2.5" }, site("22").getIPList());

            site("22").resetBindIP("192.0.2.5", "192.0.2.8");
            Assert.Equal(new List<string> { "", "192.0.2.8" }, site("22").getIPList());
            Assert.Equal(new List<string> { "a.example", "b.example", "192.0.2.8" }, site("22").getDomainList());
        }

        [Fact]
        public void an_idn_domain_is_stored_in_unicode_on_iis7_only()
        {
            // Under the default IIS 7.5 marker, punycode labels read back in Unicode; under onIIS6
            // the same names keep their xn-- form.
            Server.createWebSite("23", "idn7", "80", "/srv/idn", "xn--fiqs8s.example", new List<string> { "192.0.2.2" }, false);
            site("23").addBindDomain("www.xn--fiqs8s.example", "192.0.2.2");
            Assert.Equal(new List<string> { "中国.example", "www.中国.example" }, site("23").getDomainList());

            onIIS6(() =>
            {
                Server.createWebSite("24", "idn6", "80", "/srv/idn", "xn--fiqs8s.example", false);
                site("24").addBindDomain("www.xn--fiqs8s.example", "192.0.2.2");
                Assert.Equal(new List<string> { "xn--fiqs8s.example", "www.xn--fiqs8s.example" }, site("24").getDomainList());
            });

        }

        [Fact]
        public void virtual_directories_are_created_read_and_deleted()
        {
            Server.createWebSite("31", "vdirs", "80", "/srv/v", "v.example", false);
            // The directory's application is named site[dir], here vdirs[files], and it is placed
            // in the default pool.
            site("31").createVisualDir("files", "/srv/files");
            Assert.Equal(new List<string> { "files" }, site("31").getVirtualDirList());
            WebVirtualDir dir = site("31").getVirtualDir("files");
            Assert.Equal("files", dir.Name);
            Assert.Equal("/srv/files", dir.Path);
            Assert.Equal("vdirs[files]", dir.AppFriendlyName);
            Assert.Equal("DefaultAppPool", dir.AppPoolId);

            site("31").deleteVisualDir("files");
            Assert.Empty(site("31").getVirtualDirList());
            // After deletion the lookup throws instead of returning null.
            Assert.ThrowsAny<Exception>(() => site("31").getVirtualDir("files"));
        }

        [Fact]
        public void a_site_starts_stops_and_pauses()
        {
            Server.createWebSite("32", "state", "80", "/srv/s", "s.example", false);
            // Pause after Stop still moves the state to Pause, and Start then brings the site back
            // to Run.
            Assert.True(site("32").Stop());
            Assert.Equal(WebSiteState.Stop, site("32").State);
            site("32").Pause();
            Assert.Equal(WebSiteState.Pause, site("32").State);
            Assert.True(site("32").Start());
            Assert.Equal(WebSiteState.Run, site("32").State);
        }

        [Fact]
        public void a_sites_properties_keep_what_is_set()
        {
            Server.createWebSite("33", "props", "80", "/srv/p", "p.example", false);
            // A newly created site's AccessFlags read back as 513.
            Assert.Equal(513, site("33").AccessFlags);

            // Every setter is stored at once, and the values are read back below through a new
            // lookup.
            WebSite s = site("33");
            s.RootPath = "/srv/p2";
            s.DefaultDoc = "index.php";
            s.HttpRedirect = "http://p.example/";
            s.LogFileDirectory = "/var/log/p";
            s.ConnectionTimeout = 30;
            s.MaxBandwidth = 100;
            s.MaxConnections = 50;
            s.AccessFlags = 1;
            s.ServerComment = "props2";
            s.ServerAutoStart = false;
            s.AppPoolId = AppPool.Classic;
            s.AccessScript = true;

            WebSite again = site("33");
            Assert.Equal("/srv/p2", again.RootPath);
            Assert.Equal("index.php", again.DefaultDoc);
            Assert.Equal("http://p.example/", again.HttpRedirect);
            Assert.Equal("/var/log/p", again.LogFileDirectory);
            Assert.Equal(30, again.ConnectionTimeout);
            // MaxBandwidth is stored multiplied by 1024, so setting 100 reads back as 102400.
            Assert.Equal(102400, again.MaxBandwidth);
            Assert.Equal(50, again.MaxConnections);
            Assert.Equal(1, again.AccessFlags);
            Assert.Equal("props2", again.ServerComment);
            Assert.Equal(AppPool.Classic, again.AppPoolId);
            // IdentityID is the site's id, as a string.
            Assert.Equal("33", again.IdentityID);
            Assert.True(again.AccessScript);
        }

        /// <summary>What ASP.NET 2.0's registration tool in the working folder prints for the arguments.</summary>
        private static string aspnet_regiis(string args)
        {
            // On a non-Windows host this path has no root, so GetFullPath resolves it under the
            // working folder.
            ProcessStartInfo start = new ProcessStartInfo(Path.GetFullPath("C:/WINDOWS/Microsoft.NET/Framework/v2.0.50727/aspnet_regiis.exe"), args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process tool = Process.Start(start))
            {
                // Reading all the output before WaitForExit keeps a full pipe from blocking the
                // tool.
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void a_sites_aspnet_version_is_read_set_and_cleared()
        {
            Server.createWebSite("34", "asp", "80", "/srv/asp", "asp.example", false);
            Server.createWebSite("35", "asp2", "80", "/srv/asp2", "asp2.example", false);
            // registered before AspNetManager reads the tool's listing, once in this process
            aspnet_regiis("-s W3SVC/35/ROOT");
            // A site registered with -s reads back as version 2.0.50727.
            Assert.Equal("2.0.50727", site("35").AspNetVersion);

            // The -lk listing shows the version set here with .0 appended. Setting an empty string
            // removes the site's entry and reads back empty.
            site("34").AspNetVersion = "4.0.30319";
            Assert.Contains("W3SVC/34/ROOT/\t4.0.30319.0", aspnet_regiis("-lk"));
            site("34").AspNetVersion = "";
            Assert.DoesNotContain("W3SVC/34/", aspnet_regiis("-lk"));
            Assert.Equal("", site("34").AspNetVersion);
        }

        [Fact]
        public void error_pages_move_to_a_new_directory()
        {
            Server.createWebSite("41", "errors", "80", "/srv/e", "e.example", false);
            site("41").setErrorsPageDirectory("/srv/errors");
            List<string> pages = site("41").getErrorsPageList();
            // Five pages are listed, and 404b.htm among them sits under the new directory.
            Assert.Equal(5, pages.Count);
            Assert.Contains(Path.Combine("/srv/errors", "404b.htm"), pages);
        }

        [Fact]
        public void error_mode_is_kept_in_application_host_config_on_iis7_and_custom_on_iis6()
        {
            Server.createWebSite("42", "mode7", "80", "/srv/m", "m.example", false);
            site("42").ErrorMode = VHostErrorMode.Detailed;
            // On IIS 7 the mode that is set reads back. Under IIS 6, Detailed is not kept and
            // Custom reads back instead.
            Assert.Equal(VHostErrorMode.Detailed, site("42").ErrorMode);

            onIIS6(() =>
            {
                Server.createWebSite("43", "mode6", "80", "/srv/m", "m6.example", false);
                site("43").ErrorMode = VHostErrorMode.Detailed;
                Assert.Equal(VHostErrorMode.Custom, site("43").ErrorMode);
                site("43").AppPoolId = AppPool.Classic;
                // On IIS 6 the pipeline mode stays Integrated even after the pool is set to
                // Classic.
                Assert.Equal(ManagedPipelineMode.Integrated, site("43").Mode);
                // Setting Mode on an IIS 6 site built from its directory entry path must complete
                // without throwing.
                new WebSite2003IIS6(new System.DirectoryServices.DirectoryEntry("IIS://localhost/W3SVC/43")).Mode = ManagedPipelineMode.Classic;
            });
        }

        [Fact]
        public void pipeline_mode_follows_the_app_pool_on_iis7()
        {
            Server.createWebSite("44", "pipeline", "80", "/srv/m", "pm.example", false);
            Assert.Equal(ManagedPipelineMode.Integrated, site("44").Mode);
            // Setting Mode switches the site's pool, Classic to AppPool.Classic and Integrated
            // back to AppPool.Default, and reading Mode follows the pool.
            site("44").Mode = ManagedPipelineMode.Classic;
            Assert.Equal(AppPool.Classic, site("44").AppPoolId);
            Assert.Equal(ManagedPipelineMode.Classic, site("44").Mode);
            site("44").Mode = ManagedPipelineMode.Integrated;
            Assert.Equal(AppPool.Default, site("44").AppPoolId);
        }

        [Fact]
        public void app_pools_are_listed_counted_and_managed()
        {
            // The seeded host has two pools, the default one first, and both listing calls give
            // the same order.
            Assert.Equal(new List<string> { AppPool.Default, AppPool.Classic }, Server.getAppPoolNameList());
            Assert.Equal(new List<string> { AppPool.Default, AppPool.Classic }, Server.getAppPoolList().Select(p => p.Name).ToList());
            Server.createWebSite("51", "pooled", "80", "/srv/a", "a.example", false);
            site("51").createVisualDir("app", "/srv/app");
            // After the site and its virtual directory are created, the default pool counts 2 and
            // the classic pool 0, so getMinLenghtPool picks the classic pool.
            Assert.Equal(2, Server.GetAppNumber(AppPool.Default));
            Assert.Equal(0, Server.GetAppNumber(AppPool.Classic));
            Assert.Equal(AppPool.Classic, Server.getMinLenghtPool());

            AppPool pool = Server.getAppPool(AppPool.Classic);
            // Pool settings are stored as they are set and read back through a new getAppPool
            // call.
            pool.CPULimit = 25;
            pool.Identity = AppPoolIdentityType.LocalService;
            pool.PeriodicRestartTime = 60;
            pool.PeriodicRestartRequests = 1000;
            // stop returns true, and a fresh lookup then shows the pool stopped; start and recycle
            // are checked the same way.
            Assert.True(pool.stop());
            AppPool again = Server.getAppPool(AppPool.Classic);
            Assert.Equal(25, again.CPULimit);
            Assert.Equal(AppPoolIdentityType.LocalService, again.Identity);
            Assert.Equal(60, again.PeriodicRestartTime);
            Assert.Equal(1000, again.PeriodicRestartRequests);
            Assert.Equal(AppPoolState.Stop, again.State);
            Assert.True(again.start());
            Assert.Equal(AppPoolState.Run, Server.getAppPool(AppPool.Classic).State);
            Assert.True(again.recycle());
            // An unknown pool name gives null, not an exception.
            Assert.Null(Server.getAppPool("NoSuchPool"));
        }
    }
}
