// Stand-in for the SHDocVw interop assembly (Internet Explorer's browser object): the interfaces
// and members the code calls. Internet Explorer is not on this machine: creating one fails.
using System;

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

    public class InternetExplorerClass : InternetExplorer
    {
        public InternetExplorerClass()
        {
            throw new NotSupportedException("Internet Explorer is not installed");
        }

        public object Document => null;
        public bool Visible { get; set; }
        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers) { }
    }
}
