/*
 * Runs remote administration commands on server instances installed as Windows services, and
 * reports each result as a JSON message over the shared websocket Ws. A log request copies one
 * instance's log files for each day into a zip made with 7za.exe, uploads it to the SFTP host and
 * replies with its location. Update and new-server requests unpack a release archive from the
 * release share, then restart or register the service. Most command methods return an empty string
 * on success or a message starting with "Ошибка: ", and the async entry points turn that into
 * ResultJson or ResultJsonError through SendResult. ServiceHelper reads and changes start modes
 * through WMI and advapi32, and the timer callbacks in Options and Collectors reconnect the socket
 * and report the instances.
 */
using GartaLor.Model;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using WebSocketSharp;

namespace GartaLor
{
    public partial class Service1 : ServiceBase
    {
        public partial class GartaLorFunc
        {
            public static int TimerCallBackTimeOut = 20000;
            /// <summary>
            /// Read once when the type is initialized; ConnectionCheck logs it when it reconnects.
            /// </summary>
            public static string Url = Properties.Settings.Default.Url;
            /// <summary>
            /// Root of the release folders; GetRelease looks in its Chain and RMS subfolders.
            /// Version reads the same layout through the drive letter S:.
            /// </summary>
            private static string _releasesPath = Properties.Settings.Default.ReleasesShare + @"\release_braratro";

            #region Обновление клиента
            /// <summary>
            /// Runs as async void, so the caller gets control back at the first await and never
            /// waits for the upload. Every failure inside the try ends as an error reply rather
            /// than an exception. With equal dates the name is
            /// logs_&lt;service&gt;_&lt;dd-MM-yyyy&gt;.zip; otherwise both dates are joined by an
            /// underscore.
            /// </summary>
            private static async void GetLogs(string posId, string machineName, string service, DateTime dateFrom,DateTime dateTo)
            {
                await Task.Delay(1000);
                // Whole days only. If dateTo is earlier than dateFrom, days is negative, so no
                // pass runs and the missing-file check below sends the "no logs" error.
                int days = dateTo.Subtract(dateFrom).Days;
                string error = string.Empty;
                string fileName = "logs_" + service + "_" + (days == 0 ? dateFrom.ToString("dd-MM-yyyy") + ".zip" : (dateFrom.ToString("dd-MM-yyyy") + "_" + dateTo.ToString("dd-MM-yyyy") + ".zip"));
                // Used only for the link in the reply. The upload itself goes into the folder
                // named after machineName on the same host and port.
                string ftpFilePath = "sftp://" + Properties.Settings.Default.SftpHost + ":20105/sftp_user/logs/" + machineName;

                var clientSFTP = new SFTPClient(Properties.Settings.Default.SftpHost, 20105, "sftp_user", "<sftp-password>");

                try
                {
                    // GetServerPath throws when no service has this name, and the catch below
                    // turns that into the error reply.
                    string logsServerPath = GetServerPath(service) + @"\logs";
                    // Each remote name that already contains the base name counts as one attempt,
                    // suffixed copies included. With two matches, logs_x.zip becomes
                    // logs_x(2).zip.
                    if (CheckLogsOnFtp(fileName, machineName, clientSFTP, out int attempt))
                    {
                        fileName = fileName.Replace(".zip", $"({attempt}).zip");
                    }

                    // A zip left by an earlier request is removed first. The bound is inclusive, so
                    // a two-day difference makes three passes. Every pass adds to the same zip,
                    // because 7-Zip's "a" command appends to an existing archive.
                    File.Delete(logsServerPath + "\\" + fileName);
                    for (int i = 0; i <= days; i++)
                    {
                        // A day with no matching files adds nothing, because CreateArchive returns
                        // before it calls the archiver.
                        CreateArchive(dateFrom.AddDays(i), fileName, logsServerPath);
                    }

                    // The zip exists only if at least one day had files, since the archiver was
                    // never started otherwise.
                    if (!File.Exists(logsServerPath + "\\" + fileName))
                    {
                        throw new Exception("На сервере отсутствуют логи за выбранный период.");
                    }
                    clientSFTP.UploadFile(logsServerPath + "\\" + fileName,machineName );
                    // The local zip is removed only after a successful upload; on failure it stays
                    // in the logs folder.
                    File.Delete(logsServerPath + "\\" + fileName);
                }
                catch (Exception e)
                {
                    // The reply carries only the message, while the log gets the full exception
                    // with its stack trace.
                    error = $"Ошибка: {e.Message}";
                    Logger.Log.Error($"{e}");
                }

                string msgResp = string.Empty;
                if (!string.IsNullOrEmpty(error))
                {
                    msgResp = new ResultJsonError(posId, error).ConvertToString();
                }
                else
                {
                    // The link includes the possibly suffixed file name, so it points at the file
                    // that was actually uploaded.
                    var logs = new LogsResponse(ftpFilePath + "/" + fileName, service,machineName);
                    msgResp = new ResultJson(posId, logs).ConvertToString();
            }

                Logger.Log.Info(msgResp);
                Ws.Send(msgResp);
        }

