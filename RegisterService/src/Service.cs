/*
 * Installs the gartaLor Windows service, if it is not already present, by running the .NET 4
 * InstallUtil on GartaLor.exe through a cmd.exe process fed on standard input. It then tries to
 * start the service. Because StartService is called from the finally block, the start attempt
 * happens even when the existence check or the install step throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace RegisterService
{
    public class Service
    {
        public static void TryInstallAndStart()
        {
            try
            {
                ServiceController serviceController = null;

                try
                {
                    // Creating the controller does not check the service; reading DisplayName
                    // does, and it throws when no such service exists, which the catch turns into
                    // null to select the install branch.
                    serviceController = new ServiceController("gartaLor");
                    Console.WriteLine($"Служба установлена {serviceController.ServiceName}({ serviceController.DisplayName})");
                }
                catch (Exception)
                {
                    serviceController = null;
                }
                

                if (serviceController == null)
                {
                    Console.WriteLine($"Устанавливаю службу gartaLor");

                    // Cmd line
                    string frameworkPath;
                    // The 64-bit framework folder is preferred, and the 32-bit one is assumed
                    // otherwise.
                    if (Directory.Exists(@"C:\Windows\Microsoft.NET\Framework64\v4.0.30319"))
                    {
                        frameworkPath = @"C:\Windows\Microsoft.NET\Framework64\v4.0.30319";
                    }
                    else
                    {
                        frameworkPath = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319";
                    }

                    // The newline separates two shell commands, a cd into the framework folder and
                    // the InstallUtil run; the full path to GartaLor.exe is built from the
                    // current directory, not the executable's folder.
                    var installUtilStr = $"cd {frameworkPath}\nInstallUtil.exe \"{Directory.GetCurrentDirectory() + "\\GartaLor.exe"}\"";

                    Process cmd = new Process();

                    cmd.StartInfo.FileName = "cmd.exe";
                    cmd.StartInfo.RedirectStandardInput = true;
                    cmd.StartInfo.UseShellExecute = false;
                    cmd.Start();

                    // Disposing the writer closes cmd's standard input, so cmd exits after running
                    // the queued commands and WaitForExit can return.
                    using (StreamWriter stdInput = cmd.StandardInput)
                    {
                        if (stdInput.BaseStream.CanWrite)
                        {
                            foreach (var str in installUtilStr.Split('\n'))
                            {
                                stdInput.WriteLine(str);
                                // Each command line is followed by a five-second pause, so the two
                                // lines take about ten seconds to write.
                                Thread.Sleep(5000);
                            }
                        }
                    }
                    cmd.WaitForExit();

                    // This is printed whenever cmd exits, whatever InstallUtil reported.
                    Console.WriteLine("Cлужба установлена");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            finally
            {
                StartService();
            }
        }

        private static void StartService()
        {
            try
            {
                Console.WriteLine("Запускаю службы");

                ServiceController serviceController = new ServiceController("gartaLor");
                Console.WriteLine(string.Format("Текущий статус - {0}", serviceController.Status));
                // Start is only requested when the service is not Running, so rerunning the tool
                // on a running service just prints its status.
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    // Start sends the request without waiting for the Running state, so the
                    // message below means only that the request was made.
                    serviceController.Start();
                    Console.WriteLine("Служба запущена");
                }

            }
            catch (Exception ex)
            { 
                Console.WriteLine(ex); 
            }
        }

    }
}
