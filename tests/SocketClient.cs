using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    /// <summary>A websocket client: each call sends a message and waits for the next reply.</summary>
    sealed class SocketClient : IDisposable
    {
        readonly WebSocket socket;
        readonly BlockingCollection<string> replies = new BlockingCollection<string>();

        public SocketClient(string url)
        {
            socket = new WebSocket(url);
            socket.OnMessage += (s, e) => replies.Add(e.Data);
            socket.Connect();
        }

        public void Send(string message) => socket.Send(message);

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

        public void Dispose() => ((IDisposable)socket).Dispose();
    }
}
