/*
 * Starts the process as a Windows service by handing a new Service1 to the service control
 * manager.
 */
using System.ServiceProcess;

namespace GartaLor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new Service1());
        }
    }
}
