/*
 * Drives a browser through a client that talks to a browser extension, and exposes static
 * operations that a host calls with an option string. The operations launch and connect to the
 * browser; switch, show, hide and resize its window; navigate; wait for pages and elements; read
 * and write page data; run scripts; download files; and take screenshots. Most operations follow
 * one path: check that the extension is running, connect the one shared client, look up the active
 * tab, then send one or more commands, turning each failed step into an exception with a short
 * message. Create, GoURL and WaitPage poll every 250 ms against a millisecond deadline taken at
 * entry, and stop early when the host's stop flag is set. Create launches the browser and waits
 * until the extension answers; the other browser operations throw at once if the extension is not
 * running.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UiElement;
using System.Windows.Automation;
using System.Windows;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Every member is static, so all callers share the single client object below. Every public
    /// method except Create and Download starts by checking that the extension is running. Methods
    /// that act on a page first fetch the active tab and treat an id of zero or less as no tab.
    /// </summary>
    class ChromeControl
    {
        //因为是前端线程SyncContext, 锁对象, 防止牵扯到其它挂起的await
        private static readonly object _lock = new object();
        /// <summary>
        /// The single client used by every method here. Each method calls Connect on it before
        /// sending commands, so the connection is made on demand, and no method in this class
        /// disconnects it.
        /// </summary>
        private static ChromeMessageClient mainClient = new ChromeMessageClient();


        /// <summary>
        /// Retries Connect until it succeeds or iTimeout milliseconds have passed since entry. Each
        /// Connect call itself receives the full iTimeout, so one slow attempt can run past the
        /// deadline. The method either returns true or throws; it never returns false.
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            // Start of the deadline for the retry loop below.
            DateTime stTime = DateTime.Now;
            // Fails at once, without retrying, when the extension is not running.
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }
            string err = null;
            // There is no sleep between attempts, so the pace of the loop comes from how long each
            // Connect call takes.
            while (DateTime.Now.Subtract(stTime).TotalMilliseconds < iTimeout)
            {
                // Cleared each round, so that a stop request ends with the timeout message rather
                // than a connection error.
                err = null;

                //如果被停止
                if (NativeMethods.IsStop() == true)
                {
                    // Leaves err null, which is reported below as a timeout.
                    break;
                }

                if (mainClient.Connect(iTimeout) == true)
                {
                    return true;
                }

                err = "Can not connect to chrome plugin";
            }

            // err is null when the stop flag ended the loop, or when iTimeout was zero or negative
            // so no attempt ran.
            if (err == null)
            {
                throw new Exception("bind operation timeout");
            }

            // Reached only after a failed Connect, with no stop request, before the deadline
            // passed.
            throw new Exception(err);
        }

        /// <summary>
        /// Asks the extension for tabs that match content, as either a url or a title, and brings
        /// the first match to the front. Connect gets a fixed 12000 ms here, and nothing is
        /// retried.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            int iTimeout = 12000;
            // The type is checked before anything else, so an unsupported type throws even when
            // the browser is not running.
            if (type != "url" && type != "title")
            {
                throw new Exception("Not supported type");
            }

            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            if (mainClient.Connect(iTimeout) == true) {
                //查询打开的网页
                JArray tabs = null;
                // Exactly one of the two query arguments is set; the other is passed as null.
                if (type == "url")
                {
                    tabs = mainClient.QueryTab(content, null);
                }
                if (type == "title")
                {
                    tabs = mainClient.QueryTab(null, content);
                }
                // A null result and an empty array both report the same message.
                if (tabs == null || tabs.Count == 0)
                {
                    err = "can not query tab by " + type;
                }
                else
                {
                    // Only the first returned tab id is used; any further matches are ignored, in
                    // whatever order QueryTab returned them.
                    int tabid = (int)tabs[0];
                    int winid = mainClient.GetWindowId(tabid);

                    // The window that holds the tab is focused before the tab is activated inside
                    // it.
                    mainClient.SetWindowFocused(winid, true);
                    mainClient.ActiveTab(tabid);

                    return true;
                }
            }
            else
            {
                err = "Can not connect to chrome plugin";
            }


            throw new Exception(err);
        }

        /// <summary>
        /// 创建Chrome程序
        /// </summary>
        /// <param name="iTimeOut"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool Create(int iTimeOut, string url, string option)
        {
            // Start of the deadline for the whole operation, so the launch search, the 600 ms
            // pause and the readiness polling all count against iTimeOut.
            DateTime stTime = DateTime.Now;

            //查询注册表启动Chrome程序
            List<RegistryKey> regeditS = new List<RegistryKey>();
            // regeditS, pathS and valS are parallel lists: entry i of each names one hive, key
            // path and value to read. The three local-machine candidates come before the three
            // current-user ones, and the first candidate that yields an existing path is launched.
            List<string> pathS = new List<string>();
            List<string> valS = new List<string>();
            regeditS.Add(Registry.LocalMachine);
            pathS.Add("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            valS.Add("InstallLocation");
            regeditS.Add(Registry.LocalMachine);
            pathS.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            valS.Add("InstallLocation");
            regeditS.Add(Registry.LocalMachine);
            pathS.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe");
            // The App Paths candidate reads a different value name from the uninstall candidates.
            // Either kind of result is accepted below, as a directory or as a file.
            valS.Add("Path");

            regeditS.Add(Registry.CurrentUser);
            pathS.Add("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            valS.Add("InstallLocation");

            regeditS.Add(Registry.CurrentUser);
            pathS.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Google Chrome");
            valS.Add("InstallLocation");
            regeditS.Add(Registry.CurrentUser);
            pathS.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe");
            valS.Add("Path");

            // Six candidates here; the three lists must stay the same length because they are
            // indexed together.
            int dwRegCount = regeditS.Count;

            // Stays empty when option is not valid JSON. A missing sStartArgs key may leave it
            // null, and the IsNullOrEmpty check below treats null and empty the same way.
            string strStartArgs = "";
            try
            {
                // option is parsed once per setting. A parse failure in either block is swallowed
                // and leaves that setting at its default.
                JObject optobj = JObject.Parse(option);
                strStartArgs = optobj.Value<string>("sStartArgs");
            }
            catch (Exception)
            {
            }

            //查询指定路径
            string strPath = null;
            // A non-empty sBrowserPath takes the place of the registry lookup.
            try
            {
                JObject optobj = JObject.Parse(option);
                strPath = optobj.Value<string>("sBrowserPath");
            }
            catch (Exception)
            {
            }

            bool bSucStart = false;
            // The loop ends at the first successful start. An exception while reading a candidate
            // or starting the process is logged, and the next candidate is tried.
            for (int i = 0; i < dwRegCount; i++) {
                try {
                    object objBrowserPath = null;
                    // When sBrowserPath is set, the short-circuit skips the registry query, so
                    // every iteration retries the same path. If that path is neither a directory
                    // nor a file, all six iterations fail and the method throws "can not start
                    // chrome".
                    if ((string.IsNullOrEmpty(strPath) == false || (RegistryHelp.GetRegQueryValue(regeditS.ElementAt(i), pathS.ElementAt(i), valS.ElementAt(i), ref objBrowserPath) == true))) {
                        string szBrowserPath = strPath;
                        if (string.IsNullOrEmpty(strPath) == true)
                        {
                            // A registry value that is not a string becomes null here, and that
                            // candidate is skipped.
                            szBrowserPath = objBrowserPath as string;
                        }

                        // The Process object is disposed at the end of this block. Disposing it
                        // releases only the handle; the launched browser keeps running.
                        if (szBrowserPath != null) {
                            using Process process = new Process();
                            // The browser opens on a blank page in a new window. The url is loaded
                            // later through the extension, once it reports ready. Any start
                            // arguments are appended after these two.
                            process.StartInfo.Arguments = "about:blank --new-window";
                            
                            if (string.IsNullOrEmpty(strStartArgs) == false)
                            {
                                process.StartInfo.Arguments += " " + strStartArgs;
                            }

                            UdpLog.log(process.StartInfo.Arguments);

                            // A directory is taken as the install folder and chrome.exe is
                            // appended to it; a file is run as given. The directory test comes
                            // first.
                            if (Directory.Exists(szBrowserPath) == true)
                            {
                                process.StartInfo.FileName = szBrowserPath;
                                process.StartInfo.FileName += "\\chrome.exe";

                                process.Start();
                                // A short fixed pause after launch. Readiness is still confirmed
                                // by the polling loop below.
                                Thread.Sleep(600);
                                bSucStart = true;
                                break;
                            }
                            
                            if (File.Exists(szBrowserPath) == true)
                            {
                                process.StartInfo.FileName = szBrowserPath;

                                process.Start();
                                Thread.Sleep(600);
                                bSucStart = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    // Logged and ignored, so that the next registry candidate gets its turn.
                    UdpLog.log(ex.ToString());
                }
            }

            // No candidate produced a started process.
            if (bSucStart == false) {
                throw new Exception("can not start chrome");
            }

            string err = null;
            // Each round checks, in order: the extension is running, Connect succeeds, the plugin
            // is ready, and an active tab exists. The first step that fails sets err, and the
            // round sleeps 250 ms before retrying. Connect and PluginReady each get the full
            // iTimeOut, so one round can outlast the deadline.
            while (DateTime.Now.Subtract(stTime).TotalMilliseconds < iTimeOut)
            {
                // Reset each round, so that a stop request reports the timeout message.
                err = null;

                //如果被停止
                if (NativeMethods.IsStop() == true)
                {
                    break;
                }

                //一直等到Chrome的插件运行
                if (ChromeMessageClient.IsChromeRunning() == true)
                {
                    if(mainClient.Connect(iTimeOut) == true)
                    {
                        //一直等到页面准备好为止
                        if (mainClient.PluginReady(iTimeOut) == true)
                        {
                            int tabId = mainClient.GetActiveTab();
                            // Tab ids of zero or less count as no active tab, and the round
                            // retries.
                            if (tabId > 0)
                            {
                                //如果有网页就先访问
                                if (url != null && url.Length > 0)
                                {
                                    // Runs only for a non-empty url; otherwise the blank page
                                    // stays. true is returned right after Navigation is sent.
                                    mainClient.Navigation(tabId, url);
                                }

                                return true;
                            }

                            err = "can not get chrome active tabid";
                        }
                        else
                        {
                            err = "chrome plugin not ready";
                        }
                    }
                    else 
                    {
                        err = "can not connect to chrome plugin";
                    }
                }
                else 
                {
                    err = "chrome plugin is not active";
                }

                Thread.Sleep(250);
            }

            // err is null when the stop flag ended the loop, or when the deadline had already
            // passed during launch so that no round ran.
            if (err == null) {
                throw new Exception("create operation timeout");
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 停止Chrome程序
        /// </summary>
        public static void Close(string option)
        {
            // Close removes only the active tab, not its window or the browser process.
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            // 2 * 60 * 1000 = 120000 ms, the connect timeout that most single-shot operations
            // below also use.
            int iTimeout = 2 * 60 * 1000;
            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int dwTabId = mainClient.GetActiveTab();
                // No retry: a missing active tab fails at once.
                if(dwTabId > 0)
                {
                    mainClient.CloseTab(dwTabId);
                    return;
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 显示Chrome
        /// </summary>
        public static void Show(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;
            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                if (iTabId > 0)
                {
                    //获取窗口ID
                    int iWinId = mainClient.GetWindowId(iTabId);
                    // The window is first set to the normal state, which undoes the minimize
                    // applied by Hide, and is then focused.
                    mainClient.SetWindowState(iWinId, "normal");
                    mainClient.SetWindowFocused(iWinId, true);

                    return;
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 隐藏Chrome
        /// </summary>
        public static void Hide(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    //获取窗口ID
                    int windowId = mainClient.GetWindowId(tabId);

                    // Minimizes the whole window that holds the active tab; Show reverses this.
                    mainClient.SetWindowState(windowId, "minimized");
                    return;
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        /// <summary>
        /// Returns true after a successful Connect and throws otherwise, including when the
        /// extension is not running, so a caller never receives false.
        /// </summary>
        public static bool IsRunning(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                return true;
            }

            err = "can not connect to chrome plugin";

            throw new Exception(err);
        }

        public static void SetSize(int width, int height, bool bweb, string option) 
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int windowID = mainClient.GetWindowId(tabId);
                    // The size is applied to the window that holds the active tab, looked up
                    // through the tab id.
                    mainClient.SetWindowSize(windowID, width, height);
                    return;
                }
                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        //执行前进操作，前端操作页面
        public static void GoForward(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // This overload takes a command word and a tab id, unlike the overload with a
                    // tab id and a url that loads a page in Create and GoURL. Here the command is
                    // forward.
                    mainClient.Navigation("forward",tabId);
                    return;
                }
                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        //执行后退操作，，前端操作页面
        public static void GoBack(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // Same path as GoForward, with the command back.
                    mainClient.Navigation("back", tabId);
                    return;
                }
                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        //执行刷新操作，，前端操作页面
        public static void Refresh(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // Same path as GoForward, with the command reload.
                    mainClient.Navigation("reload", tabId);
                    return;
                }
                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        //执行停止操作，，前端操作页面
        public static void Stop(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    // Same path as GoForward, with the command stop.
                    mainClient.Navigation("stop", tabId);
                    return;
                }
                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        /// <summary>
        /// 操作Chrome加载URL
        /// </summary>
        /// <param name="sURL"></param>
        /// <param name="bWait"></param>
        /// <param name="sElement"></param>
        /// <param name="iTimeOut"></param>
        /// <returns></returns>
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            // A null or empty url is rejected only after the extension check.
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            if (sURL == null)
            {
                throw new Exception("Invalid url");
            }

            if (sURL.Length == 0)
            {
                throw new Exception("Invalid url");
            }

            // Start of the deadline, so the time spent connecting also counts against iTimeOut.
            DateTime stTime = DateTime.Now;

            string err = null;

            if (mainClient.Connect(iTimeOut) == true)
            {
                //必须是当前正在操作的页面
                int iTabId = mainClient.GetActiveTab();
                // Fails immediately, with no retry, when there is no active tab.
                if (iTabId <= 0)
                {
                    err = "can not get chrome active tabid";
                    throw new Exception(err);
                }

                //如果是等待
                if (bWait == true)
                {
                    // In waiting mode the url is sent first, then readiness is polled every 250
                    // ms. Navigation("isready") returning 1 ends the wait; any other value keeps
                    // polling until the deadline.
                    mainClient.Navigation(iTabId, sURL);

                    //一直等到页面准备好为止
                    while (DateTime.Now.Subtract(stTime).TotalMilliseconds < iTimeOut)
                    {
                        //如果被停止
                        if (NativeMethods.IsStop() == true)
                        {
                            break;
                        }

                        int readyState = mainClient.Navigation("isready", iTabId);
                        if (readyState == 1)
                        {
                            break;
                        }

                        Thread.Sleep(250);
                    }

                    //如果被停止
                    if (NativeMethods.IsStop() == true)
                    {
                        // A stop request after the readiness wait makes the method return 0,
                        // whatever else has happened.
                        return 0;
                    }

                    //如果没有超时
                    if (DateTime.Now.Subtract(stTime).TotalMilliseconds < iTimeOut)
                    {
                        //如果没有等待元素则退出
                        if (sElement == null)
                        {
                            return 0;
                        }

                        if (sElement.Length == 0)
                        {
                            return 0;
                        }

                        // sElement must be a JSON array of element descriptions; invalid JSON
                        // throws out of this method.
                        JArray bookMarkEleS = JArray.Parse(sElement);
                        if (bookMarkEleS != null && bookMarkEleS.Count > 0)
                        {
                            //查询书签元素
                            UiElementParser[] bookMarkS = new UiElementParser[bookMarkEleS.Count];

                            // Each item is turned back into text for its parser. An item without
                            // an HTML token gets a null slot, which, as noted in the polling loop,
                            // never resolves.
                            for (int i = 0; i < bookMarkEleS.Count; i++)
                            {
                                UiElementParser bookMark = new UiElementParser(bookMarkEleS[i].ToString());
                                JToken token = bookMark.GetHtmlToken();
                                if (token == null)
                                {
                                    bookMarkS[i] = null;
                                    continue;
                                }
                                bookMarkS[i] = bookMark;
                            }

                            string[] bookMarkResult = new string[bookMarkEleS.Count];
                            bool checkAgain = false;

                            //一直等到页面准备好为止
                            do
                            {//至少查询一次
                                //如果被停止
                                if (NativeMethods.IsStop() == true)
                                {
                                    break;
                                }

                                //如果超时
                                if (DateTime.Now.Subtract(stTime).TotalMilliseconds > iTimeOut)
                                {
                                    break;
                                }

                                for (int i = 0; i < bookMarkEleS.Count; i++)
                                {
                                    if (bookMarkS[i] != null && bookMarkResult[i] == null)
                                    {
                                        //查询所有书签
                                        JToken jsonBookMark = bookMarkS[i].GetHtmlToken();

                                        // Element lookup uses the description's tag name,
                                        // attribute map and index. A null result counts as not
                                        // found and is retried on the next round; found items are
                                        // not queried again.
                                        bookMarkResult[i] = mainClient.GetElementId(iTabId, jsonBookMark["tagName"].ToString(), jsonBookMark["attrMap"], jsonBookMark.Value<int>("index"));

                                        //如果超时
                                        if (DateTime.Now.Subtract(stTime).TotalMilliseconds > iTimeOut)
                                        {
                                            // The deadline is also checked between items, which
                                            // ends the pass early; the next check at the top of
                                            // the loop then exits.
                                            break;
                                        }
                                    }
                                }

                                // checkAgain is true while any element is still unresolved, which keeps
                                // the loop polling. A null bookMarkS entry never resolves, so an
                                // element without an HTML token holds the loop until timeout or
                                // stop.
                                checkAgain = false;
                                for (int i = 0; i < bookMarkEleS.Count; i++)
                                {
                                    if (bookMarkResult[i] == null)
                                    {
                                        checkAgain = true;
                                        break;
                                    }
                                }

                                // The sleep also runs after the last item resolves, adding 250 ms
                                // before the method returns.
                                Thread.Sleep(250);
                            } while (checkAgain);

                            //返回出错元素，下标
                            for (int i = 0; i < bookMarkEleS.Count; i++)
                            {
                                // Returns the zero-based index of the first unresolved item. With
                                // three items where only the second never resolves, the result is
                                // 1; when all three resolve, it is 3. A result of 0 means either
                                // that the first item failed or one of the cases that return 0
                                // without checking elements.
                                if (bookMarkResult[i] == null)
                                {
                                    return i;
                                }
                            }

                            //返回操作元素，为数组长度, 计数从1开始
                            return bookMarkEleS.Count;
                        }
                    }
                }
                else
                {
                    //不等待就异步加载
                    Task task = new Task(()=> {
                        // The url is sent on a separate task, and the method returns 0 without
                        // waiting for or inspecting that task.
                        mainClient.Navigation(iTabId, sURL);
                    });
                    task.Start();
                }

                // Reached when not waiting, when the deadline passed during the readiness wait, or
                // when the element array is empty.
                return 0;
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        /// <summary>
        /// Runs the same readiness and element polling as the waiting branch of GoURL, on the
        /// current active tab and without navigating. The return value means the same thing: 0, the
        /// index of the first unresolved element, or the element count when all of them resolve.
        /// </summary>
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            DateTime stTime = DateTime.Now;
            string err = null;

            if (mainClient.Connect(iTimeOut) == true)
            {
                //必须是当前正在操作的页面
                int iTabId = mainClient.GetActiveTab();
                if (iTabId <= 0)
                {
                    err = "can not get chrome active tabid";
                    throw new Exception(err);
                }

                //一直等到页面准备好为止
                while (DateTime.Now.Subtract(stTime).TotalMilliseconds < iTimeOut)
                {
                    //如果被停止
                    if (NativeMethods.IsStop() == true)
                    {
                        break;
                    }

                    // Polls every 250 ms until the value 1 or the deadline, counted from method
                    // entry.
                    int readyState = mainClient.Navigation("isready", iTabId);
                    if (readyState == 1)
                    {
                        break;
                    }

                    Thread.Sleep(250);
                }

                //如果被停止
                if (NativeMethods.IsStop() == true)
                {
                    return 0;
                }

                //如果没有超时
                if (DateTime.Now.Subtract(stTime).TotalMilliseconds < iTimeOut)
                {
                    //如果没有等待元素则退出
                    if (sElement == null)
                    {
                        return 0;
                    }

                    if (sElement.Length == 0)
                    {
                        return 0;
                    }

                    // Same input rule as GoURL: a JSON array of descriptions; invalid JSON throws.
                    JArray bookMarkEleS = JArray.Parse(sElement);
                    if (bookMarkEleS != null && bookMarkEleS.Count > 0)
                    {
                        //查询书签元素
                        UiElementParser[] bookMarkS = new UiElementParser[bookMarkEleS.Count];

                        for (int i = 0; i < bookMarkEleS.Count; i++)
                        {
                            UiElementParser bookMark = new UiElementParser(bookMarkEleS[i].ToString());
                            JToken token = bookMark.GetHtmlToken();
                            if (token == null)
                            {
                                bookMarkS[i] = null;
                                continue;
                            }
                            bookMarkS[i] = bookMark;
                        }

                        string[] bookMarkResult = new string[bookMarkEleS.Count];
                        bool checkAgain = false;

                        //一直等到页面准备好为止
                        do
                        {//至少查询一次
                                //如果被停止
                            if (NativeMethods.IsStop() == true)
                            {
                                break;
                            }

                            //如果超时
                            if (DateTime.Now.Subtract(stTime).TotalMilliseconds > iTimeOut)
                            {
                                break;
                            }

                            for (int i = 0; i < bookMarkEleS.Count; i++)
                            {
                                if (bookMarkS[i] != null && bookMarkResult[i] == null)
                                {
                                    //查询所有书签
                                    JToken jsonBookMark = bookMarkS[i].GetHtmlToken();

                                    bookMarkResult[i] = mainClient.GetElementId(iTabId, jsonBookMark["tagName"].ToString(), jsonBookMark["attrMap"], jsonBookMark.Value<int>("index"));

                                    //如果超时
                                    if (DateTime.Now.Subtract(stTime).TotalMilliseconds > iTimeOut)
                                    {
                                        break;
                                    }
                                }
                            }

                            // As in GoURL, any null result keeps polling, including items without
                            // an HTML token.
                            checkAgain = false;
                            for (int i = 0; i < bookMarkEleS.Count; i++)
                            {
                                if (bookMarkResult[i] == null)
                                {
                                    checkAgain = true;
                                    break;
                                }
                            }

                            Thread.Sleep(250);
                        } while (checkAgain);

                        //返回出错元素，下标
                        for (int i = 0; i < bookMarkEleS.Count; i++)
                        {
                            if (bookMarkResult[i] == null)
                            {
                                return i;
                            }
                        }

                        //返回操作元素，为数组长度, 计数从1开始
                        return bookMarkEleS.Count;
                    }
                }

                // Also returned when the deadline passed before the page became ready, or when the
                // element array is empty.
                return 0;
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        /// <summary>
        /// Does not use the browser extension. The file is fetched by HttpFileDownload on a
        /// separate task, and the notify callback records the latest message and state, which are
        /// read once the wait ends.
        /// </summary>
        public static void Download(string sURL, string sFile, bool bSync,
            int iTimeOut, string option)
        {
            // Starts as ERROR, so that if the callback has not run when the wait ends, the state
            // reads as an error; with res still null this becomes the timeout message.
            int code = HttpFileDownload.ERROR;
            string res = null;
            HttpFileDownload.notify nt = (string msg, int state) => {
                res = msg;
                code = state;
            };
            bool bsuc = false;

            Task task = new Task(() =>
            {
                // bsuc receives the download's return value, but the checks below use only the
                // state reported through the callback.
                bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
            });
            task.Start();

            // In asynchronous mode the method returns right after starting the task and reports
            // nothing.
            if (bSync == true)
            {
                // Waits at most iTimeOut ms. On timeout the task keeps running in the background.
                task.Wait(iTimeOut);

                // ERROR with a message means the downloader reported a failure; ERROR with no
                // message means no callback arrived in time.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                    {
                        throw new Exception("download file timeout");
                    }
                    
                    throw new Exception("download file error: " + res);
                }

                // The download was still in progress when the wait ended; any other state returns
                // normally.
                if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception("file is downloading");
                }
            }
        }

        /// <summary>
        /// 获取网页全部内容
        /// </summary>
        /// <returns></returns>
        public static string GetHTML(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                // The root document's element id is fetched first, and its outerhtml attribute is
                // returned as the page markup.
                if (iTabId > 0)
                {
                    //获取网页对象
                    string eleId = mainClient.GetRootDocument(iTabId);
                    return mainClient.GetElementAttr(iTabId, eleId, "outerhtml");
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static string GetURL(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                // Unlike GetHTML, this passes an empty element id straight to GetElementAttr, with
                // the attribute name url.
                if (iTabId > 0)
                {
                    //获取网页对象
                    return mainClient.GetElementAttr(iTabId, "", "url");
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static string GetTitle(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                // Same call as GetURL, with the attribute name title.
                if (iTabId > 0)
                {
                    //获取网页对象
                    return mainClient.GetElementAttr(iTabId, "", "title");
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static string GetCookies(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                // The cookie string is read with the same empty-element call as GetURL, using the
                // attribute name cookie.
                if (iTabId > 0)
                {
                    //获取cookie
                    string cookie =  mainClient.GetElementAttr(iTabId, "", "cookie");

                    // A null cookie string is an error. Otherwise it is split on ';'. For example,
                    // "a=1; b=x=y; flag" gives {"a":"1","b":"x=y"}, and the part "flag", which has
                    // no '=', is skipped.
                    if (cookie != null)
                    {
                        //分析返回的所有cookie, 返回josn字符串
                        string[] cookieS = cookie.Split(';');

                        JObject retObj = new JObject();
                        for (int i = 0; i < cookieS.Length; i++)
                        {
                            // Each "name=value" pair is split at its first '=' only, so a value
                            // containing '=' keeps it. Names are trimmed and values are not, and
                            // a repeated name keeps its last value.
                            string[] cookieTab = cookieS[i].Split(new char[] { '=' }, 2);
                            if (cookieTab == null || cookieTab.Length != 2)
                            {
                                continue;
                            }

                            retObj[cookieTab[0].Trim()] = cookieTab[1];
                        }

                        // Returned as JSON text mapping each cookie name to its value.
                        return retObj.ToString();
                    }

                    err = "can not get cookies from tab";
                }
                else
                {
                    err = "can not get chrome active tabid";
                }
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static void SetCookies(string cookie, string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                if (iTabId > 0)
                {
                    //设置cookie
                    if (string.IsNullOrEmpty(cookie))
                    {
                        // A null or empty cookie argument, and likewise "{}" below, writes an
                        // empty cookie string instead of writing name-value pairs.
                        mainClient.SetElementAttr(iTabId, "", "cookie", "");
                        return;
                    }

                    // The argument must be a JSON object of name to value; invalid JSON throws
                    // from Parse.
                    JObject obj = JObject.Parse(cookie);
                    if (obj != null)
                    {
                        if (obj.HasValues == false)
                        {
                            mainClient.SetElementAttr(iTabId, "", "cookie", "");
                            return;
                        }

                        var iter = obj.GetEnumerator();
                        while (iter.MoveNext()) {
                            string key = iter.Current.Key;
                            // Each property becomes its own "name=value" write, in property order.
                            // For example, {"a":"1","b":2} sends "a=1" and then "b=2". Values that
                            // are objects or arrays are written as their JSON text.
                            string val = iter.Current.Value.ToString();

                            mainClient.SetElementAttr(iTabId, "", "cookie", key + "=" + val);
                        }

                        return;
                    }

                    throw new Exception("param 'cookie' is invalid");
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static void ScreenShot(string path, string rect, string option)
        {
            // Fixed at 96; the scaling note below traces what this does to coordinates.
            float dpi = 96;

            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                if (iTabId > 0)
                {
                    // Set once the target path passes the checks below.
                    string tmpPath = "";

                    //检测路径的合法性
                    try {
                        //必须存在目录并且后缀是图片
                        if (Directory.Exists(path) == true) {
                            // Checks run in order: the path is not a directory, its parent
                            // directory can be parsed and exists, and it has an extension. These
                            // errors reach the caller as thrown here.
                            throw new Exception("path should not be a directory");
                        }

                        string strDir = Path.GetDirectoryName(path);
                        if (string.IsNullOrEmpty(strDir)) {
                            throw new Exception("can not parse the path to get directory");
                        }

                        if (Directory.Exists(strDir) == false) {
                            throw new Exception("directory not exist");
                        }

                        string strExt = Path.GetExtension(path);
                        if (string.IsNullOrEmpty(strExt)) {
                            throw new Exception("must have a image extention");
                        }

                        //检测模块组权限
                        string chkPath = strDir + "\\" + Guid.NewGuid().ToString() + ".txt";

                        // A uniquely named empty file is created and removed to confirm that the
                        // directory accepts new files before any window work begins.
                        File.Open(chkPath, FileMode.CreateNew).Close();
                        File.Delete(chkPath);

                        // The image is written to a uniquely named temporary file in the same
                        // directory, and moved onto path only after the capture succeeds.
                        tmpPath = strDir + "\\" + Guid.NewGuid().ToString() + "." + strExt;
                        UdpLog.log("temp path " + tmpPath);

                    }catch(Exception)
                    {
                        // Rethrown unchanged, so path errors skip the wrapping applied further
                        // down.
                        throw;
                    }

                    // Any exception from here on is caught at the end and rethrown as a new
                    // Exception whose message is the full ToString text, stack trace included.
                    try
                    {
                        // dpi is fixed at 96, so dpiScale is (96 * 100) / 96 = 100 and every
                        // scaled coordinate below keeps its value. For example a left edge of 37
                        // becomes (int)(37 * 100 / 100 + 0.5) = 37. A different dpi would rescale
                        // both the window rectangle and the caller's rect by dpi / 96.
                        double dpiScale = (int)((dpi * 100) / 96);
                        //必须前端操作
                        int iWinId = mainClient.GetWindowId(iTabId);

                        // Activation and focus are repeated three times with 250 ms pauses, about
                        // 750 ms in total.
                        for (int i = 0; i < 3; i++)
                        {
                            mainClient.ActiveTab(iTabId);
                            mainClient.SetWindowFocused(iWinId, true);
                            System.Threading.Thread.Sleep(250);
                        }

                        //枚举和Chrome相关的窗体
                        List<IntPtr> chromeWindow = null;
                        // Collects window handles belonging to processes named chrome with the
                        // window class Chrome_WidgetWin_1.
                        WindowHelper.FindProcessWindow("chrome", "Chrome_WidgetWin_1", ref chromeWindow);
                        foreach (IntPtr win in chromeWindow)
                        {
                            int dwStyle = NativeMethods.GetWindowLong(win, NativeMethods.GWL.GWL_STYLE);
                            // Only windows with the WS_VISIBLE style bit are brought to the front;
                            // the rest are skipped.
                            if ((dwStyle & NativeMethods.WS_VISIBLE) == NativeMethods.WS_VISIBLE)
                            {
                                //显示和前置窗体
                                WindowHelper.SetForegroundWindow(win);
                            }
                        }

                        //通过插件强制前置窗口
                        mainClient.ActiveTab(iTabId);
                        // A final activation after cycling through the windows, before the
                        // foreground window is checked.
                        mainClient.SetWindowFocused(iWinId, true);
                        IntPtr frontHwnd = NativeMethods.GetForegroundWindow();
                        // The foreground window must be one of the collected handles. If it is
                        // not, the error gives its handle in hexadecimal and its window class.
                        if (chromeWindow.IndexOf(frontHwnd)  < 0) {
                            StringBuilder wndClass = new StringBuilder(512);
                            NativeMethods.GetClassName(frontHwnd, wndClass, 512);

                            throw new Exception(string.Format("the front window is not a chrome window, handle {0:X}, class {1}",
                                frontHwnd, wndClass));
                        }

                        // UI Automation supplies the window's bounding rectangle, which becomes
                        // the capture area.
                        AutomationElement element = AutomationElement.FromHandle(frontHwnd);
                        if (element == null)
                        {
                            throw new Exception("Can not get AutomationElement");
                        }

                        var rawObj = element.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        if (rawObj == AutomationElement.NotSupported)
                        {
                            throw new Exception("Can not get BoundingRectangleProperty");
                        }
                        Rect objRect = (Rect)rawObj;

                        // Each edge is truncated to an int before scaling, and the added 0.5
                        // rounds the scaled value.
                        int left = (int)objRect.Left;
                        left = (int)(left * dpiScale / 100 + 0.5);
                        int top = (int)objRect.Top;
                        top = (int)(top * dpiScale / 100 + 0.5);
                        int right = (int)objRect.Right;
                        right = (int)(right * dpiScale / 100 + 0.5);
                        int bottom = (int)objRect.Bottom;
                        bottom = (int)(bottom * dpiScale / 100 + 0.5);

                        //截屏
                        WindowHelper.SetForegroundWindow(frontHwnd);

                        //截取指定矩形区域图片
                        //即选项不为空并且不为{}
                        int screenShotCode = -1;
                        // A null or empty rect captures the whole window rectangle.
                        if (rect == null || (rect != null && rect.Length == 0)) {
                            screenShotCode = ImageHelper.CreateImg(tmpPath, left, top, right, bottom);
                        }
                        else
                        {
                            // Otherwise rect must be a JSON object: "{}" is rejected as invalid,
                            // and unparseable JSON throws.
                            JObject optobj = JObject.Parse(rect);
                            if(optobj != null && optobj.HasValues == true)
                            {
                                int x = optobj.Value<int>("x");
                                int y = optobj.Value<int>("y");
                                int width = optobj.Value<int>("width");
                                int height = optobj.Value<int>("height");

                                if (x < 0 || y < 0 || width < 0 || height < 0)
                                {
                                    throw new Exception("parameter 'rect' has minus number");
                                }

                                //截整屏
                                if (width == 0 || height == 0)
                                {
                                    // A zero width or height falls back to capturing the whole
                                    // window.
                                    screenShotCode = ImageHelper.CreateImg(tmpPath, left, top, right, bottom);
                                }
                                else
                                {
                                    //等比例换算
                                    x = (int)(x* dpiScale / 100 + 0.5);
                                    // x, y, width and height are scaled by the same factor as the
                                    // window edges.
                                    y = (int)(y* dpiScale / 100 + 0.5);
                                    width = (int)(width* dpiScale / 100 + 0.5);
                                    height = (int)(height* dpiScale / 100 + 0.5);
                                    
                                    // The region is offset from the window's top-left corner, and
                                    // its right and bottom edges are inclusive. For example, a
                                    // window at left 100 and top 50, with x 10, y 20, width 200
                                    // and height 100, gives 110, 70, 309, 169.
                                    screenShotCode = ImageHelper.CreateImg(tmpPath, left+x, top+y, 
                                    left+x+width-1, top+y+height-1);
                                }
                            }
                            else
                            {
                                throw new Exception("param 'rect' is invalid");
                            }
                        }

                        // A negative code from CreateImg counts as failure. The temporary file is
                        // removed, ignoring any errors, and the message names the target path.
                        if (screenShotCode < 0)
                        {
                            //应该是没有权限
                            try{
                                File.Delete(tmpPath);
                            }
                            catch(Exception)
                            {
                            }

                            throw new Exception("can not create screen shot " + path);
                        }

                        //防止覆盖后立刻打开出问题使用临时文件
                        try{
                            // File.Move throws when the destination exists, so any existing file
                            // at path is deleted first. Errors from that delete are ignored, and
                            // if the file remains, the error shows up in Move.
                            File.Delete(path);
                        }
                        catch(Exception)
                        {
                        }

                        File.Move(tmpPath, path);
                        
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The full exception text becomes the message of the exception thrown at
                        // the end.
                        err = ex.ToString();
                    }
                }
                else {
                    err = "can not get chrome active tabid";
                }
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static string GetScroll(string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                if (iTabId > 0)
                {
                    JValue val = null;
                    //获取向右滚动
                    string strScriptLeft = "function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    // Scripts are sent as function text taking an element, an input and a tab id.
                    // Here the element id and the input are both empty, and the function returns
                    // the current horizontal scroll.
                    val = (JValue)mainClient.ExecuteScript(iTabId, "",
                        strScriptLeft, "");
                    int scrollX = 0;
                    if (val != null) {
                        // A null result leaves 0. Convert.ToInt32 rounds a fractional scroll
                        // position to the nearest integer.
                        scrollX = Convert.ToInt32(val.Value);
                    }

                    //获取向下滚动
                    string strScriptTop = "function(ele, input, tabId){return document.documentElement.scrollTop}";
                    val = (JValue)mainClient.ExecuteScript(iTabId, "",
                        strScriptTop, "");
                    int scrollY = 0;
                    if (val != null)
                    {
                        scrollY = Convert.ToInt32(val.Value);
                    }

                    // Returned as JSON, for example {"ScrollLeft": 0, "ScrollTop": 300}.
                    return new JObject() { ["ScrollLeft"] = scrollX, ["ScrollTop"] = scrollY }.ToString();
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static void SetScroll(string scroll, string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            //使用一个等待比较长的超时时间
            int iTimeout = 2 * 60 * 1000;

            if (mainClient.Connect(iTimeout) == true)
            {
                //查询打开的网页
                int iTabId = mainClient.GetActiveTab();
                if (iTabId > 0)
                {
                    // These zeros remain for any axis missing from scroll, and for both axes when
                    // scroll is null or not valid JSON, since the parse error is swallowed. For
                    // example, {"ScrollTop":300} scrolls to left 0 and top 300.
                    int scrollX = 0;
                    int scrollY = 0;

                    //获取向右滚动
                    try{
                        // Keys are matched exactly as ScrollLeft and ScrollTop, the same names
                        // that GetScroll returns, so its output can be passed back here.
                        JObject scrollObj = JObject.Parse(scroll);
                        if (scrollObj!=null && scrollObj.HasValues == true) {
                            if (scrollObj.ContainsKey("ScrollLeft") == true)
                            {
                                scrollX = scrollObj.Value<int>("ScrollLeft");
                            }

                            if (scrollObj.ContainsKey("ScrollTop") == true)
                            {
                                scrollY = scrollObj.Value<int>("ScrollTop");
                            }
                        }
                    }
                    catch(Exception){
                    }
                    
                    //设置左右滚动
                    string strScriptLeft = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    // The number is passed as text in the input argument. Both axes are always
                    // written, left first, even when only one key was given.
                    mainClient.ExecuteScript(iTabId, "",
                        strScriptLeft, scrollX.ToString());

                    //设置上下滚动
                    string strScriptTop = "function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(iTabId, "",
                        strScriptTop, scrollY.ToString());

                    return;
                }
                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }

        public static string RunJS(string sScript, bool bSync, string option)
        {
            if (ChromeMessageClient.IsChromeRunning() == false)
            {
                throw new Exception("Chrome plugin is not active");
            }

            string err = null;

            int iTimeout = 2 * 60 * 1000;
            if (mainClient.Connect(iTimeout) == true)
            {
                int iTabId = mainClient.GetActiveTab();
                if (iTabId > 0)
                {
                    // The caller's script runs in the active tab with an empty element id and an
                    // empty input; a non-null result is returned as its ToString text.
                    object objScript = mainClient.ExecuteScript(iTabId, "",
                        sScript, "");

                    // A null result, for any cause, becomes the "Script Exception" error.
                    if (objScript != null) {
                        return objScript.ToString();
                    }

                    //就算是错误的脚本也要返回
                    throw new Exception("Script Exception");
                }

                err = "can not get chrome active tabid";
            }
            else
            {
                err = "can not connect to chrome plugin";
            }

            throw new Exception(err);
        }
    }
}
