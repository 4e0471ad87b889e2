/*
 * Tests the compression queue of ComprocessManager and the upgrade unpacking of ServerUpgrade,
 * which find WinRAR through its App Paths key in HKLM. The constructor builds a small site tree
 * that every test works on, and archive() packs it into archives/site.rar. The WinRAR program
 * shown above writes zip archives whatever their name, so the tests open them with ZipFile to sum
 * packed bytes or read raw entries. The last test deletes the App Paths key and rebuilds it in a
 * finally block, so later tests still find WinRAR.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using com.lanlato.VHost.VHostSocket.ServerManager;
using Microsoft.Win32;
using Xunit;

namespace VHostSystem.Tests
{
    /// <summary>The compression queue, backups, listings and upgrade packages, through WinRAR as the install step registers it.</summary>
    public class ArchiveTests : HostState
    {
        /// <summary>
        /// Its default value holds the WinRAR executable and its Path value the folder; the last
        /// test saves both before deleting the key.
        /// </summary>
        private const string AppPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WinRAR.exe";
        private readonly string m_site;
        private readonly string m_archives;

        public ArchiveTests()
        {
            m_site = Path.Combine(StateDir, "site");
            m_archives = Directory.CreateDirectory(Path.Combine(StateDir, "archives")).FullName;
            // The tree gives known totals: a.txt has 5 bytes, sub/b.txt 6 and sub/deep/c.bin 1000.
            // That makes 3 files and 1011 bytes in 2 folders, which the listing test checks.
            Directory.CreateDirectory(Path.Combine(m_site, "sub", "deep"));
            File.WriteAllText(Path.Combine(m_site, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(m_site, "sub", "b.txt"), "world!");
            File.WriteAllBytes(Path.Combine(m_site, "sub", "deep", "c.bin"), new byte[1000]);
        }

        /// <summary>
        /// Resets the queue with limits of 1 and 1, then compresses the site as user "maker"; the
        /// archive takes the folder's name, site.rar.
        /// </summary>
        private string archive()
        {
            ComprocessManager.InitComprocessManager("", 1, 1);
            Assert.True(ComprocessManager.Comprocess("maker", m_site, m_archives));
            return Path.Combine(m_archives, "site.rar");
        }

        [Fact]
        public void the_queue_compresses_and_extracts_one_job_per_user()
        {
            // With limits of 2, alice's job succeeds and the archive exists on return. Her task
            // stays held, so a second job for her returns false instead of throwing.
            ComprocessManager.InitComprocessManager("", 2, 2);
            Assert.True(ComprocessManager.Comprocess("alice", m_site, m_archives));
            Assert.True(File.Exists(Path.Combine(m_archives, "site.rar")));
            Assert.True(ComprocessManager.HasCompressTask("alice"));
            Assert.False(ComprocessManager.Comprocess("alice", m_site, m_archives));
            // GetProcessState gives 1 for the finished job once and then drops it, so the second
            // call throws.
            Assert.Equal(1, ComprocessManager.GetProcessState("alice"));
            Exception gone = Assert.Throws<Exception>(() => ComprocessManager.GetProcessState("alice"));
            Assert.Equal("no find the compress!", gone.Message);

            string extracted = Path.Combine(StateDir, "extracted");
            // Extraction keeps the folder the archive was made from, so files land under
            // extracted/site. Afterwards no extract job is active and bob holds no task.
            Assert.True(ComprocessManager.UnComprocess("bob", Path.Combine(m_archives, "site.rar"), extracted));
            Assert.Equal("world!", File.ReadAllText(Path.Combine(extracted, "site", "sub", "b.txt")));
            Assert.Equal(1000, new FileInfo(Path.Combine(extracted, "site", "sub", "deep", "c.bin")).Length);
            Assert.Equal(0, ComprocessManager.GetActiveComperssCount(ComproessType.UnComproess));
            Assert.False(ComprocessManager.HasCompressTask("bob"));
        }

        [Fact]
        public void the_queue_refuses_jobs_past_its_limits()
        {
            // A job whose source is missing, or whose target lies under a file, throws and leaves
            // no task. With the first limit at 1, bob's compress job is refused while alice's is
            // held, yet his extract job is taken. With both limits at 0, even an extract job is
            // refused, with a different message.
            ComprocessManager.InitComprocessManager("", 1, 5);
            Assert.ThrowsAny<Exception>(() => ComprocessManager.Comprocess("carol", Path.Combine(StateDir, "none"), m_archives));
            Assert.ThrowsAny<Exception>(() => ComprocessManager.UnComprocess("dave", "any.rar", Path.Combine(m_site, "a.txt", "out")));
            Assert.False(ComprocessManager.HasCompressTask("carol") || ComprocessManager.HasCompressTask("dave"));
            Assert.True(ComprocessManager.Comprocess("alice", m_site, m_archives));
            Exception compress = Assert.Throws<Exception>(() => ComprocessManager.Comprocess("bob", m_site, m_archives));
            Assert.Equal("System Compress queue is full!", compress.Message);
            Assert.True(ComprocessManager.UnComprocess("bob", Path.Combine(m_archives, "site.rar"), Path.Combine(StateDir, "out")));

            ComprocessManager.InitComprocessManager("", 0, 0);
            Exception queue = Assert.Throws<Exception>(() => ComprocessManager.UnComprocess("bob", "any.rar", m_site));
            Assert.Equal("System queue is full!", queue.Message);
        }

        [Fact]
        public void a_backup_is_protected_by_its_password()
        {
            string backups = Directory.CreateDirectory(Path.Combine(StateDir, "backups")).FullName;
            // The raw bytes of site/a.txt must not be the plain "hello". A password archive from
            // WinRAR gives exactly that, since it stores each file AES-encrypted with its IV in
            // front.
            Assert.True(ComprocessManager.BackupFile("s3cret", m_site, backups));
            string backup = Path.Combine(backups, "site.rar");
            using (ZipArchive zip = ZipFile.OpenRead(backup))
            using (StreamReader text = new StreamReader(zip.GetEntry("site/a.txt").Open()))
                Assert.NotEqual("hello", text.ReadToEnd());
        }

        [Fact]
        public void sizes_and_listings_of_archives_and_folders()
        {
            string rar = archive();
            // These two files test the listing's filter: the extension matches regardless of case,
            // and a file that is not an archive is left out.
            File.WriteAllText(Path.Combine(m_archives, "notes.txt"), "not an archive");
            File.WriteAllText(Path.Combine(m_archives, "old.ZIP"), "zip");
            long packed;
            using (ZipArchive zip = ZipFile.OpenRead(rar))
                packed = zip.Entries.Sum(e => e.CompressedLength);

            // BudgetSize of an archive is the sum of its entries' packed sizes. GetDirectoryInfo
            // gives folders; files; bytes. For the archive that is 3 folders (site, site/sub and
            // site/sub/deep, each kept as its own entry), 3 files and the packed total. For the
            // site folder it is 2, 3 and 1011, with or without a trailing separator.
            Assert.Equal(packed, ComprocessManager.BudgetSize(rar, ComproessType.Comproess));
            Assert.Equal("3; 3; " + packed, ComprocessManager.GetDirectoryInfo(rar));
            Assert.Equal("2; 3; 1011", ComprocessManager.GetDirectoryInfo(m_site + Path.DirectorySeparatorChar));
            Assert.Equal("2; 3; 1011", ComprocessManager.GetDirectoryInfo(m_site));
            // Only the first level is listed: sub, but not sub/deep.
            Assert.Equal("sub;", ComprocessManager.getAllDerectories(m_site));
            string list = ComprocessManager.getCompressFileList(m_archives);
            // Each archive is listed as name,length,last write time followed by a semicolon.
            Assert.Contains("site.rar," + new FileInfo(rar).Length + "," + new FileInfo(rar).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + ";", list);
            Assert.Contains("old.ZIP,3,", list);
            Assert.DoesNotContain("notes.txt", list);
            // For a folder the size is the sum of all its files' bytes; for a file it is that
            // file's own length.
            Assert.Equal(1011, ComprocessManager.GetDerectorieFileSize(m_site));
            Assert.Equal(5, ComprocessManager.GetDerectorieFileSize(Path.Combine(m_site, "a.txt")));

            string missing = Path.Combine(StateDir, "missing.rar");
            Assert.Equal("the Path no find !", Assert.Throws<Exception>(() => ComprocessManager.BudgetSize(missing, ComproessType.Comproess)).Message);
            Assert.Equal("the Path no find !", Assert.Throws<Exception>(() => ComprocessManager.GetDirectoryInfo(missing)).Message);
        }

        [Fact]
        public void an_upgrade_package_is_extracted_by_winrar()
        {
            // unCompressRAR keeps the site folder under the target. For a missing archive it
            // returns false rather than throwing; only a missing WinRAR makes it throw, as the
            // next test shows.
            string rar = archive();
            string upgrade = Path.Combine(StateDir, "upgrade");
            Assert.True(ServerUpgrade.unCompressRAR(rar, upgrade));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(upgrade, "site", "a.txt")));
            Assert.False(ServerUpgrade.unCompressRAR(Path.Combine(StateDir, "missing.rar"), upgrade));
        }

        [Fact]
        public void without_winrar_nothing_is_compressed_or_extracted()
        {
            // A Comprocess built on a registry path with nothing registered throws at once.
            Exception key = Assert.Throws<Exception>(() => new Comprocess(@"SOFTWARE\NoSuchArchiver", ComproessType.Comproess));
            Assert.StartsWith("don't create CompressProcess !", key.Message);

            // Both values are saved first because the key is deleted to make WinRAR unfindable and
            // must be rebuilt in the finally block, whatever the asserts do.
            RegistryKey registered = Registry.LocalMachine.OpenSubKey(AppPath);
            string exe = (string)registered.GetValue(""), folder = (string)registered.GetValue("Path");
            registered.Close();
            Registry.LocalMachine.DeleteSubKeyTree(AppPath);
            try
            {
                // Here unCompressRAR throws, unlike the false it returns for a missing archive
                // while WinRAR is registered.
                Exception upgrade = Assert.Throws<Exception>(() => ServerUpgrade.unCompressRAR(Path.Combine(StateDir, "any.rar"), StateDir));
                Assert.Contains("Can not find WinRAR.exe in this system!", upgrade.Message);
            }
            finally
            {
                RegistryKey restored = Registry.LocalMachine.CreateSubKey(AppPath);
                restored.SetValue("", exe);
                restored.SetValue("Path", folder);
                restored.Close();
            }
        }
    }
}
