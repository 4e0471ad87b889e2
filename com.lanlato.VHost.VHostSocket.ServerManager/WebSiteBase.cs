/*
 * Manages one IIS website through the metabase with System.DirectoryServices, holding the site
 * entry and the entry of its Root virtual directory. Bindings are read and edited as
 * ServerBindings strings of the form IP:port:host, where the IP is the text before the first colon
 * and the host is the text after the last one; the add methods always write port 80. Site-level
 * settings go to the site entry, while path, permission, redirect and custom-error settings go to
 * the Root entry. Most mutating members commit their own change at once; Dispose closes both
 * entries, after which the object cannot be used.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class WebSiteBase 
    {
        /// <summary>
        /// Entry of the site's Root virtual directory, found among the site entry's children or
        /// supplied directly.
        /// </summary>
        public DirectoryEntry m_rootEntry = null;
        public DirectoryEntry m_siteEntry = null;
        /// <summary>
        /// Held only for the IPAddressList property; no binding method reads or updates it.
        /// </summary>
        private List<String> m_IPAddressList;

        public WebSiteBase(DirectoryEntry siteEntry)
        {
            m_siteEntry = siteEntry;
            // Looks up the child named "Root" with schema class IISWebVirtualDir; the root-level
            // properties and the virtual directory methods use this entry.
            m_rootEntry = m_siteEntry.Children.Find("Root", "IISWebVirtualDir");
        }

        public WebSiteBase(DirectoryEntry siteEntry, DirectoryEntry rootEntry)
        {
            m_siteEntry = siteEntry;
            m_rootEntry = rootEntry;
        }

        public void addBindDomain(string Domain)
        {
            // Adds the domain once for each distinct IP already bound; with no bindings nothing is
            // added.
            List<string> IPs = this.getIPList();
            addBindDomain(Domain, IPs);
        }

        public void addBindDomain(string Domain, List<string> IPAddressList)
        {
            for (int i = 0; i < IPAddressList.Count; i++)
            {
                m_siteEntry.Properties["ServerBindings"].Add(IPAddressList[i] + ":80:" + Domain);
            }
            m_siteEntry.CommitChanges();
        }

        public void addBindDomain(string Domain, string IPAddress)
        {
            // Binds the domain on the one given IP only.
            m_siteEntry.Properties["ServerBindings"].Add(IPAddress + ":80:" + Domain);
            m_siteEntry.CommitChanges();
        }

        public void addBindIP(string BindIP)
        {
            addBindIP(BindIP, true);
        }
        public void addBindIP(string BindIP, bool flag)
        {
            // Copies every bound host name to the new IP; when flag is true the IP is also bound
            // as its own host name.
            List<string> Domains = this.getDomainList();
            for (int i = 0; i < Domains.Count; i++)
            {
                m_siteEntry.Properties["ServerBindings"].Add(BindIP + ":80:" + Domains[i]);
            }

            if (flag)
            {
                m_siteEntry.Properties["ServerBindings"].Add(BindIP + ":80:" + BindIP);
            }
            m_siteEntry.CommitChanges();
        }

        /// <summary>
        /// 新建虚拟目录
        /// </summary>
        /// <param name="vdirname">目录名</param>
        /// <param name="path">路径</param>
        ///  
        public void createVisualDir(string vdirname, string path)
        {
            // The new entry is created and made an application, and both levels are committed,
            // before its properties are set.
            DirectoryEntry newEntry = m_rootEntry.Children.Add(vdirname, "IIsWebVirtualDir");
            newEntry.Invoke("AppCreate", true);
            newEntry.CommitChanges();
            m_rootEntry.CommitChanges();

            newEntry.Properties["Path"][0] = path;
            newEntry.Properties["AccessScript"][0] = true;
            // The friendly name is the root's name with the directory in brackets, e.g. "site" and
            // "img" give "site[img]"; the app pool is copied from the root.
            newEntry.Properties["AppFriendlyName"][0] = m_rootEntry.Properties["AppFriendlyName"][0].ToString() + "[" + vdirname + "]";
            newEntry.Properties["AppIsolated"][0] = 2;
            newEntry.Properties["AppPoolId"][0] = m_rootEntry.Properties["AppPoolId"][0];
            newEntry.CommitChanges();
            m_rootEntry.CommitChanges();
            newEntry.Close();
            newEntry = null;
        }


        /// <summary>
        /// 删除虚拟目录
        /// </summary>
        /// <param name="vdirname">目录名</param>
        public void deleteVisualDir(string vdirname)
        {
            DirectoryEntry CurrentEntry = m_rootEntry.Children.Find(vdirname, "IIsWebVirtualDir");
            // AppDelete runs on the entry before it is removed from the root's children and the
            // removal is committed.
            CurrentEntry.Invoke("AppDelete", null);
            m_rootEntry.Children.Remove(CurrentEntry);
            m_rootEntry.CommitChanges();
            CurrentEntry.Close();
        }



        public void Dispose()
        {
            // Both entries are closed and cleared, so any later member call on this object throws
            // NullReferenceException.
            m_rootEntry.Close();
            m_siteEntry.Close();
            m_rootEntry = null;
            m_siteEntry = null;
        }

        /// <summary>
        /// 获得绑定域名列表
        /// </summary>
        /// <returns></returns>
        public List<string> getDomainList()
        {
            List<string> Domains = new List<string>();
            int bindCount = m_siteEntry.Properties["ServerBindings"].Count;
            for (int i = 0; i < bindCount; i++)
            {
                string binding = m_siteEntry.Properties["ServerBindings"][i].ToString();
                string Domain = binding.Substring(binding.LastIndexOf(':') + 1).Trim();
                if (!Domains.Contains(Domain))
                {
                    Domains.Add(Domain);
                }
            }
            return Domains;
        }

        /// <summary>
        /// 获得自定义网页路径清单
        /// </summary>
        /// <returns></returns>
        public List<string> getErrorsPageList()
        {
            List<string> ErrorsPageList = new List<string>();
            int PropertiesCount = m_rootEntry.Properties["HttpErrors"].Count;
            for (int i = 0; i < PropertiesCount; i++)
            {
                // Each HttpErrors entry is split on commas and its fourth field is taken as the
                // page path, so every entry must have at least four fields.
                string[] HttpErrorsStrings = Convert.ToString(m_rootEntry.Properties["HttpErrors"][i]).Split(new char[] { ',' });
                string ErrorsPage = HttpErrorsStrings[3];
                ErrorsPageList.Add(ErrorsPage);
            }
            return ErrorsPageList;
        }

        /// <summary>
        /// 获得绑定的IP清单
        /// </summary>
        /// <returns></returns>
        public List<string> getIPList()
        {
            List<string> IPs = new List<string>();
            int bindCount = m_siteEntry.Properties["ServerBindings"].Count;
            for (int i = 0; i < bindCount; i++)
            {
                string binding = m_siteEntry.Properties["ServerBindings"][i].ToString();
                string IP = binding.Substring(0, binding.IndexOf(':')).Trim();
                if (!IPs.Contains(IP))
                {
                    IPs.Add(IP);
                }
            }
            return IPs;
        }

        public List<String> getIPListEx()
        {
            List<string> IPs = new List<string>();
            int bindCount = m_siteEntry.Properties["ServerBindings"].Count;
            for (int i = 0; i < bindCount; i++)
            {
                string binding = m_siteEntry.Properties["ServerBindings"][i].ToString();
                string IP = binding.Substring(0, binding.IndexOf(':')).Trim();
                if (string.IsNullOrEmpty(IP))
                {
                    //对于default的ip形式为":80:
                    IPs.Add((i + 1).ToString());
                }
                else
                {
                    IPs.Add(IP);
                }
            }
            return IPs;
        }

        /// <summary>
        /// 获取虚拟目录
        /// </summary>
        /// <param name="VirtualDirName"></param>
        /// <returns></returns>
        public WebVirtualDir getVirtualDir(string VirtualDirName)
        {
            return new WebVirtualDir(m_rootEntry.Children.Find(VirtualDirName, "IIsWebVirtualDir"));
        }

        /// <summary>
        /// 获得虚拟目录列表
        /// </summary>
        /// <returns></returns>
        public List<string> getVirtualDirList()
        {
            List<string> virtualDirList = new List<string>();
            // Only children whose KeyType is IIsWebVirtualDir are named; every child entry is
            // closed after it is checked.
            foreach (DirectoryEntry entry in m_rootEntry.Children)
            {
                if (entry.Properties["KeyType"][0].Equals("IIsWebVirtualDir"))
                {
                    virtualDirList.Add(entry.Name);
                }
                entry.Close();
            }
            return virtualDirList;
        }


        /// <summary>
        /// 暂停站点
        /// </summary>
        public void Pause()
        {
            // Unlike Start and Stop, Pause lets a metabase failure propagate as an exception.
            m_siteEntry.Properties["ServerState"][0] = (int)WebSiteState.Pause;
            m_siteEntry.CommitChanges();
        }


        /// <summary>
        /// 移除绑定域名
        /// </summary>
        /// <param name="Domain">要移除的域名</param>
        public void removeBindDomain(string Domain)
        {
            int flag = -1;
            PropertyValueCollection ValCollections = m_siteEntry.Properties["ServerBindings"];
            for (int i = 0; i < ValCollections.Count; i++)
            {
                string binding = ValCollections[i].ToString();
                // Matches the host after the last colon exactly and case-sensitively, so each
                // binding of the domain on any IP is removed.
                if (binding.Substring(binding.LastIndexOf(":") + 1).Trim() == Domain)
                {
                    flag = i;
                    m_siteEntry.Properties["ServerBindings"].RemoveAt(i);
                    ValCollections = m_siteEntry.Properties["ServerBindings"];
                    // After RemoveAt the next binding shifts into index i, so i is stepped back to
                    // check that binding on the next pass.
                    --i;
                }
            }
            // Commits only when at least one binding was removed.
            if (flag > -1)
            {
                m_siteEntry.CommitChanges();
            }
        }

        /// <summary>
        /// 移除绑定IP
        /// </summary>
        /// <param name="IPAddress">IP地址</param>
        public void removeBindIP(string IPAddress)
        {
            int flag = -1;
            PropertyValueCollection ValCollections = m_siteEntry.Properties["ServerBindings"];
            for (int i = 0; i < ValCollections.Count; i++)
            {
                string binding = ValCollections[i].ToString();
                // Compares the text before the first colon with IPAddress; every binding on that
                // IP is removed, whatever its host name.
                if (binding.Substring(0, binding.IndexOf(':')).Trim().Equals(IPAddress))
                {
                    flag = i;
                    m_siteEntry.Properties["ServerBindings"].RemoveAt(i);
                    --i;
                }
            }
            if (flag > -1)
            {
                m_siteEntry.CommitChanges();
            }
        }


        /// <summary>
        /// 重置IP地址
        /// </summary>
        /// <param name="currentIP"></param>
        /// <param name="NewIP"></param>
        public void resetBindIP(string currentIP, string NewIP)
        {
            // The new IP is bound first, while the domain list still holds the current IP's domains.
            this.addBindIP(NewIP);
            this.removeBindIP(currentIP);
        }

        /// <summary>
        /// 重置域名
        /// </summary>
        /// <param name="Domain"></param>
        public void resetDomain(string Domain)
        {
            // Put replaces the whole ServerBindings list with this one binding; the empty IP part
            // is the default form that getIPListEx reports by position.
            m_siteEntry.Invoke("Put", "ServerBindings", ":80:" + Domain);
            m_siteEntry.CommitChanges();
        }

        public void resetDomain(string Domain, List<string> IPList)
        {
            // Only the first IP in the list is used; an empty list or an empty first entry throws
            // before anything is written.
            if (IPList.Count == 0 || string.IsNullOrEmpty(IPList[0]))
            {
                throw new Exception("ip address list is empty");
            }
            m_siteEntry.Invoke("Put", "ServerBindings", IPList[0] + ":80:" + Domain);
            m_siteEntry.CommitChanges();
        }

        public void resetDomain(string Domain, string IP)
        {
            // Like the list overload but takes the IP directly, with no empty check.
            m_siteEntry.Invoke("Put", "ServerBindings", IP + ":80:" + Domain);
            m_siteEntry.CommitChanges();
        }

        /// <summary>
        /// 批量修改自定义错误页面目录
        /// </summary>
        /// <param name="newDirectory">新目录</param>
        public void setErrorsPageDirectory(string newDirectory)
        {
            // Rewrites each entry, keeping its first three fields and the file name of its page,
            // e.g. "404,*,FILE,C:\old\404.htm" with "D:\err" becomes "404,*,FILE,D:\err\404.htm";
            // one commit follows all entries.
            int PropertiesCount = m_rootEntry.Properties["HttpErrors"].Count;
            for (int i = 0; i < PropertiesCount; i++)
            {
                string[] HttpErrorsStrings = Convert.ToString(m_rootEntry.Properties["HttpErrors"][i]).Split(new char[] { ',' });
                string ErrorsPage = HttpErrorsStrings[3];
                ErrorsPage = Path.Combine(newDirectory, Path.GetFileName(ErrorsPage));
                string newConfig = HttpErrorsStrings[0] + "," + HttpErrorsStrings[1] + "," + HttpErrorsStrings[2] + "," + ErrorsPage;
                m_rootEntry.Properties["HttpErrors"][i] = newConfig;
            }
            m_rootEntry.CommitChanges();
        }


        /// <summary>
        /// 启动站点
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            bool isStart = false;
            try
            {
                // Any exception during the write or the commit yields false rather than
                // propagating.
                m_siteEntry.Properties["ServerState"][0] = (int)WebSiteState.Run;
                m_siteEntry.CommitChanges();
                isStart = true;
            }
            catch
            {
            }
            return isStart;
        }


        /// <summary>
        /// 停止站点
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            bool isStop = false;
            try
            {
                // Same pattern as Start, writing the Stop state instead.
                m_siteEntry.Properties["ServerState"][0] = (int)WebSiteState.Stop;
                m_siteEntry.CommitChanges();
                isStop = true;
            }
            catch
            {
            }
            return isStop;
        }


        /// <summary>
        /// 访问权限
        /// </summary>
        public int AccessFlags
        {
            get
            {
                // Read from and written to the Root entry, not the site entry.
                return Convert.ToInt32(m_rootEntry.Properties["AccessFlags"][0]);
            }
            set
            {
                m_rootEntry.Properties["AccessFlags"][0] = value;
                m_rootEntry.CommitChanges();
            }
        }

        /// <summary>
        /// 脚本权限
        /// </summary>
        public bool AccessScript
        {
            get
            {
                return Convert.ToBoolean(m_rootEntry.Properties["AccessScript"][0]);
            }
            set
            {
                m_rootEntry.Properties["AccessScript"][0] = value;
                m_rootEntry.CommitChanges();
            }
        }


        public string AppPoolId
        {
            get
            {
                return m_rootEntry.Properties["AppPoolId"][0].ToString();
            }
            set
            {
                m_rootEntry.Properties["AppPoolId"][0] = value;
                m_rootEntry.CommitChanges();
            }
        }

        public string AspNetVersion
        {
            get
            {
                // Delegates to AspNetManager, keyed by the site entry's name; a null or empty
                // value clears the setting instead of setting a version.
                return AspNetManager.FindWebSiteVersion(IdentityID);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    AspNetManager.ClearAspNetVersion(IdentityID);
                }
                else
                {
                    AspNetManager.SetupAspNetVersion(IdentityID, value);
                }
            }
        }

        public int ConnectionTimeout
        {
            get
            {
                return Convert.ToInt32(m_siteEntry.Properties["ConnectionTimeout"][0]);
            }
            set
            {
                m_siteEntry.Properties["ConnectionTimeout"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public string DefaultDoc
        {
            get
            {
                return m_siteEntry.Properties["DefaultDoc"][0].ToString();
            }
            set
            {
                m_siteEntry.Properties["DefaultDoc"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public VHostErrorMode ErrorMode
        {
            get
            {
                // The getter always reports Custom whatever is stored; the setter writes only when
                // the entry has an errorMode property and does not commit.
                return VHostErrorMode.Custom;
            }
            set
            {
                if (m_siteEntry.Properties.Contains("errorMode"))
                    m_siteEntry.Properties["errorMode"][0] = value;
            }
        }

        public string HttpRedirect
        {
            get
            {
                return m_rootEntry.Properties["HttpRedirect"][0].ToString();
            }
            set
            {
                m_rootEntry.Properties["HttpRedirect"][0] = value;
                m_rootEntry.CommitChanges();
            }
        }

        public string IdentityID
        {
            get
            {

                // The site entry's Name, which also serves as the AspNetManager key.
                return m_siteEntry.Name;
            }

        }

        public List<string> IPAddressList
        {
            get
            {
                return m_IPAddressList;
            }
            set
            {
                m_IPAddressList = value;
            }
        }

        public string LogFileDirectory
        {
            get
            {
                return m_siteEntry.Properties["LogFileDirectory"][0].ToString();
            }
            set
            {
                m_siteEntry.Properties["LogFileDirectory"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public int MaxBandwidth
        {
            get
            {
                // The setter stores the value times 1024 while the getter returns the stored
                // number unscaled, so setting 10 reads back as 10240.
                return Convert.ToInt32(m_siteEntry.Properties["MaxBandwidth"][0]);
            }
            set
            {
                m_siteEntry.Properties["MaxBandwidth"][0] = value * 1024;
                m_siteEntry.CommitChanges();
            }
        }

        public int MaxConnections
        {
            get
            {
                return Convert.ToInt32(m_siteEntry.Properties["MaxConnections"][0]);
            }
            set
            {
                m_siteEntry.Properties["MaxConnections"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public ManagedPipelineMode Mode
        {
            get
            {
                // The getter always reports Integrated.
                return ManagedPipelineMode.Integrated;
            }
            set
            {
                // IIS6 has no pipeline mode, so the value is not kept.
            }
        }


        public string RootPath
        {
            // Convert.ToString returns an empty string rather than throwing when the Path value is
            // null.
            get { return Convert.ToString(m_rootEntry.Properties["Path"][0]); }
            set
            {
                m_rootEntry.Properties["Path"][0] = value;
                m_rootEntry.CommitChanges();
            }
        }

        public string ScriptMaps
        {
            get
            {
                return m_siteEntry.Properties["ScriptMaps"][0].ToString();
            }
            set
            {
                m_siteEntry.Properties["ScriptMaps"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public bool ServerAutoStart
        {
            // Write-only; there is no getter for the auto-start flag.
            set
            {
                m_siteEntry.Properties["ServerAutoStart"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public string ServerComment
        {
            get
            {
                return m_siteEntry.Properties["ServerComment"][0].ToString();
            }
            set
            {
                m_siteEntry.Properties["ServerComment"][0] = value;
                m_siteEntry.CommitChanges();
            }
        }

        public WebSiteState State
        {
            get
            {
                // Casts the stored ServerState value directly to WebSiteState, the same enum that
                // Start, Stop and Pause write.
                return (WebSiteState)m_siteEntry.Properties["ServerState"][0];
            }
        }
    }
}
