/*
 * Service shell around WebSitesServices. OnStart returns at once after launching a thread whose
 * Start call blocks in the accept loop. OnStop closes the listener before aborting that thread.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;

namespace com.lanlato.vhost.VHostSocket.VHostSystemService
{
    public class WebSiteServer : ServiceBase
    {
        private IContainer components = null;
        private System.Threading.Thread m_WorkThread = null;
        private WebSitesServices vhostServices = new WebSitesServices();

        public WebSiteServer() {
            InitializeComponent();

        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.ServiceName = "WebSiteServer";
        }

        private void startWork() {

            // Turns off saveLog's console echo; entries still go to the log files.
            vhostServices.DEBUG = false;
            vhostServices.Start();
        }
        protected override void OnStart(string[] args) {
            m_WorkThread = new Thread(new ThreadStart(startWork));
            m_WorkThread.Start();
        }

        protected override void OnStop() {
            // Asks the service controller for 4000 ms more before it treats the pending stop as
            // hung.
            RequestAdditionalTime(4000);
            vhostServices.Stop();
            if (m_WorkThread != null && m_WorkThread.IsAlive) m_WorkThread.Abort();
        }
    }
}
