using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The support plug-ins as installed beside a host (support/&lt;dir&gt;/), against the stand-in browsers.</summary>
    [Collection("browser")]
    public class SupportPluginTests
    {
        /// <summary>
        /// A working folder with the plug-in installed and the stand-in desktop, and the stand-in
        /// browser started in it (its window then on the desktop, over notepad's); ended by disposing.
        /// </summary>
        sealed class Installed : IDisposable
        {
            public readonly string Dir = ProgramRunner.NewWorkDir();
            public readonly LocalHttpServer Pages = new LocalHttpServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

            /// <summary>kind: firefox (the stand-in browser), pelvenex (the in-house one) or ie (Internet Explorer, no plug-in).</summary>
            public Installed(string plugin, string kind)
            {
                if (plugin != null)
                {
                    string folder = Path.Combine(Dir, "support", plugin);
                    Directory.CreateDirectory(folder);
                    File.Copy(ProgramRunner.Output(plugin + ".dll"), Path.Combine(folder, plugin + ".dll"));
                    File.Copy(ProgramRunner.Output(Path.Combine("support", plugin, "config.json")), Path.Combine(folder, "config.json"));
                }
                StandInDesktop.LayRunning(Dir);
                string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "BrowserExtension"));
                var info = kind == "firefox" ? new ProcessStartInfo(Path.Combine(stubs, "browser"), "--firefox " + Pages.Url + "page.html")
                    : new ProcessStartInfo(Path.Combine(stubs, kind == "ie" ? "iexplore.exe" : "pelveNex.exe"), Pages.Url + "page.html");
                info.UseShellExecute = false;
                info.EnvironmentVariables["STUB_DESKTOP"] = Desktop;
                if (kind == "firefox")
                    BrowserPluginSession.WaitForNorraVioPorts();
                Process.Start(info);
                // Ready once its window is there and it serves (a bare connection, dropped at once).
                for (int i = 0; i < 100; i++, Thread.Sleep(200))
                {
                    if (kind == "pelvenex" && File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_eltaren_chrome_pipe")))
                        break;
                    if (kind == "ie" && File.ReadAllText(Desktop).Contains("Internet Explorer_Server"))
                        break;
                    try
                    {
                        if (kind == "firefox")
                        {
                            new TcpClient("127.0.0.1", 9634).Close();
                            break;
                        }
                    }
                    catch (SocketException) { }
                }
            }

            public string Desktop => Path.Combine(Dir, "desktop.txt");

            public Process Host(string progId)
            {
                var info = new ProcessStartInfo("mono", "\"" + ProgramRunner.Output("Host.exe") + "\" " + progId)
                {
                    WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["STUB_DESKTOP"] = Desktop;
                return Process.Start(info);
            }

            public void Dispose()
            {
                BrowserPluginSession.CloseBrowser(Pages.Url);
                Pages.Dispose();
            }
        }

        static string Json(string text) => "\"" + text.Replace("\"", "\\\"") + "\"";

        [Theory]
        [InlineData("JalmeLio", "firefox", "MozillaWindowClass")]
        [InlineData("PelveNex", "pelvenex", "Chrome_WidgetWin_0")]
        public void BrowserPluginFindsPageElementsForUIRobotAndDeputy(string plugin, string kind, string windowClass)
        {
            using (var installed = new Installed(plugin, kind))
            {
                string app = kind == "firefox" ? "firefox" : "pelveNex";
                string window = "{\"wnd\":[{\"app\":\"" + app + "\",\"cls\":\"" + windowClass + "\"}],";
                string name = Json(window + "\"html\":{\"tagName\":\"input\",\"attrMap\":{\"id\":\"name\"},\"index\":1}}");
                string paid = Json(window + "\"html\":{\"tagName\":\"input\",\"attrMap\":{\"id\":\"paid\"},\"index\":1}}");
                string missing = Json(window + "\"html\":{\"tagName\":\"input\",\"attrMap\":{\"id\":\"none\"},\"index\":1}}");
                var host = installed.Host("UiElement.UiElementAuto");
                host.StandardInput.Write($"SetValue {name} Bob\nGetValue {name}\nSetCheck {paid} true\nGetCheck {paid}\nGetValue {missing}\n");
                host.StandardInput.Close();
                string[] results = host.StandardOutput.ReadToEnd().Split('\n')
                    .Where(l => l == "ok" || l == "Bob" || l == "True" || l.StartsWith("error")).ToArray();
                host.WaitForExit(30000);
                Assert.Equal(new[] { "ok", "Bob", "ok", "True", "error: Exception in UiElement.GetValue,Element not found." }, results);
                var text = installed.Host("Text.TextAuto");
                text.StandardInput.Write($"Get {name}\n");
                text.StandardInput.Close();
                Assert.Contains("Bob", text.StandardOutput.ReadToEnd().Split('\n'));

                JToken recorded;
                using (var deputy = new DeputyHost(installed.Dir, running: false))
                using (var explorer = deputy.Connect("Explorer"))
                {
                    var top = explorer.Ask(new JObject { ["ReqId"] = 1, ["Method"] = "NodeGetChildren", ["NodeId"] = 0 });
                    int browser = (int)top["Children"].First(c => ((string)c["NodeName"]).StartsWith(app))["NodeId"];
                    var page = explorer.Ask(new JObject { ["ReqId"] = 2, ["Method"] = "NodeGetChildren", ["NodeId"] = browser });
                    Assert.Equal(new[] { "head", "body" }, page["Children"].Select(c => (string)c["NodeName"]));

                    // Recording in the browser's window goes through the plug-in; the page's background is the body.
                    recorded = RecordClick(deputy, 50, 45)["Selector"];
                    deputy.Hook("move 50 45");
                    Assert.True(deputy.Prints("rect 10,40,120,20"));
                    deputy.Hook("move 500 500");
                    Assert.True(deputy.Prints("rect 0,0,1024,768"));
                }
                // The recorded selector, window part and all, names the element again.
                var replay = installed.Host("UiElement.UiElementAuto");
                replay.StandardInput.Write($"GetValue {Json(recorded.ToString(Newtonsoft.Json.Formatting.None))}\n");
                replay.StandardInput.Close();
                Assert.Contains("Bob", replay.StandardOutput.ReadToEnd().Split('\n'));
            }
        }

        /// <summary>What recording a click at the point gives.</summary>
        static JObject RecordClick(DeputyHost deputy, int x, int y)
        {
            using (var recorder = deputy.Connect("Recorder"))
            {
                recorder.Send(new JObject { ["Command"] = 1 }.ToString());
                Thread.Sleep(500);
                deputy.Hook($"click {x} {y}");
                return JObject.Parse(recorder.Next());
            }
        }

        [Fact]
        public void InternetExplorerPageElementsForUIRobotAndDeputy()
        {
            using (var installed = new Installed(null, "ie"))
            {
                string window = "{\"wnd\":[{\"app\":\"iexplore\",\"cls\":\"IEFrame\"},{\"cls\":\"Internet Explorer_Server\"}],\"html\":";
                string name = Json(window + "{\"tagName\":\"input\",\"attrMap\":{\"id\":\"name\"},\"index\":1}}");
                string paid = Json(window + "{\"tagName\":\"input\",\"attrMap\":{\"id\":\"paid\"},\"index\":1}}");
                string size = Json(window + "{\"tagName\":\"select\",\"attrMap\":{\"id\":\"size\"},\"index\":1}}");
                string missing = Json(window + "{\"tagName\":\"input\",\"attrMap\":{\"id\":\"none\"},\"index\":1}}");
                var host = installed.Host("UiElement.UiElementAuto");
                host.StandardInput.Write($"Exists {name}\nSetValue {name} Bob\nGetValue {name}\nSetCheck {paid} true\nGetCheck {paid}\nSetSelect {size} L\n"
                    + $"GetSelect {size}\nGetAttribute {name} name\nGetRect {name} \"\" screen\nGetValue {missing}\n");
                host.StandardInput.Close();
                string[] results = host.StandardOutput.ReadToEnd().Split('\n').Where(l => !Regex.IsMatch(l, "^(result:|element null|System|\\d|$)")).ToArray();
                host.WaitForExit(30000);
                Assert.Equal(new[] { "True", "ok", "Bob", "ok", "True", "ok", "[\"L\"]", "name", "{\"x\":10,\"y\":100,\"width\":120,\"height\":20}",
                    "error: Exception in UiElement.GetValue,Element not found." }, results);
                var text = installed.Host("Text.TextAuto");
                text.StandardInput.Write($"Get {name}\nClick {name} Bob\n");
                text.StandardInput.Close();
                Assert.Equal(new[] { "Bob", "ok" }, text.StandardOutput.ReadToEnd().Split('\n').Where(l => l == "Bob" || l == "ok" || l.StartsWith("error")));

                using (var deputy = new DeputyHost(installed.Dir, running: false))
                using (var explorer = deputy.Connect("Explorer"))
                {
                    var top = explorer.Ask(new JObject { ["ReqId"] = 1, ["Method"] = "NodeGetChildren", ["NodeId"] = 0 });
                    int browser = (int)top["Children"].First(c => ((string)c["NodeName"]).StartsWith("iexplore"))["NodeId"];
                    var frame = explorer.Ask(new JObject { ["ReqId"] = 2, ["Method"] = "NodeGetChildren", ["NodeId"] = browser });
                    int server = (int)frame["Children"].First(c => ((string)c["NodeName"]).StartsWith("Internet Explorer_Server"))["NodeId"];
                    var page = explorer.Ask(new JObject { ["ReqId"] = 3, ["Method"] = "NodeGetChildren", ["NodeId"] = server });
                    Assert.Equal(new[] { "head", "body" }, page["Children"].Select(c => (string)c["NodeName"]));
                    var body = explorer.Ask(new JObject { ["ReqId"] = 4, ["Method"] = "NodeGetChildren", ["NodeId"] = page["Children"].Last["NodeId"] });
                    var input = body["Children"].First(c => (string)c["NodeName"] == "input#name");
                    var selector = explorer.Ask(new JObject { ["ReqId"] = 5, ["Method"] = "NodeGetSelector", ["NodeId"] = input["NodeId"] })["Selector"];
                    Assert.Equal("IEFrame", (string)selector["wnd"][0]["cls"]);
                    Assert.Equal("name", (string)selector["html"]["attrMap"]["id"]);
                    // The page lies over notepad's Edit: the click is the page's, on top.
                    Assert.Equal("name", (string)RecordClick(deputy, 20, 105)["Selector"]["html"]["attrMap"]["id"]);
                }
            }
        }
    }
}