            /// <summary>
            /// Lists /logs/&lt;path&gt; on the SFTP host, where GetLogs passes machineName as path,
            /// and matches by substring on the name without .zip. A failed listing is logged and
            /// reported as no match, which leaves attempt at 0 and the name unchanged.
            /// </summary>
            private static bool CheckLogsOnFtp(string fileName, string path, SFTPClient clientSFTP, out int attempt)
            {
                attempt = 0;
                try
                {
                    var files = clientSFTP.GetDirectoryFiles("/logs/" + path);
                    var filtered = files.Where(f => f.Contains(fileName.Replace(".zip", "")));
                    if (filtered != null && filtered.Count() > 0)
                    {
                        attempt = filtered.Count();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error($"{ex}\n {path}\n {fileName}");
                }
                return false;
            }

            private static string CreateArchive(DateTime date, string archName, string logsPath)
            {
                List<string> files;
                // The filter is chosen by comparing date with the current day at the moment of
                // each call. For today it takes every file whose path lacks "zip", which covers
                // the live logs. For any other day it takes files whose path contains that day as
                // yyyy-MM-dd.
                files = Directory.GetFiles(logsPath).Where(f => (date.ToString("dd-MM-yyyy") == DateTime.Now.ToString("dd-MM-yyyy") ? !f.Contains("zip") : f.Contains(date.ToString("yyyy-MM-dd")))).ToList();

                if (files.Count == 0)
                {
                    return string.Empty;
                }

                // The temporary folder is named after the day and sits inside the logs folder. The
                // archiver receives the folder itself, so in the zip each day's files stay under
                // their own logs_<dd-MM-yyyy> folder.
                var logsTempPath = logsPath + "\\" + "logs_" + date.ToString("dd-MM-yyyy");

                CreatePathForArchiving(logsTempPath, files);

                ArchiveFile(logsPath + "\\" + archName, logsTempPath);
                // Not awaited: the folder is deleted ten seconds later, after the archiver has
                // already finished reading it.
                DeletePathAsync(logsTempPath);

                return logsPath + "\\" + archName;
            }

            /// <summary>
            /// A folder left by an earlier run is wiped first, so its old files cannot end up in
            /// the new archive. The files are then copied flat into it.
            /// </summary>
            private static void CreatePathForArchiving(string logsTempPath, List<string> files)
            {

                if (Directory.Exists(logsTempPath))
                {
                    Directory.Delete(logsTempPath, true);
                }

                Directory.CreateDirectory(logsTempPath);

                foreach (var file in files)
                {
                    // The last segment after a backslash is the bare file name. Overwrite is
                    // allowed, but all the files come from one folder, so their names do not
                    // collide.
                    File.Copy(file, logsTempPath + "\\" + file.Split('\\')[file.Split('\\').Length - 1], true);
                }
            }

            /// <summary>
            /// Gets the instance root from the service's PathName in WMI. The text between the
            /// first pair of double quotes is the executable. For "C:\Inst\Server\bin\app.exe"
            /// //RS//Inst this returns C:\Inst\Server. First throws when no service has that name.
            /// An unquoted PathName or one without \Server\ makes the split or Substring throw, and
            /// DataCollector relies on that throw to skip the service.
            /// </summary>
            private static string GetServerPath(string serviceName)
            {
                var svc = ServiceController.GetServices()
              .First(s => s.ServiceName == serviceName);

                // Backslashes and single quotes are escaped so the name is valid inside a WMI
                // object path in single quotes.
                var mngObj = new ManagementObject($"Win32_Service.Name='{svc.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'")}'");
                mngObj.Get();
                var executablePath = ((string)mngObj["PathName"]).Split(new char[] { '"' })[1];
                return executablePath.Substring(0, executablePath.IndexOf(@"\Server\")) + "\\Server";
            }
            #endregion

            #region ВерсияСервиса
            /// <summary>
            /// Sends one Version message for each release archive found, Chain archives first and
            /// then RMS archives, all with the same fixed Id. GetDisk is called outside the try, so
            /// its exception reaches the caller, while failures while listing are only logged.
            /// </summary>
            public static void Version()
            {
                GetDisk();
                try
                {

                    // Not anchored, so any name containing a digit, a dot, a digit, a dot and four
                    // digits matches, even inside a longer run of digits.
                    Regex regex = new Regex(@"[0-9]\.[0-9]\.[0-9][0-9][0-9][0-9]");
                    var pathReleases = @"S:\release_braratro\";

                    foreach (var item in Directory.GetFiles(pathReleases + @"Chain\"))
                    {
                        // The folder prefix, the marker text and the extension are removed from
                        // the full path. A file cexploded1.2.3456.7z in Chain gives 1.2.3456.
                        string chain = item.Replace("cexploded", "").Replace(pathReleases + @"Chain\", "").Replace(".7z", "");
                        if (regex.IsMatch(chain))
                        {

                            Model.Version ver = new Model.Version();
                            ver.Jsonrpc = "2.0";
                            ver.Id = "0448d713-9b3d-11ea-80f5-d8d38565926f";
                            ver.Method = "Version";
                            ver.VersionInfo = new VersionInfo[]
                            {   new VersionInfo()
                                {
                                    Chain = chain,
                                }
                            };

                            var json = JsonConvert.SerializeObject(ver, Formatting.Indented);
                            // The message is always sent; only its copy in the log depends on the
                            // FullLogging setting.
                            if (Properties.Settings.Default.FullLogging)
                            {
                                Logger.Log.Info(json);
                            }
                            //Ответ: получить все версии
                            Ws.Send(json);

                        }
                    }

                    foreach (var item in Directory.GetFiles(pathReleases + @"RMS\"))
                    {
                        // The RMS folder strips "exploded" instead, so exploded1.2.3456.7z gives
                        // 1.2.3456.
                        string rms = item.Replace("exploded", "").Replace(pathReleases + @"RMS\", "").Replace(".7z", "");
                        if (regex.IsMatch(rms))
                        {
                            Model.Version ver = new Model.Version();
                            ver.Jsonrpc = "2.0";
                            ver.Id = "0448d713-9b3d-11ea-80f5-d8d38565926f";
                            ver.Method = "Version";
                            ver.VersionInfo = new VersionInfo[] {
                                    new VersionInfo()
                                    {
                                        Rms = rms
                                    }
                                };
                            var json = JsonConvert.SerializeObject(ver, Formatting.Indented);
                            if (Properties.Settings.Default.FullLogging)
                            {
                                Logger.Log.Info(json);
                            }
                            //Ответ: получить все версии
                            Ws.Send(json);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log.Error(e);
                }
            }
            #endregion

            #region подключится к диску
            /// <summary>
            /// Maps the release share to drive S: by writing a net use command into a cmd.exe
            /// started with redirected input. The log line records only that the command was
            /// written, not whether the mapping succeeded.
            /// </summary>
            public static void GetDisk()
            {
                try
                {
                    Process p = new Process();
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.FileName = "cmd.exe";
                    p.Start();
                    p.StandardInput.WriteLine($@"net use s: {Properties.Settings.Default.ReleasesShare} /persistent:yes");
                    p.Close();
                    Logger.Log.Info("Команда выполнена");
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            #endregion

            #region Разархивация

            /// <summary>
            /// Распаковать указанный файл
            /// </summary>
            /// <param name="sourceArchive">Распаковывоемый файл</param>
            /// <param name="destination">Куда сохранить</param>
            public static void ExtractFile(string sourceArchive, string destination)
            {
                // The working directory is the folder of the running executable, next to which the
                // relative name 7za.exe is resolved.
                FileInfo fileInf = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);
                try
                {
                    string zipFileName = "7za.exe"; //Zip-архиватор, который способен обработать указанны файл
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.WorkingDirectory = fileInf.DirectoryName;
                    startInfo.FileName = zipFileName; //Zip-архиватор
                    //Определяем аргументы к Zip-архиватору:
                    // x - распаковать
                    // <имя файла> - Полный путь к сжимаемому файлу
                    // -o<путь> - Куда сохранить файлы
                    // -y - Отключить вопросы
                    startInfo.Arguments = "x \"" + sourceArchive + "\"" + " -o\"" + destination + "\"" + " -y";
                    Logger.Log.Info($"{startInfo.FileName} | {startInfo.Arguments}");
                    // The call blocks until the archiver exits. Only exceptions from starting it
                    // are caught and logged, so Update and NewServer continue after this call in
                    // every case.
                    using (var process = Process.Start(startInfo)) process.WaitForExit();
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"exploded не скопирован {e}");
                }
            }

            /// <summary>
            /// Создать архив с помощью архиватора
            /// </summary>
            /// <param name="archiveFullName">Полный путь к создоваемому файлу</param>
            /// <param name="sourcePath">Сжимаемый Файл или путь</param>
            public static void ArchiveFile(string archiveFullName, string sourcePath)
            {
                // Same process setup as ExtractFile; the archive path is given in full, so it does
                // not depend on this working directory.
                FileInfo fileInf = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);
                try
                {
                    string zipFileName = "7za.exe"; //Zip-архиватор, который будет архивировать файлы
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.WorkingDirectory = fileInf.DirectoryName;
                    startInfo.FileName = zipFileName; //Zip-архиватор
                    //Определяем аргументы к Zip-архиватору:
                    // a - создать новый архив или добавить файлы в существующий
                    // -tzip - создать zip-архив
                    // -mx5 - сжатие (-mx1 - мин, -mx9 - макс)
                    // -r0 - рекурсивный обход подкаталогов при поиске файлов для архивирования
                    // <имя файла> - Полный путь к создоваемому файлу
                    // <имя архивируемого файла/путь> - Сжимаемый Файл или путь
                    startInfo.Arguments = $"a -tzip -mx5 -r0 \"{archiveFullName}\" \"{sourcePath}\"";
                    Logger.Log.Info($"{startInfo.FileName} | {startInfo.Arguments}");
                    // Blocking here matters: GetLogs checks and uploads the zip right after the
                    // last pass, and CreateArchive schedules the deletion of its source folder.
                    using (var process = Process.Start(startInfo)) process.WaitForExit();
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"Архив не создан {e}");
                }
            }

            #region Удаление файлов
            /// <summary>
            /// Async void: returns at once, deletes the folder with its contents ten seconds later,
            /// and logs any failure instead of throwing.
            /// </summary>
            private static async void DeletePathAsync(string path)
            {
                try
                {
                    await Task.Delay(10000);
                    Directory.Delete(path, true);
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                }
            }

            /// <summary>
            /// Same delayed, logged deletion as DeletePathAsync, but for a single file.
            /// </summary>
            private static async void DeleteFileAsync(string fileName)
            {
                try
                {
                    await Task.Delay(10000);
                    File.Delete(fileName);
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                }
            }
            #endregion

            #region FTP

            /// <summary>
            /// link is the target URI and fileName the local file; the WebClient sends the given
            /// credentials.
            /// </summary>
            private static void UploadToFtp(string link, string fileName, NetworkCredential credentials)
            {
                new WebClient() { Credentials = credentials }.UploadFile(link, fileName);
            }

            /// <summary>
            /// Downloads link into the local file fileName with the given credentials.
            /// </summary>
            private static void DownloadFromFtp(string link, string fileName, NetworkCredential credentials)
            {
                new WebClient() { Credentials = credentials }.DownloadFile(link, fileName);
            }

            #endregion

            #endregion

            #region Команды
            /// <summary>
            /// Throws on failure; a disabled service is switched to Automatic before it is started.
            /// </summary>
            public static void StartService(string service)
            {
                // A service that is already running is left as it is. The one-minute wait throws a
                // timeout exception if the service has not reached Running by then.
                var svc = new ServiceController(service);
                if (ServiceHelper.GetServiceStartMode(svc) == ServiceStartMode.Disabled)
                {
                    ServiceHelper.ChangeStartMode(svc, ServiceStartMode.Automatic);
                }
                if (svc.Status != ServiceControllerStatus.Running)
                {
                    svc.Start();
                    svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                }
            }

            /// <summary>
            /// Stops the service; with changeStartMode it is also disabled, so nothing restarts it.
            /// </summary>
            public static string DisabledService(string service, bool changeStartMode = true)
            {
                try
                {
                    // The start mode is changed before the stop. Unlike StartService, failures are
                    // returned as text and not thrown, and an empty string means success.
                    var svc = new ServiceController(service);
                    if (changeStartMode)
                    {
                        ServiceHelper.ChangeStartMode(svc, ServiceStartMode.Disabled);
                    }
                    if (svc.Status != ServiceControllerStatus.Stopped)
                    {
                        svc.Stop();
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    }
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                    return "Ошибка: " + e.Message;
                }
            }

            public static string Restarting(string service)
            {
                // The empty action turns the stop-and-start sequence into a plain restart.
                return WhileStopped(service, () => { });
            }

            public static string DeleteLic(string path, string service)
            {
                // File.Delete does not fail on a missing license.txt, but it does fail when the
                // data folder itself is missing.
                return WhileStopped(service, () => File.Delete(path + @"\data\license.txt"));
            }

            /// <summary>
            /// Deleting the stored restrictions while the server is stopped resets them.
            /// </summary>
            public static string DeleteRestrictionsLic(string path, string service)
            {
                return WhileStopped(service, () => File.Delete(path + @"\data\RestrictionsState.dat"));
            }

            /// <summary>
            /// Plain text replacement of every occurrence. With port 8080 and newport 9090, each
            /// "port=8080" becomes "port=9090". If the old value is not in the file, the file is
            /// rewritten unchanged and the service is still restarted.
            /// </summary>
            public static string PortChange(string path, string newport, string port, string service)
            {
                string file = path + @"\resto.properties";
                return WhileStopped(service, () => File.WriteAllText(file, File.ReadAllText(file).Replace("port=" + port, "port=" + newport)));
            }

            /// <summary>
            /// Stops the service, runs action and starts the service again; the first failure ends
            /// the chain and becomes the error string.
            /// </summary>
            private static string WhileStopped(string service, Action action)
            {
                // false keeps the current start mode, so a restarted service does not end up
                // disabled. If the stop fails, the action is not run.
                string error = DisabledService(service, false);
                if (!string.IsNullOrEmpty(error))
                {
                    return error;
                }
                try
                {
                    // If the action throws, StartService is never reached and the service stays
                    // stopped.
                    action();
                    StartService(service);
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                    return "Ошибка: " + e.Message;
                }
            }

            /// <summary>
            /// param is the whole new text of resto.properties.
            /// </summary>
            public static string RestoPropertiesChange(string path, string param)
            {
                // Unlike PortChange, the file is written without stopping the service, so a
                // running instance keeps its old settings until it restarts.
                try
                {
                    File.WriteAllText(path + @"\resto.properties", param);
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                    return "Ошибка: " + e.Message;
                }
            }

            /// <summary>
            /// Exceptions from reading are not caught here, so they go to the caller, as in
            /// SendLicTxt.
            /// </summary>
            public static string SendRP(string path)
            {
                return File.ReadAllText(path + @"\resto.properties");
            }

            public static string SendLicTxt(string path)
            {
                return File.ReadAllText(path + @"\data\license.txt");
            }

            public static string MemJvmMx(string service, int JvmMx)
            {
                // The value is stored as a DWORD under the service's Java parameters key; JvmMs
                // below uses the same key.
                return SetRegistryValue(JvmKey(service), "JvmMx", JvmMx, RegistryValueKind.DWord);
            }

            public static string MemJvmMs(string service, int JvmMs)
            {
                return SetRegistryValue(JvmKey(service), "JvmMs", JvmMs, RegistryValueKind.DWord);
            }

            /// <summary>
            /// Procrun's key that holds the JVM memory of the service, in MB.
            /// </summary>
            private static string JvmKey(string service)
            {
                // The path includes Wow6432Node, so it names the 32-bit registry view explicitly
                // whatever the bitness of this process.
                return @"SOFTWARE\Wow6432Node\Apache Software Foundation\Procrun 2.0\" + service + @"\Parameters\Java";
            }

            public static string RenameDescription(string service, string description)
            {
                // Writes the Description value directly under the service's key in
                // CurrentControlSet\Services.
                return SetRegistryValue(@"SYSTEM\CurrentControlSet\Services\" + service, "Description", description, RegistryValueKind.String);
            }

            /// <summary>
            /// Sets a value of an existing key under HKLM; a missing key is an error.
            /// </summary>
            private static string SetRegistryValue(string keyName, string name, object value, RegistryValueKind kind)
            {
                try
                {
                    // Opened writable; OpenSubKey returns null for a missing key, which is turned
                    // into an error message here.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
                    {
                        if (key == null)
                        {
                            throw new Exception($"раздел реестра {keyName} не найден");
                        }
                        key.SetValue(name, value, kind);
                    }
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                    return "Ошибка: " + e.Message;
                }
            }

            /// <summary>
            /// Changes the display name through WMI, so the running service manager sees it at once.
            /// </summary>
            public static string RenameDisplayName(string service, string displayName)
            {
                try
                {
                    // Only DisplayName is set in the parameters of Change, and the parameters left
                    // null keep their current values. A nonzero ReturnValue is reported with its
                    // numeric code.
                    var mngObj = new ManagementObject($"Win32_Service.Name='{service.Replace("\\", "\\\\").Replace("'", "\\'")}'");
                    ManagementBaseObject inParams = mngObj.GetMethodParameters("Change");
                    inParams["DisplayName"] = displayName;
                    uint result = Convert.ToUInt32(mngObj.InvokeMethod("Change", inParams, null)["ReturnValue"]);
                    if (result != 0)
                    {
                        return $"Ошибка: Win32_Service.Change вернул {result}";
                    }
                    return string.Empty;
                }
                catch (Exception e)
                {
                    Logger.Log.Error($"{e}");
                    return "Ошибка: " + e.Message;
                }
            }

            /// <summary>
            /// Runs fire-and-forget like GetLogs and ends with exactly one message over Ws. A failed
            /// backup has sent its own error reply, so only the service is started again.
            /// </summary>
            private static async void Update(string posId, string service, string path, string version, string DBName, string MachineName, string Server)
            {
                // Order: disable and stop, back up the database, unpack the release, start.
                // StartService sets a disabled service back to Automatic, so both the
                // failed-backup path and the success path leave it Automatic. If the stop fails,
                // only its error is sent.
                await Task.Delay(1000);
                string error = DisabledService(service);
                if (string.IsNullOrEmpty(error))
                {
                    if (!TryBackupDB(DBName, MachineName, posId))
                    {
                        try
                        {
                            StartService(service);
                        }
                        catch (Exception e)
                        {
                            Logger.Log.Error($"{e}");
                        }
                        return;
                    }
                    try
                    {
                        // Server is passed to GetRelease as the folder kind. A missing version
                        // throws before extraction, which leaves the service stopped and disabled,
                        // and the error is sent. The archiver's -y option overwrites existing
                        // files in path.
                        ExtractFile(GetRelease(Server, version), path);
                        // Enables the service again, since DisabledService disabled it.
                        StartService(service);
                    }
                    catch (Exception e)
                    {
                        error = "Ошибка: " + e.Message;
                        Logger.Log.Error($"{e}");
                    }
                }
                SendResult(posId, error);
            }

            /// <summary>
            /// Installs a new instance from a release as the service DBName. check "true" takes a
            /// Chain release, anything else an RMS one.
            /// </summary>
            private static async void NewServer(string posId, string port, string DBName, string MachineName, string description, string timezone, string check, string version)
            {
                // The instance goes under Program Files\<DBName>\Server. The quoted executable
                // path that contains \Server\ is what GetServerPath and DataCollector later parse.
                await Task.Delay(1000);
                string error;
                try
                {
                    string archive = GetRelease(check == "true" ? "Chain" : "RMS", version);
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\" + DBName + "\\Server";
                    ExtractFile(archive, path);
                    // Four lines replace any resto.properties that came from the archive, and the
                    // port is taken from the request.
                    File.WriteAllLines(path + @"\resto.properties", new string[] { "port=" + port, "database.name=" + DBName, "database.server=" + MachineName, "timezone=" + timezone });
                    // binPath is the quoted executable followed by //RS//<DBName>. The exit code
                    // of sc.exe is not read; if creation failed, RenameDescription finds no
                    // service key and returns its error.
                    using (var process = Process.Start("sc.exe", $"create {DBName} binPath= \"\\\"{path}\\tomcat\\bin\\tomcat.exe\\\" //RS//{DBName}\" start= auto")) process.WaitForExit();
                    error = RenameDescription(DBName, description);
                    if (string.IsNullOrEmpty(error))
                    {
                        StartService(DBName);
                    }
                }
                catch (Exception e)
                {
                    error = "Ошибка: " + e.Message;
                    Logger.Log.Error($"{e}");
                }
                SendResult(posId, error);
            }

            /// <summary>
            /// The 7-Zip archive of version in the release folder of kind (RMS or Chain).
            /// </summary>
            private static string GetRelease(string kind, string version)
            {
                // Takes the first file in GetFiles order whose name contains version as a
                // substring. A missing folder throws DirectoryNotFoundException, which both
                // callers report as an error.
                string archive = Directory.GetFiles(_releasesPath + "\\" + kind).FirstOrDefault(f => Path.GetFileName(f).Contains(version));
                if (archive == null)
                {
                    throw new Exception($"Версия {version} не найдена.");
                }
                return archive;
            }

            private static void SendResult(string posId, string error)
            {
                // An empty error yields ResultJson; anything else yields ResultJsonError with the
                // text. The message is logged and then sent.
                string msgResp = string.IsNullOrEmpty(error) ? new ResultJson(posId).ConvertToString() : new ResultJsonError(posId, error).ConvertToString();
                Logger.Log.Info(msgResp);
                Ws.Send(msgResp);
            }
            #endregion

            #region Service

            public static class ServiceHelper
            {
                #region advapi32.dll Members

                /// <summary>
                /// Access right the handle needs so that ChangeServiceConfig may change the
                /// configuration.
                /// </summary>
                private const uint SERVICE_CHANGE_CONFIG = 0x00000002;

                //разрешен доступ ко всем объектам, связанным с диспетчером управления службами.
                private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
                /// <summary>
                /// Passed for every field that ChangeServiceConfig should keep as it is.
                /// </summary>
                private const uint SERVICE_NO_CHANGE = 0xffffffff;
                private const uint SERVICE_QUERY_CONFIG = 0x00000001;

                [DllImport("advapi32.dll")]
                public static extern int CloseServiceHandle(IntPtr hSCObject);

                [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", SetLastError = true, CharSet = CharSet.Unicode)]
                public static extern bool ChangeServiceConfig(
                    IntPtr hService,
                    uint nServiceType,
                    uint nStartType,
                    uint nErrorControl,
                    string lpBinaryPathName,
                    string lpLoadOrderGroup,
                    IntPtr lpdwTagId,
                    [In] char[] lpDependencies,
                    string lpServiceStartName,
                    string lpPassword,
                    string lpDisplayName);

                [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true, CharSet = CharSet.Auto)]
                private static extern IntPtr OpenService(
                    IntPtr hSCManager,
                    string lpServiceName,
                    uint dwDesiredAccess);

                [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
                public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);
                #endregion

                public static void ChangeStartMode(ServiceController svc, ServiceStartMode mode)
                {
                    // ServiceStartMode's values Automatic, Manual and Disabled equal the service
                    // manager's start types, which is why the cast at the call works.
                    var scManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                    if (scManagerHandle == IntPtr.Zero)
                        throw new ExternalException("Open Service Manager Error");

                    var serviceHandle = OpenService(
                        scManagerHandle,
                        svc.ServiceName,
                        SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                    if (serviceHandle == IntPtr.Zero)
                    {
                        // The manager handle is closed before the throw, so it is not left open
                        // when the service cannot be opened.
                        CloseServiceHandle(scManagerHandle);
                        throw new ExternalException("Open Service Error");
                    }

                    var result = ChangeServiceConfig(
                        serviceHandle,
                        SERVICE_NO_CHANGE,
                        (uint)mode,
                        SERVICE_NO_CHANGE,
                        null,
                        null,
                        IntPtr.Zero,
                        null,
                        null,
                        null,
                        null);
                    // ChangeServiceConfig's error code outlives these calls, which set none.
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(scManagerHandle);

                    if (result == false)
                    {
                        // Read after both handles are closed; this relies on SetLastError being
                        // set on the import and on CloseServiceHandle not setting one.
                        int nError = Marshal.GetLastWin32Error();
                        var win32Exception = new Win32Exception(nError);
                        throw new ExternalException("Could not change service start type: "
                            + win32Exception.Message);
                    }
                }

                public static ServiceStartMode GetServiceStartMode(ServiceController svc)
                {
                    // The name is escaped for the WQL string literal in the same way as in the WMI
                    // object paths.
                    ManagementObjectSearcher wmiService = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", svc.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'")));
                    if (wmiService == null)
                    {
                        return ServiceStartMode.Manual;
                    }

                    try
                    {
                        // Only the first row counts. Auto, Manual and Disabled map directly; any
                        // other mode, no row at all or a WMI failure all give Manual.
                        foreach (ManagementObject service in wmiService.Get())
                        {
                            var currentMode = service.GetPropertyValue("StartMode").ToString();
                            if (currentMode == "Auto")
                            {
                                return ServiceStartMode.Automatic;
                            }
                            else if (currentMode == "Manual")
                            {
                                return ServiceStartMode.Manual;
                            }
                            else if (currentMode == "Disabled")
                            {
                                return ServiceStartMode.Disabled;
                            }
                            return ServiceStartMode.Manual;
                        }
                    }
                    catch
                    {
                        return ServiceStartMode.Manual;
                    }

                    return ServiceStartMode.Manual;
                }
            }

            /// <summary>
            /// Holds the timer callback that keeps the websocket connected.
            /// </summary>
            public static class Options
            {
                /// <summary>
                /// Timer callback: when the socket is down, connects again with a new token.
                /// </summary>
                public static void ConnectionCheck(object state)
                {
                    // Every exception is logged here, so the timer callback itself never throws.
                    try
                    {
                        if (!Ws.IsAlive)
                        {
                            Logger.Log.Warn("Connection lost, reconnecting to " + Url);
                            StartWs();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error($"{e}");
                    }
                }
            }

            /// <summary>
            /// Holds the timer callback that reports this machine's instances.
            /// </summary>
            public static class Collectors
            {
                /// <summary>
                /// Timer callback: reports every instance of this machine in one Data message.
                /// </summary>
                public static void DataCollector(object state)
                {
                    try
                    {
                        var entries = new List<object>();
                        foreach (var svc in ServiceController.GetServices())
                        {
                            // Any exception from GetServerPath skips the service, so one with an
                            // unquoted PathName is left out too.
                            string path;
                            try
                            {
                                path = GetServerPath(svc.ServiceName);
                            }
                            catch (Exception)
                            {
                                // Not an instance: its executable path has no \Server\ folder.
                                continue;
                            }
                            // Each entry becomes a JSON object with these property names; status
                            // is the enum name, such as Running.
                            entries.Add(new
                            {
                                service = svc.ServiceName,
                                displayName = svc.DisplayName,
                                status = svc.Status.ToString(),
                                startMode = ServiceHelper.GetServiceStartMode(svc).ToString(),
                                path
                            });
                        }
                        // The @params member is serialized as "params". With no instances the
                        // message still goes out with an empty array.
                        Ws.Send(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = _agent_id, method = "Data", @params = entries }, Formatting.Indented));
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error($"{e}");
                    }
                }
            }
            #endregion
        }
    }
}
