/*
 * Runs as a Windows service whose start hook begins an auto-update timer and then hands the agent
 * work to a background thread. That work reads an agent id from Agent.txt next to the executable
 * and POSTs it as JSON with the MAC address and local IP to obtain a token. It then opens a
 * WebSocket that sends the token in its Authorization header, and schedules connection-check and
 * data-collection timers. The static fields _agent_id, _token and Ws carry state between these
 * steps, and database backups send their failures back through Ws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Renci.SshNet; //ssh и scp
using System.Threading;

using System.Management;
using GartaLor.Properties;
using System.Net.Sockets;
using WebSocketSharp;
using Newtonsoft.Json;
using Microsoft.Data.SqlClient;

namespace GartaLor
{
    public partial class Service1 : ServiceBase
    {
        GartaLorFunc func;
        private IContainer components;

        public Service1()
        {
            InitializeComponent();
            // AutoLog makes ServiceBase write start and stop entries to the Application event log
            // on its own.
            this.CanStop = true;
            this.CanPauseAndContinue = true;
            this.AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            Logger.Log.Info($"FullLogging = {(Properties.Settings.Default.FullLogging)}");
            Model.AutoUpdateTimer.StartAutoUpdateTimer();
            func = new GartaLorFunc();
            // Work runs off the service control thread so OnStart returns at once instead of
            // waiting on HTTP and socket calls.
            Thread thread = new Thread(func.Work);
            thread.Start();            
        }

        protected override void OnStop()
        {
            Logger.Log.Info("Service is stopped.");
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent only sets ServiceName and never assigns components, so this
            // branch is skipped and only base.Dispose runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // 
            // Service1
            // 
            this.ServiceName = "gartaLor";
        }

        public partial class GartaLorFunc
        {
            /// <summary>
            /// Static and shared: written by both Register and GetToken, then sent in the token
            /// request.
            /// </summary>
            private static string _agent_id;
            private static string _token;
            /// <summary>
            /// Static so the timer callbacks and TryBackupDB can send through the same connection.
            /// </summary>
            public static WebSocket Ws;
            public static Timer CheckConnection;
            public static Timer Data;
            public static Timer Versions;

            public void Work()
            {
                try
                {
                    // Register swallows its own exceptions, so a missing Agent.txt does not stop
                    // the token request or the socket connection.
                    Register();
                    StartWs();
                    // The first check fires after 10 seconds, and later checks repeat every
                    // TimerCallBackTimeOut milliseconds.
                    CheckConnection = new Timer(Options.ConnectionCheck, null, 10000, TimerCallBackTimeOut);
                    if (Ws.IsAlive) 
                    {                        
                        Logger.Log.Info("Connection successed");
                    }
                    else 
                    {
                        Logger.Log.Warn("Couldn't connect to socket " + Url);
                        // Halves both the due time and the period, so with a period of 60000 an
                        // unconnected agent is checked every 30000 ms.
                        CheckConnection.Change(TimerCallBackTimeOut / 2, TimerCallBackTimeOut / 2);
                    }
                    // Data collection is scheduled whether or not the socket connected, with its
                    // first run after 30 seconds.
                    Data = new Timer(Collectors.DataCollector, null, 30000, TimerCallBackTimeOut);
                }
                catch (Exception ex)
                {                    
                    Logger.Log.Error($"{ex}");
                }
            }

            public static void StartWs()
            {
                // GetToken catches its own errors, so a failed request leaves _token at its
                // previous value, null on the first run, and the connection is still attempted.
                GetToken();
                Ws = new WebSocket(Url, new string[] { });
                {
                    Logger.Log.Info("Connecting");
                    Ws.CustomHeaders = new Dictionary<string, string>
                    {
                        {"Authorization", _token },
                    };
                    // Handlers are attached before Connect so that events raised during the
                    // handshake are not missed.
                    Ws.OnMessage += Ws_OnMessage;
                    Ws.OnError += Ws_OnError;
                    
                    Ws.Connect();
                    Logger.Log.Info("Connected");
                }
            }

            public static void GetToken()
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(Properties.Settings.Default.TokenUrl));
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Timeout = 20000;
                    FileInfo program = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);
                    // The last backslash-separated segment is the executable's file name, and
                    // Replace swaps it for Agent.txt, so C:\Svc\GartaLor.exe becomes
                    // C:\Svc\Agent.txt.
                    string[] array = program.ToString().Split('\\');
                    string file = program.ToString().Replace(array[array.Length-1], "Agent.txt");
                    Logger.Log.Info(file);
                    using (StreamReader sr = File.OpenText(file))
                    {
                        // Only the first line of Agent.txt is used as the id.
                        _agent_id = sr.ReadLine();
                    }
                    var json = JsonConvert.SerializeObject(new 
                    {
                        mac_address = RegisterService.Program.GetMACAddress(),
                        public_ip = RegisterService.Program.GetLocalIPAddress(),
                        agent_id = _agent_id
                    });
                    Logger.Log.Info(json);
                    var data = Encoding.UTF8.GetBytes(json);

                    using (var stream = httpWebRequest.GetRequestStream())
                        stream.Write(data, 0, data.Length);

                    using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        var result = new StreamReader(response.GetResponseStream()).ReadToEnd();

                        // The Token property of the deserialized TokenObtainPair becomes the
                        // Authorization header value, and it is sent without any scheme prefix.
                        _token = JsonConvert.DeserializeObject<Model.TokenObtainPair>(result).Token;
                    }
                    Logger.Log.Info("Token received");
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                }
            }

            private static void Register()
            {
                try
                {
                    // Removes every "GartaLor.exe" substring, so this only yields the folder
                    // when the executable has exactly that name.
                    string path = (new FileInfo(Process.GetCurrentProcess().MainModule.FileName)).ToString().Replace("GartaLor.exe", "");
                    Logger.Log.Info(path);
                    using (StreamReader sr = File.OpenText(path + "Agent.txt"))
                    {
                        _agent_id = sr.ReadLine();
                    }
                    Logger.Log.Info(_agent_id);
                }
                catch (Exception)
                {
                    Logger.Log.Info("not registered");
                }
            }

            /// <summary>
            /// Backs DBName up into the SQL Server's own backup folder. A failure is logged and sent
            /// as the error reply here, and false is returned.
            /// </summary>
            private static bool TryBackupDB(string DBName, string MachineName, string posId)
            {
                try
                {
                    // Connects by machine name only, so the default instance and the service
                    // account's credentials are used.
                    Server server = new Server(MachineName);
                    Backup backup = new Backup { Action = BackupActionType.Database, Database = DBName };
                    // The timestamp stops at minutes, so two backups of the same database within
                    // one minute map to the same .bak path.
                    backup.Devices.AddDevice($@"{server.BackupDirectory}\{DBName}_{DateTime.Now:dd-MM-yyyy_HH-mm}.bak", DeviceType.File);
                    backup.SqlBackup(server);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log.Error($"{ex}");
                    // The reply carries posId so the other end can match the failure to its
                    // request, and Ws must already have been set by StartWs.
                    Ws.Send(new Model.ResultJsonError(posId, "Ошибка: " + ex.Message).ConvertToString());
                    return false;
                }
            }

            private static void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
            {
                // Errors are only logged here, and the socket is not reopened from this handler.
                Logger.Log.Error(e.Message);
            }
        }
    }
}
