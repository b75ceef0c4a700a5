/*
 * Registers, removes or runs the agent as a Windows service. With exactly one argument, "-install"
 * or "-uninstall", it passes its own assembly path to ManagedInstallerClass.InstallHelper, which
 * runs the RunInstaller-marked installer class below. With any other arguments it hands an
 * AlohaService to ServiceBase.Run, which returns only once the service control manager stops it.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace AlohaWindowsService
{
    class Program
    {
        static void Main(string[] args)
        {
            string path = Assembly.GetExecutingAssembly().Location;
            if (args.Length == 1 && args[0] == "-install")
            {
                ManagedInstallerClass.InstallHelper(new[] { path });
            }
            else if (args.Length == 1 && args[0] == "-uninstall")
            {
                // The "/u" switch ahead of the path makes InstallHelper uninstall instead of
                // install.
                ManagedInstallerClass.InstallHelper(new[] { "/u", path });
            }
            else
            {
                ServiceBase.Run(new AlohaService());
            }
        }
    }

    public class AlohaService : ServiceBase
    {
        public AlohaService()
        {
            ServiceName = "AlohaWindowsService";
        }
    }

    [RunInstaller(true)]
    public class AlohaServiceInstaller : Installer
    {
        public AlohaServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            // This name has to match the ServiceName set in the AlohaService constructor, or the
            // installed entry and the running service would not correspond.
            Installers.Add(new ServiceInstaller { ServiceName = "AlohaWindowsService", StartType = ServiceStartMode.Automatic });
        }
    }
}
