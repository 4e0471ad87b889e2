/*
 * Keeps two caches, both filled once by the static constructor from aspnet_regiis.exe output: a
 * map from IIS site ID to ASP.NET version, and a list of installed versions. The setup and clear
 * calls run aspnet_regiis with -s or -k against W3SVC/{id}/ROOT and then update the map. The cache
 * therefore stays in step only with changes made through this class. Each tool run is synchronous
 * and waits for the process to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class AspNetManager
    {
        /// <summary>
        /// Site ID to version text, for example "158239" to "2.0.50727". It is shared by all
        /// callers of the class.
        /// </summary>
        static Dictionary<string, string> m_AspnetVersions = null;
        /// <summary>
        /// Installed versions, sorted so that index 0 holds the greatest by string comparison.
        /// LastVersion reads that slot.
        /// </summary>
        static List<string> m_versions = null;

        /// <summary>
        /// Runs once, before the class is first used. If either tool run throws, the type
        /// initializer fails and every later use of the class throws too.
        /// </summary>
        static AspNetManager()
        {
            InitializeNetVersionAndWebSite();
            InitializeNetVersionList();
        }

        //---------------------------------------------------
        // find all web site's aspnet and version is
        public static void ClearAspNetVersion(string WebSiteID)
        {
            // Only sites already in the cache are cleared. The cached version picks which
            // framework folder's aspnet_regiis runs -k on the site root, and then the entry is
            // dropped.
            if (m_AspnetVersions.ContainsKey(WebSiteID))
            {
                string filename = string.Format(@"C:\Windows\Microsoft.NET\Framework\v{0}\aspnet_regiis.exe", m_AspnetVersions[WebSiteID]);
                string param = string.Format("-k W3SVC/{0}/ROOT", WebSiteID);

                QueryCommand(filename, param);

                m_AspnetVersions.Remove(WebSiteID);
            } 
        }

        public static string FindWebSiteVersion(string WebSiteID)
        {
            if (m_AspnetVersions.ContainsKey(WebSiteID))
            {
                return m_AspnetVersions[WebSiteID];
            }

            // An unknown site gives an empty string, not null.
            return string.Empty;
        }

		public static Dictionary<string, string> GetWebSiteAspNetList()
		{
			// Returns the cache itself, not a copy, so any change a caller makes alters what
			// FindWebSiteVersion reports.
			return m_AspnetVersions;
		}

        //---------------------------------------------------
        // set webpage's aspnet version 
        protected static void SetAspNetVersion(string WebSiteID, string Version)
        {
            if (!IsSafeArgument(WebSiteID) || !IsSafeArgument(Version))
                return;

            string filename = string.Format(@"C:\Windows\Microsoft.NET\Framework\v{0}\aspnet_regiis.exe", Version);
            // -s registers this version's script maps at the site root and below.
            string param = string.Format("-s W3SVC/{0}/ROOT", WebSiteID);

            QueryCommand(filename, param);
        }

        //---------------------------------------------------
        // find all web and dot net version
        static int InitializeNetVersionAndWebSite()
        {
            string line = "";

            m_AspnetVersions = new Dictionary<string, string>();

            string filename = @"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe";
            string param = "-lk";

            Process p = new Process();

            p.StartInfo = new ProcessStartInfo(filename, param);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;

            p.Start();

            using (System.IO.StreamReader sr = p.StandardOutput)
            {
                // Reading stops at the end of the output or at the first blank line, whichever
                // comes first.
                while (!string.IsNullOrEmpty(line = sr.ReadLine()))
                {
                    // format:[SCRIPT_MAP_2.0]	W3SVC/158239/ROOT/	.asp
                    string[] d = line.Split('/');

                    // Keeps only lines with exactly three '/', where d[1] is the site ID. The last
                    // segment has its tabs removed and is cut before its last '.', so
                    // "\t2.0.50727.0" becomes "2.0.50727". A segment with no '.' makes Substring
                    // throw, and a repeated site ID makes Add throw.
                    if (d.Length == 4)
                    {
                        string str = d[d.Length - 1].Replace("\t", "");

                        str = str.Substring(0, str.LastIndexOf('.'));

                        m_AspnetVersions.Add(d[1], str);
                    }
                }
            }

            // Output is read to the end before WaitForExit, so the child process cannot block on a
            // full output pipe while this thread waits.
            p.WaitForExit();
            p.Close();

            return m_AspnetVersions.Count;
        }

        public static void SetupAspNetVersion(string WebSiteID, string version)
        {
            // A rejected ID or version returns early, with no tool run and no change to the cache.
            if (!IsSafeArgument(WebSiteID) || !IsSafeArgument(version))
                return;

            SetAspNetVersion(WebSiteID, version);

            if (m_AspnetVersions.ContainsKey(WebSiteID))
            {
                m_AspnetVersions[WebSiteID] = version;
            }
            else
            {
                m_AspnetVersions.Add(WebSiteID, version);
            }
        }

        //---------------------------------------------------
        // find all aspnet version list
        static int InitializeNetVersionList()
        {
            m_versions = new List<string>();
            string line = "";
            string filename = @"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe";
            string param = "-lv";

            Process p = new Process();

            p.StartInfo = new ProcessStartInfo(filename, param);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;

            p.Start();

            using (System.IO.StreamReader sr = p.StandardOutput)
            {
                while (!string.IsNullOrEmpty(line = sr.ReadLine()))
                {
                    // format:1.1.4322	[Windows, WindowsX64]
                    string[] d = line.Split('\t');

                    // Takes the text before the first tab and drops its last dotted part, so
                    // "1.1.4322" gives "1.1".
                    m_versions.Add(d[0].Substring(0, d[0].LastIndexOf('.')));
                }
                sr.Close();
            }

            p.WaitForExit();
            p.Close();

            // Bubble sort into descending order using string.Compare, so "4.0" comes before "2.0".
            // The comparison is by character, not by number, so "10.0" sorts after "4.0".
            if (m_versions.Count > 1)
            {
                for (int i = m_versions.Count - 1; i > 0; i--)
                {
                    for (int j = 0; j < i; j++)
                    {
                        if (string.Compare(m_versions[j + 1], m_versions[j]) > 0)
                        {
                            string k = m_versions[j];
                            m_versions[j] = m_versions[j + 1];
                            m_versions[j + 1] = k;
                        }
                    }
                }
            }

            return m_versions.Count;
        }

        private static void QueryCommand(string name, string args)
        {
            Process p = new Process();

            p.StartInfo = new ProcessStartInfo(name, args);
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            p.Start();

            // Waits for exit but reads neither the exit code nor the output, so callers get no
            // result from the run.
            p.WaitForExit();
            p.Close();
        }

        /// <summary>
        /// Allows only letters, digits, '.', '_' and '-', and rejects null or empty input. For
        /// example, "2.0.50727" passes and "1 -u" fails on the space.
        /// </summary>
        private static bool IsSafeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '-')
                    return false;
            }

            return true;
        }

        public static List<string> VersionLists
        {
            // Returns the live list, not a copy.
            get { return m_versions; }
        }

        public static string LastVersion
        {
            get
            {
                // The greatest version after the sort. Throws ArgumentOutOfRangeException if no
                // version was parsed.
                return m_versions[0];
            }
        }
    }
}
