/*
 * Drives a Firefox browser through a message client that talks to a browser extension. It offers
 * static operations to launch or attach, control tabs and windows, navigate, read the page, handle
 * cookies and scrolling, run scripts, take screenshots and download files. Most operations check
 * IsFireFoxRunning, connect the shared static client, look up the active tab id, and then send
 * commands for that tab or its window. Most failures are thrown as an Exception with a short
 * reason. Waiting code polls every 250 ms against a deadline counted from the start of the call,
 * and stops early when NativeMethods.IsStop returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
namespace WebBrowserPlugin
{
    /// <summary>
    /// All members are static, so every caller in the process shares the same mainClient instance
    /// and the same browser connection state.
    /// </summary>
    internal class FirefoxControl
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// One client instance is shared by every method except Download. Each method calls Connect
        /// on it before sending commands, so no method relies on an earlier call having connected.
        /// </summary>
        private static FireFoxMessageClient mainClient = new FireFoxMessageClient();
        /// <summary>
        /// 依附一个现有浏览器
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            // Attaches to a Firefox that is already running and returns true on the first
            // successful Connect; it never returns false. Each attempt passes the whole iTimeout
            // to Connect, and there is no pause between attempts, so the while condition only
            // decides whether another attempt may start.
            DateTime dtStart = DateTime.Now;
            // This is checked once, before any attempt; if it fails, no connection is tried at
            // all.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            while (DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeout)
            {
                // exc is cleared at the top of each pass, so it only reports the latest attempt.
                // If exc is still null at exit, IsStop ended the loop right after the reset, or
                // the loop never ran because iTimeout was zero or negative.
                exc = null;
                if (NativeMethods.IsStop()) break;
                // The first successful Connect ends the method; a failed one records the reason
                // and lets the loop try again at once.
                if (mainClient.Connect(iTimeout)) return true;
                exc = "Can not connect to Firefox plugin";
            }
            // A null exc gives the generic timeout message; otherwise the last connect failure is
            // reported.
            if (exc == null) throw new Exception("bind operation timeout");
            throw new Exception(exc);
        }

        /// <summary>
        /// 创建一个新浏览器
        /// </summary>
        public static bool Create(int iTimeOut, string url, string option)
        {
            // Launches Firefox and waits for its extension to become usable. dtStart is taken
            // before the launch, so the registry lookup and the 600 ms pause after Process.Start
            // count against iTimeOut.
            DateTime dtStart = DateTime.Now;
            string args = "";
            try
            {
                // option is parsed as a JSON object with optional string properties sStartArgs and
                // sBrowserPath. A missing key casts to null, and a null or unparsable option is
                // swallowed, which leaves args empty and specPath null.
                args = (string)(Newtonsoft.Json.Linq.JObject.Parse(option)["sStartArgs"]);
            }
            catch (Exception) { }
            string specPath = null;
            try
            {
                specPath = (string)(Newtonsoft.Json.Linq.JObject.Parse(option)["sBrowserPath"]);
            }
            catch (Exception) { }
            bool startOk = false;
            // With no explicit path, the executable is searched in two stages: first the App Paths
            // entries, then the Mozilla Firefox keys. The explicit-path branch below does no
            // registry lookup at all.
            if (string.IsNullOrEmpty(specPath))
            {
                //无指定程序
                //先查App Paths注册项
                List<Microsoft.Win32.RegistryKey> hives = new List<Microsoft.Win32.RegistryKey>();
                List<string> keyPaths = new List<string>();
                List<string> valueNames = new List<string>();
                // Three parallel lists describe each lookup: entry i reads value valueNames[i] of
                // key keyPaths[i] under hive hives[i]. Both entries are under HKLM, the native
                // view first and then the Wow6432Node view.
                hives.Add(Microsoft.Win32.Registry.LocalMachine);
                keyPaths.Add(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe");
                valueNames.Add("Path");
                hives.Add(Microsoft.Win32.Registry.LocalMachine);
                keyPaths.Add(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe");
                valueNames.Add("Path");
                int itemcnt = hives.Count;
                for (int i = 0; i < itemcnt; i++)
                {
                    try
                    {
                        object v = null;
                        // GetRegQueryValue fills v through ref and returns whether the value was
                        // read. A value that is not a string is dropped by the as-cast below and
                        // the next entry is tried.
                        if (RegistryHelp.GetRegQueryValue(hives.ElementAt(i), keyPaths.ElementAt(i), valueNames.ElementAt(i), ref v))
                        {
                            string path = v as string;
                            if (path != null)
                            {
                                using Process pr = new Process();
                                // Firefox always starts on about:blank, with any sStartArgs text
                                // appended after a space; for example, args "-x" gives the
                                // arguments "about:blank -x".
                                pr.StartInfo.Arguments = "about:blank";
                                if (!string.IsNullOrEmpty(args))
                                    pr.StartInfo.Arguments += " " + args;
                                UdpLog.log(pr.StartInfo.Arguments);
                                // The Path value may name the install folder or the executable
                                // itself. A folder gets \firefox.exe appended, a file is run
                                // directly, and anything else falls through to the next entry.
                                if (Directory.Exists(path))
                                {
                                    pr.StartInfo.FileName = path;
                                    pr.StartInfo.FileName += "\\firefox.exe";
                                    pr.Start();
                                    // A short pause after the launch, before the polling loop
                                    // below starts. The using only disposes the Process object, so
                                    // the started browser keeps running, and break makes sure only
                                    // one process is started.
                                    Thread.Sleep(600);
                                    startOk = true;
                                    break;
                                }
                                else if (File.Exists(path))
                                {
                                    pr.StartInfo.FileName = path;
                                    pr.Start();
                                    Thread.Sleep(600);
                                    startOk = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A registry or launch error for one entry is logged over UdpLog, and the
                        // next entry is tried.
                        UdpLog.log(ex.ToString());
                    }
                }
                if (!startOk)
                {
                    //查注册表
                    hives.Clear();
                    // The second stage reuses the lists but leaves valueNames empty, because the
                    // value name PathToExe is fixed. HKLM and HKCU are each tried in the native
                    // view and then the Wow6432Node view.
                    keyPaths.Clear();
                    valueNames.Clear();
                    hives.Add(Microsoft.Win32.Registry.LocalMachine);
                    keyPaths.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
                    hives.Add(Microsoft.Win32.Registry.LocalMachine);
                    keyPaths.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");
                    hives.Add(Microsoft.Win32.Registry.CurrentUser);
                    keyPaths.Add(@"SOFTWARE\Mozilla\Mozilla Firefox");
                    hives.Add(Microsoft.Win32.Registry.CurrentUser);
                    keyPaths.Add(@"SOFTWARE\Wow6432Node\Mozilla\Mozilla Firefox");
                    itemcnt = hives.Count;
                    for (int i = 0; i < itemcnt; i++)
                    {
                        Microsoft.Win32.RegistryKey mozillaKey = null;
                        string[] versions = null;
                        try
                        {
                            // A missing key makes OpenSubKey return null, so GetSubKeyNames throws
                            // here and the catch moves on to the next hive.
                            mozillaKey = hives.ElementAt(i).OpenSubKey(keyPaths.ElementAt(i));
                            versions = mozillaKey.GetSubKeyNames();
                        }
                        catch (Exception ex)
                        {
                            UdpLog.log(ex.ToString());
                            if (mozillaKey != null) mozillaKey.Close();
                            continue;
                        }
                        Microsoft.Win32.RegistryKey mainKey = null;
                        string path = null;
                        try
                        {
                            // Each subkey of the Mozilla Firefox key is treated as a version, and
                            // the first one whose Main subkey has a non-empty PathToExe wins. If
                            // none has one, path stays null or empty and File.Exists below rejects
                            // it.
                            foreach (string key in versions)
                            {
                                mainKey = null;
                                mainKey = mozillaKey.OpenSubKey(key + @"\Main");
                                if (mainKey == null) continue;
                                path = mainKey.GetValue("PathToExe") as string;
                                // mainKey is closed and set to null right after the read, so the
                                // catch block only closes a key that is still open.
                                mainKey.Close();
                                mainKey = null;
                                if (!string.IsNullOrEmpty(path)) break;
                            }
                        }
                        catch (Exception ex)
                        {
                            UdpLog.log(ex.ToString());
                            if (mozillaKey != null) mozillaKey.Close();
                            if (mainKey != null) mainKey.Close();
                            continue;
                        }
                        // On the normal path mozillaKey is closed here; the two catch blocks above
                        // close it themselves before continue.
                        if (mozillaKey != null) mozillaKey.Close();
                        try
                        {
                            // Only an existing file is launched. Otherwise startOk stays false and
                            // the loop tries the next hive.
                            if (File.Exists(path))
                            {

                                using Process pr = new Process();
                                pr.StartInfo.Arguments = "about:blank";
                                if (!string.IsNullOrEmpty(args))
                                    pr.StartInfo.Arguments += " " + args;
                                pr.StartInfo.FileName = path;
                                pr.Start();
                                Thread.Sleep(600);
                                startOk = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            UdpLog.log(ex.ToString());
                        }
                    }
                }
            }
            else
            {
                // An explicit sBrowserPath is used only if it names an existing file. When it does
                // not, there is no fallback to the registry search, and the method throws just
                // below.
                try
                {
                    //指定程序
                    if (File.Exists(specPath))
                    {
                        using Process pr = new Process();
                        pr.StartInfo.Arguments = "about:blank";
                        if (!string.IsNullOrEmpty(args))
                            pr.StartInfo.Arguments += " " + args;
                        pr.StartInfo.FileName = specPath;
                        pr.Start();
                        Thread.Sleep(600);
                        startOk = true;
                    }
                }
                catch (Exception ex)
                {
                    UdpLog.log(ex.ToString());
                }
            }
            // Reached with startOk still false when no candidate could be launched in either
            // branch, before any connection attempt.
            if (!startOk) throw new Exception("can not start firefox");
            string exc = null;
            // Polls every 250 ms until the extension is reachable, reports ready and gives an
            // active tab. Connect and PluginReady each receive the full iTimeOut, so a single pass
            // can run past the deadline.
            while (DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
            {
                // exc keeps only the reason from the latest pass, so the thrown message names the
                // last step that failed. A null exc means IsStop ended the loop or the loop never
                // ran.
                exc = null;
                if (NativeMethods.IsStop()) break;
                if (FireFoxMessageClient.IsFireFoxRunning())
                {
                    if (mainClient.Connect(iTimeOut))
                    {
                        if (mainClient.PluginReady(iTimeOut))
                        {
                            int tabId = mainClient.GetActiveTab();
                            // Tab ids are treated as valid only when positive; zero or a negative
                            // value means no active tab was found.
                            if (tabId > 0)
                            {
                                // The URL is sent only when it is non-empty; otherwise the new
                                // browser stays on about:blank.
                                if (url != null && url.Length > 0)
                                    mainClient.Navigation(tabId, url);
                                return true;
                            }
                            else exc = "can not get firefox active tabid";
                        }
                        else exc = "firefox plugin not ready";
                    }
                    else exc = "can not connect to firefox plugin";
                }
                else exc = "firefox plugin may not exist";
                // A pause between polls; the deadline is checked again at the top of the loop.
                System.Threading.Thread.Sleep(250);
            }
            if (exc == null) throw new Exception("create operation timeout");
            throw new Exception(exc);
        }

        /// <summary>
        /// 切换标签
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            // Finds a tab by URL or title and brings it to the front. The timeout is fixed at
            // 12000 ms, not the 120000 ms used by the single-tab operations below.
            int iTimeOut = 12000;
            // Only the two literal type strings are accepted, and they are compared
            // case-sensitively.
            if (type != "url" && type != "title") throw new Exception("Not supported type");
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            if (mainClient.Connect(iTimeOut))
            {
                Newtonsoft.Json.Linq.JArray r = null;
                // The search text goes into the url slot or the title slot, with null in the
                // other, so only one criterion is applied.
                if (type == "url")
                {
                    r = mainClient.QueryTab(content, null);
                }
                if (type == "title")
                {
                    r = mainClient.QueryTab(null, content);
                }
                if (r != null && r.Count > 0)
                {
                    // When several tabs match, the first element of the result array is used.
                    int tabId = (int)(r[0]);
                    int winId = mainClient.GetWindowId(tabId);
                    // The containing window is focused before the tab is activated, so the tab
                    // ends up showing in the front window.
                    mainClient.SetWindowFocused(winId, true);
                    mainClient.ActiveTab(tabId);
                    return true;
                }
                // The query runs once without retrying, so no match gives this message rather than
                // a timeout.
                exc = "can not query tab by " + type;
            }
            else exc = "Can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 关闭一个浏览器
        /// </summary>
        public static void Close(string option)
        {
            // Closes only the active tab through CloseTab, not the whole window or process. Like
            // the other single-action methods, it throws instead of returning a failure flag.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    mainClient.CloseTab(tabId);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 显示窗口
        /// </summary>
        public static void Show(string option)
        {
            // Restores the active tab's window to the normal state first and then focuses it, so a
            // minimized window reappears before it takes focus.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int winId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowState(winId, "normal");
                    mainClient.SetWindowFocused(winId, true);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 隐藏窗口
        /// </summary>
        public static void Hide(string option)
        {
            // Hides by minimizing the window that holds the active tab; Show reverses this by
            // restoring the normal state.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int winId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowState(winId, "minimized");
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// Returns true when Connect succeeds and throws in every other case, so callers never get
        /// false back.
        /// </summary>
        public static bool IsRunning(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
                return true;
            exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 设置浏览器窗口尺寸
        /// </summary>
        /// <param name="width">宽度，单位是像素</param>
        /// <param name="height">高度，单位是像素</param>
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            // Resizes the window that holds the active tab. width and height go to SetWindowSize
            // unchanged, in pixels.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int winId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowSize(winId, width, height);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 浏览器前进
        /// </summary>
        public static void GoForward(string option)
        {
            // The Navigation overload that takes a command word and a tab id sends history and
            // page commands. GoForward, GoBack, Refresh and Stop differ only in that word:
            // forward, back, reload and stop.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    mainClient.Navigation("forward", tabId);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 浏览器后退
        /// </summary>
        public static void GoBack(string option)
        {
            // Same flow as GoForward, with the back command sent to the active tab.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    mainClient.Navigation("back", tabId);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 刷新页面
        /// </summary>
        public static void Refresh(string option)
        {
            // Same flow, with the reload command.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    mainClient.Navigation("reload", tabId);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 停止页面中没有加载完成的数据
        /// </summary>
        public static void Stop(string option)
        {
            // Same flow, with the stop command, which halts loading of the active tab.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    mainClient.Navigation("stop", tabId);
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 打开一个url
        /// </summary>
        public static Int32 GoURL(string sURL, bool bWait, string sElement, Int32 iTimeOut, string option)
        {
            // Opens sURL in the active tab. It returns 0 when bWait is false, when a stop is
            // requested, when the page is not ready before iTimeOut, or when sElement is empty.
            // Otherwise it returns the index of the first listed element that was not found, or
            // the element count when all were found. Page loading and element waiting share one
            // deadline.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            // Null and empty URLs are rejected before any connection attempt.
            if (sURL == null) throw new Exception("Invalid url");
            if (sURL.Length == 0) throw new Exception("Invalid url");
            DateTime dtStart = DateTime.Now;
            string exc = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    if (bWait)
                    {
                        // The Navigation overload that takes a tab id and a URL starts the load.
                        // Readiness is then polled with the isready command, where 1 means loaded.
                        mainClient.Navigation(tabId, sURL);
                        while (DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                        {
                            if (NativeMethods.IsStop()) break;
                            int readyState = mainClient.Navigation("isready", tabId);
                            if (readyState == 1) break;
                            System.Threading.Thread.Sleep(250);
                        }
                        // A stop request returns 0 at once, without checking any elements.
                        if (NativeMethods.IsStop()) return 0;
                        // If the page was not ready before the deadline, element checking is
                        // skipped and 0 is returned below.
                        if (DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                        {
                            if (sElement == null) return 0;
                            if (sElement.Length == 0) return 0;
                            // sElement must be a JSON array. Each item is passed to
                            // UiElementParser as text, and an item whose GetHtmlToken is null is
                            // kept as a null slot.
                            Newtonsoft.Json.Linq.JArray ja = Newtonsoft.Json.Linq.JArray.Parse(sElement);
                            if (ja != null && ja.Count > 0)
                            {
                                UiElementParser[] elems = new UiElementParser[ja.Count];
                                for (int i = 0; i < ja.Count; i++)
                                {
                                    UiElementParser v = new UiElementParser(ja[i].ToString());
                                    if (v.GetHtmlToken() == null)
                                        elems[i] = null;
                                    else elems[i] = v;
                                }
                                // eidStrs[i] holds the element id found for item i. Once set it is
                                // not queried again, so later passes only retry the items still
                                // missing.
                                string[] eidStrs = new string[ja.Count];
                                while (true)
                                {
                                    if (NativeMethods.IsStop()) break;
                                    if (DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut) break;
                                    for (int i = 0; i < ja.Count; i++)
                                    {
                                        if (elems[i] != null && eidStrs[i] == null)
                                        {
                                            Newtonsoft.Json.Linq.JToken htoken = elems[i].GetHtmlToken();
                                            // Each html token supplies tagName, attrMap and index
                                            // to GetElementId; a null result means the element is
                                            // not present yet.
                                            eidStrs[i] = mainClient.GetElementId(tabId, ((string)(htoken["tagName"])), htoken["attrMap"], htoken.Value<int>("index"));
                                            // This break only leaves the for loop; the deadline
                                            // check at the top of the while loop then ends the
                                            // waiting.
                                            if (DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut) break;
                                        }
                                    }
                                    // Another pass is needed while any slot is still null. A slot
                                    // whose parser gave no html token is never filled, so with
                                    // such an item the loop runs until the deadline or a stop
                                    // request.
                                    bool checkAgain = false;
                                    for (int i = 0; i < ja.Count; i++)
                                    {
                                        if (eidStrs[i] == null)
                                        {
                                            checkAgain = true;
                                            break;
                                        }
                                    }
                                    // The 250 ms sleep also runs after the last element is found,
                                    // just before the loop exits.
                                    System.Threading.Thread.Sleep(250);
                                    if (!checkAgain) break;
                                }
                                // Example with three items where the second never appears: eidStrs
                                // is {id, null, id} at the deadline, so 1 is returned. If all
                                // three are found, 3 is returned.
                                for (int i = 0; i < ja.Count; i++)
                                {
                                    //return the first no visible ele
                                    if (eidStrs[i] == null)
                                    {
                                        return i;
                                    }
                                }
                                return ja.Count;
                            }
                        }
                    }
                    else
                    {
                        // With bWait false, the navigation runs on a Task that is never awaited.
                        // The method returns 0 at once, and errors from Navigation do not reach
                        // the caller.
                        Task task = new Task(() => {
                            mainClient.Navigation(tabId, sURL);
                        });
                        task.Start();
                    }
                    return 0;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 等待内容出现
        /// </summary>
        /// <param name="sElement">待出现的内容，JArray字符串</param>
        /// <param name="iTimeOut">超时时间，单位为毫秒</param>
        /// <returns>第一个未出现内容的序号，全部出现时返回内容个数，无待出现内容时返回0</returns>
        public static Int32 WaitPage(string sElement, Int32 iTimeOut, string option)
        {
            // Uses the same waiting logic as the bWait branch of GoURL, but without navigating. It
            // polls isready on the active tab, then polls each element in sElement until it is
            // found or the shared deadline passes.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            DateTime dtStart = DateTime.Now;
            string exc = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    while (DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                    {
                        if (NativeMethods.IsStop()) break;
                        int readyState = mainClient.Navigation("isready", tabId);
                        if (readyState == 1) break;
                        System.Threading.Thread.Sleep(250);
                    }
                    if (NativeMethods.IsStop()) return 0;
                    if (DateTime.Now.Subtract(dtStart).TotalMilliseconds < iTimeOut)
                    {
                        if (sElement == null) return 0;
                        if (sElement.Length == 0) return 0;
                        Newtonsoft.Json.Linq.JArray ja = Newtonsoft.Json.Linq.JArray.Parse(sElement);
                        if (ja != null && ja.Count > 0)
                        {
                            UiElementParser[] elems = new UiElementParser[ja.Count];
                            for (int i = 0; i < ja.Count; i++)
                            {
                                UiElementParser v = new UiElementParser(ja[i].ToString());
                                if (v.GetHtmlToken() == null)
                                    elems[i] = null;
                                else elems[i] = v;
                            }
                            string[] eidStrs = new string[ja.Count];
                            // This polling loop matches the one in GoURL step for step, so both
                            // copies give the same result for the same page and input.
                            while (true)
                            {
                                if (NativeMethods.IsStop()) break;
                                if (DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut) break;
                                for (int i = 0; i < ja.Count; i++)
                                {
                                    if (elems[i] != null && eidStrs[i] == null)
                                    {
                                        Newtonsoft.Json.Linq.JToken htoken = elems[i].GetHtmlToken();
                                        eidStrs[i] = mainClient.GetElementId(tabId, ((string)(htoken["tagName"])), htoken["attrMap"], htoken.Value<int>("index"));
                                        if (DateTime.Now.Subtract(dtStart).TotalMilliseconds > iTimeOut) break;
                                    }
                                }
                                bool checkAgain = false;
                                for (int i = 0; i < ja.Count; i++)
                                {
                                    if (eidStrs[i] == null)
                                    {
                                        checkAgain = true;
                                        break;
                                    }
                                }
                                System.Threading.Thread.Sleep(250);
                                if (!checkAgain) break;
                            }
                            for (int i = 0; i < ja.Count; i++)
                            {
                                //return the first no visible ele
                                if (eidStrs[i] == null)
                                {
                                    return i;
                                }
                            }
                            return ja.Count;
                        }
                    }
                    // 0 here covers a page that was not ready before iTimeOut as well as an empty
                    // element list.
                    return 0;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 下载一个文件
        /// </summary>
        /// <param name="sURL">文件的地址</param>
        /// <param name="sFile">将文件下载到本地的路径</param>
        /// <param name="bSync">同步还是异步，true表示同步</param>
        /// <param name="iTimeOut">同步时的超时时间，单位为毫秒</param>
        public static void Download(string sURL, string sFile, bool bSync, Int32 iTimeOut, string option)
        {
            // Downloads through HttpFileDownload on a background Task. The notify callback stores
            // the last message and state the downloader reports in res and code. code starts at
            // ERROR, so a sync call that sees no report before the wait ends is treated as a
            // timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;
            HttpFileDownload.notify nt = (string msg, int state) =>
            {
                res = msg;
                code = state;
            };
            bool bsuc = false;
            Task task = new Task(() =>
            {
                bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
            });
            // With bSync false, the method returns right after starting the task and reports
            // nothing about the outcome.
            task.Start();
            if (bSync)
            {
                // Wait returns after iTimeOut ms even if the task is still running; in that case
                // the download keeps going in the background.
                task.Wait(iTimeOut);
                // ERROR with no message means no report arrived in time, and ERROR with a message
                // is a reported failure. DOWNLOADING means the download is still in progress at
                // the deadline; any other state returns normally.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null) throw new Exception("download file timeout");
                    throw new Exception("download file error: " + res);
                }
                else if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception("file is downloading");
                }
            }
        }

        /// <summary>
        /// 获得当前页面的HTML Source
        /// </summary>
        public static string GetHTML(string option)
        {
            // Gets the root document element id of the active tab, then reads its outerhtml
            // attribute, so the result is the markup of the whole document at call time.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    string eid = mainClient.GetRootDocument(tabId);
                    return mainClient.GetElementAttr(tabId, eid, "outerhtml");
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 获得当前页面的URL
        /// </summary>
        public static string GetURL(string option)
        {
            // An empty element id is passed, so the url attribute is asked for without picking any
            // element. GetTitle and the two cookie methods use the same form.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "url");
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 获得当前页面的标题
        /// </summary>
        public static string GetTitle(string option)
        {
            // Same empty-element form as GetURL, asking for the title attribute of the active tab.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    return mainClient.GetElementAttr(tabId, "", "title");
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 获得当前页面的Cookies
        /// </summary>
        public static string GetCookies(string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    string cks = mainClient.GetElementAttr(tabId, "", "cookie");
                    if (cks != null)
                    {
                        // Turns the cookie string into a JSON object. It splits on ';', then
                        // splits each part on its first '=' only; keys are trimmed and values kept
                        // as they are. Example: "a=1; b=x=y" gives {"a":"1","b":"x=y"}. Parts
                        // without '=' are dropped, and a repeated key keeps its last value.
                        string[] arr = cks.Split(';');
                        Newtonsoft.Json.Linq.JObject jo = new Newtonsoft.Json.Linq.JObject();
                        for (int i = 0; i < arr.Length; i++)
                        {
                            string[] kv = arr[i].Split(new char[] { '=' }, 2);
                            if (kv != null && kv.Length == 2)
                            {
                                jo[kv[0].Trim()] = kv[1];
                            }
                        }
                        return jo.ToString();
                    }
                    else exc = "can not get cookies from tab";
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 设置当前页面的Cookies
        /// </summary>
        public static void SetCookies(string cookie, string option)
        {
            // cookie is a JSON object that maps names to values, and each property is written with
            // its own SetElementAttr call as "name=value". An empty string or an empty object
            // instead writes an empty cookie string once. Example: {"a":"1","b":2} gives two
            // writes, a=1 and then b=2.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    if (String.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(tabId, "", "cookie", "");
                        return;
                    }
                    // Text that is not a JSON object makes JObject.Parse throw, and that exception
                    // goes straight to the caller.
                    Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(cookie);
                    if (jo != null)
                    {
                        if (!jo.HasValues)
                        {
                            mainClient.SetElementAttr(tabId, "", "cookie", "");
                            return;
                        }
                        var iter = jo.GetEnumerator();
                        while (iter.MoveNext())
                        {
                            string key = iter.Current.Key;
                            // For a string value, Value.ToString gives the raw text; for a nested
                            // object or array it gives JSON text.
                            string val = iter.Current.Value.ToString();
                            mainClient.SetElementAttr(tabId, "", "cookie", key + "=" + val);
                        }
                        return;
                    }
                    throw new Exception("param 'cookie' is invalid");
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 获得当前页面的指定矩形内容的截屏
        /// </summary>
        /// <param name="path">存放截屏数据的路径</param>
        /// <param name="rect">矩形的位置和大小，以像素为单位，为null表示全部</param>
        public static void ScreenShot(string path, string rect, string option)
        {
            //dpi
            float dpi = 96;
            // Captures the screen area of the Firefox window showing the active tab, optionally
            // cropped to rect, and saves it to path. dpi is fixed at 96, so ptPer is 100 and every
            // scaling step below keeps coordinates the same apart from truncation.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    //目标路径
                    string dstPath = "";
                    try
                    {
                        // Path checks run before any window work: path must not be a folder, its
                        // folder must exist and it must have an extension. A probe file with a
                        // GUID name is then created and deleted to confirm the folder can be
                        // written.
                        if (Directory.Exists(path))
                            throw new Exception("path should not be a directory");
                        string dstDir = System.IO.Path.GetDirectoryName(path);
                        if (String.IsNullOrEmpty(dstDir))
                            throw new Exception("can not parse the path to get directory");
                        if (!Directory.Exists(dstDir))
                            throw new Exception("directory not exist");
                        string exten = System.IO.Path.GetExtension(path);
                        if (String.IsNullOrEmpty(exten))
                            throw new Exception("must have a image extention");
                        //尝试能否创建文件
                        string probeFile = dstDir + @"\" + Guid.NewGuid().ToString() + ".txt";
                        File.Open(probeFile, FileMode.CreateNew).Close();
                        File.Delete(probeFile);
                        //临时
                        dstPath = dstDir + @"\" + Guid.NewGuid().ToString() + "." + exten;
                        UdpLog.log("temp path " + dstPath);
                    }
                    catch (Exception)
                    {
                        // Validation errors are rethrown unchanged, unlike the capture block
                        // below, which wraps them.
                        throw;
                    }
                    try
                    {
                        // ptPer is the scale in percent: 96 / 96 * 100 = 100.
                        int ptPer = (int)Math.Round(dpi / 96 * 100);
                        int winId = mainClient.GetWindowId(tabId);
                        // The tab is activated and its window focused three times, with 250 ms
                        // pauses, to give the focus change time to take effect.
                        for (int i = 0; i < 3; i++)
                        {
                            mainClient.ActiveTab(tabId);
                            mainClient.SetWindowFocused(winId, true);
                            Thread.Sleep(250);
                        }
                        List<IntPtr> hwnds = null;
                        // Every visible MozillaWindowClass window of the firefox process is
                        // brought to the front. The tab is then activated and focused again, so
                        // its own window ends up on top.
                        WindowHelper.FindProcessWindow("firefox", "MozillaWindowClass", ref hwnds);
                        foreach (IntPtr hwnd in hwnds)
                        {
                            if ((NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL.GWL_STYLE) & NativeMethods.WS_VISIBLE) == NativeMethods.WS_VISIBLE)
                            {
                                WindowHelper.SetForegroundWindow(hwnd);
                            }
                        }
                        mainClient.ActiveTab(tabId);
                        mainClient.SetWindowFocused(winId, true);
                        // The foreground window must be one of the Firefox windows found above;
                        // otherwise its handle, in hex, and its class name go into the exception.
                        IntPtr fhwnd = NativeMethods.GetForegroundWindow();
                        if (hwnds.IndexOf(fhwnd) < 0)
                        {
                            StringBuilder cn = new StringBuilder(512);
                            NativeMethods.GetClassName(fhwnd, cn, 512);
                            throw new Exception(String.Format("the front window is not a firefox window, handle {0:X}, class {1}", fhwnd, cn));
                        }
                        AutomationElement ae = AutomationElement.FromHandle(fhwnd);
                        if (ae == null)
                            throw new Exception("Can not get AutomationElement");
                        // The UI Automation BoundingRectangle gives the window's rectangle in
                        // screen coordinates. It is read after the focus steps, so it matches the
                        // window about to be captured.
                        object bdobj = ae.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
                        if (bdobj == AutomationElement.NotSupported)
                            throw new Exception("Can not get BoundingRectangleProperty");
                        System.Windows.Rect bd = (System.Windows.Rect)bdobj;
                        //屏幕绝对位置
                        int x = (int)(bd.Left);
                        // Each edge is truncated to int and then scaled by ptPer with rounding.
                        // With ptPer 100, a left edge of 12.7 becomes 12, and 12 * 100 / 100.0 +
                        // 0.5 = 12.5 truncates back to 12.
                        x = (int)(x * ptPer / 100.0 + 0.5);
                        int y = (int)(bd.Top);
                        y = (int)(y * ptPer / 100.0 + 0.5);
                        int r = (int)(bd.Right);
                        r = (int)(r * ptPer / 100.0 + 0.5);
                        int b = (int)(bd.Bottom);
                        b = (int)(b * ptPer / 100.0 + 0.5);
                        // The window is brought forward once more, right before the capture.
                        WindowHelper.SetForegroundWindow(fhwnd);
                        //创建截图
                        int capret = -1;
                        // A null or empty rect captures the whole window rectangle, from (x, y) to
                        // (r, b).
                        if (rect == null || (rect != null && rect.Length == 0))
                        {
                            capret = ImageHelper.CreateImg(dstPath, x, y, r, b);
                        }
                        else
                        {
                            // rect is JSON with x, y, width and height, relative to the window's
                            // top-left corner. Negative values are rejected, and a zero width or
                            // height falls back to the whole window.
                            Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(rect);
                            if (jo != null && jo.HasValues)
                            {
                                int bx = jo.Value<int>("x");
                                int by = jo.Value<int>("y");
                                int bw = jo.Value<int>("width");
                                int bh = jo.Value<int>("height");
                                if (bx < 0 || by < 0 || bw < 0 || bh < 0)
                                    throw new Exception("parameter 'rect' has minus number");
                                if (bw == 0 || bh == 0)
                                {
                                    capret = ImageHelper.CreateImg(dstPath, x, y, r, b);
                                }
                                else
                                {
                                    //屏幕绝对位置
                                    bx = (int)(bx * ptPer / 100.0 + 0.5);
                                    by = (int)(by * ptPer / 100.0 + 0.5);
                                    bw = (int)(bw * ptPer / 100.0 + 0.5);
                                    bh = (int)(bh * ptPer / 100.0 + 0.5);
                                    // The right and bottom arguments are inclusive. For a window
                                    // at (100, 50) and rect {x:10, y:20, width:200, height:100},
                                    // the capture runs from (110, 70) to (309, 169).
                                    capret = ImageHelper.CreateImg(dstPath, x + bx, y + by, x + bx + bw - 1, y + by + bh - 1);
                                }
                            }
                            else
                                throw new Exception("param 'rect' is invalid");
                        }
                        // A negative result from CreateImg means no image was made. The temp file
                        // is removed, ignoring any error, before the exception is thrown.
                        if (capret < 0)
                        {
                            try
                            {
                                File.Delete(dstPath);
                            }
                            catch (Exception) { }
                            throw new Exception("can not create screen shot " + path);
                        }
                        // Any existing file at path is deleted first, because the two-argument
                        // File.Move fails when the target exists. A failed delete is ignored and
                        // then shows up as a File.Move error.
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception) { }
                        File.Move(dstPath, path);
                    }
                    catch (Exception ex)
                    {
                        // Capture errors are rethrown as a new Exception whose message is the full
                        // text of the original, including its stack trace.
                        exc = ex.ToString();
                        throw new Exception(exc);
                    }
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 获得当前页面的滚动条位置
        /// </summary>
        public static string GetScroll(string option)
        {
            // Reads scrollLeft and scrollTop of document.documentElement with two separate scripts
            // and returns them as JSON, for example {"ScrollLeft": 0, "ScrollTop": 480}. Each
            // script is sent as function(ele, input, tabId) source text, with an empty element id
            // and empty input.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    Newtonsoft.Json.Linq.JValue jv = null;
                    string scriptLeft = "function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    jv = (Newtonsoft.Json.Linq.JValue)mainClient.ExecuteScript(tabId, "", scriptLeft, "");
                    int scrlf = 0;
                    // A null script result counts as 0, so a page with no value still gives a
                    // complete object.
                    if (jv != null)
                    {
                        scrlf = Convert.ToInt32(jv.Value);
                    }
                    string scriptTop = "function(ele, input, tabId){return document.documentElement.scrollTop}";
                    jv = (Newtonsoft.Json.Linq.JValue)(mainClient.ExecuteScript(tabId, "", scriptTop, ""));
                    int scrlt = 0;
                    if (jv != null)
                    {
                        scrlt = Convert.ToInt32(jv.Value);
                    }
                    // The property names ScrollLeft and ScrollTop are the same keys that SetScroll
                    // reads, so this output can be passed back to it as is.
                    return new Newtonsoft.Json.Linq.JObject() { { "ScrollLeft", scrlf }, { "ScrollTop", scrlt } }.ToString();
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }
        /// <summary>
        /// 设置当前页面的滚动条位置
        /// </summary>
        public static void SetScroll(string scroll, string option)
        {
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    int scrlf = 0;
                    int scrlt = 0;
                    try
                    {
                        // scroll is JSON such as {"ScrollTop":300}, which sets left to 0 and top
                        // to 300. A missing key stays 0, and unparsable text is ignored, so the
                        // page is then scrolled to 0, 0.
                        Newtonsoft.Json.Linq.JObject scrl = Newtonsoft.Json.Linq.JObject.Parse(scroll);
                        if (scrl != null)
                        {
                            if (scrl.ContainsKey("ScrollLeft"))
                                scrlf = scrl.Value<int>("ScrollLeft");
                            if (scrl.ContainsKey("ScrollTop"))
                                scrlt = scrl.Value<int>("ScrollTop");
                        }
                    }
                    catch (Exception) { }
                    // Each value reaches its script as the input argument, sent as the decimal
                    // string of the number; left is set before top.
                    string scriptLeft = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    mainClient.ExecuteScript(tabId, "", scriptLeft, scrlf.ToString());
                    string scriptTop = "function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(tabId, "", scriptTop, scrlt.ToString());
                    return;
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }

        /// <summary>
        /// 执行JavaScript
        /// </summary>
        /// <param name="sScript">要执行的JavaScript代码</param>
        /// <param name="bSync">同步还是异步</param>
        /// <returns>执行JavaScript的返回值</returns>
        public static string RunJS(string sScript, bool bSync, string option)
        {
            // sScript is passed to ExecuteScript as is, with an empty element id and empty input.
            // A non-null result is returned through ToString, and a null result is thrown as
            // Script Exception.
            if (!FireFoxMessageClient.IsFireFoxRunning()) throw new Exception("Firefox plugin is not active");
            string exc = null;
            int iTimeOut = 120000;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId > 0)
                {
                    object v = mainClient.ExecuteScript(tabId, "", sScript, "");
                    if (v != null)
                    {
                        return v.ToString();
                    }
                    else throw new Exception("Script Exception");
                }
                else exc = "can not get firefox active tabid";
            }
            else exc = "can not connect to firefox plugin";
            throw new Exception(exc);
        }


    }
}
