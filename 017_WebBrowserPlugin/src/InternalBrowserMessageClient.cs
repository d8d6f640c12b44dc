/*
 * Builds requests for the browser side as a JSON array holding one object and sends each through
 * SocketBase.callback under one of the function-name constants. A handler stores what it needs
 * from the reply in a local, and the method returns that local. Element and script requests
 * describe their targets as objects with a reftype of Tab or Element and a ref value. If the
 * handler has not run when callback returns, the method returns its initial value of null, false
 * or an empty string. DownloadFile and GetWindowHandle throw NotSupportErr instead.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Collections.Concurrent;
using SHDocVw;

namespace WebBrowserPlugin
{
    partial class InternalBrowserMessageClient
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
        /// <summary>
        /// Function names passed to SocketBase.callback to choose the operation. The payload shape
        /// differs for each name.
        /// </summary>
        const string f_import_cookie = "f_import_cookie";
        //下载文件
        public bool DownloadFile(string sURL, string sFile, bool bSync, int iTimeOut, string option)
        {
            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "NotSupportErr"));
        }

        /// <summary>
        /// Requests cookies with an empty payload and parses the first reply item's text as a JSON
        /// object. Any failure, empty reply or empty text yields an empty JObject.
        /// </summary>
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

        /// <summary>
        /// Sends str as one UTF-8 datagram to the loopback address, swallowing send errors, like
        /// UdpLog.log.
        /// </summary>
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

        /// <summary>
        /// Sends one setValue action carrying the tab and element references and the text. Returns
        /// the first reply item as it is.
        /// </summary>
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
                // Takes the Value field of the first reply item. The result is null when no reply
                // arrived or the field is absent.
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
                // True only when the reply has an item whose Value is boolean true. A null or
                // missing Value, or an empty reply, gives false.
                result = obj.Count > 0 && (bool?)obj[0]["Value"] == true;
            });
            return result;
        }

        //获得窗口句柄
        public int GetWindowHandle(int tabId)
        {
            throw new Exception(EltaRen.Plugin.GetString("WebBrowser/EltaRen/", "NotSupportErr"));
        }

        /// <summary>
        /// Returns the whole reply array for the capturetab operation, or null if no reply arrived.
        /// </summary>
        public JArray CaptureTab(int tabId)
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

            // No handler is passed, so nothing from the reply is read.
            SocketBase.callback(0, f_set_tooltip, tokens.ToString(), null);
        }

        /// <summary>
        /// param is placed in the input field as it is, so a string from a caller is sent as a JSON
        /// string. Returns the first reply item, or null for an empty reply or no reply.
        /// </summary>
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
                // Returns the msg field of the first reply item. An empty reply or a missing msg
                // gives an empty string.
                result = obj.Count > 0 ? obj[0]["msg"]?.ToString() ?? "" : "";
            });
            return result;
        }

    }
}
