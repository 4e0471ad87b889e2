/*
 * Administers a Windows host through static calls: local users and groups through the WinNT
 * directory provider, IIS web sites, FTP sites and application pools through the IIS metabase
 * provider, and IP addresses, disk quotas, ping and external programs. Quota calls and most IP
 * calls forward to DiskQuota and IPManager and rethrow any failure as a plain Exception whose
 * message carries a short prefix. Each directory operation opens its own root DirectoryEntry and
 * then creates, finds or lists children; site creation commits the site before adding its Root
 * virtual directory beneath it. Results return as User, WebSite, AppPool or FtpSite objects built
 * around the entries found, or as text when programs or ping are run. The only shared state is
 * NetConnectionID, which is pushed into IPManager whenever it is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Globalization;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public static class Server
    {

        /// <summary>
        /// 添加IP,只能系统管理员才能使用该函数
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="SubnetMask"></param>
        public static void addIP(String IP, String SubnetMask)
        {
            // Any failure from IPManager is rethrown as a plain Exception, so callers lose the
            // original exception type and see only "add IP <IP> error: " followed by the inner
            // message.
            try
            {
                IPManager.addIP(IP, SubnetMask);
            }
            catch (Exception e)
            {
                throw new Exception("add IP " + IP + " error: " + e.Message);
            }
        }

        /// <summary>
        ///  为指定用户分配磁盘配额
        /// </summary>
        /// <param name="Disk"></param>
        /// <param name="UserName"></param>
        /// <param name="Quota"></param>
        /// <returns></returns>
        public static bool allotDiskQuota(string Disk, string UserName, int Quota)
        {
            // Returns true or throws; false is never returned, so callers must catch to detect a
            // failed allocation.
            try
            {
                DiskQuota.allotNewDiskQuota(Disk, UserName, Quota);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("allot Quota error:" + e.Message);
            }
        }

        /// <summary>
        /// Runs the given program with a 300-second limit and returns its standard output, or an
        /// exception message if it cannot be started or read; listIISLog and listLastFiveMinuteLog
        /// do the same.
        /// </summary>
        public static string analyzeIISLog(string exePath, string Arguments)
        {
            return execute(exePath, Arguments, 300);
        }

        /// <summary>
        /// 创建一个新用户(新增用户）
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="group">用户组</param>
        /// <returns></returns>
        public static User createANewUser(string username, string password, string group, string describe, string path)
        {
            // Checked before anything is created, so a missing home directory leaves the account
            // store untouched.
            if (!System.IO.Directory.Exists(path))
                throw new Exception("Directory " + path + " not exists");
            DirectoryEntry deUser = null;
            using (DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName))
            {
                // Properties are set on the new entry and written by CommitChanges below; the
                // numeric UserFlags value is stored as given.
                deUser = localMachine.Children.Add(username, "User");
                deUser.Invoke("Put", new object[] { "FullName", username });
                deUser.Invoke("SetPassword", new object[] { password });
                deUser.Invoke("Put", new object[] { "Description", describe });
                deUser.Invoke("Put", new object[] { "UserFlags", 66049 });
                deUser.Invoke("Put", new object[] { "HomeDirectory", path });
                // Committing here creates the account, so that the group Add below refers to an
                // existing user by its ADsPath.
                deUser.CommitChanges();

                // Any exception from here on propagates after the account was already committed,
                // so the user stays created even when the group step fails.
                DirectoryEntry dGroup = localMachine.Children.Find(group, "Group");
                dGroup.Invoke("Add", new object[] { deUser.Path.ToString() });
                dGroup.CommitChanges();
                dGroup.Close();
                localMachine.Close();
            }
            if (deUser != null)
            {
                return new User(deUser);
            }
            else
                return null;
        }


        /// <summary>
        /// 新建一个用户组
        /// </summary>
        /// <param name="groupname"></param>
        /// <returns></returns>
        public static bool createUserGroup(string groupname)
        {
            // Creates the group under the local machine; errors propagate, so the true result only
            // signals that no exception occurred.
            using (DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName))
            {
                DirectoryEntry deGroup = localMachine.Children.Add(groupname, "Group");
                deGroup.CommitChanges();
                deGroup.Close();
                localMachine.Close();
            }
            return true;
        }

        /// <summary>
        /// Creates the site under metabase key siteID with one binding whose IP part is empty;
        /// unlike tryCreateWebSite, any failure propagates to the caller.
        /// </summary>
        public static WebSite createWebSite(string siteID, string siteName, string sitePort, string RootPath, string Domain, Boolean AccessScript)
        {
            using (DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                // 创建新站点
                DirectoryEntry siteEntry;
                siteEntry = w3svc.Children.Add(siteID, "IIsWebServer");
                siteEntry.Properties["ServerComment"][0] = siteName;
                siteEntry.Properties["ServerBindings"].Add(":" + sitePort + ":" + Domain);
                siteEntry.Properties["ServerAutoStart"][0] = true;
                // The site is committed first so that the Root virtual directory can be created
                // beneath it.
                siteEntry.CommitChanges();

                // 创建 root 虚拟目录
                DirectoryEntry vDirEntry;
                vDirEntry = siteEntry.Children.Add("Root", "IIsWebVirtualDir");
                vDirEntry.Properties["Path"][0] = RootPath;
                // AccessFlags and AppIsolated are written as fixed numbers; AppRoot is set to this
                // directory's own metabase path, e.g. siteID "7" gives "/LM/W3SVC/7/Root".
                vDirEntry.Properties["AccessFlags"][0] = 513;
                vDirEntry.Properties["AppRoot"][0] = "/LM/W3SVC/" + siteID + "/Root";
                vDirEntry.Properties["AppFriendlyName"][0] = siteName;
                vDirEntry.Properties["EnableDefaultDoc"][0] = true;
                vDirEntry.Properties["AccessScript"][0] = AccessScript;
                vDirEntry.Properties["AppIsolated"][0] = 2;
                vDirEntry.CommitChanges();

                // Only w3svc is disposed by the using block; siteEntry and vDirEntry stay open
                // inside the returned WebSite.
                return new WebSite(siteEntry, vDirEntry);
            }
        }




        /// <summary>
        /// 创建一个新站点
        /// </summary>
        /// <param name="siteName"></param>
        /// <param name="sitePort"></param>
        /// <param name="RootPath"></param>
        /// <param name="Domain"></param>

        public static WebSite createWebSite(string siteID, string siteName, string sitePort, string RootPath, string Domain, List<string> IPAddressList, Boolean AccessScript)
        {
            using (DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                // 创建新站点
                DirectoryEntry siteEntry;
                siteEntry = w3svc.Children.Add(siteID, "IIsWebServer");
                // On IIS 7 or later a punycode host containing "xn--" is converted to its Unicode
                // form before binding; on IIS 6 the name is bound as given. HostIISversion reads a
                // file version on every access.
                if (HostIISversion == IISVersion.IIS7 && Domain.Contains("xn--"))
                {
                    Domain = new IdnMapping().GetUnicode(Domain);
                }
                siteEntry.Properties["ServerComment"][0] = siteName;
                for (int i = 0; i < IPAddressList.Count; i++)
                {
                    siteEntry.Properties["ServerBindings"].Add(IPAddressList[i] + ":" + sitePort + ":" + Domain);
                }

                siteEntry.Properties["ServerAutoStart"][0] = true;
                siteEntry.CommitChanges();

                // 创建 root 虚拟目录
                DirectoryEntry vDirEntry;
                vDirEntry = siteEntry.Children.Add("Root", "IIsWebVirtualDir");
                vDirEntry.Properties["Path"][0] = RootPath;
                vDirEntry.Properties["AccessFlags"][0] = 513;
                vDirEntry.Properties["AppRoot"][0] = "/LM/W3SVC/" + siteID + "/Root";
                vDirEntry.Properties["AppFriendlyName"][0] = siteName;
                vDirEntry.Properties["EnableDefaultDoc"][0] = true;
                vDirEntry.Properties["AccessScript"][0] = AccessScript;
                vDirEntry.Properties["AppIsolated"][0] = 2;
                vDirEntry.CommitChanges();

                return new WebSite(siteEntry, vDirEntry);
            }
        }

        /// <summary>
        /// unallot the user's diskQuota
        /// </summary>
        /// <param name="Disk"></param>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public static bool deleteDiskQuota(string Disk, string UserName)
        {
            // Returns true or rethrows; the wrapper replaces the original exception with a plain
            // one carrying only its message.
            try
            {
                DiskQuota.deleteQuota(Disk, UserName);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("delete disk quota error:" + e.Message);
            }
        }


        public static void deleteUser(string UserName)
        {
            using (DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName))
            {
                DirectoryEntry user = null;
                // Any exception from the lookup is treated as a missing user, so deleting an
                // account that does not exist does nothing and reports nothing.
                try
                {
                    user = localMachine.Children.Find(UserName, "User");
                }
                catch { user = null; }
                if (user != null)
                {
                    localMachine.Children.Remove(user);
                }
                localMachine.Close();
            }
        }

        /// <summary>
        /// 删除一个站点
        /// </summary>
        /// <param name="websiteid"></param>
        public static bool deleteWebSite(string websiteid)
        {

            // getWebSiteByID wraps the path without checking that it exists, so deletion rests on
            // Stop(): only when it returns true is the site removed; otherwise false is returned
            // and nothing is deleted.
            WebSite ws = getWebSiteByID(websiteid);

            if (ws != null && ws.Stop())
            {
                using (DirectoryEntry de = new DirectoryEntry("IIS://localhost/W3SVC/" + websiteid))
                {
                    // DeleteTree removes the site key together with its Root directory and any
                    // other children.
                    de.DeleteTree();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the program and returns immediately, without waiting for it or capturing its
        /// output; a failed start propagates to the caller.
        /// </summary>
        public static void execute(string ExeFilePath, string Arguments)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = ExeFilePath;
            psi.Arguments = Arguments;
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo = psi;
            p.Start();
        }

        /// <summary>
        /// Runs a program and returns its captured standard output; any exception, including a
        /// failed start, is returned as the exception message instead of thrown, so callers cannot
        /// tell error text from program output.
        /// </summary>
        public static string execute(string ExeFilePath, string Arguments, int WaitSeconds)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                // Redirecting standard output requires UseShellExecute to be false.
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.FileName = ExeFilePath;
                psi.Arguments = Arguments;
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo = psi;
                p.Start();
                string strOutput;
                // A process still running after WaitSeconds is killed, which ends its output.
                System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
                // Reading started before the wait, so a child that fills the output pipe is not
                // left blocked with no reader; WaitSeconds 300 gives a 300000 ms wait.
                if (!p.WaitForExit(WaitSeconds * 1000))
                    p.Kill();
                // Result blocks until the reader reaches end of stream, which happens once the
                // process has exited or been killed.
                strOutput = output.Result;
                p.Close();
                return strOutput;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// 得到所有站点的站点名称和站点ID的集合
        /// </summary>
        /// <returns>key: 站点名称  value:站点ID</returns>
        public static Dictionary<string, string> getAllWebSiteNameAndId()
        {
            Dictionary<string, string> items = new Dictionary<string, string>();

            using (DirectoryEntry iis = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                try
                {
                    foreach (DirectoryEntry de in iis.Children)
                    {
                        // Keys are site descriptions (ServerComment) and values are metabase IDs;
                        // when two sites share a description only the first enumerated is kept,
                        // e.g. sites 1 and 3 both named "Default" yield {"Default": "1"}.
                        if (de.SchemaClassName == "IIsWebServer" && !items.ContainsKey(de.Properties["ServerComment"][0].ToString()))
                        {
                            items.Add(de.Properties["ServerComment"][0].ToString(), de.Name.ToString());
                        }
                    }

                }
                catch (Exception except)
                {
                    // Any failure stops the scan and is written to the console, and the entries
                    // gathered so far are still returned.
                    Console.WriteLine(except.Message.ToString());
                }

                iis.Close();
            }
            return items;
        }

        public static int GetAppNumber(string poolName)
        {

            int Number = 0;
            using (DirectoryEntry iis = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + poolName))
            {
                // The pool's metabase entry is asked for its application list through
                // EnumAppsInPool, and the count is that array's length.
                Object[] os = iis.Invoke("EnumAppsInPool", null) as System.Object[];
                Number = os.Length;
                iis.Close();
            }
            return Number;
        }



        /// <summary>
        /// 得到指定的应用池对象
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static AppPool getAppPool(string Name)
        {
            DirectoryEntry child = null;
            using (DirectoryEntry objApp = new DirectoryEntry("IIS://localhost/W3SVC/AppPools"))
            {
                // Any lookup exception is taken to mean no such pool, so the method returns null
                // rather than throwing.
                try { child = objApp.Children.Find(Name, "IIsApplicationPool"); }
                catch { child = null; }
                objApp.Close();
            }

            if (child == null)
                return null;
            else
                return new AppPool(child);

        }

        /// <summary>
        /// 得到可用的应用池列表
        /// </summary>
        /// <returns>应用池列表对象</returns>
        public static List<AppPool> getAppPoolList()
        {
            List<AppPool> Pools = new List<AppPool>();
            using (DirectoryEntry objApp = new DirectoryEntry("IIS://localhost/W3SVC/AppPools"))
            {
                foreach (DirectoryEntry child in objApp.Children)
                {
                    // Only children of the application pool class are kept; other metabase
                    // children under AppPools are skipped.
                    if (child.SchemaClassName == "IIsApplicationPool")
                    {
                        Pools.Add(new AppPool(child));
                    }
                }
                objApp.Close();
            }

            return Pools;
        }

        /// <summary>
        /// 得到可用的应用池名称列表
        /// </summary>
        /// <returns>应用池名称列表</returns>
        public static List<string> getAppPoolNameList()
        {
            List<string> Pools = new List<string>();
            using (DirectoryEntry objApp = new DirectoryEntry("IIS://localhost/W3SVC/AppPools"))
            {
                foreach (DirectoryEntry child in objApp.Children)
                {
                    if (child.SchemaClassName == "IIsApplicationPool")
                    {
                        Pools.Add(child.Name);

                    }
                }
                objApp.Close();
            }

            return Pools;
        }

        /// <summary>
        /// get information of user's quota
        /// </summary>
        /// <param name="Disk"></param>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public static QuotaInfo getDiskQuotInfo(string Disk, string UserName)
        {
            try
            {
                // Failures are rethrown as a plain Exception with a prefixed message, as in the
                // other quota wrappers.
                return DiskQuota.getQuotaInfo(Disk, UserName);
            }
            catch (Exception e)
            {
                throw new Exception("get information of user's quota failed:" + e.Message);
            }
        }

        /// <summary>
        /// 获得FTP站点的对象
        /// </summary>
        /// <returns></returns>
        public static FtpSite getFtpSite()
        {
            DirectoryEntry de = null;
            using (DirectoryEntry iis = new DirectoryEntry("IIS://localhost/MSFTPSVC"))
            {
                // Only the first FTP server entry in enumeration order is used; null is returned
                // when the service has none.
                foreach (DirectoryEntry child in iis.Children)
                {
                    if (child.SchemaClassName == "IIsFtpServer")
                    {
                        de = child;
                        break;
                    }
                }
                iis.Close();
            }
            if (de != null)
                return new FtpSite(de);
            else
                return null;
        }
        public static FtpSite getFtpSite(string FtpSiteId)
        {
            // Wraps the metabase path without checking that the ID exists.
            return new FtpSite(new DirectoryEntry("IIS://localhost/MSFTPSVC/" + FtpSiteId));
        }

        /// <summary>
        /// 获得主机上所有可用的IP地址列表
        /// </summary>
        /// <returns>IP地址列表</returns>
        public static List<string> getIPAddressList()
        {

            try
            {
                return IPManager.getIPAddressList();
            }
            catch (Exception e)
            {
                throw new Exception("get IP Address list error:" + e.Message);
            }
        }

        /// <summary>
        ///  获取最小池
        /// </summary>
        /// <returns>poolname</returns>
        public static string getMinLenghtPool()
        {
            Dictionary<string, int> pool = new Dictionary<string, int>();

            // Each pool's size comes from a separate GetAppNumber call, so the metabase is queried
            // once per pool.
            foreach (string poolName in getAppPoolNameList())
            {
                pool.Add(poolName, GetAppNumber(poolName));
            }

            //排序中使用的局部变量定义
            int[] myTempObj = new int[pool.Count];

            //使用循环读取各应用池的应用数
            int index = 0;

            foreach (int it in pool.Values)
            {
                myTempObj[index] = it;
                index++;
            }


            //冒泡排序算法
            int temp = 0;

            // Exchange sort into ascending order so that element 0 holds the smallest application
            // count; pool names are not reordered with it.
            for (int i = 0; i < myTempObj.Length - 1; i++)
            {

                for (int j = i + 1; j < myTempObj.Length; j++)
                {
                    if (myTempObj[j] < myTempObj[i])
                    {
                        temp = myTempObj[i];
                        myTempObj[i] = myTempObj[j];
                        myTempObj[j] = temp;
                    }
                }
            }//end for i

            // Smallest count, or 0 when there are no pools; the search then returns the first pool
            // in the dictionary's enumeration with that count. Pools A=3, B=1, C=1 sort to
            // [1,1,3], result 1, so B or C comes back by enumeration order; no pools gives "".
            int result = myTempObj.Length > 0 ? myTempObj[0] : 0;
            foreach (string key in pool.Keys)
            {
                if (pool[key] == result)
                    return key;

            }

            return "";
        }



        static List<string> GetNetIPList(string Cardconfig, out string card)
        {
            List<string> list = new List<string>();
            card = string.Empty;

            if (String.IsNullOrEmpty(Cardconfig) || !Cardconfig.Contains(":") || !Cardconfig.Contains(";"))
            {
                return list;
            }

            card = Cardconfig.Split(':')[0];

            string Strs = Cardconfig.Split(':')[1];

            if (String.IsNullOrEmpty(Strs) || !Strs.Contains(";"))
            {
                return list;
            }

            string[] str = Strs.Split(';');

            // A trailing ';' adds an empty entry, which IPMatch never matches.
            foreach (string s in str)
            {
                list.Add(s);
            }

            return list;
        }



        /// <summary>
        /// 从配置中得到可用IP列表
        /// <param name="IP">改IP</param>
        /// </summary>
        public static string GetNicCardID(string IP, string _NicConfig)
        {

            // Resolves which network card an IP belongs to from a configuration of card entries
            // separated by '|', each parsed by GetNetIPList.
            string cardID = "";

            if (_NicConfig.Length > 0 && _NicConfig.Contains("|"))
            {
                foreach (string cardConfig in _NicConfig.Split('|'))
                {
                    List<string> list = new List<string>();
                    list = GetNetIPList(cardConfig, out cardID);

                    foreach (string ip in list)
                    {
                        if (IPMatch(IP, ip))
                        {
                            return cardID;
                        }
                    }

                }
                // With no match, the result is the card name left by the last entry parsed, which
                // is "" when that entry lacked ':' or ';', as with a trailing '|'.
                return cardID;
            }
            else
            {

                // A single entry is not compared with IP at all: its card name, the text before
                // the first ':', is returned, and an entry without ':' throws.
                if (String.IsNullOrEmpty(_NicConfig) || !_NicConfig.Contains(":"))
                {
                    throw new Exception("Failure to Ethernet Card !");

                }

                return _NicConfig.Split(':')[0];
            }
        }

        /// <summary>
        /// 得到用户名为UserName的用户对象
        /// </summary>
        /// <param name="UserName"></param>
        /// <returns></returns>
        public static User getUserByName(string UserName)
        {
            DirectoryEntry de = null;
            try
            {
                using (DirectoryEntry dirEntry = new DirectoryEntry("WinNT://" + System.Environment.MachineName))
                {
                    // Any exception from the lookup gives a null result instead of propagating.
                    de = dirEntry.Children.Find(UserName, "User");
                }

            }
            catch
            {
                de = null;
            }
            if (de == null) return null;
            else
                return new User(de);
        }


        /// <summary>
        /// 得到所有用户组的名称列表
        /// </summary>
        /// <returns></returns>
        public static List<string> getUserGroupList()
        {
            List<string> list = new List<string>();
            using (DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName))
            {
                foreach (DirectoryEntry de in localMachine.Children)
                {
                    // Users and groups share the machine container, so children are filtered by
                    // schema class; getUserList does the same for "User".
                    if (de.SchemaClassName == "Group")
                    {
                        list.Add(de.Name);
                    }
                }
                localMachine.Close();
            }

            return list;
        }

        /// <summary>
        /// 得到所有用户的用户名称列表
        /// </summary>
        /// <returns></returns>
        public static List<string> getUserList()
        {
            List<string> list = new List<string>();
            using (DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName))
            {
                foreach (DirectoryEntry de in localMachine.Children)
                {
                    if (de.SchemaClassName == "User")
                    {
                        list.Add(de.Name);
                    }
                }
                localMachine.Close();
            }

            return list;
        }




        public static WebSite getWebSiteByDomain(string domain)
        {
            DirectoryEntry child = null;
            using (DirectoryEntry webServer = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                foreach (DirectoryEntry de in webServer.Children)
                {
                    if (de.SchemaClassName == "IIsWebServer")
                    {
                        int bindingCount = de.Properties["ServerBindings"].Count;
                        for (int i = 0; i < bindingCount; ++i)
                        {
                            string serverBinding = de.Properties["ServerBindings"][i].ToString();
                            string serverDomain = serverBinding.Substring(serverBinding.LastIndexOf(":") + 1).Trim();
                            if (domain == serverDomain)
                            {
                                child = de;
                                break;
                            }
                        }
                        // Stops scanning further sites once one of this site's bindings matched.
                        if (child != null)
                            break;
                    }
                }
                webServer.Close();
            }
            if (child != null)
                return new WebSite(child);
            else
                return null;
        }

        /// <summary>
        /// 得到内部站点ID是siteID的站点
        /// </summary>
        /// <param name="siteid">内部站点ID</param>
        /// <returns></returns>
        public static WebSite getWebSiteByID(string siteid)
        {
            // Builds the wrapper from the metabase path without checking that the site exists.
            return new WebSite(new DirectoryEntry("IIS://localhost/W3SVC/" + siteid));
        }

        private static bool IPMatch(string srcIp, string pattern)
        {
            if (!String.IsNullOrEmpty(pattern) && pattern.Contains("."))
            {
                string[] v1 = srcIp.Split('.');
                string[] v2 = pattern.Split('.');
                int i = 0;
                if (v1.Length == v2.Length)
                {
                    foreach (String s in v2)
                    {
                        if (!s.Equals("*") && !s.Equals(v1[i++]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }


            return false;
        }


        public static bool IsIP(String IP)
        {
            // Delegates to IPManager without the exception wrapping that the other IP calls here
            // apply.
            return IPManager.IsIP(IP);
        }

        public static string listIISLog(string exePath, string Arguments)
        {
            return execute(exePath, Arguments, 300);
        }


        public static string listLastFiveMinuteLog(string exePath, string Arguments)
        {
            return execute(exePath, Arguments, 300);
        }

        public static string ping(string destination, int pingTimes, int packegsize, int timeout, int ttl, bool isFragment)
        {
            try
            {
                //创建要发送的测试数据
                StringBuilder build = new StringBuilder();
                // The payload is packegsize 'a' characters, one byte each in UTF-8, so packegsize
                // 32 sends 32 bytes.
                for (int i = 0; i < packegsize; i++)
                {
                    build.Append("a");
                }

                byte[] msg = Encoding.UTF8.GetBytes(build.ToString());
                PingOptions po = new PingOptions(ttl, isFragment);
                Ping p = new Ping();
                StringBuilder sb = new StringBuilder();
                sb.Append("Ping " + destination + " with " + packegsize.ToString() + " bytes of data:" + Environment.NewLine);
                // Echoes go out one after another on the same Ping object, each waiting up to
                // timeout milliseconds; pingTimes 0 returns only the header line.
                for (int i = 0; i < pingTimes; i++)
                {
                    PingReply pr = p.Send(destination, timeout, msg, po);
                    // A non-success reply reports only the IPStatus name, such as TimedOut.
                    if (pr.Status == IPStatus.Success)
                        sb.Append("Reply from " + pr.Address.ToString() + ": bytes=" + pr.Buffer.Length + " times=" + pr.RoundtripTime + "ms TTL=" + pr.Options.Ttl + Environment.NewLine);
                    else
                        sb.Append("failed:" + pr.Status.ToString() + Environment.NewLine);
                }
                return sb.ToString();

            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Every failure is returned as text rather than thrown; the specific catches come
                // before the general one so their messages are used.
                return "can not get IP of " + destination + ":" + e.Message;
            }
            catch (ArgumentException e)
            {
                return "the size of buffer can not more than 65500 bytes :" + e.Message;
            }
            catch (Exception e)
            {
                // Ping wraps lower-level errors in PingException, so the inner exception's message
                // is preferred when there is one.
                return "ping failed:" + (e.InnerException ?? e).Message;
            }

        }

        public static string readFile(String FilePath)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing, as with logs in use.
            System.IO.FileStream fs = new System.IO.FileStream(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            string str = string.Empty;
            // Disposing the reader also closes fs; the whole file is read into one string using
            // the reader's default UTF-8 decoding.
            using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
            {
                str = sr.ReadToEnd();
                sr.Close();
            }
            return str;
        }

        /// <summary>
        /// 从机器上删除IP
        /// </summary>
        /// <param name="IP"></param>
        public static void removeIP(String IP)
        {
            try
            {
                IPManager.removeIP(IP);
            }
            catch (Exception e)
            {
                throw new Exception("remove IP " + IP + " error: " + e.Message);
            }
        }
        /// <summary>
        /// 重启IIS
        /// </summary>
        /// <returns></returns>
        public static string resetIIS()
        {
            // Runs iisreset with no arguments under the 300-second limit and returns its console
            // output or an exception message.
            return execute("iisreset", "", 300);
        }

        public static void resetIP(String NewIP, String OldIP, String SubnetMask)
        {
            try
            {
                IPManager.resetIP(NewIP, OldIP, SubnetMask);
            }
            catch (Exception e)
            {
                throw new Exception("reset IP Address error: " + e.Message);
            }
        }

        /// <summary>
        /// 设置指定用户的updateDiskspace
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="Quota"></param>
        /// <returns></returns>
        public static bool setDiskQuota(string Disk, string UserName, int Quota)
        {
            try
            {
                DiskQuota.setQuota(Disk, UserName, Quota);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("set user quota error:" + e.Message);
            }
        }


        /// <summary>
        ///  开启IIS
        /// </summary>
        /// <returns></returns>
        public static string startIIS()
        {
            // startIIS and stopIIS differ only in passing /start or /stop to iisreset, with the
            // same limit and return text.
            return execute("iisreset", " /start", 300);
        }
        /// <summary>
        /// 停止IIS
        /// </summary>
        /// <returns></returns>

        public static string stopIIS()
        {
            return execute("iisreset", " /stop", 300);
        }

        /// <summary>
        /// Same steps as the first createWebSite overload, but any exception yields false with
        /// newWebSite null instead of propagating.
        /// </summary>
        public static bool tryCreateWebSite(string siteID, string siteName, string sitePort, string RootPath, string Domain, Boolean AccessScript, out WebSite newWebSite)
        {
            DirectoryEntry siteEntry = null;
            DirectoryEntry vDirEntry = null;
            try
            {
                using (DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC"))
                {
                    // 创建新站点
                    siteEntry = w3svc.Children.Add(siteID, "IIsWebServer");
                    siteEntry.Properties["ServerComment"][0] = siteName;
                    siteEntry.Properties["ServerBindings"].Add(":" + sitePort + ":" + Domain);
                    siteEntry.Properties["ServerAutoStart"][0] = true;
                    siteEntry.CommitChanges();

                    // 创建 root 虚拟目录

                    vDirEntry = siteEntry.Children.Add("Root", "IIsWebVirtualDir");
                    vDirEntry.Properties["Path"][0] = RootPath;
                    vDirEntry.Properties["AccessFlags"][0] = 513;
                    vDirEntry.Properties["AppRoot"][0] = "/LM/W3SVC/" + siteID + "/Root";
                    vDirEntry.Properties["AppFriendlyName"][0] = siteName;
                    vDirEntry.Properties["EnableDefaultDoc"][0] = true;
                    vDirEntry.Properties["AccessScript"][0] = AccessScript;
                    vDirEntry.Properties["AppIsolated"][0] = 2;
                    vDirEntry.CommitChanges();
                }

            }
            catch
            {
                // A site committed before a later step failed is not removed, so a false result
                // can still leave a partly created site behind.
                newWebSite = null;
                return false;
            }
            if (siteEntry != null && vDirEntry != null)
            {
                newWebSite = new WebSite(siteEntry, vDirEntry);
                return true;
            }
            else
            {
                newWebSite = null;
                return false;
            }
        }
        /// <summary>
        /// 获取宿主版本
        /// </summary>
        public static IISVersion HostIISversion
        {
            get
            {
                // Evaluated on every access by reading the file version of InetMgr.exe in the
                // inetsrv folder of the system directory: major version 7 or higher means IIS7,
                // anything lower IIS6; a missing file makes GetVersionInfo throw.
                if (System.Diagnostics.FileVersionInfo.GetVersionInfo(
                       System.IO.Path.Combine(Environment.SystemDirectory, @"inetsrv\InetMgr.exe")).FileMajorPart >= 7)
                {
                    return IISVersion.IIS7;
                }
                else
                    return IISVersion.IIS6;
            }
        }


        /// <summary>
        /// Backing value for NetConnectionID, shared by all callers because the class is static.
        /// </summary>
        private static string _NetConnectionID;
        public static String NetConnectionID
        {
            get
            {
                return _NetConnectionID;
            }
            set
            {
                // Setting pushes the value into IPManager so later IP calls use that connection;
                // the getter returns only the value last set through this property.
                _NetConnectionID = value;
                IPManager.NetConnectionID = value;
            }
        }
    }
}
