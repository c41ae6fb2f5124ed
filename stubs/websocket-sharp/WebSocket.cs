// Stand-in for the websocket-sharp client build that has CustomHeaders, which no served package
// holds. Only the members GartaLor calls, built on System.Net.WebSockets.ClientWebSocket.
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace WebSocketSharp
{
    /// <summary>
    /// Unlike websocket-sharp's MessageEventArgs, this one carries only the text in Data, with no
    /// RawData, IsText or IsBinary.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string data)
        {
            Data = data;
        }

        public string Data { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class WebSocket
    {
        private readonly Uri _url;
        private readonly string[] _protocols;
        private readonly object _sendLock = new object();
        private ClientWebSocket _socket;

        public WebSocket(string url, params string[] protocols)
        {
            _url = new Uri(url);
            _protocols = protocols;
        }

        public Dictionary<string, string> CustomHeaders { get; set; }

        public event EventHandler<MessageEventArgs> OnMessage;

        public event EventHandler<ErrorEventArgs> OnError;

        /// <summary>
        /// websocket-sharp's IsAlive sends a ping and waits for the pong; here it only reads the
        /// socket state, so a connection that died unnoticed still counts as alive.
        /// </summary>
        public bool IsAlive => _socket != null && _socket.State == WebSocketState.Open;

        /// <summary>
        /// Blocks until the handshake ends; a failure raises OnError and leaves IsAlive false.
        /// </summary>
        public void Connect()
        {
            var socket = new ClientWebSocket();
            try
            {
                foreach (var protocol in _protocols)
                    socket.Options.AddSubProtocol(protocol);
                if (CustomHeaders != null)
                    foreach (var header in CustomHeaders)
                        if (header.Value != null)
                            socket.Options.SetRequestHeader(header.Key, header.Value);
                socket.ConnectAsync(_url, CancellationToken.None).Wait();
                _socket = socket;
                new Thread(Receive) { IsBackground = true }.Start(socket);
            }
            catch (Exception ex)
            {
                socket.Dispose();
                Error(ex);
            }
        }

        public void Send(string data)
        {
            try
            {
                var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(data));
                lock (_sendLock)
                    _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }

        private void Receive(object state)
        {
            var socket = (ClientWebSocket)state;
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var message = new List<byte>();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);

                    // Binary frames are dropped here, whereas websocket-sharp raises OnMessage for
                    // them too.
                    if (result.MessageType == WebSocketMessageType.Close)
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    else if (result.MessageType == WebSocketMessageType.Text)
                        Raise(Encoding.UTF8.GetString(message.ToArray()));
                }
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            finally
            {
                // A closed socket is disposed, so it gives its connection back at once.
                socket.Dispose();
            }
        }

        /// <summary>
        /// A handler's exception raises OnError and the loop goes on with the next message.
        /// </summary>
        private void Raise(string data)
        {
            try
            {
                OnMessage?.Invoke(this, new MessageEventArgs(data));
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }

        private void Error(Exception ex)
        {
            var inner = ex is AggregateException ? ex.GetBaseException() : ex;
            OnError?.Invoke(this, new ErrorEventArgs(inner.Message));
        }
    }
}
