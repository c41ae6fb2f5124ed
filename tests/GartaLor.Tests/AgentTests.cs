using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using GartaLorFunc = GartaLor.Service1.GartaLorFunc;

namespace GartaLor.Tests
{
    [Collection("agent")]
    public class AgentTests
    {
        private readonly AgentFixture _f;

        public AgentTests(AgentFixture f)
        {
            _f = f;
        }

        [Fact]
        public void Connect_GetsATokenOnlyForARegisteredAgent()
        {
            _f.Drop();
            AgentFixture.Connect(Guid.NewGuid().ToString());
            Assert.False(GartaLorFunc.Ws.IsAlive);

            // Counting accepted sockets before the valid connect shows that exactly one new
            // handshake got through.
            int connections = _f.Server.Connections.Count;
            AgentFixture.Connect(_f.AgentId);
            Assert.True(GartaLorFunc.Ws.IsAlive);
            Assert.Equal(connections + 1, _f.Server.Connections.Count);
        }

        [Fact]
        public void ConnectionCheck_ReconnectsWithANewToken()
        {
            // Connections holds the Authorization header of each accepted socket, so its last
            // entry is the token now in use.
            string token = _f.Server.Connections.Last();
            _f.Drop();
            GartaLorFunc.Options.ConnectionCheck(null);
            Assert.True(GartaLorFunc.Ws.IsAlive);
            Assert.NotEqual(token, _f.Server.Connections.Last());
        }

        [Fact]
        public void UnknownMethod_IsNotAllowed()
        {
            var reply = Assert.Single(_f.Call("Reboot", new { }));
            Assert.Equal("Eroor. Method(Reboot) not allowed.", (string)reply["error"]);
        }

