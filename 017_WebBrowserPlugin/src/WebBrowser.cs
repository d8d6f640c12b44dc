/*
 * Declares the COM automation surface of a web browser plugin, along with OLE command constants, a
 * window-state flag set and a small holder struct. Every interface member except Bind, Create and
 * BindBrowser takes a string named web as its first parameter. Every member ends with an optional
 * option string that defaults to null.
 */
using System;
using System.Runtime.InteropServices;

namespace WebBrowserPlugin
{
    /// <summary>
    /// The fixed GUID gives the interface a stable COM identity, so changing it makes it a
    /// different interface to registered clients.
    /// </summary>
    [Guid("47A643E0-8C6C-4895-BD66-4CAA59B4E49A")]
    public interface WebBrowserPlugin_Interface
    {
        /// <summary>
        /// Late-bound callers invoke members by these dispatch IDs, so each number must stay unique
        /// and unchanged; renaming a method keeps such callers working, but renumbering it does
        /// not.
        /// </summary>
        [DispId(1)]
        string Bind(string element, string sType, int iTimeout, string option = null);

        [DispId(2)]
        string Create(string sType, string url, int iTimeOut, string option = null);

        [DispId(3)]
        void Close(string web, string option = null);

        [DispId(4)]
        void Show(string web, string option = null);

        [DispId(5)]
        void Hide(string web, string option = null);

        [DispId(6)]
        bool IsRunning(string web, string option = null);

        [DispId(7)]
        void SetSize(string web, int width, int height, bool bweb, string option = null);

        [DispId(8)]
        void GoForward(string web, string option = null);

        [DispId(9)]
        void GoBack(string web, string option = null);

        [DispId(10)]
        void Refresh(string web, string option = null);

        [DispId(11)]
        void Stop(string web, string option = null);

        [DispId(12)]
        int GoURL(string web, string sURL, bool bWait, string sElement, int iTimeOut, string option = null);

        [DispId(13)]
        int WaitPage(string web, string sElement, int iTimeOut, string option = null);

        [DispId(14)]
        void Download(string web, string sURL, string sFile, bool bSync, int iTimeOut, string option = null);

        [DispId(15)]
        string GetHTML(string web, string option = null);

        [DispId(16)]
        string GetURL(string web, string option = null);

        [DispId(17)]
        string GetTitle(string web, string option = null);

        [DispId(18)]
        string GetCookies(string web, string option = null);

        [DispId(19)]
        void SetCookies(string web, string cookie, string option = null);

        [DispId(20)]
        void ScreenShot(string web, string path, string rect, string option = null);

        [DispId(21)]
        string GetScroll(string web, string option = null);

        [DispId(22)]
        void SetScroll(string web, string scroll, string option = null);

        [DispId(23)]
        string RunJS(string web, string sScript, bool bSync, string option = null);

        [DispId(24)]
        bool SwitchTab(string web, string type, string content, string option = null);

        [DispId(25)]
        string BindBrowser(string sType, int iTimeout, string option = null);
    }

    /// <summary>
    /// The values follow the standard OLE command IDs, so each member's number matters and its
    /// declaration order does not: SAVEAS is 4 although it is listed after PAGESETUP at 8.
    /// </summary>
    public enum OLECMDID // Commands executable in OleCmdTarget
    {
        OLECMDID_PRINT = 6,
        OLECMDID_PRINTPREVIEW = 7,
        OLECMDID_PAGESETUP = 8,
        OLECMDID_SAVEAS = 4,
        OLECMDID_PROPERTIES = 10
    }

    /// <summary>
    /// Each value is a power of two so that status flags combine by OR; for example, SUPPORTED |
    /// ENABLED gives 3.
    /// </summary>
    public enum OLECMDF // Command status flags
    {
        OLECMDF_SUPPORTED = 1,
        OLECMDF_ENABLED = 2,
        OLECMDF_LATCHED = 4,
        OLECMDF_NINCHED = 8,
        OLECMDF_INVISIBLE = 16,
        OLECMDF_DEFHIDEONCTXTMENU = 32
    }

    public enum OLECMDEXECOPT // Specifies how the object should execute the command
    {
        OLECMDEXECOPT_DODEFAULT = 0,
        OLECMDEXECOPT_PROMPTUSER = 1,
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
        OLECMDEXECOPT_SHOWHELP = 3
    }

    /// <summary>
    /// Because of Flags, the members combine bitwise: a window that is both USERVISIBLE and ENABLED
    /// holds 3.
    /// </summary>
    [Flags]
    internal enum _WindowState : uint
    {
        USERVISIBLE = 1, ENABLED = 2,
    }

    /// <summary>
    /// Because this is a struct, assigning a WebObject copies both fields, but the object in inner
    /// stays shared by reference.
    /// </summary>
    internal struct WebObject
    {
        public string outer;
        public object inner;
    }
}
