using System;
using System.IO;
using System.Windows;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;




namespace ServerPlugins
{
    class WSExplorer : WebSocketBehavior
    {
        static List<RecordObject> _cache = new List<RecordObject> { new DesktopObject(IntPtr.Zero, (SystemAccessibleObject)null)};
        static readonly object _lock = new object();


        public static void MakeNewNode(RecordObject recordObject, ref JObject result)
        {
            lock (_lock)
            {
                int index = _cache.IndexOf(recordObject);
                if (index < 0)
                {
                    _cache.Add(recordObject);
                    index = _cache.Count - 1;
                }
                else
                {
                    _cache[index] = recordObject;
                }
                result["NodeId"] = index;
            }
        }

        void NodeGetAncestors(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                int parentIndex = (int)message["NodeId"];
                lock (_lock)
                {
                    if (parentIndex < _cache.Count)
                    {
                        JArray ancestors = new JArray();
                        int parentIdx = 0;
                        for (int i = _cache[parentIndex].Ancestors.Count - 1; i >= 0; i--)
                        {
                            var parent = _cache[parentIndex].Ancestors[i];
                            int index = _cache.IndexOf(parent);
                            if (index < 0)
                            {
                                _cache.Add(parent);
                                index = _cache.Count - 1;
                            }
                            else
                            {
                                _cache[index] = parent;
                            }
                            JObject ancestor = new JObject
                            {
                                ["NodeId"] = index,
                                ["NodeName"] = parent.NodeName,
                                ["ParentId"] = parentIdx
                            };
                            ancestors.Insert(0, ancestor);
                            parentIdx = index;
                        }
                        result["Ancestors"] = ancestors;
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }
        void NodeGetChildren(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                int parentIndex = (int)message["NodeId"];
                lock (_lock)
                {
                    if (parentIndex < _cache.Count)
                    {
                        JArray children = new JArray();

                        Console.WriteLine("##node={0},{1}", parentIndex, _cache[parentIndex].NodeName);

                        StringBuilder cls = new StringBuilder(256);
                        IntPtr hwnd = _cache[parentIndex].NodeHandle;
                        User32.GetClassName(_cache[parentIndex].NodeHandle, cls, 256);
                        if (_cache[parentIndex].NodeType == "desktop")
                        {
                            if (cls.ToString() == "Internet Explorer_Server")
                            {
                                _cache[parentIndex] = new BrowserIEObject(hwnd, "");
                            }
                            else
                            {

                                int pluginIndex = PluginManager.MatchPluginModule(_cache[parentIndex].NodeHandle);
                                if (pluginIndex >= 0)
                                {
                                    Console.WriteLine(_cache[parentIndex].NodeName);
                                    _cache[parentIndex] = new PluginTemplateObject(PluginManager.Modules[pluginIndex], _cache[parentIndex].NodeHandle, "");
                                    Console.WriteLine(PluginManager.Modules[pluginIndex].SelectorField);
                                }
                            }
                        }

                        foreach (var child in _cache[parentIndex].Children)
                        {
                            int index = _cache.IndexOf(child);
                            if (index < 0)
                            {
                                _cache.Add(child);
                                index = _cache.Count - 1;
                            }
                            else
                            {
                                _cache[index] = child;
                            }
                            Console.WriteLine("childNode={0}", index);
                            JObject childObj = new JObject
                            {
                                ["NodeId"] = index,
                                ["NodeName"] = child.NodeName,
                                
                                ["ParentId"] = parentIndex
                            };
                            children.Add(childObj);
                        }
                        result["Children"] = children;
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }
        void NodeGetAttributeMap(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                int nodeIndex = (int)message["NodeId"];
                lock (_lock)
                {
                    if (nodeIndex < _cache.Count)
                    {
                        result["AttributeMap"] = _cache[nodeIndex].GetAttributeMap(true);
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }

        void NodeGetSelector(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                int nodeIndex = (int)message["NodeId"];
                lock (_lock)
                {
                    if (nodeIndex < _cache.Count)
                    {
                        JObject ext = new JObject();
                        string img_path = null;
                        if (message["Cap"] != null)
                        {
                            img_path = @"temp\0.png";
                            if (message["CapSavePath"] != null)
                            {
                                img_path = (string)message["CapSavePath"];
                                _cache[nodeIndex].ScreenShot(img_path, _cache[nodeIndex].BoundingRectangleOfScreen, false);
                                ext["img_path"] =  Path.GetFullPath(img_path);
                            }
                        }
                        result["Selector"] = _cache[nodeIndex].Selector;
                        result["Ext"] = ext;
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }

        void NodeRebuildSelector(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                int nodeIndex = (int)message["NodeId"];
                lock (_lock)
                {
                    if (nodeIndex < _cache.Count)
                    {
                        JObject sel = _cache[nodeIndex].RebuildSelector((JObject)message["Selector"]);
                        if (sel != null)
                        {
                            result["Selector"] = sel;
                            result["Status"] = 0;
                        }
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }

        void NodeValidateSelector(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                int nodeIndex = (int)message["NodeId"];
                lock (_lock)
                {
                    bool valid = false;
                    if (nodeIndex < _cache.Count)
                    {
                        valid = _cache[nodeIndex].Validate((JObject)message["Selector"]);
                    }

                    if (valid)
                    {
                        result["Status"] = 0;
                    }

                }
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }


        void NodeFromSelector(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                JObject selector = (JObject)message["Selector"];
                IntPtr hwnd = PluginManager.MatchWindow(selector);
                if(hwnd != IntPtr.Zero)
                {
                    try
                    {
                        StringBuilder cls = new StringBuilder(256);
                        User32.GetClassName(hwnd, cls, 256);
                        if (cls.ToString() == "Internet Explorer_Server")
                        {
                            MakeNewNode(new BrowserIEObject(hwnd, selector), ref result);
                        }
                        else
                        {
                            int pluginIndex = PluginManager.MatchPluginModule(hwnd);
                            if (pluginIndex < 0)
                            {
                                MakeNewNode(new DesktopObject(hwnd,selector), ref result);
                            }
                            else
                            {
                                MakeNewNode(new PluginTemplateObject(PluginManager.Modules[pluginIndex],hwnd,selector), ref result);
                            }
                        }
                        result["Status"] = 0;
                    }
                    catch(Exception)
                    {

                    }
                }
               
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }

        void NodeHighLight(JObject message)
        {
            JToken reqId = new JValue(0);
            if (message["ReqId"] != null)
            {
                reqId = message["ReqId"];
            }
            JObject result = new JObject();
            result["ReqId"] = reqId;
            try
            {
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;
                if ((bool)message["HighLight"])
                {
                    int index = (int)message["NodeId"];
                    lock (_lock)
                    {
                        if (index < _cache.Count)
                        {
                            _cache[index].Active();
                            Rect r = _cache[index].BoundingRectangleOfScreen;

                            DeputyServer.Instance.HighLightRect = string.Format("{0},{1},{2},{3},", (int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height);
                            DeputyServer.Instance.PostMessage((uint)DeputyMessages.WM_HIGHLIGHT, 1,0);
                            result["Status"] = 0;
                        }
                    }
                }
                else
                {
                    DeputyServer.Instance.PostMessage((uint)DeputyMessages.WM_HIGHLIGHT, 0,0);
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result["Status"] = 1;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }
        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                JObject message = JObject.Parse(e.Data);
                JToken reqId = new JValue(0);
                if (message["ReqId"] != null)
                {
                    reqId = message["ReqId"];
                }
                string img_path = null;
                if (message["Cap"] != null)
                {
                    img_path = @"temp\0.png";
                    if (message["CapSavePath"] != null)
                    {
                        img_path = (string)message["CapSavePath"];
                    }
                }
                RecordCommands cmd;
                Enum.TryParse((string)message["Method"], out cmd);
                if (cmd == RecordCommands.NodeGetAncestors)
                {
                    NodeGetAncestors(message);
                }
                else if (cmd == RecordCommands.NodeGetChildren)
                {
                    NodeGetChildren(message);
                }
                else if (cmd == RecordCommands.NodeGetAttributeMap)
                {
                    NodeGetAttributeMap(message);
                }
                else if (cmd == RecordCommands.NodeGetSelector)
                {
                    NodeGetSelector(message);
                }
                else if (cmd == RecordCommands.NodeRebuildSelector)
                {
                    NodeRebuildSelector(message);
                }
                else if (cmd == RecordCommands.NodeFromSelector)
                {
                    NodeFromSelector(message);
                }
                else if(cmd == RecordCommands.NodeHighLight)
                {
                    NodeHighLight(message);
                }
                else if (cmd == RecordCommands.NodeValidateSelector)
                {
                    NodeValidateSelector(message);
                }
                else
                {
                    if(DeputyServer.Instance.RecordStatus != RecordStatus.RecordStatusStop)
                    {
                        throw new Exception("Deputy busy!");
                    }
                    RecordMessage record = new NodeRecordMessage(reqId, (int)cmd, img_path);
                    DeputyServer.Instance.AppendRecord(record, true);
                    DeputyServer.Instance.AppendOutputHandler(SendUTF8String);
                    DeputyServer.Instance.PostMessage((uint)DeputyMessages.WM_RECORD_STATUS, 1, 0);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                JObject result = new JObject();
                result["ReqId"] = UInt16.MaxValue;
                result["Method"] = "unknow";
                result["Status"] = 1;

                Send(JsonConvert.SerializeObject(result));
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine("close");
            lock (_lock)
            {
                if (_cache.Count > 1)
                {
                    _cache.RemoveRange(1, _cache.Count - 1);
                }
            }
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Console.WriteLine("error");
            lock (_lock)
            {
                if (_cache.Count > 1)
                {
                    _cache.RemoveRange(1, _cache.Count - 1);
                }
            }
        }
        public bool SendUTF8String(string s)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(s);
            string text = Encoding.UTF8.GetString(buffer);
            try
            {
                Send(text);
            }
            catch (Exception)
            {
                Context.WebSocket.Close();
                return false;
            }
            return true;
        }
        
    }
}
