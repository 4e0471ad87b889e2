/*
 * InstallUtil finds this installer through RunInstaller(true) and runs both child installers,
 * which register a service named WebSiteServer that starts automatically and runs under
 * LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace com.lanlato.vhost.VHostSocket.VHostSystemService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName here must match the name WebSiteServer assigns itself in its own
        /// InitializeComponent.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Example Hosting";
            this.serviceInstaller1.DisplayName = "WebSiteServer";
            this.serviceInstaller1.ServiceName = "WebSiteServer";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
