/*
 * Handles each text message from the WebSocket server as a JSON-RPC-style command: reads the
 * method name and id, pulls arguments out of "params", calls the matching operation and sends a
 * result or error tagged with the same id. Most commands answer with a single reply built from the
 * error string their operation returns, where null or empty means success. Some commands send
 * extra messages themselves through Ws before the final reply, and some leave the reply empty so
 * that nothing is sent at the end.
 */
using System;
using System.ServiceProcess;
using WebSocketSharp;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GartaLor.Model;
using Root = GartaLor.Model.Root;
using Info = GartaLor.Model.Info;
using System.Data.SqlClient;

namespace GartaLor
{
    public partial class Service1 : ServiceBase
    {
        public partial class GartaLorFunc
        {
            /// <summary>
            /// Any exception after the typed parse is caught, logged and answered with a generic
            /// error carrying the request id, so one bad command does not break message handling.
            /// </summary>
            private static void Ws_OnMessage(object sender, MessageEventArgs e)
            {
                // Replies from the server that report success with status 200 are logged only when
                // FullLogging is on; everything else is always logged. The text is lowercased
                // first, so the match ignores case but still depends on the exact spacing in the
                // pattern.
                if (Properties.Settings.Default.FullLogging || !e.Data.ToLower().Contains("\"result\": {\"text\": \"success\", \"status\": 200"))
                    Logger.Log.Info($"Received from the server: {e.Data}");

                // This typed parse runs before the try block, so a failure here is not caught by
                // the handler below.
                JsonFunc json = JsonConvert.DeserializeObject<JsonFunc>(e.Data);

                // An empty response means nothing is sent at the end; the check after the switch
                // depends on this.
                string response = string.Empty;

                try
                {
                    // Arguments are read through a dynamic JObject, so a missing field yields null
                    // and the following ToString call throws, which the outer catch turns into a
                    // generic error reply.
                    dynamic parsed = JObject.Parse(e.Data);
                    dynamic service;

                    // The method name is matched exactly and case-sensitively.
                    switch (json.Method)
                    {
                        case "Starting":
                            #region Starting
                            service = parsed.@params.service.ToString();
                            try
                            {
                                // Unlike most commands, StartService reports failure by throwing,
                                // so the exception message is caught here and returned to the
                                // server as the error text.
                                StartService(service);
                                response = new ResultJson(json.Id).ConvertToString();
                            }
                            catch (Exception ex)
                            {
                                response = new ResultJsonError(json.Id, "Ошибка: " + ex.Message).ConvertToString();
                            }
                            #endregion
                            break;
                        case "Restarting":
                            #region Restarting
                            service = parsed.@params.service.ToString();
                            // Restarting and the similar cases below return an error string
                            // instead of throwing; null or empty means success.
                            string error = Restarting(service);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "DeleteLic":
                            #region DeleteLic
                            dynamic path = parsed.@params.path.ToString();
                            service = parsed.@params.service.ToString();
                            error = DeleteLic(path, service);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "ChangePort":
                            #region ChangePort
                            path = parsed.@params.path.ToString();
                            dynamic newport = parsed.@params.newport.ToString();
                            dynamic port = parsed.@params.port.ToString();
                            service = parsed.@params.service.ToString();
                            error = PortChange(path, newport, port, service);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "ChangeRestoProperties":
                            #region ChangeRestoProperties
                            path = parsed.@params.path.ToString();
                            dynamic restoPropertiesChange = parsed.@params.param.ToString();
                            // On success the server gets two messages: the plain acknowledgement
                            // sent immediately, then a Root reply holding the properties that
                            // SendRP reads back from the same path after the change.
                            error = RestoPropertiesChange(path, restoPropertiesChange);
                            if (String.IsNullOrEmpty(error))
                            {
                                Ws.Send(new ResultJson(json.Id).ConvertToString());
                                response = new Root(json.Id, path, new Info(restoProperties: SendRP(path))).ConvertToString();
                            }
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "MemJvmMx":
                            #region MemJvmMx
                            // JvmMx is read as a JSON number and converted to int without
                            // ToString; a non-numeric value throws and goes to the outer catch.
                            int JvmMx = Convert.ToInt32(parsed.@params.JvmMx);
                            service = parsed.@params.service.ToString();
                            error = MemJvmMx(service, JvmMx);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "MemJvmMs":
                            #region MemJvmMs
                            int JvmMs = Convert.ToInt32(parsed.@params.JvmMs);
                            service = parsed.@params.service.ToString();
                            error = MemJvmMs(service, JvmMs);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "RenameDescription":
                            #region RenameDescription
                            // The description stays a token here and is turned into a string only
                            // when passed to RenameDescription.
                            dynamic param = parsed.@params.description;
                            service = parsed.@params.service.ToString();
                            error = RenameDescription(service, param.ToString());
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "RenameDisplayName":
                            #region RenameDisplayName
                            param = parsed.@params.displayName.ToString();
                            service = parsed.@params.service.ToString();
                            error = RenameDisplayName(service, param);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "BackupDB":
                            #region BackupDB
                            dynamic DBName = parsed.@params.DBName.ToString();
                            dynamic MachineName = parsed.@params.MachineName.ToString();
                            // The acknowledgement is built after TryBackupDB returns, whatever
                            // happened inside it, because this code does not check any result from
                            // the call.
                            TryBackupDB(DBName, MachineName, json.Id);
                            response = new ResultJson(json.Id).ConvertToString();
                            #endregion
                            break;
                        case "GetLogs":
                            #region GetLogs
                            MachineName = parsed.@params.MachineName.ToString();
                            service = parsed.@params.service.ToString();
                            // DateTime.Parse uses the service's current culture, so the date text
                            // must match that format or the outer catch answers with a generic
                            // error.
                            DateTime dateFrom = DateTime.Parse(parsed.@params.dateFrom.ToString());
                            DateTime dateTo = DateTime.Parse(parsed.@params.dateTo.ToString());
                            // The range is put in order before the call. For example, dateFrom 10
                            // and dateTo 5 become GetLogs(id, machine, service, 5, 10). The break
                            // inside the if leaves the switch so GetLogs is not called twice.
                            if (dateTo >= dateFrom)
                            {
                                // GetLogs receives the request id and response stays empty, so
                                // this handler sends no reply of its own for this command.
                                GetLogs(json.Id, MachineName, service, dateFrom, dateTo);
                                break;
                            }
                            GetLogs(json.Id, MachineName, service, dateTo, dateFrom);
                            #endregion
                            break;
                        case "Update":
                            #region Update
                            service = parsed.@params.service.ToString();
                            path = parsed.@params.path.ToString();
                            dynamic version = parsed.@params.version.ToString();
                            DBName = parsed.@params.DBName.ToString();
                            MachineName = parsed.@params.MachineName.ToString();
                            dynamic Server = parsed.@params.Server.ToString();
                            // Update gets the request id and leaves response empty, so any reply
                            // has to come from inside Update.
                            Update(json.Id, service, path, version, DBName, MachineName, Server);
                            #endregion
                            break;
                        case "NewServer":
                            #region NewServer
                            port = parsed.@params.port.ToString();
                            DBName = parsed.@params.DBName.ToString();
                            MachineName = parsed.@params.MachineName.ToString();
                            dynamic description = parsed.@params.description.ToString();
                            dynamic timezone = parsed.@params.timezone.ToString();
                            dynamic check = parsed.@params.check.ToString();
                            version = parsed.@params.version.ToString();
                            // NewServer also gets the request id and leaves response empty, so
                            // this handler sends nothing at the end.
                            NewServer(json.Id, port, DBName, MachineName, description, timezone, check, version);
                            #endregion
                            break;
                        case "DetailedInfo":
                            #region DetailedInfo
                            // DetailedInfo produces three messages in this order: the
                            // acknowledgement, the properties read from path, and finally the
                            // license text, which is sent after the switch.
                            Ws.Send(new ResultJson(json.Id).ConvertToString());
                            path = parsed.@params.path.ToString();
                            dynamic restoProperties = SendRP(path);
                            string propertiesResponse = new Root(json.Id, path, new Info(restoProperties: restoProperties)).ConvertToString();
                            Ws.Send(propertiesResponse);
                            Logger.Log.Info(propertiesResponse);
                            dynamic license = SendLicTxt(path);
                            response = new Root(json.Id, path, new Info(license: license)).ConvertToString();
                            // Version() runs before the license reply stored in response is sent,
                            // so anything it sends goes out ahead of that reply.
                            Version();
                            #endregion
                            break;
                        case "DeleteRestrictionsLic":
                            #region DeleteRestrictionsLic
                            path = parsed.@params.path.ToString();
                            service = parsed.@params.service.ToString();
                            error = DeleteRestrictionsLic(path, service);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        case "DisabledService":
                            #region DisabledService
                            service = parsed.@params.service.ToString();
                            // changeStartMode is passed as false explicitly; whatever that flag
                            // controls in DisabledService is always off for this command.
                            error = DisabledService(service, changeStartMode: false);
                            if (String.IsNullOrEmpty(error))
                                response = new ResultJson(json.Id).ConvertToString();
                            else
                                response = new ResultJsonError(json.Id, error).ConvertToString();
                            #endregion
                            break;
                        default:
                            // A message with no method name gets no reply at all. Any other
                            // unknown name gets an error naming the method.
                            if (!String.IsNullOrEmpty(json.Method))
                                response = new ResultJsonError(json.Id, $"Eroor. Method({json.Method}) not allowed.").ConvertToString();
                            break;
                    }

                    // Nothing is sent when the method name is empty or the case left response
                    // empty, for example GetLogs, Update and NewServer.
                    if (!String.IsNullOrEmpty(json.Method) && !String.IsNullOrEmpty(response))
                    {
                        Ws.Send(response);
                        Logger.Log.Info(response);
                    }
                }
                catch (Exception exc)
                {
                    // The full exception, including its stack trace, goes to the log, but the
                    // server only gets a ResultJsonError built from the id alone.
                    Logger.Log.Error("Error " + exc.ToString());
                    Ws.Send(new ResultJsonError(json.Id).ConvertToString());
                }
            }
        }
    }
}
