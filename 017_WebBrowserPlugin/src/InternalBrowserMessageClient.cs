using System;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using System.Windows.Forms;
using Shell32;
using System.Collections.Concurrent;
using SHDocVw;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Builds JSON requests for the browser and sends them through SocketBase; each reply comes
    /// back to a callback that fills the return value.
    /// </summary>
    class InternalBrowserMessageClient
    {
        static object reqidLock = new object();
        static int currentReqId = 1000;
        //callback
        const string f_dispatch_event = "f_dispatch_event";
        const string f_navigation = "f_navigation";
        const string f_input_on_select = "f_input_on_select";
        const string f_file_dialog = "f_file_dialog";
        const string f_markString = "f_markString";
        const string f_element_opration = "f_element_opration";
        const string f_tab_operation = "f_tab_operation";
        const string f_set_tooltip = "f_set_tooltip";
        const string f_element_screen_shot = "f_element_screen_shot";
        const string f_execute_script = "f_execute_script";
        const string f_import_cookie = "f_import_cookie";
        public InternalBrowserMessageClient()
        {
        }

        public bool IsBrowserRunning()
        {
            Process[] procs = Process.GetProcesses();

            foreach (Process proc in procs)
            {
                // Checks for a process with this name, not the executable that Create launches.
                if (proc.ProcessName.ToLower() == "pelvenex")
                    return true;
            }
            return false;
        }
        //连接浏览器并绑定
        public bool Connect(int iTimeOut)
        {
            // Always returns true; the timeout is not used.
            SocketBase.init();
            return true;
        }

        //下载文件
        public bool DownloadFile(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "NotSupportErr"));
        }

        public JObject GetCookies()
        {
            string result = "";
            try
            {
                JArray ret = null;
                SocketBase.callback(0, f_import_cookie, "", (obj) =>
                {
                    ret = (JArray)obj;
                });

                if (ret != null)
                {
                    if (ret.Count > 0)
                    {
                        result = ret[0].ToString();
                        if (!string.IsNullOrEmpty(result))
                            return JObject.Parse(result);
                    }
                }
            }
            catch (Exception)
            {
            }
            return new JObject();
        }

        public int Navigation(string op, int tabId)
        {
            JArray args = new JArray();
            args.Add(op);
            int result = 0;
            // Returns 0 when no reply arrives or the reply is empty.
            SocketBase.callback(tabId, f_navigation, args.ToString(), (obj) =>
            {
                if (obj != null && obj.Count > 0)
                    result = (int)obj[0];
            });
            return result;
        }

        public int Navigation(int tabId, string url)
        {
            JArray args = new JArray();
            args.Add("goto");
            args.Add(url);
            int result = 0;
            SocketBase.callback(tabId, f_navigation, args.ToString(), (obj) =>
            {
                // A null reply is treated as a navigation timeout.
                if (obj == null)
                    throw new Exception(url + "open timeout");
            });

            return result;
        }

        //获取文档根节点元素，文档树根节点，DOM根节点
        public string GetRootDocment(int id)
        {
            return "root";
        }

        public String GetElementId(int tabId, string tagname, JToken attrMap, int index, int iTimeOut = -1)
        {
            EleFilter root = new EleFilter();
            root.Tag = tagname;
            root.Attr = attrMap;
            root.Index = index;
            JArray args = new JArray();
            args.Add(JToken.FromObject(root));
            string id = null;
            SocketBase.callback(tabId, f_element_opration, args.ToString(), (obj) =>
            {
                JArray jarray = obj as JArray;
                // Only exactly one match yields an id; none or several return null.
                if (jarray != null && jarray.Count == 1)
                    id = jarray[0]["ref"].ToString();
            });
            return id;
        }

        public static void log(string str)
        {
            byte[] sendbuf = Encoding.UTF8.GetBytes(str);
            UdpClient udpc = new UdpClient();

            try
            {
                udpc.Send(sendbuf, sendbuf.Length, "127.0.0.1", 9999);
            }
            catch (Exception)
            {
            }
        }

        public string GetElementAttr(int tabId, string eleId, string attrName)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject eleRef = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            eleRef["reftype"] = "Element";
            eleRef["ref"] = eleId;
            target["action"] = "getProperty";
            target["name"] = attrName;
            target["refObj"] = eleRef;
            target["target"] = tabRef;
            tokens.Add(target);
            string result = "";
            SocketBase.callback(0, f_element_opration, tokens.ToString(), (obj) =>
            {
                // Expects a reply whose first item holds a "Value" field.
                result = obj[0]["Value"].ToString();
            });
            return result;
        }

        public void SetElementAttr(int tabId, string eleId, string attrName, string value)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject eleRef = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            eleRef["reftype"] = "Element";
            eleRef["ref"] = eleId;
            target["action"] = "setProperty";
            target["name"] = attrName;
            target["refObj"] = eleRef;
            target["target"] = tabRef;
            tokens.Add(target);
            SocketBase.callback(0, f_element_opration, tokens.ToString(), (obj) =>
            {
            });
        }

        public JToken SetElementValue(int tabId, string eleId, string value)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject eleRef = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            eleRef["reftype"] = "Element";
            eleRef["ref"] = eleId;
            target["action"] = "setValue";
            target["text"] = value;
            target["refObj"] = eleRef;
            target["target"] = tabRef;
            tokens.Add(target);
            JToken result = null;
            SocketBase.callback(0, f_element_opration, tokens.ToString(), (obj) =>
            {
                result = obj[0];
            });
            return result;
        }

        public JValue GetElementValue(int tabId, string eleId)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject eleRef = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            eleRef["reftype"] = "Element";
            eleRef["ref"] = eleId;
            target["action"] = "getValue";
            target["refObj"] = eleRef;
            target["target"] = tabRef;
            tokens.Add(target);
            JValue result = null;
            SocketBase.callback(0, f_element_opration, tokens.ToString(), (obj) =>
            {
                result = ((Newtonsoft.Json.Linq.JValue)(obj[0]["Value"]));
            });
            return result;
        }

        public bool ExistElement(int tabId, string eleId)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject eleRef = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            eleRef["reftype"] = "Element";
            eleRef["ref"] = eleId;
            target["action"] = "getExist";
            target["refObj"] = eleRef;
            target["target"] = tabRef;
            tokens.Add(target);
            bool result = false;
            SocketBase.callback(0, f_element_opration, tokens.ToString(), (obj) =>
            {
                result = (bool)obj[0]["Value"];
            });
            return result;
        }

        public int GetActiveTab(int iTimeOut = -1)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["data_scope"] = "active";
            tokens.Add(target);
            // -1 means no active tab was reported; callers check for a negative id.
            int activeTab = -1;
            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
                if (obj != null && obj.Count > 0)
                {
                    JToken token = obj[0];
                    activeTab = (int)token["id"];
                }
            });
            return activeTab;
        }

        //获得窗口句柄
        public int GetWindowHandle(int tabId)
        {
            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "NotSupportErr"));
        }

        public int GetWindowId(int tabId, int iTimeOut = -1)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["data_scope"] = "window";
            target["id"] = tabId;
            tokens.Add(target);
            int winId = -1;
            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
                if (obj != null && obj.Count > 0)
                {
                    JToken token = obj[0];
                    winId = (int)token["id"];
                }
            });
            return winId;
        }

        public bool CloseTab(int tabId)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "close";
            target["targetId"] = tabId;
            tokens.Add(target);

            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
            });
            return true;
        }

        public JArray CpatureTab(int tabId)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "capturetab";
            target["targetId"] = tabId;
            tokens.Add(target);

            JArray result = null;

            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
                result = obj;
            });
            return result;
        }

        public void SetMouseTooltip(string tip, int tabId, int x, int y)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["clientY"] = y;
            target["targetId"] = tabId;
            target["clientX"] = x;
            target["message"] = tip;
            tokens.Add(target);

            SocketBase.callback(0, f_set_tooltip, tokens.ToString(), null);
        }

        public bool SetWindowState(int winId, String state, int iTimeOut = -1)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "set";
            target["id"] = winId;
            target["state"] = state;
            tokens.Add(target);

            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
            });
            return true;
        }

        public bool SetWindowSize(int winId, int width, int height, int iTimeOut = -1)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "set";
            target["id"] = winId;
            target["width"] = width;
            target["height"] = height;
            tokens.Add(target);

            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
            });
            return true;
        }

        public bool SetWindowFocused(int winId, bool focus, int iTimeOut = -1)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "set";
            target["id"] = winId;
            target["focused"] = focus;
            tokens.Add(target);

            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
            });
            return true;
        }

        public bool ActiveTab(int tabId)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "active";
            target["targetId"] = tabId;
            tokens.Add(target);

            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
            });
            return true;
        }

        public JArray QueryTab(String strUrl, String strTitle)
        {
            JArray tokens = new JArray();
            JObject target = new JObject();
            target["op"] = "query";
            if (strUrl != null)
                target["url"] = strUrl;
            if (strTitle != null)
                target["title"] = strTitle;
            tokens.Add(target);
            JArray result = new JArray();
            SocketBase.callback(0, f_tab_operation, tokens.ToString(), (obj) =>
            {
                if (obj != null && obj.Count > 0)
                {
                    foreach (JToken token in obj)
                    {
                        // Only the tab ids are kept, in the order the browser listed them.
                        result.Add((int)token["id"]);
                    }
                }
            });
            return result;
        }
        public JToken ExecuteScript(int tabId, string eleRef, string script, JToken param, int iTimeOut = -1)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject eleRefObj = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            eleRefObj["reftype"] = "Element";
            eleRefObj["ref"] = eleRef;
            target["eleRef"] = eleRefObj;
            target["input"] = param;
            target["script"] = script;
            target["target"] = tabRef;
            tokens.Add(target);
            JToken result = null;
            SocketBase.callback(0, f_execute_script, tokens.ToString(), (obj) =>
            {
                if (obj != null && obj.Count > 0)
                {
                    result = obj[0];
                }
            });
            return result;
        }

        //元素截屏
        public String CaptureScreen(int tabId, string eleId, string saveAs)
        {
            JArray tokens = new JArray();
            JObject tabRef = new JObject();
            JObject target = new JObject();
            tabRef["reftype"] = "Tab";
            tabRef["ref"] = tabId;
            JObject eleRef = new JObject();
            eleRef["reftype"] = "Element";
            eleRef["ref"] = eleId;
            target["refObj"] = eleRef;
            target["op"] = "elementScreenShot";
            target["target"] = tabRef;
            target["region"] = null;
            target["saveAs"] = saveAs;
            tokens.Add(target);
            string result = "";
            SocketBase.callback(0, f_element_screen_shot, tokens.ToString(), (obj) =>
            {
                result = obj[0]["msg"].ToString();
            });
            return result;
        }

    }
}
