using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ServerPlugins' DeputyServer as the script host runs it (Host.exe deputy), on the stand-in desktop
    /// with its processes running; the host's mouse and keyboard hook is its standard input.
    /// </summary>
    sealed class DeputyHost : IDisposable
    {
        static readonly Lazy<DeputyHost> shared = new Lazy<DeputyHost>(() => new DeputyHost(ProgramRunner.NewWorkDir()));

        /// <summary>One server for the tests that only ask it (the encryptor).</summary>
        public static DeputyHost Shared => shared.Value;

        readonly Process host;
        readonly int port;
        public readonly BlockingCollection<string> Output = new BlockingCollection<string>();

        /// <summary>The host in the folder; running: on a copy of the test desktop with its processes running, else on the folder's desktop.txt.</summary>
        public DeputyHost(string dir, bool running = true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("mono", $"\"{ProgramRunner.Output("Host.exe")}\" deputy {port}")
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["STUB_DESKTOP"] = running ? StandInDesktop.LayRunning(dir) : Path.Combine(dir, "desktop.txt");
            info.EnvironmentVariables["STUB_EVENTS"] = Path.Combine(dir, "events.txt");
            host = Process.Start(info);
            host.OutputDataReceived += (s, e) => { if (e.Data != null) Output.Add(e.Data); };
            host.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
            string line;
            while (Output.TryTake(out line, 30000) && !line.StartsWith("deputy on port")) { }
            Assert.True(line != null, "the deputy did not start");
        }

        public SocketClient Connect(string path) => new SocketClient($"ws://127.0.0.1:{port}/{path}");

        /// <summary>Whether the host prints a line starting so, within 10 seconds (lines before it are passed over).</summary>
        public bool Prints(string start)
        {
            while (Output.TryTake(out string line, 10000))
                if (line.StartsWith(start))
                    return true;
            return false;
        }

        /// <summary>What the host's hook reports: "click x y", "rightclick x y", "key code".</summary>
        public void Hook(string line) => host.StandardInput.WriteLine(line);

        public void Dispose()
        {
            if (!host.HasExited)
                host.Kill();
        }
    }

    [Collection("desktop")]
    public class DeputyTests
    {
        static JObject Node(string method, int node, JObject more = null)
        {
            var message = new JObject { ["ReqId"] = 7, ["Method"] = method, ["NodeId"] = node };
            if (more != null)
                message.Merge(more);
            return message;
        }

        static int Child(JObject reply, string name)
        {
            var child = reply["Children"].FirstOrDefault(c => ((string)c["NodeName"]).Contains(name));
            Assert.True(child != null, reply.ToString());
            return (int)child["NodeId"];
        }

        [Fact]
        public void ExplorerBrowsesTheDesktopAndMapsSelectorsToNodes()
        {
            using (var deputy = new DeputyHost(ProgramRunner.NewWorkDir()))
            using (var explorer = deputy.Connect("Explorer"))
            {
                JObject top = explorer.Ask(Node("NodeGetChildren", 0));
                Assert.Equal(0, (int)top["Status"]);
                int window = Child(top, "notepad Untitled");
                int edit = Child(explorer.Ask(Node("NodeGetChildren", window)), "Text");

                JObject ancestors = explorer.Ask(Node("NodeGetAncestors", edit));
                Assert.Equal(new[] { "Edit Text", "notepad Untitled - Note..." }, ancestors["Ancestors"].Select(a => (string)a["NodeName"]));
                JObject map = explorer.Ask(Node("NodeGetAttributeMap", edit));
                Assert.Equal("Edit", (string)map["AttributeMap"]["cls"]);

                JObject selector = (JObject)explorer.Ask(Node("NodeGetSelector", edit))["Selector"];
                Assert.Equal("notepad", (string)selector["wnd"][0]["app"]);
                JObject found = explorer.Ask(new JObject { ["ReqId"] = 8, ["Method"] = "NodeFromSelector", ["Selector"] = selector });
                Assert.Equal(0, (int)found["Status"]);
                Assert.Equal(0, (int)explorer.Ask(Node("NodeValidateSelector", (int)found["NodeId"], new JObject { ["Selector"] = selector }))["Status"]);
                Assert.Equal(0, (int)explorer.Ask(Node("NodeRebuildSelector", edit, new JObject { ["Selector"] = selector }))["Status"]);
                // A window below a child of the selector's parent window (calc's list item) is rebuilt too.
                var item = JObject.Parse("{\"wnd\":[{\"app\":\"calc\",\"cls\":\"CalcFrame\"},{\"cls\":\"Item\",\"title\":\"Scientific\"}]}");
                JObject itemNode = explorer.Ask(new JObject { ["ReqId"] = 9, ["Method"] = "NodeFromSelector", ["Selector"] = item });
                Assert.Equal(0, (int)itemNode["Status"]);
                JObject rebuilt = explorer.Ask(Node("NodeRebuildSelector", (int)itemNode["NodeId"], new JObject { ["Selector"] = item }));
                Assert.Equal(0, (int)rebuilt["Status"]);

                Assert.Equal(0, (int)explorer.Ask(Node("NodeHighLight", edit, new JObject { ["HighLight"] = true }))["Status"]);
                Assert.True(deputy.Prints("highlight 12,50,790,400,"));

                explorer.Send("not json");
                Assert.Equal(new JObject { ["ReqId"] = 65535, ["Method"] = "unknow", ["Status"] = 1 }.ToString(), JObject.Parse(explorer.Next()).ToString());
            }
        }

        [Fact]
        public void EngineMessagesReachTheEngineAndItsAnswersComeBack()
        {
            using (var engine = DeputyHost.Shared.Connect("Engine"))
            {
                engine.Send("hello");
                Assert.Equal("received: hello", engine.Next());
                engine.Send("push out");
                Assert.Equal("out", engine.Next());
                Assert.Equal("received: push out", engine.Next());
            }
        }

        [Fact]
        public void RecordingGivesTheSelectorOfWhatIsClickedUntilEsc()
        {
            using (var deputy = new DeputyHost(ProgramRunner.NewWorkDir()))
            using (var recorder = deputy.Connect("Recorder"))
            {
                recorder.Send(new JObject { ["Command"] = 1 }.ToString());
                System.Threading.Thread.Sleep(500);

                deputy.Hook("click 20 60");
                JObject click = JObject.Parse(recorder.Next());
                Assert.Equal("click", (string)click["Action"]);
                Assert.Equal("Edit", (string)click["Selector"]["wnd"].Last["cls"]);
                deputy.Hook("rightclick 30 570");
                JObject right = JObject.Parse(recorder.Next());
                Assert.Equal("right_click", (string)right["Action"]);
                Assert.Equal(102, (int)right["Selector"]["wnd"].Last["ctrlid"]);
                deputy.Hook("key 65");
                JObject key = JObject.Parse(recorder.Next());
                Assert.Equal(65, (int)key["Ext"]["key_code"]);
                Assert.Equal("Edit", (string)key["Selector"]["wnd"].Last["cls"]);

                deputy.Hook("key 27");
                JObject exit = JObject.Parse(recorder.Next());
                Assert.Equal("exit", (string)exit["Action"]);
                Assert.Equal(0, (int)exit["Status"]);
            }
        }

        /// <summary>A working folder whose support/ holds the cell plug-in and a config without its keys.</summary>
        static string WithSupport()
        {
            string dir = ProgramRunner.NewWorkDir();
            foreach (var plugin in new[] { ("cells", "\"key_classes\":[\"Notepad\"],\"process_filter\":\"notepad\",\"selector_field\":\"cell\",\"mod_lang\":\"dotnet\","), ("broken", "") })
            {
                string folder = Path.Combine(dir, "support", plugin.Item1);
                Directory.CreateDirectory(folder);
                File.Copy(ProgramRunner.Output("Tests.dll"), Path.Combine(folder, "Tests.dll"));
                File.WriteAllText(Path.Combine(folder, "config.json"), "{" + plugin.Item2 + "\"mod_filename\":\"Tests.dll\",\"on_off\":1}");
            }
            return dir;
        }

        [Fact]
        public void SupportPluginsLoadForDeputyAndUIRobotAndABrokenConfigIsSkipped()
        {
            string dir = WithSupport();
            using (var deputy = new DeputyHost(dir))
            using (var explorer = deputy.Connect("Explorer"))
            {
                int window = Child(explorer.Ask(Node("NodeGetChildren", 0)), "notepad Untitled");
                Assert.Equal(new[] { "cell a", "cell b" }, explorer.Ask(Node("NodeGetChildren", window))["Children"].Select(c => (string)c["NodeName"]));
                Assert.True(deputy.Prints("Plugin config error."));

                using var utils = deputy.Connect("Utils");
                JObject sample(string cell) => JObject.Parse("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"}],\"cell\":\"" + cell + "\"}");
                JObject pattern = utils.Ask(new JObject { ["ReqId"] = 3, ["Method"] = "FindExtractPattern", ["Sample1"] = sample("a"), ["Sample2"] = sample("b") });
                Assert.Equal(0, (int)pattern["Status"]);
                Assert.Equal("root", (string)pattern["Selector"]["cell"]);
                Assert.Equal("cell", (string)pattern["Ext"]["itemSelector"]);
            }

            Environment.SetEnvironmentVariable("STUB_DESKTOP", Path.Combine(dir, "desktop.txt"));
            string output = ProgramRunner.Run(dir, "Host.exe", "UiElement.UiElementAuto", "GetValue",
                "\"{\\\"wnd\\\":[{\\\"app\\\":\\\"notepad\\\",\\\"cls\\\":\\\"Notepad\\\"}],\\\"cell\\\":\\\"b\\\"}\"");
            Assert.Contains("Plugin config error.", output);
            Assert.EndsWith("value of b", output.Trim());
        }

        [Fact]
        public void NativePluginLoadsForDeputy()
        {
            string dir = ProgramRunner.NewWorkDir();
            string folder = Path.Combine(dir, "support", "cells");
            Directory.CreateDirectory(folder);
            Process.Start("gcc", "-shared -fPIC -o \"" + Path.Combine(folder, "cells.so") + "\" \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "cells.c") + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(folder, "config.json"), "{\"key_classes\":[\"Notepad\"],\"process_filter\":\"notepad\",\"selector_field\":\"cell\",\"mod_lang\":\"stdc\",\"mod_filename\":\"cells.so\",\"on_off\":1}");
            using (var deputy = new DeputyHost(dir))
            using (var explorer = deputy.Connect("Explorer"))
            {
                int window = Child(explorer.Ask(Node("NodeGetChildren", 0)), "notepad Untitled");
                Assert.Equal(new[] { "cell a", "cell b" }, explorer.Ask(Node("NodeGetChildren", window))["Children"].Select(c => (string)c["NodeName"]));
            }
        }
    }
}
