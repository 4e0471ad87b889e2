/*
 * Implements the site operations for IIS 7 and later using two interfaces to IIS. Host-name
 * bindings are edited as ServerBindings values on the base class's directory entry. The error mode
 * is read and written through the applicationHost configuration opened with
 * Microsoft.Web.Administration. Each binding is stored as IP:80:host, and a domain containing xn--
 * is turned into Unicode before it is added, replaced or matched. The pipeline mode is not stored
 * as such but follows from the application pool the site uses.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Microsoft.Web.Administration;
using System.Globalization;
namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// 标准Web站点服务类
    /// </summary>
    public class WebSite2008IIS7 : WebSiteBase, WebSiteInterface
    {
        /// <summary>
        /// Opened by init and used only by ErrorMode; changes made through it are saved by
        /// committing m_IISManager.
        /// </summary>
        private Configuration m_AppHostConfiguration;
        private Microsoft.Web.Administration.ServerManager m_IISManager;
        private ConfigurationSection m_HttpErrorsSection;

        /// <summary>
        /// Both constructors call init, so a failure to open the IIS configuration surfaces as a
        /// constructor exception.
        /// </summary>
        public WebSite2008IIS7(System.DirectoryServices.DirectoryEntry siteEntry) : base(siteEntry) { init(); }
        public WebSite2008IIS7(System.DirectoryServices.DirectoryEntry siteEntry, DirectoryEntry rootEntry) : base(siteEntry, rootEntry) { init();}

        #region Methods

        public void addBindDomain(string Domain)
        {
            // With an IP list of A and B and the domain example.com, this adds A:80:example.com
            // and B:80:example.com; an empty list adds nothing but still commits.
            List<string> arrIP = this.getIPList();
            this.addBindDomain(Domain, arrIP);
        }
        /// <summary>
        /// 添加站点域名
        /// </summary>
        /// <param name="IPAddressList">站点服务 需要添加到的IP列表</param>
        public void addBindDomain(string Domain, List<string> IPAddressList)
        {
            Domain = (Domain.Contains(@"xn--")) ? punycode_decode(Domain) : Domain;
            for (int i = 0; i < IPAddressList.Count; i++)
            {
                // The port in every stored binding is fixed at 80.
                this.m_siteEntry.Properties["ServerBindings"].Add(IPAddressList[i] + ":80:" + Domain);
            }

            this.m_siteEntry.CommitChanges();
        }
        public void addBindDomain(string Domain, string IPAddress)
        {
            Domain = (Domain.Contains(@"xn--")) ? punycode_decode(Domain) : Domain;
            this.m_siteEntry.Properties["ServerBindings"].Add(IPAddress + ":80:" + Domain);
            this.m_siteEntry.CommitChanges();
        }
        public void Dispose() { // 释放托管资源
            // Closes both entries and clears every field, so the object cannot be used after this.
            m_rootEntry.Close();
            m_siteEntry.Close();
            m_rootEntry = null;
            m_siteEntry = null;
            m_IISManager = null;
            m_AppHostConfiguration = null;
        }
      
        public IISVersion getIISVersion()
        {
            // WebSite checks this value before it touches ErrorMode or Mode.
            return IISVersion.IIS7;
        }
        public void init() {
            try {
                m_IISManager = new Microsoft.Web.Administration.ServerManager();
                m_AppHostConfiguration = m_IISManager.GetApplicationHostConfiguration();
            }
            catch (Exception ex) {
                throw ex;
            }
        }


        /// <summary>
        /// 注释：punycode用于中文域名编码 punnycode - 国际化域名在 IIS 中的处理方案
        /// IIS 7 管理类中文域名的处理
        /// </summary>
        /// <param name="domain">输入的UNICODE汉字编码</param>
        /// <returns>输出的punycode国际化编码域名</returns>
        private string puny_encode(string domain)
        {
            System.Globalization.IdnMapping idn = new IdnMapping();
            // IdnMapping.GetAscii gives the xn-- form of each Unicode label.
            return idn.GetAscii(domain);
        }
        /// <summary>
        /// punnycode - 国际化域名在 IIS 中的处理方案   
        /// 转化punnycode ACSII编码为unicode 中文汉字编码
        /// </summary>
        /// <param name="domain">punnycode</param>
        /// <returns>unicode</returns>
        private string punycode_decode(string domain)
        {
            System.Globalization.IdnMapping idn = new IdnMapping();
            // IdnMapping.GetUnicode throws ArgumentException for a label that is not valid
            // punycode, so a malformed xn-- domain fails before any binding is touched.
            return idn.GetUnicode(domain);
        }
        /// <summary>
        /// 移除域名绑定
        /// </summary>
        /// <param name="Domain">域名</param>
        /// IIS6和IIS7中都不支持中文域名的移除 ，需将中文域名转化为国际化域名xn-开头，如 www.[体育]news.com->www.xn--news-k24dg29wblam.com
        public void removeBindDomain(string Domain)
        {
            int index = -1;
            PropertyValueCollection ServerBindings = this.m_siteEntry.Properties["ServerBindings"];
            Domain = (Domain.Contains(@"xn--")) ? punycode_decode(Domain) : Domain;//域名国际化
            int count = ServerBindings.Count;
            for (int i = 0; i < count; i++)
            {
                string Str = ServerBindings[i].ToString();
                // The host is the text after the last colon, trimmed and compared
                // case-sensitively, so IP:80:Example.com does not match example.com.
                if (Str.Substring((Str.LastIndexOf(":") + 1)).Trim() == Domain)
                {
                    index = i;
                    // After a removal the count is refreshed and i steps back, so the binding that
                    // slid into slot i is checked too. Removing example.com from A:80:example.com,
                    // B:80:example.com and A:80:other.com drops the first two and keeps the third.
                    this.m_siteEntry.Properties["ServerBindings"].RemoveAt(i);
                    count = m_siteEntry.Properties["ServerBindings"].Count;
                    i--;
                }
            }
            // Nothing is committed when no binding matched.
            if (index > -1)
                this.m_siteEntry.CommitChanges();
        }
        /// <summary>
        /// 重置一个Domain
        /// 默认将80端口作为主机访问端口
        /// </summary>
        public void resetDomain(string Domain)
        {
            Domain = (Domain.Contains(@"xn--")) ? punycode_decode(Domain) : Domain;
            // Put replaces the whole ServerBindings list with this one value, which has an empty
            // IP part.
            this.m_siteEntry.Invoke("Put", new object[2] { "ServerBindings", ":80:" + Domain });
            this.m_siteEntry.CommitChanges();
        }
        /// <summary>
        /// 重置Domain 使主机绑定新的IP
        /// </summary>
        public void resetDomain(string Domain, List<string> IPList)
        {
            // Only the first IP is used; an empty list or an empty first entry throws before
            // anything changes.
            if (IPList.Count <= 0 || string.IsNullOrEmpty(IPList[0]))
            {
                throw new Exception("ip address list is empty");
            }
            Domain = (Domain.Contains(@"xn--")) ? punycode_decode(Domain) : Domain;
            this.m_siteEntry.Invoke("Put", new object[2] { "ServerBindings", IPList[0] + ":80:" + Domain });
            this.m_siteEntry.CommitChanges();
        }
        /// <summary>
        /// 重置Domain 使主机绑定新的IP
        /// </summary>
        public void resetDomain(string Domain, string IP)
        {
            Domain = (Domain.Contains(@"xn--")) ? punycode_decode(Domain) : Domain;
            this.m_siteEntry.Invoke("Put", new object[2] { "ServerBindings", IP + ":80:" + Domain });
            this.m_siteEntry.CommitChanges();
        }
        #endregion

        #region Properties

        public VHostErrorMode ErrorMode
        {
            get
            {
                // The section is fetched afresh for the location named by this site's
                // ServerComment, and the stored value is cast to VHostErrorMode.
                m_HttpErrorsSection = m_AppHostConfiguration.GetSection("system.webServer/httpErrors", this.ServerComment);
                return (VHostErrorMode)m_HttpErrorsSection.GetAttributeValue("errorMode");
            }
            set {
                // The enum is written as its name text, and the change is saved through the
                // ServerManager rather than the directory entry.
                String errorMode = Convert.ToString(value);
                m_HttpErrorsSection = m_AppHostConfiguration.GetSection("system.webServer/httpErrors", this.ServerComment);
                m_HttpErrorsSection.SetAttributeValue("errorMode", errorMode);
                m_IISManager.CommitChanges();
            }
        }

        public ManagedPipelineMode Mode
        {
            get {
                // Integrated is reported only while the site uses AppPool.Default; any other pool
                // reads as Classic.
                if (this.AppPoolId.Equals(AppPool.Default))
                {
                    return ManagedPipelineMode.Integrated;
                }
                else
                { 
                    return ManagedPipelineMode.Classic;
                }
            }
            set {
                        // Setting the mode moves the site to AppPool.Default or AppPool.Classic,
                        // so the pool carries the choice rather than a site setting.
                        if (ManagedPipelineMode.Integrated.Equals (value))
                        {
                            this.AppPoolId = (AppPool.Default);
                        }
                        else {
                            this.AppPoolId = (AppPool.Classic);
                        }
            }
        }

        
        #endregion
    }
}
