/*
 * Runs the process as a Windows service by handing a single WebSiteServer instance to
 * ServiceBase.Run, which blocks until the service stops.
 */
using System.ServiceProcess;


namespace com.lanlato.vhost.VHostSocket.VHostSystemService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new WebSiteServer() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
