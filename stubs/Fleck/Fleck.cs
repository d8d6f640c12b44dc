// Stand-in for Fleck, a websocket server library that is not served: the members NorraVio calls,
// handing on to WebSocketSharp-netstandard's server. Each client connection is a behaviour on "/".
using System;
using System.Net;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => { };
    }

    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
        string Origin { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<Exception> OnError { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketServer : IDisposable
    {
        readonly string location;
        readonly WebSocketSharp.Server.WebSocketServer server;

        /// <summary>location: ws://host:port</summary>
        public WebSocketServer(string location)
        {
            this.location = location;
            var uri = new Uri(location);
            server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(uri.Host), uri.Port);
            // As Fleck does, the server logs through FleckLog only (its default, the console's
            // output, is a native-messaging host's channel to the browser).
            server.Log.Output = (data, file) => FleckLog.LogAction(LogLevel.Debug, data.Message, null);
        }

        /// <summary>Listens; config is called for each new connection to set its handlers.</summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            server.AddWebSocketService("/", () =>
            {
                var connection = new Connection();
                config(connection);
                return connection;
            });
            server.Start();
            FleckLog.LogAction(LogLevel.Info, "Server started at " + location, null);
        }

        public void Dispose() => server.Stop();

        class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            Action open = () => { }, close = () => { };
            Action<Exception> error = e => { };
            Action<string> message = m => { };

            Action IWebSocketConnection.OnOpen { get => open; set => open = value; }
            Action IWebSocketConnection.OnClose { get => close; set => close = value; }
            Action<Exception> IWebSocketConnection.OnError { get => error; set => error = value; }
            Action<string> IWebSocketConnection.OnMessage { get => message; set => message = value; }

            // Read when asked: the connection's end point is known once it is open.
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public string ClientIpAddress => Context.UserEndPoint.Address.ToString();
            public int ClientPort => Context.UserEndPoint.Port;
            public string Origin => Context.Origin;

            public new Task Send(string message) => Task.Run(() => base.Send(message));

            public void Close() => Context.WebSocket.Close();

            protected override void OnOpen() => open();
            protected override void OnClose(CloseEventArgs e) => close();
            protected override void OnError(ErrorEventArgs e) => error(e.Exception);
            protected override void OnMessage(MessageEventArgs e) => message(e.Data);
        }
    }
}
