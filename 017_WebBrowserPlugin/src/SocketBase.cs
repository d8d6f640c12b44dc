using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Calls a function of the in-house browser by name with its JSON arguments, over the browser's
    /// pipe, and hands the reply's results (an array) to the callback; with no reply it is not called.
    /// </summary>
    static class SocketBase
    {
        static readonly InternalBrowserMessageClient client = new InternalBrowserMessageClient();

        public static void callback(int id, string func, string args, Action<JArray> done)
        {
            if (!client.Connect(3000))
                return;
            var msg = new JObject
            {
                ["uuid"] = InternalBrowserMessageClient.GetMessageId().ToString(),
                ["commandName"] = func,
                ["id"] = id,
                ["args"] = args
            };
            JArray results = null;
            var wait = new AutoResetEvent(false);
            client.SendAndWaitEventHandler(msg, reply =>
            {
                results = JObject.Parse(reply)["results"] as JArray;
                try { wait.Set(); } catch (Exception) { }
            }, wait, -1);
            if (results != null)
                done?.Invoke(results);
        }
    }
}
