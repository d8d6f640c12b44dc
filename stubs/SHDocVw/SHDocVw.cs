// Stand-in for the SHDocVw interop assembly (Internet Explorer's browser object): the interfaces
// and members the code calls. Internet Explorer is not on this machine: the browser object is a
// client of the stand-in Internet Explorer (stubs/BrowserExtension/iexplore.exe), which a new
// InternetExplorerClass starts as COM starts Internet Explorer (found on the PATH, "-embedding").
using System;
using System.Diagnostics;
using mshtml;

namespace SHDocVw
{
    public enum BrowserNavConstants
    {
        navBrowserBar = 0x20
    }

    public enum tagREADYSTATE
    {
        READYSTATE_UNINITIALIZED = 0,
        READYSTATE_LOADING = 1,
        READYSTATE_LOADED = 2,
        READYSTATE_INTERACTIVE = 3,
        READYSTATE_COMPLETE = 4
    }

    public interface IWebBrowser2
    {
        object Document { get; }
    }

    public interface InternetExplorer : IWebBrowser2
    {
        bool Visible { get; set; }
        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
    }

    /// <summary>A tab of the stand-in Internet Explorer.</summary>
    public class InternetExplorerClass : InternetExplorer
    {
        readonly IEPage page;

        public InternetExplorerClass()
        {
            var start = new ProcessStartInfo("iexplore.exe", "-embedding") { UseShellExecute = false, RedirectStandardOutput = true };
            string line = null;
            try
            {
                var browser = Process.Start(start);
                while ((line = browser.StandardOutput.ReadLine()) != null && !line.StartsWith("port "))
                {
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            if (line == null)
                throw new System.Runtime.InteropServices.COMException("Internet Explorer is not installed");
            page = new IEPage(int.Parse(line.Substring(5)), 0);
        }

        public InternetExplorerClass(IEPage page) { this.page = page; }

        public object Document => new HTMLDocumentClass(page);
        public bool Visible { get; set; }
        public tagREADYSTATE ReadyState => (bool)page.Request("state")["complete"] ? tagREADYSTATE.READYSTATE_COMPLETE : tagREADYSTATE.READYSTATE_LOADING;
        public bool Busy => ReadyState != tagREADYSTATE.READYSTATE_COMPLETE;
        public string LocationURL => (string)page.Request("state")["url"];
        public string LocationName => (string)page.Request("state")["title"];

        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers) =>
            page.Request("navigate", null, null, URL);

        public void Stop() => page.Request("stop");
        public void Refresh() => page.Request("reload");
        public void Quit() => page.Request("quit");
        public void GoBack() => page.Request("back");
        public void GoForward() => page.Request("forward");
    }
}
