using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The stand-in browser with its extension (stubs/BrowserExtension), which starts NorraVio as its host.</summary>
    sealed class BrowserStandIn : IDisposable
    {
        readonly Process node;
        public readonly BlockingCollection<string> Output = new BlockingCollection<string>();
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public BrowserStandIn(bool firefox, params string[] pages)
        {
            string extension = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "BrowserExtension", "extension.js");
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var info = new ProcessStartInfo("node", $"\"{extension}\" {(firefox ? "--firefox " : "")}--host \"{ProgramRunner.Output("NorraVio.exe")}\" "
                + string.Join(" ", pages.Select(p => "\"" + Path.Combine(data, p) + "\"")))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = ProgramRunner.NewWorkDir(),
            };
            node = Process.Start(info);
            node.OutputDataReceived += (s, e) => { if (e.Data != null) { Lines.Enqueue(e.Data); Output.Add(e.Data); } };
            node.ErrorDataReceived += (s, e) => { };
            node.BeginOutputReadLine();
            node.BeginErrorReadLine();
            Assert.True(Prints("port "), "the browser stand-in did not start");
            Port = int.Parse(Lines.Last(l => l.StartsWith("port ")).Substring(5));
            Assert.True(Prints("ready"));
        }

        /// <summary>
        /// The host's port: its browser's default, unless that seemed busy. (Mono lists closed
        /// connections that wait out their time among the listeners, so a port just used seems busy.)
        /// </summary>
        public readonly int Port;

        public SocketClient Connect() => new SocketClient("ws://127.0.0.1:" + Port);

        /// <summary>Whether the browser prints a line starting so, within 20 seconds (lines before it are passed over).</summary>
        public bool Prints(string start)
        {
            while (Output.TryTake(out string line, 20000))
                if (line.StartsWith(start))
                    return true;
            return false;
        }

        /// <summary>The browser closes: the host's input ends.</summary>
        public void Close() => node.StandardInput.Close();

        /// <summary>Closes the browser and waits for its host to end, so that the next one finds the port free.</summary>
        public void Dispose()
        {
            Close();
            if (!node.WaitForExit(20000))
                node.Kill();
        }
    }

    [CollectionDefinition("browser", DisableParallelization = true)]
    public class BrowserCollection { }

    [Collection("browser")]
    public class NorraVioTests
    {
        static int next;

        static JObject Ask(SocketClient client, string command, object fields = null)
        {
            var message = fields == null ? new JObject() : JObject.FromObject(fields);
            message["commandName"] = command;
            message["uuid"] = (++next).ToString();
            JObject answer = client.Ask(message);
            Assert.Equal(message["uuid"], answer["uuid"]);
            return answer;
        }

        [Fact]
        public void ClientCommandsAreAnsweredFromThePage()
        {
            using (var browser = new BrowserStandIn(false, "page.html"))
            using (var client = browser.Connect())
            {
                Assert.True((bool)Ask(client, "IsPluginReady")["ready"]);
                Ask(client, "GetChromeWindowHandle", new { windowId = 1 }); // answered; the handle is Mono's MainWindowHandle, not checked
                int tab = (int)Ask(client, "GetActiveTabId", new { windowId = -1 })["tabId"];
                Assert.Equal(tab.ToString(), (string)Ask(client, "GetHtmlElemById", new { tabId = -1, index = 1, attrMap = new { url = "*page.html" } })["customId"]);

                Assert.Equal("Test page", (string)Ask(client, "GetHtmlAttribute", new { tabId = tab, customId = "", attrName = "title" })["attrValue"]);
                Assert.EndsWith("/data/page.html", (string)Ask(client, "GetHtmlAttribute", new { tabId = tab, customId = "", attrName = "url" })["attrValue"]);
                string root = (string)Ask(client, "GetHtmlElemById", new { tabId = tab, tagName = "", index = 1, attrMap = new JObject { ["css-selector"] = "HTML" } })["customId"];
                Assert.Contains("<h1 id=\"head\">Orders</h1>", (string)Ask(client, "GetHtmlAttribute", new { tabId = tab, customId = root.Split('|')[1], attrName = "outerhtml" })["attrValue"]);

                string name = ((string)Ask(client, "GetHtmlElemById", new { tabId = tab, tagName = "input", index = 1, attrMap = new { id = "name" } })["customId"]).Split('|')[1];
                Assert.Equal(1, (int)Ask(client, "SetHtmlAttribute", new { tabId = tab, customId = name, attrName = "value", attrValue = "Bob" })["retCode"]);
                JObject run = Ask(client, "InjectAndRunJs", new { tabId = tab, customId = name, jsCode = "function(ele, input, tabId){ return ele.value + input; }", input = "!" });
                Assert.Equal((0, "Bob!"), ((int)run["isScriptErr"], (string)run["result"]));

                Assert.Equal(0, (int)Ask(client, "NoSuchCommand", new { tabId = tab })["retCode"]);

                int second = (int)Ask(client, "CreateTab", new { url = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "page2.html"), active = true, index = 1 })["tabId"];
                Assert.Equal(new[] { second }, Ask(client, "QueryTab", new { title = "Second*" })["tabs"].Select(t => (int)t));
                Assert.Equal(1, (int)Ask(client, "NavigationCommand", new { tabId = second, command = "isready" })["retCode"]);
                Ask(client, "Navigate", new { tabId = second, url = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "page.html") });
                Ask(client, "NavigationCommand", new { tabId = second, command = "back" });
                Assert.Equal("Second page", (string)Ask(client, "GetHtmlAttribute", new { tabId = second, customId = "", attrName = "title" })["attrValue"]);
                Assert.True((bool)Ask(client, "CloseTab", new { tabIds = second })["success"]);
                Assert.Equal(new[] { tab }, Ask(client, "QueryTab", new { url = "*" })["tabs"].Select(t => (int)t));

                // A web page that opens the port is closed before it can send a command.
                using (var page = new SocketClient("ws://127.0.0.1:" + browser.Port, "http://127.0.0.1:8000"))
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => page.State != System.Net.WebSockets.WebSocketState.Open, 10000));
            }
        }

        [Fact]
        public void ExtensionRequestsAreAnsweredByNorraVio()
        {
            using (var browser = new BrowserStandIn(false, "page.html"))
            using (var client = browser.Connect())
            {
                Assert.Contains("scripts 32", browser.Lines);
                Assert.True(browser.Prints("from host: {\"matchSelectorInfo\":[]"));
                Ask(client, "CloseTab", new { tabIds = 1 });
                Assert.True(browser.Prints("from host: {\"returnId\":3}"), "UnregisterWindowId of the closed window is answered");
            }
        }

        [Fact]
        public void FirefoxModeServesItsOwnPortAndEndsWithTheBrowser()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaRen", "Logs", "msghost_firefox.log");
            int logged = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            using (var browser = new BrowserStandIn(true, "page.html"))
            {
                using (var client = browser.Connect())
                    Assert.True((bool)Ask(client, "IsPluginReady")["ready"]);
                Assert.Contains(File.ReadAllLines(log).Skip(logged), l => l.EndsWith("Start server for firefox"));
                browser.Close();
                Assert.True(browser.Prints("host exited 0"));
            }
        }
    }
}