        [Fact]
        public void MessageWithoutMethod_GetsNoReply()
        {
            // A message shaped like a reply, with a result and no method, must be ignored; Replies
            // gives an empty list once its 2000 ms wait ends.
            var id = Guid.NewGuid().ToString();
            _f.Server.Send(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id, result = new { text = "success", status = 200 } }));
            Assert.Empty(_f.Server.Replies(id, 1, 2000));
        }

        [Fact]
        public void ChangeRestoProperties_WritesTheFile_AndSendsItBack()
        {
            string path = NewInstance();
            // Two replies are expected in arrival order: an OK, then a Root message whose info
            // holds the file text as written.
            var replies = _f.Call("ChangeRestoProperties", new { path, param = "port=9090\ntimezone=UTC" }, 2);
            Assert.Equal("OK", (string)replies[0]["result"]);
            Assert.Equal("port=9090\ntimezone=UTC", (string)replies[1]["info"]["restoProperties"]);
            Assert.Equal("port=9090\ntimezone=UTC", File.ReadAllText(Path.Combine(path, "resto.properties")));
        }

        [Fact]
        public void DetailedInfo_SendsPropertiesThenLicence()
        {
            string path = NewInstance();
            // Three replies: OK, then resto.properties from the instance folder, then license.txt
            // from its data subfolder, each in its own message.
            var replies = _f.Call("DetailedInfo", new { path }, 3);
            Assert.Equal("OK", (string)replies[0]["result"]);
            Assert.Equal("port=8080", (string)replies[1]["info"]["restoProperties"]);
            Assert.Equal("licence", (string)replies[2]["info"]["license"]);

            // A folder with neither file still gets two replies, the second carrying an error
            // instead of info.
            replies = _f.Call("DetailedInfo", new { path = Directory.CreateDirectory(Path.Combine(path, "empty")).FullName }, 2);
            Assert.NotNull(replies[1]["error"]);
        }

        [Theory]
        [InlineData("MemJvmMx", "JvmMx", 1024)]
        [InlineData("MemJvmMs", "JvmMs", 256)]
        [InlineData("RenameDescription", "description", "Касса 1")]
        public void RegistryCommands_SetAValueOfAnExistingKeyOnly(string method, string param, object value)
        {
            string service = "gartalor-test-" + method;
            // Description lives on the service's own key; the Java heap sizes live under the
            // 32-bit Procrun key, in Parameters\Java.
            string serviceKey = method == "RenameDescription" ? @"SYSTEM\CurrentControlSet\Services\" + service : @"SOFTWARE\Wow6432Node\Apache Software Foundation\Procrun 2.0\" + service;
            string key = method == "RenameDescription" ? serviceKey : serviceKey + @"\Parameters\Java";
            var @params = new JObject { ["service"] = service, [param] = JToken.FromObject(value) };

            // Before the key exists, the command must fail rather than create it.
            Assert.StartsWith("Ошибка: ", (string)Assert.Single(_f.Call(method, @params))["error"]);

            Registry.LocalMachine.CreateSubKey(key).Dispose();
            try
            {
                Assert.Equal("OK", (string)Assert.Single(_f.Call(method, @params))["result"]);
                // The value name is Description for a rename and the parameter name, such as
                // JvmMx, otherwise.
                using (var created = Registry.LocalMachine.OpenSubKey(key))
                    Assert.Equal(value, created.GetValue(method == "RenameDescription" ? "Description" : param));
            }
            finally
            {
                // Deleting the service key tree also removes the Parameters\Java subkey made
                // above, even when an assertion failed.
                Registry.LocalMachine.DeleteSubKeyTree(serviceKey);
            }
        }

        [Theory]
        [InlineData("Starting", "{'service':'gartalor-none'}", 1)]
        [InlineData("Restarting", "{'service':'gartalor-none'}", 1)]
        [InlineData("DisabledService", "{'service':'gartalor-none'}", 1)]
        [InlineData("DeleteLic", "{'service':'gartalor-none','path':'/tmp/gartalor-none'}", 1)]
        [InlineData("DeleteRestrictionsLic", "{'service':'gartalor-none','path':'/tmp/gartalor-none'}", 1)]
        [InlineData("ChangePort", "{'service':'gartalor-none','path':'/tmp/gartalor-none','port':'8080','newport':'9090'}", 1)]
        [InlineData("RenameDisplayName", "{'service':'gartalor-none','displayName':'Касса'}", 1)]
        [InlineData("GetLogs", "{'service':'gartalor-none','MachineName':'pos1','dateFrom':'2026-12-02','dateTo':'2026-12-01'}", 1)]
        [InlineData("BackupDB", "{'DBName':'gartalor_none','MachineName':'127.0.0.1'}", 2)]
        [InlineData("Update", "{'service':'gartalor-none','path':'/tmp/gartalor-none','version':'9.9.9999','DBName':'gartalor_none','MachineName':'127.0.0.1','Server':'RMS'}", 1)]
        [InlineData("NewServer", "{'port':'8080','DBName':'gartalor_none','MachineName':'127.0.0.1','description':'Касса','timezone':'UTC','check':'true','version':'9.9.9999'}", 1)]
        public void WindowsCommands_ReplyWithTheirError_AndTheAgentStaysConnected(string method, string @params, int count)
        {
            // Each case targets names such as gartalor-none and expects the command to fail; the
            // 60 s wait leaves room for slow commands, and count fixes how many replies must come.
            var replies = _f.Call(method, JObject.Parse(@params), count, 60000);
            Assert.Equal(count, replies.Count);
            Assert.StartsWith("Ошибка: ", (string)replies[0]["error"]);
            // BackupDB is the only case with two replies: its error first, then an OK.
            if (count == 2)
                Assert.Equal("OK", (string)replies[1]["result"]);
            Assert.True(GartaLorFunc.Ws.IsAlive);
        }

        /// <summary>
        /// A Server folder with resto.properties and the licence file.
        /// </summary>
        private static string NewInstance()
        {
            // For a temp folder T and a new guid G, this creates T/G/Server/data and returns
            // T/G/Server, the path the commands take.
            string path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Server", "data")).Parent.FullName;
            File.WriteAllText(Path.Combine(path, "resto.properties"), "port=8080");
            File.WriteAllText(Path.Combine(path, "data", "license.txt"), "licence");
            return path;
        }
    }
}
