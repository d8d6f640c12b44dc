using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;

namespace ServerPlugins
{
    class BrowserIEObject : RecordObject
    {
        private const uint GA_ROOTOWNER = 3;

        private int _X;
        private int _Y;
        Rect _regionRect;
        private IntPtr _currentHandle;
        private IntPtr _mainWindowHandle;
        private string _customId;
        private string _nodeName;

        static string _scriptOnDataScrapPort = LoadEmbedScript("OnDataScrapPort.js");

        public static int _hBrowserHandle = 0;

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string ElementRectFromPoint(IntPtr hWnd, int x, int y);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string ElementCacheIdFromSelector(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szSelector);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementSelector(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetRootElementId(IntPtr hWnd);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementParentId(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementItems(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementSelectedItems(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, int iMode);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementTextInfo(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.BStr)]string sText, int iRule, int iOcc);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementValue(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementChildren(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetRectangleFromElem(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementAttribute(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, 
            [MarshalAs(UnmanagedType.BStr)]string attrName);

        [DllImport(@"IEPort.dll")]
        private static extern void ClickElement(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, bool bAsync);

        [DllImport(@"IEPort.dll")]
        private static extern void SetElementChecked(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, bool bChecked, bool bAsync);

        [DllImport(@"IEPort.dll")]
        private static extern void SetElementFocus(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        private static extern void SetElementSelectedItems(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId,
            [MarshalAs(UnmanagedType.BStr)]string szItemText, int iMode);

        [DllImport(@"IEPort.dll")]
        private static extern void SetElementValue(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId,
            [MarshalAs(UnmanagedType.BStr)]string value, bool bAppend);

        [DllImport(@"IEPort.dll")]
        private static extern void SetElementAttribute(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId,
            [MarshalAs(UnmanagedType.BStr)]string attrName,
            [MarshalAs(UnmanagedType.BStr)]string attrValue);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementCss(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.BStr)]string cssName);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string InjectAndRunJs(IntPtr hWnd,
            [MarshalAs(UnmanagedType.BStr)]string szCacheId,
            [MarshalAs(UnmanagedType.BStr)]string jsCode,
            [MarshalAs(UnmanagedType.BStr)]string input);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementDocumentInfo(IntPtr hWnd, 
            [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementNodeName(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string GetElementAttributeMap(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.Bool)]bool bGetAll);

        [DllImport(@"IEPort.dll")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string RebuildSelector(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)]string szCacheId, [MarshalAs(UnmanagedType.BStr)]string szSelector);

        public BrowserIEObject(int x, int y, int iStartX = 0, int iStartY = 0)
        {
            _X = x;
            _Y = y;
            _regionRect = System.Windows.Rect.Empty;
            if (iStartX != 0 || iStartY != 0)
            {
                if (Math.Abs(_X - iStartX) > 3 || Math.Abs(_Y - iStartY) > 3)
                    _regionRect = new Rect(new Point(Math.Min(_X, iStartX), Math.Min(_Y, iStartY)), new Point(Math.Max(_X, iStartX), Math.Max(_Y, iStartY)));
            }
            if (x == -1 && y == -1)
            {
                _mainWindowHandle = User32.GetForegroundWindow();
                User32.EnumChildWindows(_mainWindowHandle, (IntPtr hChild, IntPtr lParam) =>
                {
                    StringBuilder stringBuilder = new StringBuilder(256);
                    User32.GetClassName(hChild, stringBuilder, stringBuilder.Capacity);
                    if ("Internet Explorer_Server" == stringBuilder.ToString())
                    {
                        _currentHandle = hChild;
                        return false;
                    }
                    return true;
                }, System.IntPtr.Zero);
            }
            else
            {
                _currentHandle = User32.WindowFromPhysicalPoint(x, y);
                _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOTOWNER);
            }

            _customId = ElementCacheIdFromPoint(_currentHandle, x, y, iStartX, iStartY);
            _nodeName = "html node";
            string nodeInformation = GetElementNodeName(_currentHandle, _customId);
            if (!string.IsNullOrEmpty(nodeInformation))
            {
                try
                {
                    JObject json = JObject.Parse(nodeInformation);
                    _nodeName = (string)json["name"];
                }
                catch (Exception) { }
            }
        }

        public override bool BuildRightClickRecord(int command, ref JObject result)
        {
            return false;
        }

        public override JObject Selector
        {
            get
            {
                string jsonString = GetElementSelector(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        return JObject.Parse(jsonString);
                    }
                    catch (Exception)
                    {
                    }
                }

                JObject selector = WindowSelector;
                if (_currentHandle != _mainWindowHandle)
                {
                    JObject subSelector = new JObject();
                    subSelector["cls"] = "Internet Explorer_Server";
                    var children = DesktopUtils.FindDescendants(_mainWindowHandle, "Internet Explorer_Server", null);
                    var index = children.IndexOf(_currentHandle);
                    if (index > 0)
                    {
                        subSelector["idx"] = index;
                    }
                    ((JArray)selector["wnd"]).Add(subSelector);
                }
                return selector;
            }
        }
        protected override JObject WindowSelector
        {
            get
            {
                JArray jarrayWSel = new JArray();
                JObject json = new JObject();
                StringBuilder classSb = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, classSb, classSb.Capacity);
                StringBuilder titleSb = new StringBuilder(256);
                User32.GetWindowText(_mainWindowHandle, titleSb, titleSb.Capacity);
                string clsString = classSb.ToString();
                string titleString = titleSb.ToString();
                json["cls"] = clsString;
                if (!string.IsNullOrEmpty(titleString))
                    json["title"] = titleString;

                int processId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
                json["app"] = DesktopUtils.GetProcessName(processId);

                jarrayWSel.Add(json);
                return new JObject() { { "wnd", jarrayWSel } };
            }
        }

