using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TSPrintDynamicRedirection
{
    /// <summary>
    /// The installer that ManagedInstallerClass finds for "-install" and "-uninstall": the service
    /// under the name it gives itself, run as LocalSystem and started automatically.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "TSPrint Dynamic Redirection", StartType = ServiceStartMode.Automatic });
        }
    }
}
