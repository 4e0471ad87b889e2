/*
 * Holds two wrappers: User, over a local Windows account entry, and WebSite, a front for an IIS
 * web site. WebSite picks the IIS 6 or IIS 7 implementation from the major file version of
 * InetMgr.exe, and nearly every member hands straight to that implementation through m_WebSite.
 * WebSite adds its own logic in two places. Stop also recycles the application pool found by the
 * site's pool ID. ErrorMode and Mode pass through only on IIS 7; on IIS 6 they return fixed values
 * and ignore writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class User : IDisposable
    {
        /// <summary>
        /// Every property reads or writes this entry, and each setter commits at once.
        /// </summary>
        private DirectoryEntry m_userEntry;
        public User(DirectoryEntry de)
        {
            m_userEntry = de;
        }

        public User(string UserName)
        {
            // Binds to the account on the local machine through the WinNT provider.
            m_userEntry = new DirectoryEntry("WinNT://" + System.Environment.MachineName + "/" + UserName);
        }

        protected DirectoryEntry getEntry()
        {
            return m_userEntry;
        }

        public string Description
        {
            get
            {
                // ToString fails when no description is set, unlike HomeDirectory, whose
                // Convert.ToString gives an empty string for null.
                return m_userEntry.Properties["Description"][0].ToString();
            }
            set
            {
                m_userEntry.Properties["Description"][0] = value;
                m_userEntry.CommitChanges();
            }
        }

        public string HomeDirectory
        {
            get
            {
                return Convert.ToString(m_userEntry.Properties["HomeDirectory"][0]);
            }
            set
            {
                m_userEntry.Properties["HomeDirectory"][0] = value;
                m_userEntry.CommitChanges();
            }
        }

        public string Name
        {
            get
            {
                return m_userEntry.Properties["Name"][0].ToString();
            }
        }

        public void setPassword(string Password)
        {
            // The password is set by invoking the account's ADSI SetPassword method rather than by
            // writing a property.
            m_userEntry.Invoke("SetPassword", new object[1] { Password });
            m_userEntry.CommitChanges();
        }

        void System.IDisposable.Dispose()
        {
            // Closing and clearing the entry makes any later property use fail.
            m_userEntry.Close();
            m_userEntry = null;
        }
    }
    public class WebSite : IDisposable
    {
        public WebSite(DirectoryEntry siteEntry)
        {
            // getIISVersion returns only IIS6 or IIS7, so one of these cases always sets
            // m_WebSite; if InetMgr.exe cannot be read, the constructor throws instead.
            switch (getIISVersion())
            {
                case IISVersion.IIS6:
                    m_WebSite = new WebSite2003IIS6(siteEntry);
                    break;
                case IISVersion.IIS7:
                    m_WebSite = new WebSite2008IIS7(siteEntry);
                    break;
            }
        }
        /// <summary>
        /// Makes the same choice as the other constructor and passes the root entry through as
        /// well.
        /// </summary>
        public WebSite(DirectoryEntry siteEntry, DirectoryEntry rootEntry)
        {
            switch (getIISVersion())
            {
                case IISVersion.IIS6:
                    m_WebSite = new WebSite2003IIS6(siteEntry, rootEntry);
                    break;
                case IISVersion.IIS7:
                    m_WebSite = new WebSite2008IIS7(siteEntry, rootEntry);
                    break;
            }
        }
        #region
        /// <summary>
        /// The IIS 7 implementation binds the domain on every address from its own IP list.
        /// </summary>
        public void addBindDomain(string Domain)
        {
            m_WebSite.addBindDomain(Domain);
        }
        /// <summary>
        /// 添加站点域名
        /// </summary>
        /// <param name="IPList">站点服务 需要添加到的IP列表</param>
        public void addBindDomain(string Domain, List<string> IPList)
        {
            m_WebSite.addBindDomain(Domain, IPList);
        }
        public void addBindDomain(string Domain, string IPAddress)
        {
            m_WebSite.addBindDomain(Domain, IPAddress);
        }
        public void addBindIP(string BindIP)
        {
            m_WebSite.addBindIP(BindIP);
        }
        /// <summary>
        /// 给站点绑定一个新的IP
        /// </summary>
        public void addBindIP(string BindIP, bool flag)
        {
            m_WebSite.addBindIP(BindIP, flag);
        }
        public void createVisualDir(string vdirname, string path)
        {
            m_WebSite.createVisualDir(vdirname, path);
        }
        public void deleteVisualDir(string vdirname)
        {
            m_WebSite.deleteVisualDir(vdirname);
        }
        private AppPool getAppPoolById(string Id)
        {
            DirectoryEntry entry = null;
            // The pool container is disposed here, but a found child entry is a separate object
            // that lives on inside the returned AppPool.
            using (DirectoryEntry ApplctionPoolEntry = new DirectoryEntry(@"IIS://localhost/W3SVC/AppPools"))
            {
                // A failed lookup is caught and yields null, which Stop treats as failure.
                try { entry = ApplctionPoolEntry.Children.Find(Id, "IIsApplicationPool"); }
                catch { entry = null; }
                ApplctionPoolEntry.Close();
            }
            if (entry != null)
                return new AppPool(entry);
            return null;
        }
        public List<string> getDomainList()
        {
            return this.m_WebSite.getDomainList();
        }
        public List<string> getErrorsPageList()
        {
            return m_WebSite.getErrorsPageList();
        }
        private String getFileVersion()
        {
            // Only the major part of the file version is kept, so 7.5 gives "7" and 10.0 gives "10".
            return FileVersionInfo.GetVersionInfo(Path.Combine(System.Environment.SystemDirectory, @"inetsrv\InetMgr.exe")).FileMajorPart.ToString();
        }
        public IISVersion getIISVersion()
        {
            // IIS 7 and later take the IIS7 branch; any earlier major version falls back to IIS6.
            if (Convert.ToInt32(getFileVersion()) >= 7)
            {
                return IISVersion.IIS7;
            }
            else
            {
                return IISVersion.IIS6;
            }

        }
        public List<string> getIPList()
        {
            return this.m_WebSite.getIPList();
        }
        public List<string> getIPListEx()
        {
            return this.m_WebSite.getIPListEx();
        }
        public WebVirtualDir getVirtualDir(string VirtualDirName)
        {
            return this.m_WebSite.getVirtualDir(VirtualDirName);
        }
        public List<string> getVirtualDirList()
        {
            return this.m_WebSite.getVirtualDirList();
        }
        public void Pause()
        {
            this.m_WebSite.Pause();
        }
        public void removeBindDomain(string Domain)
        {
            this.m_WebSite.removeBindDomain(Domain);
        }
        public void removeBindIP(string IPAddress)
        {
            this.m_WebSite.removeBindIP(IPAddress);
        }
        public void resetBindIP(string currentIP, string NewIP)
        {
            this.m_WebSite.resetBindIP(currentIP, NewIP);
        }
        public void resetDomain(string Domain)
        {
            this.m_WebSite.resetDomain(Domain);
        }
        public void resetDomain(string Domain, List<string> IPList)
        {
            this.m_WebSite.resetDomain(Domain, IPList);
        }
        public void resetDomain(string Domain, string IP)
        {
            this.m_WebSite.resetDomain(Domain, IP);
        }
        /// <summary>
        /// 定制出错页面
        /// </summary>
        public void setErrorsPageDirectory(string newDirectory)
        {
            m_WebSite.setErrorsPageDirectory(newDirectory);
        }
        public bool Start()
        {
            return this.m_WebSite.Start();
        }
        public bool Stop()
        {
            // The && chain runs left to right: without a matching pool the site is never stopped,
            // and the pool is recycled only if stopping the site reports true, so true means both
            // happened.
            AppPool ap = this.getAppPoolById(this.AppPoolId);
            return ((ap != null) && this.m_WebSite.Stop() && ap.recycle());
        }
        void IDisposable.Dispose()
        {
            this.m_WebSite.Dispose();
        }
        public int AccessFlags
        {
            get
            {
                return m_WebSite.AccessFlags;
            }
            set
            {
                m_WebSite.AccessFlags = value;
            }
        }
        public bool AccessScript
        {
            get
            {
                return this.m_WebSite.AccessScript;
            }
            set
            {
                this.m_WebSite.AccessScript = value;
            }
        }
        /// <summary>
        /// Stop uses this ID to look up the pool it recycles.
        /// </summary>
        public String AppPoolId
        {
            get
            {
                return this.m_WebSite.AppPoolId;
            }
            set
            {
                this.m_WebSite.AppPoolId = value;
            }
        }
        public String AspNetVersion
        {
            get
            {
                return m_WebSite.AspNetVersion;
            }
            set
            {
                m_WebSite.AspNetVersion = value;
            }
        }
        public int ConnectionTimeout
        {
            get
            {
                return m_WebSite.ConnectionTimeout;
            }
            set
            {
                m_WebSite.ConnectionTimeout = value;
            }
        }
        public string DefaultDoc
        {
            get
            {
                return this.m_WebSite.DefaultDoc;
            }
            set
            {
                this.m_WebSite.DefaultDoc = value;
            }
        }
        public VHostErrorMode ErrorMode
        {

            get
            {
                // Each access asks the wrapped implementation for its version; on IIS 6 a write is
                // dropped without error.
                if (m_WebSite.getIISVersion() == IISVersion.IIS7)
                    return m_WebSite.ErrorMode;
                else //IIS6 以上版本无此属性 此值恒为 Custom
                    return VHostErrorMode.Custom;
            }
            set
            {
                if (m_WebSite.getIISVersion() == IISVersion.IIS7)
                    m_WebSite.ErrorMode = value;
            }
        }
        public String HttpRedirect
        {
            get
            {
                return this.m_WebSite.HttpRedirect;
            }
            set
            {
                this.m_WebSite.HttpRedirect = value;
            }
        }
        public String IdentityID
        {
            get
            {
                return m_WebSite.IdentityID;
            }
        }
        public string LogFileDirectory
        {
            get
            {
                return this.m_WebSite.LogFileDirectory;
            }
            set
            {
                this.m_WebSite.LogFileDirectory = value;
            }
        }
        public int MaxBandwidth
        {
            get
            {
                return m_WebSite.MaxBandwidth;
            }
            set
            {
                m_WebSite.MaxBandwidth = value;
            }
        }
        public int MaxConnections
        {
            get
            {
                return this.m_WebSite.MaxConnections;
            }
            set
            {
                this.m_WebSite.MaxConnections = value;
            }
        }
        public ManagedPipelineMode Mode
        {
            get
            {
                // On IIS 6 the mode cannot be changed, and a write is dropped without error.
                if (m_WebSite.getIISVersion() == IISVersion.IIS7)
                    return m_WebSite.Mode;
                else // IIS6 以上版本无此属性 此值恒为 Integrated
                    return ManagedPipelineMode.Integrated;
            }
            set
            {
                if (m_WebSite.getIISVersion() == IISVersion.IIS7)
                    m_WebSite.Mode = value;
            }
        }

        public string RootPath
        {
            get
            {
                return this.m_WebSite.RootPath;
            }
            set
            {
                this.m_WebSite.RootPath = value;
            }
        }
        /// <summary>
        /// Write-only: there is no getter.
        /// </summary>
        public bool ServerAutoStart
        {
            set
            {
                this.m_WebSite.ServerAutoStart = value;
            }
        }
        public String ServerComment
        {
            get
            {
                return m_WebSite.ServerComment;
            }
            set
            {
                m_WebSite.ServerComment = value;
            }
        }
        public WebSiteState State
        {
            get
            {
                return this.m_WebSite.State;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Set once in the constructor to the version-specific implementation; every forwarding
        /// member relies on it being there.
        /// </summary>
        private WebSiteInterface m_WebSite;
        #endregion
    }
}
