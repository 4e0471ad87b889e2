/*
 * IIS 6 site wrapper. Both constructors pass the directory entries to WebSiteBase, and
 * getIISVersion reports IIS6 so callers can branch on the server version.
 */
using System.Management;
using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class WebSite2003IIS6:WebSiteBase,WebSiteInterface
    {
        public WebSite2003IIS6(DirectoryEntry siteEntry)
            : base(siteEntry)
        { }

        public WebSite2003IIS6(DirectoryEntry siteEntry, DirectoryEntry rootEntry)
            : base(siteEntry, rootEntry)
        { }                                 

        public IISVersion getIISVersion()
        {
            return IISVersion.IIS6;
        }
  }

}
