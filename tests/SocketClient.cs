using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A websocket client: each call sends a message and waits for the next reply. It ends by
    /// dropping its connection, so that the server's port is not left waiting out a closed
    /// connection (Mono counts those among a port's listeners, and NorraVio then moves off it).
    /// </summary>
    sealed class SocketClient : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly BlockingCollection<string> replies = new BlockingCollection<string>();

        /// <summary>origin: the Origin header a web page's socket sends, or null as a desktop program's.</summary>
        public SocketClient(string url, string origin = null)
        {
            if (origin != null)
                socket.Options.SetRequestHeader("Origin", origin);
            socket.ConnectAsync(new Uri(url), CancellationToken.None).Wait(30000);
            new Thread(Receive) { IsBackground = true }.Start();
        }

        void Receive()
        {
            var buffer = new byte[1 << 20];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    int length = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None).Result;
                        length += result.Count;
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    replies.Add(Encoding.UTF8.GetString(buffer, 0, length));
                }
            }
            catch (AggregateException)
            {
            }
        }

        public void Send(string message) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        public string Next()
        {
            Assert.True(replies.TryTake(out string reply, 30000), "no reply");
            return reply;
        }

        public JObject Ask(JObject message)
        {
            Send(message.ToString());
            return JObject.Parse(Next());
        }

        public WebSocketState State => socket.State;

        public void Dispose() => socket.Abort();
    }
}
