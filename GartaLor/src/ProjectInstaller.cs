/*
 * Tells InstallUtil how to register the service: its process runs under a user account whose name
 * and password are read from Settings, and it starts automatically under the name Settings gives.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace GartaLor
{
    /// <summary>
    /// Installs the service when RegisterService runs InstallUtil on GartaLor.exe.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller
            {
                Account = ServiceAccount.User,
                Username = Settings.WinUserName,
                Password = Settings.WinUserPass
            });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = Settings.ServiceName,
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}
