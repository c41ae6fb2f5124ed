using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GartaLor.Tests
{
    /// <summary>
    /// The control server stand-in on 127.0.0.1 and the agent connected to it, as the service joins them.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public const int Port = 18765;
        public readonly ControlServer.ControlServer Server = new ControlServer.ControlServer(Port);
        public readonly string AgentId;

        public AgentFixture()
        {
            // Mono's settings provider reads the entry assembly's config, and the test domain has
            // none, so the agent's settings are taken from this project's App.config here.
            var settings = (ApplicationSettingsBase)typeof(Service1).Assembly.GetType("GartaLor.Properties.Settings").GetProperty("Default").GetValue(null);
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/GartaLor.Properties.Settings");
            foreach (SettingElement setting in section.Settings)
                settings[setting.Name] = setting.Value.ValueXml.InnerText;

            Server.Start();
            using (var web = new WebClient())
                AgentId = (string)JObject.Parse(web.UploadString($"http://127.0.0.1:{Port}/agents/register/", "{\"name\":\"tests\"}"))["id"];
            Connect(AgentId);
        }

        /// <summary>
        /// Writes Agent.txt where GetToken reads it and starts the socket.
        /// </summary>
        public static void Connect(string agentId)
        {
            File.WriteAllText("Agent.txt", agentId);
            Service1.GartaLorFunc.StartWs();
        }

        public void Drop()
        {
            Server.DropAgents();
            Assert.True(SpinWait.SpinUntil(() => !Service1.GartaLorFunc.Ws.IsAlive, 5000));
        }

        /// <summary>
        /// Sends one JSON-RPC command and returns the agent's replies to it.
        /// </summary>
        public List<JObject> Call(string method, object @params, int count = 1, int timeoutMs = 10000)
        {
            var id = Guid.NewGuid().ToString();
            Server.Send(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id, method, @params }));
            return Server.Replies(id, count, timeoutMs);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
