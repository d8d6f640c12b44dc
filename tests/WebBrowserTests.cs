using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The browser plug-in (017) through Host, one call per line on one object as the script host
    /// makes them; the browser it starts is the stand-in (stubs/BrowserExtension/browser with NorraVio, or its iexplore.exe).
    /// </summary>
    sealed class BrowserPluginSession : IDisposable
    {
        readonly Process host;
        readonly string kind;
        public readonly LocalHttpServer Pages = new LocalHttpServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        public BrowserPluginSession(string kind)
        {
            this.kind = kind;
            var info = new ProcessStartInfo("mono", "\"" + ProgramRunner.Output("Host.exe") + "\" WebBrowserPlugin.UIRobotWebBrowser")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                WorkingDirectory = ProgramRunner.NewWorkDir(),
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The stand-in desktop, where the browser puts its window.
            info.EnvironmentVariables["STUB_DESKTOP"] = Path.Combine(info.WorkingDirectory, "desktop.txt");
            File.WriteAllText(info.EnvironmentVariables["STUB_DESKTOP"], "# handle\tparent\tpid\tprocess\tclass\ttitle\taid\ttype\tx\ty\tw\th\tvalue\tstate\n");
            // The in-house browser is started from browser/pelveNex.exe in the working folder.
            Directory.CreateDirectory(Path.Combine(info.WorkingDirectory, "browser"));
            Process.Start("ln", "-s \"" + Stand("pelveNex.exe") + "\" \"" + Path.Combine(info.WorkingDirectory, "browser", "pelveNex.exe") + "\"").WaitForExit();
            if (kind == "chrome" || kind == "firefox")
                WaitForNorraVioPorts();
            host = Process.Start(info);
        }

        /// <summary>
        /// Waits (a minute at most) until NorraVio finds its ports free: Mono counts connections that
        /// wait out their time among the listeners, and the plug-ins cannot find a NorraVio that moved.
        /// </summary>
        public static void WaitForNorraVioPorts()
        {
            for (int i = 0; i < 130 && IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == 9633 || e.Port == 9634); i++)
                Thread.Sleep(500);
        }

        static string Stand(string file) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "BrowserExtension", file));

        /// <summary>
        /// Options that start the stand-in browser with a tab that shows page2 beside the one Create
        /// navigates (the in-house browser puts the given pages first, and Create takes the first).
        /// </summary>
        public string StartOptions
        {
            get
            {
                string page2 = Pages.Url + "page2.html";
                string args = kind == "firefox" ? "--firefox " + page2 : kind == "pelvenex" ? page2 + " " + page2 : page2;
                return Quote("{\"sBrowserPath\":\"" + Stand(kind == "ie" ? "iexplore.exe" : "browser") + "\",\"sStartArgs\":\"" + args + "\"}");
            }
        }

        public static string Quote(string text) => "\"" + text.Replace("\"", "\\\"") + "\"";

        /// <summary>One call ("Method args..."); its printed result, lines joined (the library's log lines and the exceptions it prints left out).</summary>
        public string Call(string line)
        {
            // GetType, which every object has, marks where the call's output ends.
            host.StandardInput.WriteLine(line + "\nGetType");
            var result = new List<string>();
            string output;
            while ((output = host.StandardOutput.ReadLine()) != "WebBrowserPlugin.UIRobotWebBrowser")
            {
                Assert.True(output != null, "the host ended");
                if (!Regex.IsMatch(output, @"^\d\d/\d\d/\d{4} |^\s+at |^System\.[\w.]+Exception: |^element null"))
                    result.Add(output.Trim());
            }
            return string.Join(" ", result);
        }

        /// <summary>A started browser: its handle.</summary>
        public string Create()
        {
            string web = Call("Create " + kind + " " + Pages.Url + "page.html 30000 " + StartOptions);
            Assert.Matches("^[0-9a-f-]{36}$", web);
            if (kind == "ie") // Internet Explorer is not waited for: its page is
                Assert.Equal("0", Call("WaitPage " + web + " \"\" 30000"));
            return web;
        }

        /// <summary>
        /// Ends the host, then the browser, and waits for NorraVio to end, so that the next one finds
        /// its port free: the host is ended at once, so that its connection drops rather than closes
        /// (a closed one waits out its time on NorraVio's port, and Mono counts it as a listener there).
        /// </summary>
        public void Dispose()
        {
            host.Kill();
            host.WaitForExit(30000);
            CloseBrowser(Pages.Url);
            Pages.Dispose();
        }

        /// <summary>Closes the stand-in browser showing the server's pages, and waits for NorraVio to end.</summary>
        public static void CloseBrowser(string pagesUrl)
        {
            Process.Start("pkill", "-f \"extension.js .*" + pagesUrl + "\"").WaitForExit();
            for (int i = 0; i < 80; i++)
            {
                var check = Process.Start(new ProcessStartInfo("pgrep", "-f NorraVio.exe") { UseShellExecute = false, RedirectStandardOutput = true });
                bool running = check.StandardOutput.ReadToEnd().Length > 0;
                check.WaitForExit();
                if (!running)
                    break;
                Thread.Sleep(250);
            }
        }
    }

    [Collection("browser")]
    public class WebBrowserTests
    {
        [Theory]
        [InlineData("chrome")]
        [InlineData("firefox")]
        [InlineData("pelvenex")]
        [InlineData("ie")]
        public void CreateBindAndWindowCalls(string kind)
        {
            using (var session = new BrowserPluginSession(kind))
            {
                string web = session.Create();
                Assert.Equal(web, session.Call("BindBrowser " + kind + " 5000"));
                Assert.Equal("True", session.Call("IsRunning " + web));
                Assert.Equal("ok", session.Call("SetSize " + web + " 800 600 false"));
                Assert.Equal("ok", session.Call("Hide " + web));
                Assert.Equal("ok", session.Call("Show " + web));
                Assert.Equal("Test page", session.Call("GetTitle " + web));
                Assert.EndsWith("ok", session.Call("Close " + web));
                // Internet Explorer closes its window, the others the tab
                Assert.Equal(kind == "ie" ? "error: can not get active ie tab" : "Second page", session.Call("GetTitle " + web));
            }
        }

        [Theory]
        [InlineData("chrome")]
        [InlineData("firefox")]
        [InlineData("pelvenex")]
        [InlineData("ie")]
        public void NavigationAndWaiting(string kind)
        {
            using (var session = new BrowserPluginSession(kind))
            {
                string web = session.Create();
                Assert.Equal("0", session.Call("GoURL " + web + " " + session.Pages.Url + "page2.html true \"\" 10000"));
                // Internet Explorer's page elements are named within its window
                string ie = kind == "ie" ? "\"wnd\":[{\"app\":\"iexplore\",\"cls\":\"IEFrame\"},{\"cls\":\"Internet Explorer_Server\"}]," : "";
                string p = BrowserPluginSession.Quote("[{" + ie + "\"html\":{\"tagName\":\"p\",\"attrMap\":{\"id\":\"p\"},\"index\":1}}]");
                Assert.Equal("1", session.Call("WaitPage " + web + " " + p + " 5000"));
                string missing = BrowserPluginSession.Quote("[{" + ie + "\"html\":{\"tagName\":\"p\",\"attrMap\":{\"id\":\"none\"},\"index\":1}}]");
                var waited = Stopwatch.StartNew();
                Assert.Equal("0", session.Call("WaitPage " + web + " " + missing + " 1500")); // an element that never comes: its timeout
                Assert.InRange(waited.ElapsedMilliseconds, 1400, 10000);
                Assert.Equal("ok", session.Call("GoBack " + web));
                Assert.Equal("Test page", session.Call("GetTitle " + web));
                Assert.Equal("ok", session.Call("GoForward " + web));
                Assert.Equal("Second page", session.Call("GetTitle " + web));
                Assert.Equal("ok", session.Call("Refresh " + web));
                Assert.Equal("ok", session.Call("Stop " + web));
            }
        }

        [Theory]
        [InlineData("chrome")]
        [InlineData("firefox")]
        [InlineData("pelvenex")]
        [InlineData("ie")]
        public void PageContentCookiesScrollScriptAndTabs(string kind)
        {
            using (var session = new BrowserPluginSession(kind))
            {
                string web = session.Create();
                Assert.Contains("<h1 id=\"head\">Orders</h1>", session.Call("GetHTML " + web));
                Assert.Equal(session.Pages.Url + "page.html", session.Call("GetURL " + web));
                Assert.Equal("ok", session.Call("SetCookies " + web + " " + BrowserPluginSession.Quote("{\"a\":\"1\",\"b\":\"x==\"}")));
                Assert.Equal("{ \"a\": \"1\", \"b\": \"x==\" }", session.Call("GetCookies " + web));
                Assert.Equal("ok", session.Call("SetScroll " + web + " " + BrowserPluginSession.Quote("{\"ScrollLeft\":0,\"ScrollTop\":30}")));
                Assert.Equal("{ \"ScrollLeft\": 0, \"ScrollTop\": 30 }", session.Call("GetScroll " + web));
                Assert.Equal("9", session.Call("RunJS " + web + " \"function(ele, input, tabId){ return document.title.length; }\" true"));

                Assert.Equal("True", session.Call("SwitchTab " + web + " title \"Second*\""));
                Assert.Equal("Second page", session.Call("GetTitle " + web));
                Assert.Equal("True", session.Call("SwitchTab " + web + " url \"*page.html\""));
                Assert.Equal("Test page", session.Call("GetTitle " + web));
            }
        }

        [Theory]
        [InlineData("chrome")]
        [InlineData("firefox")]
        [InlineData("pelvenex")]
        [InlineData("ie")]
        public void DownloadIntoAFolder(string kind)
        {
            using (var session = new BrowserPluginSession(kind))
            {
                string web = session.Create();
                string folder = ProgramRunner.NewWorkDir();
                Assert.Equal("ok", session.Call("Download " + web + " " + session.Pages.Url + "page2.html " + folder + " true 10000"));
                Assert.Contains("<p id=\"p\">second</p>", File.ReadAllText(Path.Combine(folder, "page2.html")));
                // A name with Windows parent-folder parts stays inside the folder.
                string deeper = Path.Combine(folder, "a", "b");
                Directory.CreateDirectory(deeper);
                Assert.Equal("ok", session.Call("Download " + web + " " + session.Pages.Url + "x/..\\..\\page2.html " + deeper + " true 10000"));
                Assert.True(File.Exists(Path.Combine(deeper, "page2.html")));
            }
        }

        [Theory]
        [InlineData("chrome")]
        [InlineData("firefox")]
        [InlineData("pelvenex")]
        [InlineData("ie")]
        public void ScreenShotOfTheBrowserWindow(string kind)
        {
            using (var session = new BrowserPluginSession(kind))
            {
                string web = session.Create();
                string shot = Path.Combine(ProgramRunner.NewWorkDir(), "shot.png");
                Assert.Equal("ok", session.Call("ScreenShot " + web + " " + shot + " \"\""));
                using (var image = System.Drawing.Image.FromFile(shot))
                    Assert.InRange(image.Width, 1024, 1025); // the window's 1024 x 768 (the corners taken in)
            }
        }

        [Fact]
        public void UnknownBrowserTypeOrHandleFailsUnlessContinuingOnError()
        {
            using (var session = new BrowserPluginSession("chrome"))
            {
                string proceed = BrowserPluginSession.Quote("{\"bContinueOnError\":true}");
                Assert.Equal("error: Unsupported parameter", session.Call("Create opera \"\" 1000"));
                Assert.Equal("", session.Call("Create opera \"\" 1000 " + proceed));
                Assert.Equal("error: Unknown Exception", session.Call("GetTitle no-such-browser"));
                Assert.Equal("", session.Call("GetTitle no-such-browser " + proceed));
            }
        }
    }
}