        protected override JArray Items
        {
            get
            {
                string jsonString = GetElementItems(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        return (JArray)JObject.Parse(jsonString)["items"];
                    }
                    catch (Exception)
                    {
                    }
                }
                return null;
            }
        }

        protected override JObject Point
        {
            get
            {
                JObject point = new JObject();
                var rect = BoundingRectangleOfScreen;
                point["x"] = _X - (int)rect.Left;
                point["y"] = _Y - (int)rect.Top;
                return point;
            }
        }

        protected override JObject Rect
        {
            get
            {
                var rect = BoundingRectangleOfScreen;
                int x = 0;
                int y = 0;
                int w = (int)rect.Width;
                int h = (int)rect.Height;

                if (_regionRect != System.Windows.Rect.Empty)
                {
                    x = (int)_regionRect.Left - (int)rect.Left;
                    y = (int)_regionRect.Top - (int)rect.Top;
                    w = (int)_regionRect.Width;
                    h = (int)_regionRect.Height;
                }

                return new JObject() { { "x", x }, { "y", y }, { "width", w }, { "height", h } };
            }
        }

        protected override string Content
        {
            get
            {
                string jsonString = GetElementValue(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        return (string)JObject.Parse(jsonString)["value"];
                    }
                    catch (Exception)
                    {
                    }
                }
                return null;
            }
        }

        public override Rect BoundingRectangleOfScreen
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_customId))
                    {
                        string jsonString = GetRectangleFromElem(_currentHandle, _customId);
                        if (!string.IsNullOrEmpty(jsonString))
                        {
                            var json = JObject.Parse(jsonString);
                            return new Rect((int)json["x"], (int)json["y"], (int)json["width"], (int)json["height"]);
                        }
                    }
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.Message);
                }
                User32.RECT rect = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref rect);
                return new Rect(rect.left, rect.top, rect.Width, rect.Height);
            }
        }

        public override int X { get { return _X; } }
        public override int Y { get { return _Y; } }

        public override Rect SelectedRegion { get { return _regionRect; } }

        public override string ApplicationPath
        {
            get
            {
                int processId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
                return DesktopUtils.GetProcessExecutablePath(processId);
            }
        }

        public override Rect WindowRegion
        {
            get
            {
                User32.RECT rect = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref rect);
                return new Rect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
            }
        }

        public override IntPtr WindowHandle
        {
            get
            {
                return _mainWindowHandle;
            }
        }

        public BrowserIEObject(IntPtr hWnd, string custId = "")
        {
            _regionRect = System.Windows.Rect.Empty;
            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOTOWNER);
            if (string.IsNullOrEmpty(custId))
            {
                _customId = GetRootElementId(hWnd);
                _nodeName = "HTML";
            }
            else
            {
                _customId = custId;
                _nodeName = "html node";
                string nodeInformation = GetElementNodeName(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(nodeInformation))
                {
                    try
                    {
                        JObject json = JObject.Parse(nodeInformation);
                        _nodeName = (string)json["name"];
                    }
                    catch (Exception) {}
                }
            }
        }

        public BrowserIEObject(IntPtr hWnd, JObject jSelector)
        {
            _regionRect = System.Windows.Rect.Empty;
            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOTOWNER);
            _customId = ElementCacheIdFromSelector(_currentHandle, JsonConvert.SerializeObject(jSelector));
            if (string.IsNullOrEmpty(_customId))
            {
                throw new Exception("Not found");
            }
            _nodeName = "html node";
            string nodeInformation = GetElementNodeName(_currentHandle, _customId);
            if (!string.IsNullOrEmpty(nodeInformation))
            {
                try
                {
                    JObject json = JObject.Parse(nodeInformation);
                    _nodeName = (string)json["name"];
                }
                catch (Exception) { }
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            BrowserIEObject other = obj as BrowserIEObject;
            if (other == null)
                return false;
            if (other._currentHandle != this._currentHandle)
                return false;
            if (other._customId != this._customId)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return (int)_currentHandle ^ _customId.GetHashCode();
        }

        public override string NodeName
        {
            get { return _nodeName; }
        }

        public override string NodeType
        {
            get { return "html"; }
        }

        public override IntPtr NodeHandle
        {
            get { return _currentHandle; }
        }

        public override List<RecordObject> Children
        {
            get
            {
                List<RecordObject> children = new List<RecordObject>();
                string jsonString = GetElementChildren(_currentHandle, _customId);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    try
                    {
                        var jChildren = (JArray)JObject.Parse(jsonString)["children"];

                        foreach (var jChild in jChildren)
                        {
                            children.Add(new BrowserIEObject(_currentHandle, (string)jChild));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return children;
            }
        }

        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> ancestors = new List<RecordObject>();
                int limit = MAX_TREE_DEPTH;
                var customId = _customId;
                while (limit-- > 0)
                {
                    ancestors.Add(new BrowserIEObject(_currentHandle, customId));
                    string pCustId = GetElementParentId(_currentHandle, customId);
                    if (string.IsNullOrEmpty(pCustId))
                        break;
                    customId = pCustId;
                }

                try
                {
                    // find the ancestors of the IE container
                    IntPtr container = _currentHandle;
                    while (limit-- > 0)
                    {
                        ancestors.Add(new DesktopObject(container));
                        IntPtr parentHdl = User32.GetParent(container);
                        if (parentHdl == IntPtr.Zero || parentHdl == User32.GetDesktopWindow() || container == _mainWindowHandle)
                            break;

                        container = parentHdl;
                    }
                }
                catch (Exception) {}

                return ancestors;
            }
        }

        public override JObject GetAttributeMap(bool bGetAll)
        {
            try
            {
                string jsonString = GetElementAttributeMap(_currentHandle, _customId, bGetAll);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    return (JObject)JObject.Parse(jsonString)["attrs"];
                }
            }
            catch (Exception) { }
            return new JObject();
        }

        public override JObject RebuildSelector(JObject jSelector)
        {
            string jsonString = RebuildSelector(_currentHandle, _customId, JsonConvert.SerializeObject(jSelector));
            if (!string.IsNullOrEmpty(jsonString))
            {
                try
                {
                    return JObject.Parse(jsonString);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        public override bool Validate(JObject jSelector)
        {
            var hWndTarget = PluginManager.MatchWindow(jSelector);
            if (hWndTarget == IntPtr.Zero || hWndTarget != _currentHandle)
                return false;

            return _customId == ElementCacheIdFromSelector(hWndTarget, JsonConvert.SerializeObject(jSelector));
        }

        public static bool OnFindExtractPattern(IntPtr hWnd, ref RecordMessage msg, JObject sample1, JObject sample2)
        {
            string sjSel1 = JsonConvert.SerializeObject(sample1);
            string sjSel2 = JsonConvert.SerializeObject(sample2);

            string customId1 = ElementCacheIdFromSelector(hWnd, sjSel1);
            string customId2 = ElementCacheIdFromSelector(hWnd, sjSel2);
            if (!string.IsNullOrEmpty(customId1) && !string.IsNullOrEmpty(customId2))
            {
                JArray frames = new JArray();
                string jsonString = GetElementDocumentInfo(hWnd, customId1);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    var json = JObject.Parse(jsonString);
                    if (json["frames"].Type == JTokenType.Array)
                    {
                        frames = (JArray)json["frames"];
                    }
                }

                GetElementParentId(hWnd, customId1);
                GetElementParentId(hWnd, customId2);
                JObject objResult = null;
                Thread ieThread = new Thread(() => {
                    var doc2win = GetHtmlDocument((int)hWnd);
                    foreach (var frame in frames)
                    {
                        object frameIndex = (int)frame;
                        doc2win = SystemAccessibleObject.GetDocumentFromWindow((mshtml.IHTMLWindow2)doc2win.frames.item(ref frameIndex));
                    }

                    var jsClaz = (IDispatch)((dynamic)doc2win).Script;
                    string[] names = { "OnFindExtractPattern" };
                    Int32[] ids = new Int32[1];
                    Guid guid = Guid.Empty;
                    bool jsFunctionMissing = false;
                    try
                    {
                        jsClaz.GetIDsOfNames(ref guid, names, 1, 2048, ids);
                    }
                    catch (Exception)
                    {
                        jsFunctionMissing = true;
                    }
                    if (jsFunctionMissing)
                    {
                        try
                        {
                            ((mshtml.IHTMLWindow2)doc2win.Script).execScript(_scriptOnDataScrapPort, "JScript");
                        }
                        catch (Exception er)
                        {
                            Console.WriteLine(er);
                        }
                    }

                    try
                    {
                        object objClaz = doc2win.Script;

                        object ret = objClaz.GetType().InvokeMember("OnFindExtractPattern", System.Reflection.BindingFlags.InvokeMethod,
                                        null, objClaz, new object[] { customId1, customId2 });
                        Console.WriteLine(ret);
                        objResult = JObject.Parse((string)ret);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("js execute error." + ex.Message);
                    }
                });
                ieThread.SetApartmentState(ApartmentState.STA);
                ieThread.Start();
                ieThread.Join();
                if (objResult != null)
                {
                    if ((int)objResult["retCode"] == 1)
                    {
                        var itemCustId = (string)objResult["rootCustomId"];
                        JObject ext = new JObject();
                        ext["itemSelector"] = objResult["itemSelector"];
                        msg.result["Selector"] = JObject.Parse(GetElementSelector(hWnd, itemCustId));
                        msg.result["Ext"] = ext;
                        msg.result["Status"] = 0;
                    }
                    else
                    {
                        var retCode = objResult["status"];
                        if (retCode != null)
                        {
                            msg.result["Status"] = (int)objResult["status"];
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        public static bool OnGetHtmlTableInfo(IntPtr hWnd, ref RecordMessage msg, JObject tableElement)
        {
            string sjSelector = JsonConvert.SerializeObject(tableElement);
            string customId = ElementCacheIdFromSelector(hWnd, sjSelector);
            JObject ext = new JObject();
            msg.result["Ext"] = ext;
            if (!string.IsNullOrEmpty(customId))
            {
                JObject html = (JObject)tableElement["html"];
                if (html != null)
                {
                    string tagName = (string)(html["tagName"]);
                    if (!string.IsNullOrEmpty(tagName))
                    {
                        tagName = tagName.ToUpper();
                        while (tagName != "TABLE")
                        {
                            var pCustId = GetElementParentId(hWnd, customId);
                            if (string.IsNullOrEmpty(pCustId))
                            {
                                break;
                            }
                            var tagInfo = GetElementAttribute(hWnd, pCustId, "tag");
                            try
                            {
                                tagName = ((string)(JObject.Parse(tagInfo)["attr"])).ToUpper();
                                if (tagName == "BODY" || tagName == "HTML")
                                    break;
                            }
                            catch (Exception)
                            {
                                break;
                            }
                            customId = pCustId;
                        }

                        if (tagName == "TABLE")
                        {
                            msg.result["Selector"] = JObject.Parse(GetElementSelector(hWnd, customId));
                            msg.result["Status"] = 0;
                        }
                    }
                }

                return true;
            }
            return false;
        }

        public static bool OnExtractDataByPattern(IntPtr hWnd, ref RecordMessage msg, JObject Root, int ExtractTable, JArray Columns)
        {
            string sjsRoot = JsonConvert.SerializeObject(Root);

            string customId = ElementCacheIdFromSelector(hWnd, sjsRoot);
            if (!string.IsNullOrEmpty(customId))
            {
                if (ExtractTable != 0)
                {
                    JObject html = (JObject)Root["html"];
                    if (html != null)
                    {
                        string tagName = (string)(html["tagName"]);
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            tagName = tagName.ToUpper();
                            while (tagName != "TABLE")
                            {
                                var pCustId = GetElementParentId(hWnd, customId);
                                if (string.IsNullOrEmpty(pCustId))
                                {
                                    break;
                                }
                                var tagInfo = GetElementAttribute(hWnd, pCustId, "tag");
                                try
                                {
                                    tagName = ((string)(JObject.Parse(tagInfo)["attr"])).ToUpper();
                                    if (tagName == "BODY")
                                        break;
                                }
                                catch (Exception)
                                {
                                    break;
                                }
                                customId = pCustId;
                            }
                        }
                    }
                }

                JArray frames = new JArray();
                string jsonString = GetElementDocumentInfo(hWnd, customId);
                if (!string.IsNullOrEmpty(jsonString))
                {
                    var json = JObject.Parse(jsonString);
                    if (json["frames"].Type == JTokenType.Array)
                    {
                        frames = (JArray)json["frames"];
                    }
                }
                Console.WriteLine(jsonString);
                JObject objResult = null;
                Thread ieThread = new Thread(() => {
                    var doc2win = GetHtmlDocument((int)hWnd);
                    try
                    {
                        foreach (var frame in frames)
                        {
                            object frameIndex = (int)frame;
                            doc2win = SystemAccessibleObject.GetDocumentFromWindow((mshtml.IHTMLWindow2)doc2win.frames.item(ref frameIndex));
                        }
                    }
                    catch (Exception)
                    {
                    }

                    var jsClaz = (IDispatch)((dynamic)doc2win).Script;
                    string[] names = { "OnExtractDataByPattern" };
                    Int32[] ids = new Int32[1];
                    Guid guid = Guid.Empty;
                    bool jsFunctionMissing = false;
                    try
                    {
                        jsClaz.GetIDsOfNames(ref guid, names, 1, 2048, ids);
                    }
                    catch(Exception)
                    {
                        jsFunctionMissing = true;
                    }
                    if (jsFunctionMissing)
                    {
                        try
                        {
                            ((mshtml.IHTMLWindow2)doc2win.Script).execScript(_scriptOnDataScrapPort, "JScript");
                        }
                        catch (Exception er)
                        {
                            Console.WriteLine(er);
                        }
                    }

                    try
                    {
                        object objClaz = doc2win.Script;

                        object ret = objClaz.GetType().InvokeMember("OnExtractDataByPattern", System.Reflection.BindingFlags.InvokeMethod,
                                        null, objClaz, new object[] { customId, ExtractTable, JsonConvert.SerializeObject(Columns) });
                        Console.WriteLine(ret);
                        objResult = JObject.Parse((string)ret);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("js execute error." + ex.Message);
                    }

                });
                ieThread.SetApartmentState(ApartmentState.STA);
                ieThread.Start();
                ieThread.Join();
                if (objResult != null)
                {
                    if ((int)objResult["retCode"] == 1)
                    {
                        JObject ext = new JObject();
                        ext["data"] = objResult["data"];
                        msg.result["Selector"] = Root;
                        msg.result["Ext"] = ext;
                        msg.result["Status"] = 0;
                        return true;
                    }
                }

            }
            return false;
        }

        private static string LoadEmbedScript(string fileName)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourcePath = string.Format("ServerPlugins.scripts.{0}", fileName);
            using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                    throw new ArgumentException("fileName");
                using (TextReader tr = new StreamReader(stream))
                {
                    return tr.ReadToEnd();
                }
            }
        }

        private static mshtml.IHTMLDocument2 GetHtmlDocument(int hwnd)
        {
            object obj = new object();
            int lParam = 0;
            Guid garbage = default(Guid);

            var msgHtmlGetObject = User32.RegisterWindowMessage("WM_HTML_GETOBJECT");
            var res = User32.SendMessage(hwnd, msgHtmlGetObject, 0, ref lParam);
            Oleacc.ObjectFromLresult(res, ref garbage, 0, ref obj);
            return (mshtml.IHTMLDocument2)obj;
        }
    }
}
