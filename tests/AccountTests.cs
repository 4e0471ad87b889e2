/*
 * Tests the account side of the server manager against the host state of the HostState base class:
 * the FTP site and its virtual directories, the machine's users and groups, and per-user disk
 * quotas. Each test makes a change through Server, FtpSite, User or DiskQuota. It then reads the
 * change back through a fresh lookup, or directly through DirectoryEntry or DiskQuotaControlClass.
 * A passing assert therefore shows the change was stored, not only held by the object that made
 * it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using com.lanlato.VHost.VHostSocket.ServerManager;
using DiskQuotaTypeLibrary;
using Xunit;

namespace VHostSystem.Tests
{
    /// <summary>The FTP site, the machine's users and groups, and per-user disk quotas.</summary>
    public class AccountTests : HostState
    {
        /// <summary>
        /// Virtual directories come back in the order they were created. A new one starts with
        /// AccessFlags 3, and a change made on a looked-up directory is seen by the next lookup.
        /// </summary>
        [Fact]
        public void the_ftp_site_holds_virtual_directories()
        {
            // getFtpSite() with no id and getFtpSite("1") are both expected to reach the site
            // named "1".
            FtpSite ftp = Server.getFtpSite();
            Assert.Equal("1", ftp.Name);
            ftp.createFTPVirtualDir("alice", "/srv/ftp/alice");
            FtpVirtualDir created;
            Assert.True(ftp.createFTPVirtualDir("bob", "/srv/ftp/bob", out created));
            Assert.Equal("/srv/ftp/bob", created.Path);

            Assert.Equal(new List<string> { "alice", "bob" }, Server.getFtpSite("1").getFTPVirtualDirNameList());
            FtpVirtualDir alice = Server.getFtpSite("1").getFTPVirtualDir("alice");
            Assert.Equal("/srv/ftp/alice", alice.Path);
            Assert.Equal(3, alice.AccessFlags);
            alice.AccessFlags = 1;
            Assert.Equal(1, Server.getFtpSite().getFTPVirtualDir("alice").AccessFlags);

            Server.getFtpSite().deleteFTPVirtualDir("alice");
            Assert.Equal(new List<string> { "bob" }, Server.getFtpSite().getFTPVirtualDirNameList());
        }

        /// <summary>
        /// A duplicate name throws from the plain overload but only returns false from the out
        /// overload, which leaves created null. The clash ignores case, since "ALICE" collides with
        /// "alice", and the first directory keeps its path.
        /// </summary>
        [Fact]
        public void a_virtual_directory_name_that_exists_or_is_missing_is_refused()
        {
            FtpSite ftp = Server.getFtpSite();
            ftp.createFTPVirtualDir("alice", "/srv/ftp/alice");
            Assert.ThrowsAny<Exception>(() => ftp.createFTPVirtualDir("alice", "/srv/ftp/other"));
            FtpVirtualDir created;
            Assert.False(ftp.createFTPVirtualDir("ALICE", "/srv/ftp/other", out created));
            Assert.Null(created);
            Assert.Equal("/srv/ftp/alice", ftp.getFTPVirtualDir("alice").Path);
            // Deleting a name that was never created throws instead of being ignored.
            Assert.ThrowsAny<Exception>(() => ftp.deleteFTPVirtualDir("nobody"));
        }

        /// <summary>
        /// ServerState is read straight from the metabase path MSFTPSVC/1, so the numbers are what
        /// each call wrote there: 4 after Stop, 6 after Pause and 2 after Start.
        /// </summary>
        [Fact]
        public void the_ftp_site_starts_stops_pauses_and_keeps_its_settings()
        {
            FtpSite ftp = Server.getFtpSite("1");
            Func<object> state = () => new DirectoryEntry("IIS://localhost/MSFTPSVC/1").Properties["ServerState"][0];
            ftp.Stop();
            Assert.Equal(4, state());
            ftp.Pause();
            Assert.Equal(6, state());
            ftp.Start();
            Assert.Equal(2, state());

            // Each setting is written through one FtpSite object and read through a new one, so it
            // must reach the stored state.
            ftp.AllowAnonymous = false;
            ftp.ConnectionTimeout = 60;
            ftp.LogFileDirectory = "/var/log/ftp";
            ftp.MaxConnections = 10;
            ftp.ServerComment = "hosting-ftp";
            FtpSite again = Server.getFtpSite();
            Assert.False(again.AllowAnonymous);
            Assert.Equal(60, again.ConnectionTimeout);
            Assert.Equal("/var/log/ftp", again.LogFileDirectory);
            Assert.Equal(10, again.MaxConnections);
            Assert.Equal("hosting-ftp", again.ServerComment);
        }

        [Fact]
        public void a_user_is_created_in_a_group_found_changed_and_deleted()
        {
            Assert.True(Server.createUserGroup("vhosts"));
            // The list must be exactly these three names in this order, so the new group comes
            // after Administrators and Users.
            Assert.Equal(new List<string> { "Administrators", "Users", "vhosts" }, Server.getUserGroupList());
            // StateDir is passed as the home folder because createANewUser needs the folder to
            // exist, as the next test shows.
            User created = Server.createANewUser("alice", "pass-1", "vhosts", "first customer", StateDir);
            Assert.Equal("alice", created.Name);

            User alice = Server.getUserByName("alice");
            Assert.Equal("first customer", alice.Description);
            Assert.Equal(StateDir, alice.HomeDirectory);
            string machine = "WinNT://" + Environment.MachineName;
            // Membership is checked through the WinNT provider, where the member is kept as the
            // user's full WinNT path.
            Assert.Equal(machine + "/alice", new DirectoryEntry(machine + "/vhosts").Properties["Members"][0]);
            // 66049 is compared as the raw UserFlags value the new account must carry.
            Assert.Equal(66049, new DirectoryEntry(machine + "/alice").Properties["UserFlags"][0]);

            // A User made from a bare name writes its changes through, so the next getUserByName
            // sees the new description and home folder.
            User byName = new User("alice");
            byName.Description = "changed";
            byName.HomeDirectory = "/srv/alice";
            byName.setPassword("pass-2");
            Assert.Equal("changed", Server.getUserByName("alice").Description);
            Assert.Equal("/srv/alice", Server.getUserByName("alice").HomeDirectory);
            Assert.Equal(new List<string> { "alice" }, Server.getUserList());

            // Deleting the same user twice must not throw; afterwards the lookup gives null and
            // the list is empty.
            Server.deleteUser("alice");
            Server.deleteUser("alice");
            Assert.Null(Server.getUserByName("alice"));
            Assert.Empty(Server.getUserList());
        }

        [Fact]
        public void a_user_whose_home_folder_is_missing_is_refused()
        {
            string missing = Path.Combine(StateDir, "missing");
            // The folder is never created, so creation fails with this exact message and leaves no
            // user behind.
            Exception e = Assert.Throws<Exception>(() => Server.createANewUser("bob", "pass", "Users", "", missing));
            Assert.Equal("Directory " + missing + " not exists", e.Message);
            Assert.Null(Server.getUserByName("bob"));
        }

        /// <summary>
        /// Quotas are read back through Server and directly through DiskQuotaControlClass on C:\.
        /// The threshold follows the quota: 120 gives 100 * 1024 * 1024 bytes and 60 gives 50 *
        /// 1024 * 1024, five sixths of the quota taken as MiB each time. The argument 3 compares
        /// the doubles to three decimal places.
        /// </summary>
        [Fact]
        public void a_disk_quota_is_allotted_read_set_reset_and_deleted()
        {
            Assert.True(Server.allotDiskQuota("C:\\", "alice", 120));
            QuotaInfo info = Server.getDiskQuotInfo("C:\\", "alice");
            Assert.Equal(120, info.TotalQuota);
            DiskQuotaControlClass control = new DiskQuotaControlClass();
            control.Initialize("C:\\", true);
            Assert.Equal(100 * 1024 * 1024, control.FindUser(control.TranslateLogonNameToSID("alice")).QuotaThreshold, 3);

            Assert.True(Server.setDiskQuota("C:\\", "alice", 240));
            Assert.Equal(240, Server.getDiskQuotInfo("C:\\", "alice").TotalQuota);
            DiskQuota.resetQuota("C:\\", "alice", 60, 0);
            Assert.Equal(60, Server.getDiskQuotInfo("C:\\", "alice").TotalQuota);
            Assert.Equal(50 * 1024 * 1024, control.FindUser(control.TranslateLogonNameToSID("alice")).QuotaThreshold, 3);

            // Deleting an entry that is already gone still returns true, and FindUser then gives
            // null.
            Assert.True(Server.deleteDiskQuota("C:\\", "alice"));
            Assert.True(Server.deleteDiskQuota("C:\\", "alice"));
            Assert.Null(control.FindUser(control.TranslateLogonNameToSID("alice")));
        }

        /// <summary>
        /// alice has a quota only on D:, so C: has no entry for her. setDiskQuota's message is
        /// resetQuota's with its own prefix in front, while the lookup for bob, who has no quota
        /// anywhere, is only checked by its opening text.
        /// </summary>
        [Fact]
        public void a_user_without_a_quota_entry_is_refused()
        {
            Server.allotDiskQuota("D:\\", "alice", 10);
            Exception set = Assert.Throws<Exception>(() => Server.setDiskQuota("C:\\", "alice", 10));
            Assert.Equal("set user quota error:no quota information of this user", set.Message);
            Exception reset = Assert.Throws<Exception>(() => DiskQuota.resetQuota("C:\\", "alice", 10, 0));
            Assert.Equal("no quota information of this user", reset.Message);
            Exception get = Assert.Throws<Exception>(() => Server.getDiskQuotInfo("C:\\", "bob"));
            Assert.StartsWith("get information of user's quota failed:", get.Message);
        }
    }
}
