/*
 * Wraps an IIS FTP site given as a directory-services entry, together with a second entry for its
 * ROOT child. Virtual folders are created, found, listed and deleted under that ROOT entry. Site
 * state and settings are read and written as properties of the site entry, and each setter commits
 * its change at once. Disposing closes both entries and clears them, so the object cannot be used
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// FTP站点操作服务类
    /// </summary>
    public class FtpSite : IDisposable
    {
        private DirectoryEntry m_rootEntry;
        private DirectoryEntry m_siteEntry;

        /// <summary>
        /// 初始化Ftp站点 必传项
        /// </summary>
        /// <param name="site">Ftp站点</param>
        public FtpSite(DirectoryEntry site)
        {

            this.m_siteEntry = site;
            // The root entry is built from the site's path plus /ROOT, so it always belongs to the
            // site passed in.
            this.m_rootEntry = new DirectoryEntry(site.Path + "/ROOT");
        }

        /// <summary>
        /// 新建FTP虚拟目录
        /// </summary>
        /// <param name="Path">物理路径</param>
        /// <param name="Name">虚拟目录名称</param>
        public void createFTPVirtualDir(string Name, string Path)
        {
            // Both the new entry and ROOT are committed before the new entry is closed; any
            // failure propagates, and this overload returns no handle.
            DirectoryEntry entry = this.m_rootEntry.Children.Add(Name, "IIsFtpVirtualDir");
            entry.Properties["Path"][0] = Path;
            entry.Properties["AccessFlags"][0] = 3;
            entry.CommitChanges();
            this.m_rootEntry.CommitChanges();
            entry.Close();
            entry = null;
        }
        /// <summary>
        /// 新建ftp虚拟目录
        /// </summary>
        /// <param name="Name"> 虚拟目录名称</param>
        /// <param name="Path">物理路径</param>
        /// <param name="newFtpVirtualDir">新建的FtpVirtualDir</param>
        /// <returns>是否新建成功</returns>
        public bool createFTPVirtualDir(string Name, string Path, out FtpVirtualDir newFtpVirtualDir)
        {

            DirectoryEntry entry = null;
            // Any exception from creation or commit is caught and reported as false with a null
            // out value, where the other overload would throw.
            try
            {
                entry = this.m_rootEntry.Children.Add(Name, "IIsFtpVirtualDir");
                entry.Properties["Path"][0] = Path;
                entry.Properties["AccessFlags"][0] = 3;
                entry.CommitChanges();
                this.m_rootEntry.CommitChanges();

            }
            catch
            {
                entry = null;
            }
            if (entry == null)
            {
                newFtpVirtualDir = null;
                return false;
            }
            else
            {
                // On success the open entry is handed to the new FtpVirtualDir instead of being
                // closed here.
                newFtpVirtualDir = new FtpVirtualDir(entry);
                return true;
            }
        }
        /// <summary>
        /// 删除FTP虚拟目录
        /// </summary>
        /// <param name="Name"> 虚拟目录名称</param>
        public void deleteFTPVirtualDir(String Name)
        {

            // Only a child of class IIsFtpVirtualDir matches the name, and committing ROOT makes
            // the removal take effect.
            DirectoryEntry entry = this.m_rootEntry.Children.Find(Name, "IIsFtpVirtualDir");
            this.m_rootEntry.Children.Remove(entry);
            this.m_rootEntry.CommitChanges();
        }
        /// <summary>
        /// 获取指定目录虚拟目录对象
        /// </summary>
        /// <param name="Name"> 虚拟目录名称</param>
        public FtpVirtualDir getFTPVirtualDir(string Name)
        {
            return new FtpVirtualDir(this.m_rootEntry.Children.Find(Name, "IIsFtpVirtualDir"));
        }
        /// <summary>
        /// 获取虚拟目录列表
        /// </summary>
        /// <returns>虚拟文件夹列表</returns>
        public List<string> getFTPVirtualDirNameList()
        {

            List<string> list = new List<string>();
            // Children of other schema classes under ROOT are skipped, so only FTP virtual folder
            // names are returned.
            foreach (DirectoryEntry entry in this.m_rootEntry.Children)
            {
                if (entry.SchemaClassName == "IIsFtpVirtualDir")
                {
                    list.Add(entry.Name);
                }
            }
            return list;
        }
        /// <summary>
        /// FTP站点暂停运行
        /// </summary>
        public void Pause()
        {
            // Each state change stores a WebSiteState value as an integer in ServerState and
            // commits it at once; Start and Stop do the same with their own values.
            this.m_siteEntry.Properties["ServerState"][0] = (int)WebSiteState.Pause;
            this.m_siteEntry.CommitChanges();
        }
        /// <summary>
        /// FTP站点开始启动
        /// </summary>
        public void Start()
        {
            this.m_siteEntry.Properties["ServerState"][0] = (int)WebSiteState.Run;
            this.m_siteEntry.CommitChanges();
        }
        /// <summary>
        /// FTP站点停止运行
        /// </summary>
        public void Stop()
        {
            this.m_siteEntry.Properties["ServerState"][0] = (int)WebSiteState.Stop;
            this.m_siteEntry.CommitChanges();
        }
        /// <summary>
        /// Implemented explicitly, so it is reached through IDisposable or a using block; any later
        /// call fails because both fields are null.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.m_rootEntry.Close();
            this.m_siteEntry.Close();
            this.m_rootEntry = null;
            this.m_siteEntry = null;
        }
        #region Properties
        /// <summary>
        /// FTP站点是否允许匿名登陆
        /// </summary>
        public bool AllowAnonymous
        {
            get
            {
                // Convert.ToBoolean turns a null value into false, whereas LogFileDirectory and
                // ServerComment call ToString and so fail on a null value.
                return Convert.ToBoolean(this.m_siteEntry.Properties["AllowAnonymous"][0]);
            }
            set
            {
                this.m_siteEntry.Properties["AllowAnonymous"][0] = value;
                this.m_siteEntry.CommitChanges();
            }
        }
        /// <summary>
        /// 连接时间限制
        /// </summary>
        public int ConnectionTimeout
        {
            get
            {
                return Convert.ToInt32(this.m_siteEntry.Properties["ConnectionTimeout"][0]);
            }
            set
            {
                this.m_siteEntry.Properties["ConnectionTimeout"][0] = value;
                this.m_siteEntry.CommitChanges();
            }
        }
        /// <summary>
        /// 站点日志文件目录
        /// </summary>
        public string LogFileDirectory
        {
            get
            {
                return this.m_siteEntry.Properties["LogFileDirectory"][0].ToString();
            }
            set
            {
                this.m_siteEntry.Properties["LogFileDirectory"][0] = value;
                this.m_siteEntry.CommitChanges();
            }
        }
        /// <summary>
        /// 最大连接数
        /// </summary>
        public int MaxConnections
        {
            get
            {
                return Convert.ToInt32(this.m_siteEntry.Properties["MaxConnections"][0]);
            }
            set
            {
                this.m_siteEntry.Properties["MaxConnections"][0] = value;
                this.m_siteEntry.CommitChanges();
            }
        }
        /// <summary>
        /// 站点名称 int值
        /// </summary>
        public string Name
        {
            get
            {
                // This is the entry's own name in the directory path, not a stored property, so it
                // has no setter.
                return this.m_siteEntry.Name;
            }
        }
        /// <summary>
        /// 设置FTP站点的ServerComment属性 为平台的唯一识别ID
        /// </summary>
        public string ServerComment
        {
            get
            {
                return this.m_siteEntry.Properties["ServerComment"][0].ToString();
            }
            set
            {
                this.m_siteEntry.Properties["ServerComment"][0] = value;
                this.m_siteEntry.CommitChanges();
            }
        }
        #endregion
    }
}
