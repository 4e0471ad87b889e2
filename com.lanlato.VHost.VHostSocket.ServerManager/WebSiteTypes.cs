using System.Collections.Generic;
using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// web service status
    /// </summary>
    public enum WebSiteState
    {
        /// <summary>
        /// pause running
        /// </summary>
        Pause = 6,

        /// <summary>
        /// running
        /// </summary>
        Run=2,

        /// <summary>
        /// stop
        /// </summary>
        Stop=4
    }

    /// <summary>
    /// custom error letter mode
    /// </summary>
    public enum VHostErrorMode
    {
        /// <summary>
        /// lan user shows detailed webpage query, the other user show the tilte, and attach the custom error information
        /// </summary>
        DetailedLocalOnly=0,

       /// <summary>
       /// custom error page, you can use it to redirect the user to the specific URL or built-in error page.
       /// </summary>
        Custom=1,

        /// <summary>
        /// detailed webpage query
        /// </summary>
        Detailed=2
    }

    /// <summary>
    /// The two lists are parallel by index, one subnet per IP address.
    /// </summary>
    public struct IPAddressInfo
    {
        public List<string> IPAddrList;
        public List<string> SubnetList;
    }

    /// <summary>
    /// if use the IIS 7.0, SilverLight require managed type as Integrated
    /// </summary>
    public enum ManagedPipelineMode
    {
        /// <summary>
        /// The numbers are fixed, with Classic as 2 and Integrated as 1, so do not reorder them.
        /// </summary>
        Classic = 2,
        Integrated = 1
    }
}
