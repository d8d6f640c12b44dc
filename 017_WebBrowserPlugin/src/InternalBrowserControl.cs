/*
 * Drives an external browser process for automation commands. Each public method connects the
 * shared message client, finds the active tab or a matched tab, and sends window, navigation,
 * script, cookie or element requests through that client. Failures are raised as exceptions whose
 * text comes from EltaRen.Plugin.GetString with a key. Every method except Create and Download
 * first throws when IsBrowserRunning is false. The waiting loops in Bind, Create, GoURL and
 * WaitPage measure elapsed time from a start stamp and stop early when NativeMethods.IsStop
 * reports true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WebBrowserPlugin
{
    class InternalBrowserControl
    {
        /// <summary>
        /// One client shared by every method. Tab and window ids obtained from it are used again on
        /// the same client within a call, and each command calls Connect again before sending
        /// requests.
        /// </summary>
        static InternalBrowserMessageClient mainClient = new InternalBrowserMessageClient();
        static readonly object _lock = new object();

        /// <summary>
        /// Retries Connect until it succeeds or iTimeout milliseconds have passed since entry, and
        /// each attempt is given the whole iTimeout. With an iTimeout of zero or less no attempt is
        /// made and the timeout message is thrown.
        /// </summary>
        public static bool Bind(int iTimeout, string option)
        {
            DateTime start = DateTime.Now;

            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;

            while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeout)
            {
                // err is cleared on each pass. So a stop request that comes after a failed attempt
                // ends with the timeout message, not the connect-failure one.
                err = null;
                if (NativeMethods.IsStop())
                    break;
                if (mainClient.Connect(iTimeout))
                    return true;
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
            }
            // err is non-null only when the last pass ran Connect and it failed. If time ran out
            // before any pass, or a stop was requested, the timeout text is used.
            if (err == null)
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BindBrowserTimeOut"));
            else
                throw new Exception(err);
        }

        /// <summary>
        /// Brings to the front the first tab whose url or title matches content, chosen by type.
        /// The matching itself happens in QueryTab, which receives null for the other criterion.
        /// </summary>
        public static bool SwitchTab(string type, string content, string option)
        {
            // This command has a fixed connect timeout of 12000 ms, whereas most other commands
            // here use 120000 ms.
            int iTimeOut = 12000;

            if (type != "url" && type != "title")
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "NotSupportType"));
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;

            if (mainClient.Connect(iTimeOut))
            {
                JArray tabs = null;

                if (type == "url")
                    tabs = mainClient.QueryTab(content, null);
                if (type == "title")
                    tabs = mainClient.QueryTab(null, content);

                // Only tabs[0] is used when several tabs match. A null or empty result raises
                // QueryTabFailed with the type word appended, for example the message text
                // followed by url.
                if (tabs != null && tabs.Count > 0)
                {
                    int tabId = (int)tabs[0];
                    // Focuses the window that holds the matched tab first, then activates the tab
                    // inside that window.
                    int winId = mainClient.GetWindowId(tabId);
                    mainClient.SetWindowFocused(winId, true);
                    mainClient.ActiveTab(tabId);
                    return true;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "QueryTabFailed") + type;
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //创建一个浏览器实例并打开一个默认空白页
        public static bool Create(int iTimeOut, string url, string option)
        {
            // start is taken before launching, so the 600 ms and 1000 ms sleeps during launch
            // count against iTimeOut.
            DateTime start = DateTime.Now;

            //运行浏览器
            bool bsuc = false;

            try
            {
                // The executable path is built from the process's current working directory, so a
                // different working directory starts a different file or none.
                string browserFullPath = Directory.GetCurrentDirectory() + "/browser/pelveNex.exe";

                using Process myProcess = new Process();
                string sStartArgs = "";
                // Start arguments come from the optional sStartArgs property of the option JSON. A
                // null, invalid or non-object option is caught here and no extra arguments are
                // used.
                try
                {
                    JObject param = JObject.Parse(option);
                    sStartArgs = param.Value<string>("sStartArgs");
                }
                catch (Exception)
                { }

                if (!string.IsNullOrEmpty(sStartArgs))
                {
                    myProcess.StartInfo.Arguments = sStartArgs;
                }

                // about:blank is always appended, giving for example "--flag about:blank". Without
                // sStartArgs the arguments are a leading space followed by about:blank.
                myProcess.StartInfo.Arguments += " about:blank";

                UdpLog.log(myProcess.StartInfo.Arguments);
                // A missing executable leaves bsuc false, which becomes RunBrowserFailed below. An
                // exception from Start is logged and ends the same way. Disposing the Process
                // object when the try block ends does not stop the launched browser.
                if (File.Exists(browserFullPath))
                {
                    myProcess.StartInfo.FileName = browserFullPath;
                    myProcess.Start();

                    Thread.Sleep(600);

                    bsuc = true;
                }
            }
            catch (Exception ee)
            {
                UdpLog.log(ee.ToString());
            }

            if (!bsuc)
            {
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "RunBrowserFailed"));
            }

            Thread.Sleep(1000);

            string err = null;

            // Each pass checks the process, connects, then looks up the active tab. On any failure
            // it records the reason in err, sleeps 250 ms and tries again until iTimeOut has
            // elapsed since start.
            while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
            {
                err = null;
                if (NativeMethods.IsStop())
                    break;
                if (mainClient.IsBrowserRunning())
                {
                    if (mainClient.Connect(iTimeOut))
                    {
                        // Makes four quick lookups of 1000 ms each. iTryTimes goes 3, 2, 1, 0, so
                        // the loop stops after the fourth call at the latest.
                        int iTryTimes = 4;
                        int iFirstTimeout = 120000;
                        int id = -1;
                        do
                        {
                            iTryTimes--;
                            id = mainClient.GetActiveTab(1000);
                        } while (id < 0 && iTryTimes > 0);

                        // Whenever id is still negative here, iTryTimes is 0. The single long
                        // lookup therefore gets 120000 - 0 * 1000 = 120000 ms.
                        if (id < 0)
                            id = mainClient.GetActiveTab(iFirstTimeout - iTryTimes * 1000);

                        if (id >= 0)
                        {
                            // A null or empty url leaves the new blank tab as it is. Otherwise the
                            // active tab is navigated to url.
                            if (url != null && url.Length != 0)
                                mainClient.Navigation(id, url);
                            return true;
                        }
                        else
                            err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
                    }
                    else
                        err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive");

                Thread.Sleep(250);
            }
            // Same error choice as Bind: a null err means time ran out, or a stop was requested,
            // before a pass failed.
            if (err == null)
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "RunBrowserTimeOut"));
            else
                throw new Exception(err);
        }

        //关闭浏览器
        public static void Close(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                // Acts on the active tab only. GetActiveTab is called here without the timeout
                // argument that Create passes.
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    mainClient.CloseTab(id);
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //显示浏览器窗口
        public static void Show(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    int winid = mainClient.GetWindowId(id);
                    // Restores the window to the normal state before focusing it, so a window that
                    // Hide minimized becomes visible again.
                    mainClient.SetWindowState(winid, "normal");
                    mainClient.SetWindowFocused(winid, true);

                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //隐藏浏览器
        public static void Hide(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    int winid = mainClient.GetWindowId(id);
                    // Hide only minimizes the window that holds the active tab. That window is
                    // neither focused nor closed.
                    mainClient.SetWindowState(winid, "minimized");
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //浏览器是否正在运行
        public static bool IsRunning(string option)
        {
            // Never returns false. A stopped browser or a failed connection is reported by
            // throwing.
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                return true;
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //设置浏览器高宽
        public static void SetSize(int width, int height, bool bweb, string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    int winid = mainClient.GetWindowId(id);
                    // width and height are passed unchanged to the window that holds the active
                    // tab, with no range check here.
                    mainClient.SetWindowSize(winid, width, height);
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //浏览器前进
        public static void GoForward(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    // This Navigation overload takes a command word first and the tab id second.
                    // The overload used by Create and GoURL takes the tab id and a url.
                    mainClient.Navigation("forward", id);
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //浏览器后退
        public static void GoBack(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    mainClient.Navigation("back", id);
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //浏览器刷新
        public static void Refresh(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    mainClient.Navigation("reload", id);
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //停止浏览器
        public static void Stop(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    mainClient.Navigation("stop", id);
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //设置浏览器URL地址
        public static int GoURL(string sURL, bool bWait, string sElement, int iTimeOut, string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            // Null and empty URLs are both rejected with InvalidUrl before any connection is made.
            if (sURL == null)
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));
            if (sURL.Length == 0)
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "InvalidUrl"));

            // One start time bounds the whole call. Connecting, waiting for the page to be ready
            // and finding elements all share the single iTimeOut budget.
            DateTime start = DateTime.Now;
            string err = null;
            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                
                if (tabId >= 0)
                {
                    // With bWait false the navigation starts on a task and the method returns 0 at
                    // once, and sElement is not looked at.
                    if (bWait)
                    {
                        mainClient.Navigation(tabId, sURL);

                        while ((DateTime.Now.Subtract(start).TotalMilliseconds) < iTimeOut)
                        {
                            if (NativeMethods.IsStop())
                                break;

                            // Polls every 250 ms until the isready command returns 1 for the tab,
                            // a stop is requested, or the budget runs out.
                            if (mainClient.Navigation("isready", tabId) == 1)
                            {
                                break;
                            }
                            Thread.Sleep(250);
                        }

                        if (NativeMethods.IsStop())
                            return 0;

                        // If the readiness wait used up the budget, the element search is skipped
                        // and control falls through to the final return 0.
                        if (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                        {
                            if (sElement == null)
                                return 0;
                            if (sElement.Length == 0)
                                return 0;

                            // sElement is a JSON array, and each item is given to UiElementParser.
                            // Invalid JSON throws from JArray.Parse, and an empty array also leads
                            // to return 0.
                            JArray eles = JArray.Parse(sElement);

                            if (eles != null && eles.Count != 0)
                            {
                                //init web elements
                                UiElementParser[] aWebEle = new UiElementParser[eles.Count];
                                for (int i = 0; i < eles.Count; i++)
                                {
                                    // An entry whose parser yields no html token is stored as null
                                    // and is never queried. Its id therefore stays null, which
                                    // keeps the search going until the budget runs out.
                                    UiElementParser target = new UiElementParser(eles[i].ToString());
                                    if (target.GetHtmlToken() == null)
                                        aWebEle[i] = null;
                                    else
                                        aWebEle[i] = target;
                                }
                                // Found ids are kept per entry, so each pass queries only the
                                // elements that are still missing.
                                string[] aWebEleId = new string[eles.Count];

                                bool checkAgain;
                                do
                                {
                                    if (NativeMethods.IsStop())
                                        break;
                                    if ((DateTime.Now.Subtract(start).TotalMilliseconds) > iTimeOut)
                                        break;

                                    for (int i = 0; i < eles.Count; i++)
                                    {
                                        if (aWebEle[i] != null)
                                        {
                                            if (aWebEleId[i] == null)
                                            {
                                                JToken target = aWebEle[i].GetHtmlToken();
                                                // GetElementId is given the token's tagName, attrMap
                                                // and index fields. A null result means the element
                                                // is not found yet, and it is tried again on the
                                                // next pass.
                                                aWebEleId[i] = mainClient.GetElementId(tabId, target["tagName"].ToString(), target["attrMap"], target.Value<int>("index"));
                                                // This break leaves only the for loop. The deadline
                                                // check at the top of the next pass then ends the do
                                                // loop.
                                                if ((DateTime.Now.Subtract(start).TotalMilliseconds) > iTimeOut)
                                                    break;
                                            }
                                        }
                                    }

                                    // Another pass follows, after a 250 ms pause, while any entry
                                    // still has no id.
                                    checkAgain = false;
                                    for (int i = 0; i < eles.Count; i++)
                                    {
                                        if (aWebEleId[i] == null)
                                        {
                                            checkAgain = true;
                                            break;
                                        }
                                    }

                                    Thread.Sleep(250);
                                } while (checkAgain);

                                // Returns the index of the first element still missing, or
                                // eles.Count when every one was found. For example, with three
                                // selectors where the second never appears, the call returns 1.
                                for (int i = 0; i < eles.Count; i++)
                                {
                                    if (aWebEleId[i] == null)
                                        return i;
                                }

                                return eles.Count;
                            }
                        }
                    }
                    else
                    {
                        // The navigation request runs on a background task, and the caller gets 0
                        // before it finishes.
                        Task task = new Task(() =>
                            {
                                mainClient.Navigation(tabId, sURL);
                            }
                        );
                        task.Start();
                    }
                    return 0;
                }
                else
                {
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
                }
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //文档读取完成
        public static int WaitPage(string sElement, int iTimeOut, string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            DateTime start = DateTime.Now;

            string err = null;

            if (mainClient.Connect(iTimeOut))
            {
                int tabId = mainClient.GetActiveTab();
                if (tabId >= 0)
                {
                    // Runs the same readiness poll and element search as GoURL with bWait true,
                    // but sends no navigation first. The return value has the same meaning.
                    while (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                    {
                        if (NativeMethods.IsStop())
                            break;
                        if (mainClient.Navigation("isready", tabId) == 1)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(250);
                    }

                    if (NativeMethods.IsStop())
                        return 0;

                    if (DateTime.Now.Subtract(start).TotalMilliseconds < iTimeOut)
                    {
                        if (sElement == null)
                            return 0;
                        if (sElement.Length == 0)
                            return 0;

                        JArray eles = JArray.Parse(sElement);

                        if (eles != null && eles.Count != 0)
                        {
                            //init web elements
                            UiElementParser[] aWebEle = new UiElementParser[eles.Count];
                            for (int i = 0; i < eles.Count; i++)
                            {
                                UiElementParser target = new UiElementParser(eles[i].ToString());
                                if (target.GetHtmlToken() == null)
                                    aWebEle[i] = null;
                                else
                                    aWebEle[i] = target;
                            }
                            string[] aWebEleId = new string[eles.Count];

                            bool checkAgain;
                            do
                            {
                                if (NativeMethods.IsStop())
                                    break;
                                if ((DateTime.Now.Subtract(start).TotalMilliseconds) > iTimeOut)
                                    break;

                                for (int i = 0; i < eles.Count; i++)
                                {
                                    if (aWebEle[i] != null)
                                    {
                                        if (aWebEleId[i] == null)
                                        {
                                            JToken target = aWebEle[i].GetHtmlToken();
                                            aWebEleId[i] = mainClient.GetElementId(tabId, target["tagName"].ToString(), target["attrMap"], target.Value<int>("index"));
                                            if ((DateTime.Now.Subtract(start).TotalMilliseconds) > iTimeOut)
                                                break;
                                        }
                                    }
                                }

                                checkAgain = false;
                                for (int i = 0; i < eles.Count; i++)
                                {
                                    if (aWebEleId[i] == null)
                                    {
                                        checkAgain = true;
                                        break;
                                    }
                                }

                                Thread.Sleep(250);
                            } while (checkAgain);

                            for (int i = 0; i < eles.Count; i++)
                            {
                                if (aWebEleId[i] == null)
                                    return i;
                            }

                            return eles.Count;
                        }
                    }
                    // Reached when the readiness wait ran out of time, or when sElement parsed to
                    // an empty array.
                    return 0;
                }
                // Reached only when no active tab was found, because every path inside the tab
                // branch returns.
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //下载文件到指定目录，支持同步(自动创建目录)
        public static void Download(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {            
            // code starts as ERROR and res as null. If the callback has not fired by the time the
            // wait ends, the sync path reports a timeout.
            int code = HttpFileDownload.ERROR;
            string res = null;

            // The callback overwrites res and code with the latest message and state it is given.
            HttpFileDownload.notify nt = ((msg, state) =>
            {
                res = msg;
                code = state;
            });
            
            bool bsuc = false;
            Task task = new Task(() =>
                {
                    bsuc = HttpFileDownload.DownloadFile(sFile, sURL, nt);
                }
            );
            task.Start();
            // Without bSync the download continues on its task and the method returns at once,
            // with no status check.
            if (bSync)
            {
                // The outcome is read from code and res rather than from the return value of Wait.
                // An iTimeOut of -1 waits without limit.
                task.Wait(iTimeOut);
                // ERROR with no message means nothing was reported in time. ERROR with a message
                // appends that message to the DownloadFileErr text.
                if (code == HttpFileDownload.ERROR)
                {
                    if (res == null)
                        throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileTimeOut"));
                    throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "DownloadFileErr") + res);
                }
                // DOWNLOADING means that was the last state reported when the wait ended. Any
                // other state returns normally.
                if (code == HttpFileDownload.DOWNLOADING)
                {
                    throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "FileIsDownloading"));
                }
            }
        }

        //获得整个网页的HTML
        public static string GetHTML(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    // The page markup is read as the outerhtml attribute of the root document
                    // element, which takes two requests.
                    string docEleId = mainClient.GetRootDocument(id);
                    return mainClient.GetElementAttr(id, docEleId, "outerhtml");
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //获得当前网页URL
        public static string GetURL(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    // The URL is requested as the url attribute of the tab, the same call GetTitle
                    // makes with the title attribute.
                    return mainClient.GetElementAttr(id, "", "url");
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //获得当前网页标题
        public static string GetTitle(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    return mainClient.GetElementAttr(id, "", "title");
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //获取网页cookie
        public static string GetCookies(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    string cookie = mainClient.GetElementAttr(id, "", "cookie");
                    // A null cookie string gives a fixed error message. An empty string splits
                    // into one piece with no equals sign, so it returns an empty JSON object.
                    if (cookie != null)
                    {
                        // The string is split on semicolons. For example, "a=1; b=x=y" yields the
                        // pieces "a=1" and " b=x=y", which become a: 1 and b: x=y.
                        string[] aCookies = cookie.Split(';');
                        JObject cookies = new JObject();
                        for (int i = 0; i < aCookies.Length; i++)
                        {
                            // Splitting on the first equals sign only keeps later equals signs
                            // inside the value. Pieces with no equals sign are dropped, and a
                            // repeated name keeps its last value. Names are trimmed, values are
                            // not.
                            string[] arrCk = aCookies[i].Split(new char[] { '=' }, 2);
                            if (arrCk != null && arrCk.Length == 2)
                                cookies[arrCk[0].Trim()] = arrCk[1];
                        }
                        return cookies.ToString();
                    }
                    else
                        err = "can not get cookies from tab";
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }
        /// <summary>
        /// Writes cookies to the active tab from a JSON object of name-to-value pairs, sending one
        /// cookie assignment per property.
        /// </summary>
        public static void SetCookies(string cookie, string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {                    
                    // A null or empty string sends an empty cookie string instead of name=value
                    // pairs. The same happens below for an empty JSON object.
                    if (string.IsNullOrEmpty(cookie))
                    {
                        mainClient.SetElementAttr(id, "", "cookie", "");
                        return;
                    }

                    // Text that is not a JSON object throws from JObject.Parse rather than
                    // producing CookieParamInvalid.
                    JObject param = JObject.Parse(cookie);
                    if (param != null)
                    {
                        if (!param.HasValues)
                        {
                            mainClient.SetElementAttr(id, "", "cookie", "");
                            return;
                        }
                        var enumDictionary = param.GetEnumerator();
                        while (enumDictionary.MoveNext())
                        {
                            string pName = enumDictionary.Current.Key;
                            // Value.ToString gives the raw text of a string value and JSON text
                            // for a nested value. For example, sid with value abc is sent as
                            // sid=abc.
                            string pValue = enumDictionary.Current.Value.ToString();
                            mainClient.SetElementAttr(id, "", "cookie", pName + "=" + pValue);
                        }
                        return;
                    }
                    throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "CookieParamInvalid"));
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //截屏保存到图片文件
        public static void ScreenShot(string path, string rect, string option)
        {           
            // Fixed 96 DPI, so dpiScale is 100 and the scaling below leaves coordinates unchanged.
            float dpi = 96f;

            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    string tmpFile = "";
                    try
                    {
                        // The checks run in order. path must not be an existing directory, must
                        // have an existing parent directory and an extension, and that directory
                        // must accept a new file.
                        if (Directory.Exists(path))
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "DirPathInvalid"));

                        string dir = Path.GetDirectoryName(path);
                        if (string.IsNullOrEmpty(dir))
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ParseDirPathFailed"));
                        if (!Directory.Exists(dir))
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "DirNotExist"));
                        string ext = Path.GetExtension(path);
                        if (string.IsNullOrEmpty(ext))
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "NeedImgFileExt"));

                        // Creating and then deleting a uniquely named file tests that the
                        // directory is writable before any window focus changes.
                        // FileMode.CreateNew throws if the file cannot be made.
                        string probeFile = dir + "\\" + Guid.NewGuid().ToString() + ".txt";
                        System.IO.File.Open(probeFile, FileMode.CreateNew).Close();
                        System.IO.File.Delete(probeFile);

                        // The capture is written to a temporary file in the same directory. It is
                        // moved onto path only after CreateImg succeeds, so a failed capture
                        // leaves an existing file at path as it was.
                        tmpFile = dir + "\\" + Guid.NewGuid().ToString() + "." + ext;
                        UdpLog.log("temp path " + tmpFile);
                    }
                    catch (Exception)
                    {
                        // Validation errors propagate as they are. Errors from the later block are
                        // instead wrapped, with their full text and stack trace.
                        throw;
                    }

                    try
                    {                       
                        double dpiScale = (int)((((double)dpi) / 96 * 100));
                        
                        int winid = mainClient.GetWindowId(id);

                        // Activates the tab and focuses its window three times, pausing 250 ms
                        // each time, before the window handles are looked up.
                        for (int i = 0; i < 3; i++)
                        {
                            mainClient.ActiveTab(id);
                            mainClient.SetWindowFocused(winid, true);
                            Thread.Sleep(250);
                        }

                        List<IntPtr> arrBrowserHandle = null;
                        // Fills arrBrowserHandle with the browser process's windows of the given
                        // class. Each visible one is then brought to the foreground.
                        WindowHelper.FindProcessWindow("pelveNex", "Chrome_WidgetWin_0", ref arrBrowserHandle);

                        foreach (IntPtr handle in arrBrowserHandle)
                        {
                            if ((NativeMethods.GetWindowLong(handle, NativeMethods.GWL.GWL_STYLE) & NativeMethods.WS_VISIBLE) == NativeMethods.WS_VISIBLE)
                            {
                                WindowHelper.SetForegroundWindow(handle);
                            }
                        }

                        mainClient.ActiveTab(id);
                        mainClient.SetWindowFocused(winid, true);
                      
                        // The capture goes ahead only when the foreground window is one of the
                        // collected browser windows. Otherwise the error reports its handle in hex
                        // and its class name.
                        IntPtr frontHandle = NativeMethods.GetForegroundWindow();
                        if (arrBrowserHandle.IndexOf(frontHandle) < 0)
                        {
                            StringBuilder sbClass = new StringBuilder(512);
                            NativeMethods.GetClassName(frontHandle, sbClass, 512);
                            throw new Exception(String.Format(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotFrontWindow") + ", handle {0:X}, class {1}", frontHandle, sbClass));
                        }


                        // UI Automation supplies the foreground window's bounding rectangle in
                        // screen coordinates, which becomes the corners l, t, r and b.
                        System.Windows.Automation.AutomationElement element = System.Windows.Automation.AutomationElement.FromHandle(frontHandle);
                        if (element == null)
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementFailed"));
                        
                        object eleRect = element.GetCurrentPropertyValue(System.Windows.Automation.AutomationElement.BoundingRectangleProperty);
                        if (eleRect == System.Windows.Automation.AutomationElement.NotSupported)
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetUIAutoElementRectFailed"));

                        System.Windows.Rect uiAutoRect = (System.Windows.Rect)eleRect;
                        int l = (int)uiAutoRect.Left;
                        // Rounds half up when scaling; with dpiScale 100, 120 stays 120.
                        l = (int)(l * dpiScale / 100 + 0.5);
                        int t = (int)uiAutoRect.Top;
                        t = (int)(t * dpiScale / 100 + 0.5);
                        int r = (int)uiAutoRect.Right;
                        r = (int)(r * dpiScale / 100 + 0.5);
                        int b = (int)uiAutoRect.Bottom;
                        b = (int)(b * dpiScale / 100 + 0.5);

                        // Brings the checked window to the front again just before the pixels are
                        // read.
                        WindowHelper.SetForegroundWindow(frontHandle);

                        int result = -1;

                        // A null or empty rect captures the whole window, from l, t to r, b.
                        if (rect == null || (rect != null && rect.Length == 0))
                        {
                            //整屏截图
                            result = ImageHelper.CreateImg(tmpFile, l, t, r, b);
                        }
                        else
                        {
                            //指定rect截图
                            JObject robj = JObject.Parse(rect);
                            if (robj != null && robj.HasValues)
                            {
                                // x, y, width and height are offsets from the window's top-left
                                // corner. Missing properties read as 0, so {} is rejected as
                                // invalid, while an object holding only x captures the whole
                                // window.
                                int rx = robj.Value<int>("x");
                                int ry = robj.Value<int>("y");
                                int rw = robj.Value<int>("width");
                                int rh = robj.Value<int>("height");

                                if (rx < 0 || ry < 0 || rw < 0 || rh < 0)
                                    throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "RectParamIsMinus"));

                                // A zero width or height falls back to capturing the whole window.
                                if (rw == 0 || rh == 0)
                                {
                                    //同整屏截图
                                    result = ImageHelper.CreateImg(tmpFile, l, t, r, b);
                                }
                                else
                                {
                                    rx = (int)((rx) * dpiScale / 100 + 0.5);
                                    ry = (int)((ry) * dpiScale / 100 + 0.5);
                                    rw = (int)((rw) * dpiScale / 100 + 0.5);
                                    rh = (int)((rh) * dpiScale / 100 + 0.5);
                                    // Right and bottom are inclusive. With the window at (100, 50)
                                    // and a rect of x 10, y 20, width 200, height 100, the capture
                                    // spans (110, 70) to (309, 169).
                                    result = ImageHelper.CreateImg(tmpFile, l + rx, t + ry, l + rx + rw - 1, t + ry + rh - 1);
                                }
                            }
                            else
                            {
                                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "RectParamInvalid"));
                            }
                        }

                        // A negative CreateImg result means failure. The temporary file is
                        // removed, ignoring delete errors, and path is appended to the message.
                        if (result < 0)
                        {
                            //error
                            try
                            {
                                System.IO.File.Delete(tmpFile);
                            }
                            catch (Exception)
                            {
                            }
                            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "CreateScreenShotFiled") + path);
                        }

                        {
                            // The existing target is deleted first, ignoring errors, because
                            // File.Move throws when the destination already exists.
                            try
                            {
                                System.IO.File.Delete(path);
                            }
                            catch (Exception)
                            {
                            }
                            System.IO.File.Move(tmpFile, path);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from focusing, capturing or moving are turned into text here and
                        // thrown below as a new exception carrying that text.
                        err = ex.ToString();
                    }
                    if (err == null)
                        return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //获取网页滚动位置
        public static string GetScroll(string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    JValue value = null;
                    // Each script is sent as function text taking ele, input and tabId, and
                    // ExecuteScript's first reply item is read as a JValue.
                    string scriptLeft = "function(ele, input, tabId){return document.documentElement.scrollLeft}";
                    value = (JValue)mainClient.ExecuteScript(id, "", scriptLeft, "");
                    int scrollLeft = 0;
                    // A missing result counts as 0. Convert.ToInt32 rounds a fractional value to
                    // the nearest even number, so 12.5 becomes 12.
                    if (value != null)
                        scrollLeft = Convert.ToInt32(value.Value);

                    string scriptTop = "function(ele, input, tabId){return document.documentElement.scrollTop}";
                    value = (JValue)mainClient.ExecuteScript(id, "", scriptTop, "");
                    int scrollTop = 0;
                    if (value != null)
                        scrollTop = Convert.ToInt32(value.Value);

                    // The result is JSON such as { ScrollLeft: 0, ScrollTop: 340 }, the same keys
                    // that SetScroll reads.
                    JObject scroll = new JObject();
                    scroll["ScrollLeft"] = scrollLeft;
                    scroll["ScrollTop"] = scrollTop;
                    return scroll.ToString();
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //设置网页滚动位置
        public static void SetScroll(string scroll, string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    int scrollLeft = 0;
                    int scrollTop = 0;
                    // Invalid JSON, missing keys or non-numeric values are swallowed and leave the
                    // affected coordinates at 0, so bad input scrolls to the top-left.
                    try
                    {
                        JObject param = JObject.Parse(scroll);
                        if (param != null && param.HasValues)
                        {
                            if (param.ContainsKey("ScrollLeft"))
                                scrollLeft = param.Value<int>("ScrollLeft");
                            if (param.ContainsKey("ScrollTop"))
                                scrollTop = param.Value<int>("ScrollTop");
                        }
                    }
                    catch (Exception)
                    { }

                    // Each number is sent as text in the input field and assigned by the script:
                    // scrollLeft first, then scrollTop in a second request.
                    string scriptLeft = "function(ele, input, tabId){document.documentElement.scrollLeft = input}";
                    mainClient.ExecuteScript(id, "", scriptLeft, scrollLeft.ToString());
                    string scriptTop = "function(ele, input, tabId){document.documentElement.scrollTop = input}";
                    mainClient.ExecuteScript(id, "", scriptTop, scrollTop.ToString());
                    return;
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }

        //执行JS代码
        public static string RunJS(string sScript, bool bSync, string option)
        {
            if (!mainClient.IsBrowserRunning())
                throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "BrowserNotActive"));

            string err = null;
            int iTimeOut = 120000;

            if (mainClient.Connect(iTimeOut))
            {
                int id = mainClient.GetActiveTab();

                if (id >= 0)
                {
                    //so quick, just  on the main thread 
                    object res = mainClient.ExecuteScript(id, "", sScript, "");
                    // Returns the first reply item's ToString, so a string result comes back as
                    // plain text and an object as JSON text. No reply item raises RunJSErr.
                    if (res != null)
                        return res.ToString();
                    else
                        throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "RunJSErr"));
                }
                else
                    err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "GetBrowserTabidFailed");
            }
            else
                err = EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "ConnectBrowserFailed");

            throw new Exception(err);
        }
    }
}
