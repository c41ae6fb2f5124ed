// Stand-in for the control server that GartaLor and RegisterService talk to: registration,
// tokens and the agents' WebSocket, on 127.0.0.1 only. Run as a program it is the operator's
// console; tests use the same class in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace ControlServer
{
    public class ControlServer
    {
        private const string AgentsPath = "/ws/agents/";
        private readonly HttpServer _http;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly List<string> _received = new List<string>();

        public ControlServer(int port)
        {
            _http = new HttpServer(IPAddress.Loopback, port);
            _http.OnPost += OnPost;
            _http.AddWebSocketService<Agent>(AgentsPath, agent => agent.Server = this);
        }

        /// <summary>
        /// Raised for each text line worth printing: connections and the agents' messages.
        /// </summary>
        public event Action<string> Output;

        /// <summary>
        /// Every agent id registered so far.
        /// </summary>
        public HashSet<string> Agents { get; } = new HashSet<string>();

        /// <summary>
        /// The Authorization header of every socket accepted so far, in order.
        /// </summary>
        public List<string> Connections { get; } = new List<string>();

        public void Start()
        {
            _http.Start();
        }

        public void Stop()
        {
            _http.Stop();
        }

        /// <summary>
        /// Sends the message to every connected agent.
        /// </summary>
        public void Send(string message)
        {
            _http.WebSocketServices[AgentsPath].Sessions.Broadcast(message);
        }

        /// <summary>
        /// Closes every agent's socket from the server side.
        /// </summary>
        public void DropAgents()
        {
            var sessions = _http.WebSocketServices[AgentsPath].Sessions;
            foreach (var id in sessions.IDs.ToList())
                sessions.CloseSession(id);
        }

        /// <summary>
        /// Waits until count agent messages carry this id, or the timeout ends; returns those that came.
        /// </summary>
        public List<JObject> Replies(string id, int count, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            List<JObject> replies;
            while (true)
            {
                lock (_received)
                    replies = _received.Select(JObject.Parse).Where(m => (string)m["id"] == id).ToList();
                if (replies.Count >= count || DateTime.UtcNow > end)
                    return replies;
                Thread.Sleep(100);
            }
        }

        private void OnPost(object sender, HttpRequestEventArgs e)
        {
            JObject request;
            using (var reader = new StreamReader(e.Request.InputStream, Encoding.UTF8))
                request = JObject.Parse(reader.ReadToEnd());
            object answer = null;
            lock (Agents)
            {
                switch (e.Request.Url.AbsolutePath)
                {
                    case "/agents/register/":
                        if (string.IsNullOrEmpty((string)request["name"]))
                        {
                            e.Response.StatusCode = 400;
                            break;
                        }
                        var id = Guid.NewGuid().ToString();
                        Agents.Add(id);
                        answer = new { id };
                        break;
                    case "/agents/token/":
                        if (!Agents.Contains((string)request["agent_id"] ?? string.Empty))
                        {
                            e.Response.StatusCode = 403;
                            break;
                        }
                        var token = Guid.NewGuid().ToString();
                        _tokens.Add(token);
                        answer = new { token };
                        break;
                    default:
                        e.Response.StatusCode = 404;
                        break;
                }
            }
            Print($"POST {e.Request.Url.AbsolutePath} {request.ToString(Formatting.None)} -> {e.Response.StatusCode}");
            if (answer != null)
            {
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                e.Response.ContentType = "application/json";
                e.Response.ContentLength64 = body.Length;
                e.Response.OutputStream.Write(body, 0, body.Length);
            }
            e.Response.Close();
        }

        /// <summary>
        /// A token opens one socket; a reconnect needs a new one.
        /// </summary>
        private bool Accepts(string token)
        {
            lock (Agents)
                return token != null && _tokens.Remove(token);
        }

        private void Print(string line)
        {
            Output?.Invoke(line);
        }

        public class Agent : WebSocketBehavior
        {
            internal ControlServer Server;

            public Agent()
            {
                // Checked during the handshake, so a socket without an issued token is refused.
                OriginValidator = origin => Server.Accepts(Context.Headers["Authorization"]);
            }

            protected override void OnOpen()
            {
                var token = Context.Headers["Authorization"];
                lock (Server.Connections)
                    Server.Connections.Add(token);
                Server.Print($"Agent connected, Authorization: {token}");
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                lock (Server._received)
                    Server._received.Add(e.Data);
                Server.Print(e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Server.Print("Agent disconnected");
            }
        }

        /// <summary>
        /// Operator console: the port is the first argument; each line typed is sent to the agents.
        /// </summary>
        public static void Main(string[] args)
        {
            var server = new ControlServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
            server.Output += Console.WriteLine;
            server.Start();
            Console.WriteLine($"Listening on 127.0.0.1:{server._http.Port}");
            string line;
            while ((line = Console.ReadLine()) != null)
                server.Send(line);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
