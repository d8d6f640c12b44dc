/*
 * Drives Internet Explorer for a browser-automation plugin: static methods start IE, find its
 * windows, and read or change the page in the tab they resolve to. Most methods start from
 * GetActiveTab. It walks the top-level windows in Z order to the first "IEFrame" window owned by
 * an "iexplore" process. GetWebBrowserFromHandle then turns that window into an IWebBrowser2
 * through UI Automation, the accessible object of the "Internet Explorer_Server" child, and two
 * COM service queries. Page work such as HTML, title, cookies, scroll and scripts goes through
 * that browser's IHTMLDocument2. Long waits poll every 250 ms against a single timeout counted
 * from the start of the call, and they return early once NativeMethods.IsStop reports true.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SHDocVw;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using mshtml;

using UiElement;
using System.IO;
using UiDrv;
using System.ComponentModel.Design;



namespace WebBrowserPlugin
{
    /// <summary>
    /// Keeps no state between calls: every call finds the IE window again from the current window
    /// list, so the result follows whichever IE frame is highest in the Z order at that moment.
    /// </summary>
    class IExplorerControl
    {
        /// <summary>
        /// Resolves a top-level IE frame handle to its IWebBrowser2. It finds the first "Internet
        /// Explorer_Server" element under the frame, then takes that window's accessible object. It
        /// queries the accessible object for the IHTMLWindow2 service, and then queries that window
        /// for the web browser service. Any failure along this chain is caught, printed and turned
        /// into a null return. Examples are a missing server child, which makes aeServer null, or a
        /// failed cast. Callers therefore treat null as "no browser available" and never see the
        /// exception.
        /// </summary>
        static public SystemAccessibleObject.IWebBrowser2 GetWebBrowserFromHandle(IntPtr hwnd)
        {
            SystemAccessibleObject.IWebBrowser2 ie = null;
            try
            {
                // TreeScope.Subtree also covers the frame element itself; with several server
                // windows present, only the first one in tree order is used, and SwitchTab treats
                // it as the tab it has just clicked.
                AutomationElement aeServer = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Subtree,
                                                                                   new PropertyCondition(AutomationElement.ClassNameProperty, "Internet Explorer_Server"));

                IntPtr serverHwnd = new IntPtr(aeServer.Current.NativeWindowHandle);
                // The cast on the next line throws InvalidCastException when the accessible object
                // does not expose IServiceProvider; the catch below turns that into a null result.
                var accessibleObject = SystemAccessibleObject.FromWindow(serverHwnd, AccessibleObjectID.OBJID_WINDOW);
                IServiceProvider sp = (IServiceProvider)accessibleObject.IAccessible;
                // Both the service ID and the interface ID are IHTMLWindow2's GUID, so the query
                // asks for the window object in that interface.
                Guid serviceGuid = typeof(IHTMLWindow2).GUID;
                Guid iid = typeof(IHTMLWindow2).GUID;
                sp.QueryService(ref serviceGuid, ref iid, out object pObject);
                IHTMLWindow2 htmlWindow = pObject as IHTMLWindow2;
                object browserObj = null;

                // When the previous query returned nothing usable, htmlWindow is null, so this
                // cast is null and the next call throws NullReferenceException, which also ends in
                // a null return.
                IServiceProvider windowServiceProvider = htmlWindow as IServiceProvider;
                // The service and interface IDs come from HtmlElementHelper; the result is cast
                // straight to the IWebBrowser2 type that every other method here uses.
                windowServiceProvider.QueryService(ref HtmlElementHelper.IID_IWebBrowserApp, ref HtmlElementHelper.IID_IWebBrowser2, out browserObj);
                ie = (SystemAccessibleObject.IWebBrowser2)browserObj;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }
            return ie;

        }
        /// <summary>
        /// Returns the browser of the first "IEFrame" window, counted from the top of the Z order,
        /// that belongs to a process named "iexplore", or null when there is no such window. Only
        /// that first frame is tried: if GetWebBrowserFromHandle gives null for it, null is
        /// returned, and lower frames are not considered.
        /// </summary>
        static public SystemAccessibleObject.IWebBrowser2 GetActiveTab()
        {
            IntPtr hcur = NativeMethods.GetTopWindow(IntPtr.Zero);
            while (hcur != IntPtr.Zero)
            {
                // A 512-character buffer is larger than any Win32 window class name, so the name
                // is never cut off before the comparison.
                StringBuilder clsname = new StringBuilder(512);
                NativeMethods.GetClassName(hcur, clsname, 512);
                if (clsname.ToString() == "IEFrame")
                {
                    int processId = 0;
                    NativeMethods.GetWindowThreadProcessId(hcur, ref processId);
                    // If the process exits between the two calls, GetProcessById throws
                    // ArgumentException; nothing here catches it, so it reaches the caller.
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);
                    // ProcessName has no ".exe" suffix, so "iexplore" matches iexplore.exe;
                    // windows of the same class in other processes are passed over.
                    if (process.ProcessName == "iexplore")
                    {
                        return GetWebBrowserFromHandle(hcur);
                    }
                }
                // GW_HWNDNEXT steps to the next window lower in the Z order; the loop ends when it
                // returns IntPtr.Zero after the bottom window.
                hcur = NativeMethods.GetWindow(hcur, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
            }
            return null;
        }

        /// <summary>
        /// Does no work and reports success for any input.
        /// </summary>
        static public bool Bind(int iTimeout, string option)
        {
            return true;
        }

        //switch tabs
        static public bool SwitchTab(string type, string content, string option)
        {
            // Only "url" and "title" matching are accepted; any other type throws before any
            // window is enumerated or clicked.
            if(type != "url" && type != "title")
                throw new System.Exception("Not supported type");

            // Collects every IE frame, highest in the Z order first, so frames are searched in
            // that order and the first matching tab found wins.
            List<IntPtr> lstHandles = new List<IntPtr>();

            IntPtr hcur = NativeMethods.GetTopWindow(IntPtr.Zero);
            while (hcur != IntPtr.Zero)
            {
                StringBuilder clsname = new StringBuilder(512);
                NativeMethods.GetClassName(hcur, clsname, 512);
                if (clsname.ToString() == "IEFrame")
                {
                    int processId = 0;
                    NativeMethods.GetWindowThreadProcessId(hcur, ref processId);
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);
                    if (process.ProcessName == "iexplore")
                    {
                        lstHandles.Add(hcur);
                    }
                }
                hcur = NativeMethods.GetWindow(hcur, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
            }

            // With no IE frame at all the call throws instead of returning false, which callers
            // can use to tell "no IE" apart from "no matching tab".
            if (lstHandles.Count == 0)
                throw new System.Exception("no IE window active");

            foreach (IntPtr window in lstHandles)
            {
                AutomationElement root = AutomationElement.FromHandle(window);
                if (root != null)
                {
                    // Takes the first Tab control under the frame; its direct children are treated
                    // as the tab buttons to click in turn.
                    AutomationElement tabElement = root.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Tab));

                    if (tabElement != null)
                    {
                        AutomationElementCollection tabButtons = tabElement.FindAll(TreeScope.Children, Condition.TrueCondition);
                        if (tabButtons != null)
                        {
                            foreach (AutomationElement button in tabButtons)
                            {
                                string name = button.Current.Name;
                                // Buttons whose accessible name ends with "(Ctrl+T)" are skipped
                                // and never invoked; a null name is not skipped.
                                if(name != null && name.EndsWith("(Ctrl+T)"))
                                {
                                    continue;
                                }
                                object pattern = null;
                                if (button.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
                                {
                                    // Up to 24 attempts per button. Attempts repeat only while the
                                    // browser interface cannot be obtained, so a stuck tab costs
                                    // about 24 × 150 ms = 3.6 s plus lookup time. Once the browser
                                    // is read, the button either matches and the method returns,
                                    // or the loop breaks to the next button.
                                    int iloop = 24;
                                    while (iloop > 0) {
                                        InvokePattern invokePattern = (InvokePattern)pattern;
                                        // Each attempt clicks the tab again, then pauses 150 ms so
                                        // IE has time to switch before the browser is looked up
                                        // from the frame.
                                        invokePattern.Invoke();
                                        Thread.Sleep(150);
                                        SystemAccessibleObject.IWebBrowser2 activeBrowser = GetWebBrowserFromHandle(window);
                                        if (activeBrowser != null)
                                        {
                                            UdpLog.log("Get browser: " + activeBrowser.LocationURL);
                                            bool ret = false;
                                            if(type == "url")
                                            {
                                                // Matching rules belong entirely to
                                                // StringHelper.SimpleMatch; this code only chooses
                                                // which browser value is compared with content.
                                                ret = StringHelper.SimpleMatch(activeBrowser.LocationURL, content);
                                            }
                                            if (type == "title")
                                            {
                                                // The document title is preferred; LocationName is
                                                // kept only when Document is not an IHTMLDocument2.
                                                string title = activeBrowser.LocationName;
                                                IHTMLDocument2 doc2 = activeBrowser.Document as IHTMLDocument2;
                                                if (doc2 != null)
                                                {
                                                    title = doc2.title;
                                                }
                                                ret = StringHelper.SimpleMatch(title, content);
                                                NativeMethods.OutputDebugString(String.Format( "SimpleMatch({0}, {1}) {2}", title, content, ret));
                                            }
                                            // On a mismatch the retry loop is left at once and the
                                            // next tab button is tried; the clicked tab is not
                                            // switched back.
                                            if (!ret)
                                            {
                                                break;
                                            }
                                            // On a match the clicked tab is left selected, and the
                                            // method returns without looking at later tabs or
                                            // frames.
                                            return true;
                                        }
                                        else
                                        {
                                            UdpLog.log("Can not get WebBrowser interface, try again!");
                                        }
                                        iloop--;
                                        // Stop is checked after every failed attempt, after every
                                        // button and after every frame, so a stop request aborts
                                        // the search within about one 150 ms attempt.
                                        if (NativeMethods.IsStop())
                                        {
                                            return false;
                                        }
                                    }

                                }
                                else
                                {
                                    UdpLog.log("Tab (" + name + ") has no invoke pattern");
                                }
                                if (NativeMethods.IsStop())
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
                if (NativeMethods.IsStop())
                {
                    return false;
                }

            }

            // Reached when every button in every frame was tried without a match.
            return false;
        }

        /// <summary>
        /// Starts IE at url, first as a process and then, if that fails, through COM automation.
        /// Returns true when either route succeeded. Options are read from the JSON in option:
        /// "sStartArgs" supplies extra command-line text and "sBrowserPath" gives either a
        /// directory holding iexplore.exe or the executable itself. Each option is read in its own
        /// try block, so invalid JSON or a missing key only leaves that setting unused.
        /// </summary>
        static public bool Create(int iTimeOut, string url, string option)
        {
            bool ret = false;
            string arg = "";
            try
            {
                // Invalid JSON leaves arg as "", and a missing key makes it null, after which Trim
                // throws and the exception is swallowed; both cases count as "no extra arguments"
                // below.
                arg = JObject.Parse(option).Value<string>("sStartArgs");
                arg.Trim();
            }
            catch (System.Exception )
            {

            }
            string path = "";
            try
            {
                // As with arg, invalid JSON gives "" and a missing key gives null, and
                // IsNullOrEmpty below treats both as "use the default executable".
                path = JObject.Parse(option).Value<string>("sBrowserPath");
                path = path.Trim();
            }
            catch (System.Exception)
            {

            }
            try
            {

                using Process p = new Process();
                // The bare file name is left to Process.Start to resolve when no usable browser
                // path is given.
                p.StartInfo.FileName = "iexplore.exe";
                if (!string.IsNullOrEmpty(path) )
                {
                    // A directory is used only when it contains iexplore.exe; a path that is
                    // neither an existing directory nor an existing file is ignored, and the
                    // default name is kept.
                    if (System.IO.Directory.Exists(path))
                    {
                        //directory
                        string str = System.IO.Path.Combine(path, "iexplore.exe");
                        if (System.IO.File.Exists(str))
                        {
                            p.StartInfo.FileName = str;
                        }
                    }
                    else if (System.IO.File.Exists(path))
                    {
                        p.StartInfo.FileName = path;
                    }
                }
                // The URL is the first argument and the extra arguments follow after one space, so
                // url "page.htm" with sStartArgs "-k" gives the argument line "page.htm -k".
                p.StartInfo.Arguments = url;
                if (!string.IsNullOrEmpty(arg))
                {
                    p.StartInfo.Arguments = p.StartInfo.Arguments + " " + arg;
                }

                p.Start();

                // After a 600 ms pause the launch counts as successful; the page load itself is
                // not waited for, so callers that need the page use WaitPage or GoURL.
                Thread.Sleep(600);
                ret = true;

            }
            catch (System.Exception )
            {

            }
            if (!ret)
            {
                // The COM route runs only when the process launch threw. Only COMException is
                // swallowed here, so a COM failure leaves ret false, while any other exception
                // type reaches the caller.
                try
                {
                    InternetExplorer ie;
                    ie = new InternetExplorerClass();
                    ie.Visible = true;

                    // Type.Missing fills the optional post-data and header arguments; "_self"
                    // targets the main window.
                    object flag = BrowserNavConstants.navBrowserBar;
                    object frameName = "_self";
                    object postData = Type.Missing;
                    object headers = Type.Missing;

                    // A null or empty url opens about:blank, so the new window always receives a
                    // navigation.
                    if (String.IsNullOrEmpty(url))
                    {
                        object blankUrl = "about:blank";
                        ie.Navigate2(ref blankUrl, ref flag, ref frameName, ref postData, ref headers);
                    }
                    else
                    {
                        object targetUrl = url;
                        ie.Navigate2(ref targetUrl, ref flag, ref frameName, ref postData, ref headers);
                    }
                    ret = true;
                }
                catch (COMException )
                {

                }
            }
            return ret;
        }

        /// <summary>
        /// Calls Quit on the browser that GetActiveTab resolves and throws when there is none; the
        /// option argument is not read.
        /// </summary>
        static public void Close(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                browser.Quit();
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Accepts the call and makes no change to any window.
        /// </summary>
        static public void Show(string option)
        { }

        /// <summary>
        /// Accepts the call and makes no change to any window.
        /// </summary>
        static public void Hide(string option)
        { }

        /// <summary>
        /// Asks WindowHelper.FindProcessWindow for windows that match the "iexplore" process name
        /// and the "IEFrame" class, and reports whether the list it fills has any entries.
        /// </summary>
        static public bool IsRunning(string option)
        {
            List<IntPtr> list = null;
            WindowHelper.FindProcessWindow("iexplore", "IEFrame", ref list);
            if(list.Count > 0)
            return true;

            return false;
        }

        /// <summary>
        /// Resizes the outer IE frame only when bweb is false; with bweb true the call does
        /// nothing. Unlike GetActiveTab, a frame whose browser cannot be obtained is skipped and
        /// the next lower frame is tried. The first frame that yields a browser is resized and the
        /// method returns. When no frame qualifies, it returns without an error.
        /// </summary>
        static public void SetSize(int width, int height, bool bweb, string option)
        {
            if(!bweb)
            {
                IntPtr hcur = NativeMethods.GetTopWindow(IntPtr.Zero);
                while (hcur != IntPtr.Zero)
                {
                    StringBuilder clsname = new StringBuilder(512);
                    NativeMethods.GetClassName(hcur, clsname, 512);
                    if (clsname.ToString() == "IEFrame")
                    {
                        int processId = 0;
                        NativeMethods.GetWindowThreadProcessId(hcur, ref processId);
                        System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);
                        if (process.ProcessName == "iexplore")
                        {
                            // The browser is only a test that the frame hosts a reachable page;
                            // the resize itself acts on the frame handle.
                            SystemAccessibleObject.IWebBrowser2 browser = GetWebBrowserFromHandle(hcur);
                            if (browser != null)
                            {
                                // SWP_NOMOVE makes the zero x and y ignored, and SWP_NOZORDER and
                                // SWP_NOOWNERZORDER leave it and owner windows in place in the Z order.
                                NativeMethods.SetWindowPos(hcur, IntPtr.Zero, 0, 0,
                                   width, height, NativeMethods.SetWindowPosFlags.SWP_NOMOVE |
                                   NativeMethods.SetWindowPosFlags.SWP_NOZORDER |
                                   NativeMethods.SetWindowPosFlags.SWP_NOOWNERZORDER);
                                return;
                            }
                        }
                    }
                    hcur = NativeMethods.GetWindow(hcur, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
                }
            }
        }

        /// <summary>
        /// Calls GoForward on the tab from GetActiveTab and throws when there is none.
        /// </summary>
        static public void GoForward(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                browser.GoForward();
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Calls GoBack on the tab from GetActiveTab and throws when there is none.
        /// </summary>
        static public void GoBack(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                browser.GoBack();
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Calls Refresh on the tab from GetActiveTab and throws when there is none.
        /// </summary>
        static public void Refresh(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                browser.Refresh();
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Calls Stop on the tab from GetActiveTab and throws when there is none.
        /// </summary>
        static public void Stop(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                browser.Stop();
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Navigates the active tab to sURL in up to four phases that share one iTimeOut budget in
        /// milliseconds. The phases are: wait for a tab, wait for the current page to finish,
        /// navigate, and optionally wait for the new page and for listed elements. The result is 0
        /// in most cases: stop requested, no wait asked, time used up, no element list, or a parse
        /// or check error. Otherwise it is the index of the first element still missing, or the
        /// element count when all were found. For example, three selectors of which only index 1
        /// never appears give 1, and all found gives 3.
        /// </summary>
        static public int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            if (sURL == null)
                throw new System.Exception("Invalid url");
            if (sURL.Length == 0)
                throw new System.Exception("Invalid url");

            // All wait loops measure from this one instant. If iTimeOut is zero or negative, no
            // loop body runs, browser stays null, and the call throws below.
            DateTime begin = DateTime.Now; //起始时间
                                           
            SystemAccessibleObject.IWebBrowser2 browser = null;
            
            //wait till browser
            while (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (NativeMethods.IsStop())
                {
                    return 0;
                }
                browser = GetActiveTab();

                if(browser != null)
                {
                    break;
                }

                Thread.Sleep(250);
            }

            // Throws when no IE tab appeared within the timeout.
            if (browser == null)
                throw new System.Exception("can not get active ie tab");

            // Waits for the page already loaded to reach READYSTATE_COMPLETE and stop being busy.
            // If the time runs out here, the navigation below still happens.
            while (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (NativeMethods.IsStop())
                {
                    return 0;
                }
                if (browser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !browser.Busy)
                {
                    break;
                }

                Thread.Sleep(250);
            }

            if (sURL == null)
            {
                sURL = "about:blank";
            }

            // Surrounding spaces are removed before navigating, and a URL made only of whitespace
            // becomes about:blank.
            sURL = sURL.Trim();
            if (String.IsNullOrEmpty(sURL))
            {
                sURL = "about:blank";
            }
            
            object url = sURL;
            // Null post data and headers, the navBrowserBar flag and the "_self" frame make this a
            // plain navigation of the main window.
            object postData = null;
            object headers = null;
            object flag = BrowserNavConstants.navBrowserBar;
            object frameName = "_self";

            browser.Navigate2(ref url, //URL to navigate to. 
                               ref flag,
                               ref frameName, //Name of the frame in which to display the document, or a null string to navigate the main window. 
                               ref postData,  //Binary data to POST to the server (an HTTP URL only) 
                               ref headers);//Additional HTTP headers to send to the server (HTTP URLs only).
            // When not waiting, 0 is returned as soon as Navigate2 returns, without checking the
            // load or the elements.
            if (!bWait)
            {
                return 0;
            }

            while (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (NativeMethods.IsStop())
                {
                    return 0;
                }
                // Logs the ready state on every 250 ms poll, so a slow load shows up as a series
                // of log lines.
                UdpLog.log("GoURL " + browser.ReadyState);
                if (browser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !browser.Busy)
                {
                    break;
                }
                
                Thread.Sleep(250);
            }

            if (NativeMethods.IsStop())
            {
                return 0;
            }

            // Elements are checked only if the load finished with time left; a load that used up
            // the timeout returns 0.
            if (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (sElement == null)
                    return 0;
                if (sElement.Length == 0)
                    return 0;


                try
                {
                    // sElement must be a JSON array; each item's ToString text is handed to
                    // UiElementAuto.Exists as a selector. An empty array skips the checks and
                    // returns 0 at the end.
                    JArray arr = JArray.Parse(sElement);
                    if (arr != null && arr.Count > 0)
                    {
                        // hits[i] records whether item i has been found; found items are not
                        // checked again in later rounds.
                        bool[] hits = new bool[arr.Count];
                        for (int i = 0; i < hits.Length; i++)
                        {
                            hits[i] = false;
                        }
                        UiElementAuto eauto = new UiElementAuto();
                        bool check_again;
                        // Each round checks all missing items, then sleeps 250 ms. Rounds repeat
                        // until every item is found, a stop is requested or the time runs out, and
                        // the sleep also happens after the final round.
                        do
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            if (DateTime.Now.Subtract(begin).TotalMilliseconds > iTimeOut)
                            {
                                break;
                            }
                            for (int i = 0; i < arr.Count; i++)
                            {
                                if (hits[i] == true)
                                    continue;
                                
                                hits[i] = eauto.Exists(arr[i].ToString(), null);
                            }
                            check_again = false;
                            for (int i = 0; i < hits.Length; i++)
                            {
                                if (hits[i] == false)
                                {
                                    check_again = true;
                                    break;
                                }
                            }

                            Thread.Sleep(250); //sleep before next round of checks
                        } while (check_again);
                        //resulting
                        for (int i = 0; i < hits.Length; i++)
                        {
                            // The first index not found is returned; note that 0 here means "item
                            // 0 missing" and also the no-check result.
                            if (hits[i] == false)
                            {
                                return i;
                            }
                        }
                        return arr.Count;
                    }
                }
                catch (System.Exception)
                {
                    // A sElement that is not a JSON array, or an exception from Exists, gives 0
                    // instead of an error.
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Waits for the active tab's current page to finish loading and then for the elements
        /// listed in sElement. It uses the same single timeout, stop checks and return convention
        /// as GoURL after navigation: 0 when there is nothing to check or no time is left,
        /// otherwise the first missing index or the item count.
        /// </summary>
        static public int WaitPage(string sElement, int iTimeOut, string option)
        {
            // One start time limits both the tab wait and the element rounds; a non-positive
            // iTimeOut leaves browser null and the call throws.
            DateTime begin = DateTime.Now; //起始时间
            
            SystemAccessibleObject.IWebBrowser2 browser = null;
            
            //wait till browser
            while (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (NativeMethods.IsStop())
                {
                    return 0;
                }
                browser = GetActiveTab();

                if(browser != null)
                {
                    break;
                }

                Thread.Sleep(250);
            }

            // Throws when no IE tab appeared within the timeout.
            if (browser == null)
                throw new System.Exception("can not get active ie tab");

            while (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (NativeMethods.IsStop())
                {
                    return 0;
                }
                UdpLog.log("WaitPage " + browser.ReadyState);
                if (browser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE && !browser.Busy)
                {
                    break;
                }
                
                Thread.Sleep(250);
            }

            if (NativeMethods.IsStop())
            {
                return 0;
            }

            // The element checks run only if the load finished before the timeout.
            if (DateTime.Now.Subtract(begin).TotalMilliseconds < iTimeOut)
            {
                if (sElement == null)
                    return 0;
                if (sElement.Length == 0)
                    return 0;


                try
                {
                    // Parsing and checking follow GoURL: invalid JSON or a failing check gives 0,
                    // and an empty array also gives 0.
                    JArray arr = JArray.Parse(sElement);
                    if (arr != null && arr.Count > 0)
                    {
                        bool[] hits = new bool[arr.Count];
                        for (int i = 0; i < hits.Length; i++)
                        {
                            hits[i] = false;
                        }
                        UiElementAuto eauto = new UiElementAuto();
                        bool check_again;
                        do
                        {
                            if (NativeMethods.IsStop())
                            {
                                break;
                            }
                            if (DateTime.Now.Subtract(begin).TotalMilliseconds > iTimeOut)
                            {
                                break;
                            }
                            for (int i = 0; i < arr.Count; i++)
                            {
                                if (hits[i] == true)
                                    continue;
                                
                                hits[i] = eauto.Exists(arr[i].ToString(), null);
                            }
                            check_again = false;
                            for (int i = 0; i < hits.Length; i++)
                            {
                                if (hits[i] == false)
                                {
                                    check_again = true;
                                    break;
                                }
                            }

                            Thread.Sleep(250); //sleep before next round of checks
                        } while (check_again);
                        //resulting
                        for (int i = 0; i < hits.Length; i++)
                        {
                            if (hits[i] == false)
                            {
                                return i;
                            }
                        }
                        // Every listed element was found, so the count of items is returned.
                        return arr.Count;
                    }
                }
                catch (System.Exception)
                {
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Downloads sURL to sFile with HttpFileDownload.DownloadFile on a task. The callback
        /// records the latest message and state. When bSync is false the method returns right after
        /// starting the task and reports nothing. When bSync is true it waits up to iTimeOut ms and
        /// then decides from the last reported state. The task keeps running after a timed-out
        /// wait.
        /// </summary>
        static public void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            // code starts as ERROR and res as null, so after the wait "ERROR with no message"
            // means the callback never reported anything within the timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;
            // Runs on the download task's thread and overwrites both values each time, so only the
            // last notification before the wait ends is seen.
            HttpFileDownload.notify nt = (msg, state) =>
            {
                res = msg;
                code = state;
            };
            bool bsuc = false;
            Task task = new Task(() =>
            {
                bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
            });
            task.Start();
            if (bSync)
            {
                // Task.Wait with -1 waits with no limit; its result is not used, because the
                // callback state alone decides the outcome.
                task.Wait(iTimeOut);
                // ERROR with a message means the download reported a failure, and that message is
                // put into the exception text.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                    {
                        throw new System.Exception("download file timeout");
                    }
                    else
                    {
                        throw new System.Exception("download file error: "+ res);
                    }
                }
                else if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new System.Exception("file is downloading");
                }
                
            }
        }

        /// <summary>
        /// Returns the outerHTML of the body's parent, the root element of the page, so the text
        /// covers the whole document from its root tag down. Throws "com error" when Document is
        /// not an IHTMLDocument2.
        /// </summary>
        static public string GetHTML(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
                if (doc2 != null)
                {
                    return doc2.body.parentElement.outerHTML;                  
                }
                else
                {
                    throw new System.Exception("com error");
                }
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Runs the script, a function (ele, input, tabId) as for the other browsers, in the active
        /// tab's page and returns its result as text.
        /// </summary>
        static public string RunJS(string sScript, bool bSync, string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser == null)
            {
                throw new System.Exception("can not get active ie tab");
            }
            IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
            if (doc2 == null)
            {
                throw new System.Exception("com error");
            }
            string error;
            // The script is stored as a page-global variable, so sScript must be a function
            // expression. For example, "function(ele,input,tabId){return document.title;}" becomes
            // "var eltarenRunJS = function(...){...};". Script errors arrive through error and are
            // rethrown.
            if (!JScriptHelper.ExecScript(doc2, "var eltarenRunJS = " + sScript + ";", out error))
            {
                throw new System.Exception(error);
            }
            // The function is called with ele null, input "" and tabId 0; a null result is
            // reported with the localized "RunJSErr" text, and any other result is returned
            // through ToString.
            object res = JScriptHelper.InvokeScriptMethod(doc2, "eltarenRunJS", new object[] { null, "", 0 });
            if (res == null)
            {
                throw new System.Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "RunJSErr"));
            }
            return res.ToString();
        }

        /// <summary>
        /// Returns LocationURL of the tab from GetActiveTab and throws when there is none.
        /// </summary>
        static public string GetURL(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                return browser.LocationURL;
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Prefers the document's title and falls back to the browser's LocationName when Document
        /// is not an IHTMLDocument2.
        /// </summary>
        static public string GetTitle(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser  != null)
            {
                IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
                if (doc2 != null)
                {
                    return doc2.title;
                }
                else
                {
                    return browser.LocationName;
                }
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Turns document.cookie into a JSON object that maps names to values. A null cookie string
        /// gives "" rather than "{}". Throws when there is no tab or the document is not an
        /// IHTMLDocument2.
        /// </summary>
        static public string GetCookies(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
                if (doc2 != null)
                {
                    if (doc2.cookie != null)
                    {
                        // For "a=1; b=x=y" the pieces are "a=1" and " b=x=y", which become
                        // {"a":"1","b":"x=y"}. A piece with no "=" has only one part and is
                        // dropped.
                        string[] pairs = doc2.cookie.Split(';');
                        JObject obj = new JObject();
                        for(int i = 0; i < pairs.Length; i++)
                        {
                            // A pair is split at its first "=" only, so values containing "=" keep
                            // them. Names are trimmed of the space after ";" but values are kept
                            // as is. A repeated name keeps the last value.
                            string[] k_v = pairs[i].Split(new char[] { '=' }, 2);
                            if(k_v != null && k_v.Length == 2)
                            {
                                obj[k_v[0].Trim()] = k_v[1];
                            }
                        }
                        return obj.ToString();
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    throw new System.Exception("com error");
                }
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Writes the cookies in a JSON object to the active tab's document. A null or empty
        /// string, or an object with no properties, instead assigns null to document.cookie. Text
        /// that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        static public void SetCookies(string cookie, string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
                if (doc2 != null)
                {
                    if (String.IsNullOrEmpty(cookie))
                    {
                        doc2.cookie = null;
                        return;
                    }

                    JObject obj = JObject.Parse(cookie);
                    if (obj != null)
                    {
                        if (!obj.HasValues)
                        {
                            doc2.cookie = null;
                            return;
                        }
                        // Each property is assigned on its own, because document.cookie takes one
                        // "name=value" per assignment. {"a":"1","b":2} becomes "a=1" and then
                        // "b=2", and a nested object value is written as its JSON text.
                        IEnumerator<KeyValuePair<string, JToken>> iterator = obj.GetEnumerator();
                        while (iterator.MoveNext())
                        {
                            string key = iterator.Current.Key;
                            string value = iterator.Current.Value.ToString();
                            doc2.cookie = key + "=" + value;
                        }
                    }
                    else
                    {
                        throw new System.Exception("param 'cookie' is invalid");
                    }
                    
                }
                else
                {
                    throw new System.Exception("com error");
                }
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Captures the first IE frame, or an area of it, to an image file at path. The path is
        /// checked first, and the directory is probed for write access. The capture goes to a
        /// temporary file in the same directory and is moved over path only when it succeeds. The
        /// capture work runs on a separate STA thread, and its errors are carried back as text and
        /// thrown here. When no IE frame is found, the call throws.
        /// </summary>
        static public void ScreenShot(string path, string rect, string option)
        {
            
            if (String.IsNullOrEmpty(path))
            {
                throw new System.Exception("Invalid parameter");
            }
            string tmppath = "";
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    throw new System.Exception("path should not be a directory");
                }

                string dir = System.IO.Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir))
                {
                    throw new System.Exception("can not parse the path to get directory");
                }

                if (!System.IO.Directory.Exists(dir))
                {
                    throw new System.Exception("directory not exist");
                }

                string ext = Path.GetExtension(path);
                if (string.IsNullOrEmpty(ext))
                {
                    throw new System.Exception("must have a image extention");
                }

                // Creates and deletes a file with a random name to prove the directory is writable
                // before anything is captured; any I/O error here reaches the caller.
                string testfile = dir + "\\" + Guid.NewGuid().ToString() + ".txt";
                System.IO.File.Open(testfile, System.IO.FileMode.CreateNew).Close();
                System.IO.File.Delete(testfile);

                // The temporary name is random and sits in the target directory, so the final
                // File.Move is a rename within one folder.
                tmppath = dir + "\\" + Guid.NewGuid().ToString() + "." + ext;
                UdpLog.log("temp path " + tmppath);
            }
            catch (System.Exception)
            {
                throw;
            }

            IntPtr hcur = NativeMethods.GetTopWindow(IntPtr.Zero);
            while (hcur != IntPtr.Zero)
            {
                StringBuilder clsname = new StringBuilder(512);
                NativeMethods.GetClassName(hcur, clsname, 512);
                if (clsname.ToString() == "IEFrame")
                {
                    int processId = 0;
                    NativeMethods.GetWindowThreadProcessId(hcur, ref processId);
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);
                    if (process.ProcessName == "iexplore")
                    {
                        string errmsg = null;
                        // Each exception inside the thread is caught and stored as its full
                        // ToString text, which includes the stack, because an exception thrown on
                        // another thread would not reach this caller.
                        Thread t = new Thread(new ThreadStart(() => {
                            try {
                                AutomationElement el = AutomationElement.FromHandle(hcur);
                                if (el == null)
                                {
                                    throw new System.Exception("Can not get AutomationElement");
                                }
                                // The bounding rectangle is in screen coordinates; casting to int
                                // drops the fractions, so the capture box is taken at whole
                                // pixels.
                                object propertyValue = el.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                                if (propertyValue == AutomationElement.NotSupported)
                                {
                                    throw new System.Exception("Can not get BoundingRectangleProperty");
                                }

                                System.Windows.Rect bounds = (System.Windows.Rect)propertyValue;
                                int x = (int)bounds.Left;
                                int y = (int)bounds.Top;
                                int right = (int)bounds.Right;
                                int bottom = (int)bounds.Bottom;



                                // The frame is brought to the front first, because the capture is
                                // given screen coordinates and would otherwise include any window
                                // covering IE.
                                UiDrv.WindowHelper.SetForegroundWindow(hcur);

                                int captureCode = -1;
                                if (rect == null || rect.Length == 0)
                                {
                                    captureCode = ImageHelper.CreateImg(tmppath, x, y, right, bottom);
                                }
                                else
                                {
                                    // rect is JSON with x, y, width and height relative to the
                                    // frame's top-left corner. Negative values are rejected, and a
                                    // zero width or height captures the whole frame. For a frame
                                    // at (100,50) and rect {x:10,y:20,width:200,height:100}, the
                                    // call is CreateImg(tmp, 110, 70, 309, 169), with an inclusive
                                    // right and bottom edge.
                                    JObject areaobj = JObject.Parse(rect);
                                    if (areaobj != null && areaobj.HasValues)
                                    {
                                        int ax = areaobj.Value<int>("x"),
                                            ay = areaobj.Value<int>("y"),
                                            aw = areaobj.Value<int>("width"),
                                            ah = areaobj.Value<int>("height");

                                        if (ax < 0 || ay < 0 || aw < 0 || ah < 0)
                                        {
                                            throw new System.Exception("parameter 'rect' has minus number");
                                        }

                                        if (aw == 0 || ah == 0)
                                        {
                                            captureCode = ImageHelper.CreateImg(tmppath, x, y, right, bottom);
                                        }
                                        else
                                        {
                                            captureCode = ImageHelper.CreateImg(tmppath, x + ax, y + ay, x + ax + aw - 1, y + ay + ah - 1);
                                        }
                                    }
                                    else
                                    {
                                        throw new System.Exception("param 'rect' is invalid");
                                    }

                                }

                                // A negative code means the capture failed; the temporary file is
                                // removed where possible before the error is raised.
                                if (captureCode < 0)
                                {

                                    try
                                    {
                                        System.IO.File.Delete(tmppath);
                                    }
                                    catch (System.Exception)
                                    {

                                    }

                                    throw new System.Exception("can not create screen shot " + path);
                                }

                                // An existing file at path is removed first, and failures are
                                // ignored; if it could not be removed, File.Move throws because
                                // the destination exists, and that error is reported.
                                try
                                {
                                    System.IO.File.Delete(path);
                                }
                                catch (System.Exception) { }

                                System.IO.File.Move(tmppath, path);

                            }
                            catch (System.Exception ex) {
                                errmsg = ex.ToString();
                            }
                        }));
                        // The capture thread runs as STA and is joined at once, so the method
                        // stays synchronous for its caller.
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                        t.Join();

                        if (errmsg != null)
                            throw new System.Exception(errmsg);

                        // Only the first IE frame in the Z order is captured; lower frames are
                        // never considered once one matched.
                        return;
                    }
                }
                hcur = NativeMethods.GetWindow(hcur, NativeMethods.GetWindowCmds.GW_HWNDNEXT);
            }
            throw new System.Exception("can not create screen shot " + path);
        }
        /// <summary>
        /// Returns the root element's scroll position as JSON with "ScrollLeft" and "ScrollTop", in
        /// the same shape that SetScroll reads.
        /// </summary>
        static public string GetScroll(string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
                if (doc2 != null)
                {
                    IHTMLElement2 el2 = doc2.body.parentElement as IHTMLElement2;
                    if (el2 != null)
                    {
                        return new JObject() { { "ScrollLeft", el2.scrollLeft }, { "ScrollTop", el2.scrollTop } }.ToString();
                    }
                    else
                    {
                        throw new System.Exception("com error");
                    }
                }
                else
                {
                    throw new System.Exception("com error");
                }
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }

        /// <summary>
        /// Scrolls the root element to the position in scroll. A missing key counts as 0, so
        /// {"ScrollTop":300} scrolls to left 0, top 300, and an empty object scrolls to the
        /// top-left corner. Text that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        static public void SetScroll(string scroll, string option)
        {
            SystemAccessibleObject.IWebBrowser2 browser = GetActiveTab();
            if (browser != null)
            {
                IHTMLDocument2 doc2 = browser.Document as IHTMLDocument2;
                if (doc2 != null)
                {
                    IHTMLElement2 el2 = doc2.body.parentElement as IHTMLElement2;
                    if (el2 != null)
                    {
                        int x = 0, y = 0;
                        JObject obj = JObject.Parse(scroll);
                        if (obj != null && obj.HasValues)
                        {
                            if(obj.ContainsKey("ScrollLeft"))
                                x = obj.Value<int>("ScrollLeft");

                            if (obj.ContainsKey("ScrollTop"))
                                y = obj.Value<int>("ScrollTop");
                        }
                        el2.scrollLeft = x;
                        el2.scrollTop = y;
                    }
                    else
                    {
                        throw new System.Exception("com error");
                    }
                }
                else
                {
                    throw new System.Exception("com error");
                }
            }
            else
            {
                throw new System.Exception("can not get active ie tab");
            }
        }
    }

    /// <summary>
    /// Holds small image helpers; ScreenShot uses only CreateImg.
    /// </summary>
    class ImageHelper
    {
        /// <summary>
        /// Builds a path in the user's temp folder from a new GUID plus ".png"; GetTempPath ends
        /// with a backslash, so plain concatenation gives a valid path.
        /// </summary>
        public static string GenerateUuidPngName()
        {
            System.Guid guid = System.Guid.NewGuid();
            string name = guid.ToString();
            name += ".png";
            return Path.GetTempPath() + name;
        }

        /// <summary>
        /// Looks through the installed GDI+ encoders and returns the first whose MIME type equals
        /// mimeType exactly, including case, or null when none matches.
        /// </summary>
        public static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            System.Drawing.Imaging.ImageCodecInfo[] encoders;
            encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Passes an inclusive left, top, right, bottom box, not a width and height, to
        /// NativeMethods.CreateImage; ScreenShot treats a negative return as a failed capture.
        /// </summary>
        public static int CreateImg(string filename, int iLeft, int iTop, int iRight, int iBottom)
        {
            return NativeMethods.CreateImage(filename, iLeft, iTop, iRight, iBottom);
        }
    }
}
