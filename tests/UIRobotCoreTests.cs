using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace Tests
{
    public class UIRobotCoreTests
    {
        /// <summary>Asks ServerPlugins' encryptor behaviour, on a loopback websocket, to encrypt the text.</summary>
        static string Encrypt(params JToken[] param)
        {
            int port = 26000 + new Random().Next(3000);
            var server = new WebSocketServer(port);
            server.AddWebSocketService<ServerPlugins.WSEncryptor>("/Encryptor");
            server.Start();
            try
            {
                string reply = null;
                using (var reached = new ManualResetEventSlim())
                using (var client = new WebSocket($"ws://127.0.0.1:{port}/Encryptor"))
                {
                    client.OnMessage += (s, e) => { reply = e.Data; reached.Set(); };
                    client.Connect();
                    client.Send(new JObject { ["ReqId"] = 1, ["Method"] = "Encrypt", ["Param"] = new JArray(param) }.ToString());
                    Assert.True(reached.Wait(10000));
                }
                return (string)JObject.Parse(reply)["Value"];
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SecretTextFromEncryptorIsDecrypted()
        {
            var robot = new UIRobotCore.UIRobot();
            Assert.Equal("pa55 wörd", robot.GetStringFromSecText(null, Encrypt("pa55 wörd")));

            // With a selector the key is the selector's own (sorted keys, html title/url left out).
            var selector = JObject.Parse("{\"wnd\":[{\"cls\":\"Edit\",\"app\":\"notepad\"}],\"html\":{\"url\":\"u\",\"tag\":\"INPUT\"}}");
            string secret = Encrypt("text for one field", (JObject)selector.DeepClone());
            Assert.Equal("text for one field", robot.GetStringFromSecText(selector.ToString(), secret));
            Assert.NotEqual("text for one field", SafeDecrypt(robot, null, secret));
        }

        static string SafeDecrypt(UIRobotCore.UIRobot robot, string selector, string secret)
        {
            try { return robot.GetStringFromSecText(selector, secret); }
            catch (Exception) { return null; }
        }
    }
}
