/*
 * Launches an updater executable from the running program's folder once at start and then every
 * hour, through a static System.Timers.Timer. StartAutoUpdateTimer builds the timer, hooks
 * OnTimedEvent_Update and runs StartUpdater at once. Each elapsed event then calls StartUpdater
 * again on a thread-pool thread. Errors in setup or launch are logged and never thrown to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GartaLor.Model
{
    public class AutoUpdateTimer
    {
        private static Timer updateTimer;
        public static void StartAutoUpdateTimer()
        {
            try
            {
                Logger.Log.Info("Start Timer - Update");
                // 3600000 ms is one hour, and AutoReset keeps it firing at that interval.
                updateTimer = new Timer(3600000);
                updateTimer.Elapsed += OnTimedEvent_Update;
                updateTimer.AutoReset = true;
                updateTimer.Enabled = true;
                StartUpdater();
            }
            catch (Exception er)
            {
                Logger.Log.Error($"{er}");
            }
        }
        
        static void OnTimedEvent_Update(object source, ElapsedEventArgs e)
        {
            StartUpdater();
        }
        static void StartUpdater()
        {
            Logger.Log.Info("Check Updates");
            try
            {
                // The folder is found by lowercasing the full executable path and cutting out
                // "\gartalor.exe", so C:\Apps\GartaLor.exe gives c:\apps; the working directory
                // becomes all lowercase.
                string workingDirectory = new FileInfo(Process.GetCurrentProcess().MainModule.FileName).FullName.ToLower().Replace("\\gartalor.exe", "");

                ProcessStartInfo psi = new ProcessStartInfo() { WorkingDirectory = workingDirectory, FileName = "UpdateService.exe" };
                Process update = Process.Start(psi);
                // The updater is not waited for, and disposing only releases the handle; the ?.
                // covers Process.Start returning null.
                update?.Dispose();
            }
            catch (Exception er)
            {
                Logger.Log.Error($"{er}");
            }
        }
    }
    
}
