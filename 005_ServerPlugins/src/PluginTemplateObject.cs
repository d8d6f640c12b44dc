using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;

namespace ServerPlugins
{
    class PluginTemplateObject: RecordObject
    {
        static public int _hBrowserHandle = 0;

        int _X;
        int _Y;
        
        System.Windows.Rect _regionRect;

        IntPtr _currentHandle;
        IntPtr _mainWindowHandle;
        string _elementIdInfo = null;

        User32.RECT _topRect;
        PluginModule _module;

        string _nodeName;

        public PluginTemplateObject(PluginModule mod, int x, int y, int iStartX = 0, int iStartY = 0)
        {
            this._module = mod;

            this._X = x;
            this._Y = y;

            _currentHandle = User32.WindowFromPhysicalPoint(x, y);
            _mainWindowHandle = User32.GetAncestor(_currentHandle, User32.GA_ROOTOWNER);

            _elementIdInfo = _module.ElementCacheIdFromPoint(_currentHandle, _X, _Y, iStartX, iStartY);

            _topRect = new User32.RECT();
            User32.GetWindowRect(_mainWindowHandle, ref _topRect);

            _regionRect = System.Windows.Rect.Empty;
            if (iStartX != 0 || iStartY !=0)
            {
                if (Math.Abs(_X - iStartX) > 3 || Math.Abs(_Y - iStartY) > 3)
                {
                    _regionRect = new System.Windows.Rect(
                        new System.Windows.Point(Math.Min(_X, iStartX), Math.Min(_Y, iStartY)),
                        new System.Windows.Point(Math.Max(_X, iStartX), Math.Max(_Y, iStartY))
                        );
                }
            }

            _nodeName = _module.SelectorField + " node";
            string strValue = _module.GetElementNodeName(_currentHandle, _elementIdInfo);
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    JObject jNodeInfo = JObject.Parse(strValue);
                    this._nodeName = (string)jNodeInfo["name"];
                }
                catch (Exception)
                {

                }
            }
        }

        public override bool BuildRightClickRecord(int command, ref JObject result)
        {
            return false;
        }
        public override JObject Selector {
            get
            {
                String jSelStr ="";
                
                if (!string.IsNullOrEmpty(_elementIdInfo))
                {
                    jSelStr = _module.GetElementSelector(_currentHandle, _elementIdInfo);
                }
                if (!String.IsNullOrEmpty(jSelStr))
                {
                    try
                    {
                        return JObject.Parse(jSelStr);
                    }
                    catch (Exception)
                    {
                    }
                }

                JObject jSel = this.WindowSelector;
                if (_currentHandle != _mainWindowHandle)
                {
                    StringBuilder className = new StringBuilder(256);
                    User32.GetClassName(_currentHandle, className, 256);
                    JObject childWnd = new JObject();
                    childWnd["cls"] = className.ToString();
                    ((JArray)jSel["wnd"]).Add(childWnd);
                }

                return jSel;
            }
        }
        protected override JObject WindowSelector
        {
            get
            {
                JArray uiSelector = new JArray();

                JObject window = new JObject();
                StringBuilder className = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, className, 256);
                StringBuilder title = new StringBuilder(256);
                User32.GetWindowText(_mainWindowHandle, title, 256);

                string cls = "";
                string windowName = "";

                cls = className.ToString();
                windowName = title.ToString();


                window["cls"] = cls;
                if (!String.IsNullOrEmpty(windowName))
                {
                    window["title"] = windowName;
                }

                int processId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
                window["app"] = DesktopUtils.GetProcessName(processId);
                uiSelector.Add(window);

                JObject jSel = new JObject();
                jSel["wnd"] = uiSelector;

                return jSel;
            }
        }
        protected override JArray Items {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_elementIdInfo))
                    {
                        string strContent = _module.GetElementItems(_currentHandle, _elementIdInfo);
                        if (strContent != null && strContent.Length > 0)
                        {
                            return (JArray)JObject.Parse(strContent)["items"];
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                return new JArray();
            }
        }
        protected override JObject Point {
            get
            {
                System.Windows.Rect rect = this.BoundingRectangleOfScreen;
                JObject jRPoint = new JObject();
                jRPoint["x"] = _X - (int)rect.Left;
                jRPoint["y"] = _Y - (int)rect.Top;
                return jRPoint;
            }
        }
        protected override JObject Rect {
            get
            {
                System.Windows.Rect rect = this.BoundingRectangleOfScreen;
                int x = 0, y = 0, width = (int)rect.Width, height = (int)rect.Height;
                if(_regionRect != System.Windows.Rect.Empty)
                {
                    x = (int)_regionRect.Left - (int)rect.Left;
                    y = (int)_regionRect.Top - (int)rect.Top;
                    width = (int)_regionRect.Width;
                    height = (int)_regionRect.Height;
                }

                JObject jRect = new JObject();
                jRect["x"] = x;
                jRect["y"] = y;
                jRect["width"] = width;
                jRect["height"] = height;
                return jRect;
            }
        }
        protected override string Content {
            get
            {
                string strContent = _module.GetElementValue(_currentHandle, _elementIdInfo);
                if (strContent != null && strContent.Length > 0)
                {
                    try
                    {
                        return (string)JObject.Parse(strContent)["value"];
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    
                }
                return "";
            }
        }

        public override System.Windows.Rect BoundingRectangleOfScreen {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_elementIdInfo))
                    {
                        string strContent = _module.GetRectangleFromElem(_currentHandle, _elementIdInfo);
                        if (!string.IsNullOrEmpty(strContent))
                        {
                            JObject jRect = JObject.Parse(strContent);
                            return new System.Windows.Rect((int)jRect["x"], (int)jRect["y"], (int)jRect["width"], (int)jRect["height"]);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                User32.RECT pRect = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref pRect);
                return new System.Windows.Rect(pRect.left, pRect.top, pRect.Width, pRect.Height);
            }            
        }
        public override int X {
            get
            {
                return _X; 
            }
        }
        public override int Y {
            get
            {
                return _Y;
            }
            
        }

        public override System.Windows.Rect SelectedRegion {
            get
            {
                return _regionRect;
            }
        }
        public override string ApplicationPath {
            get
            {
                int processId;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
                return DesktopUtils.GetProcessExecutablePath(processId);
            }
        }
        public override System.Windows.Rect WindowRegion {
            get
            {
                return new System.Windows.Rect(_topRect.left, _topRect.top, _topRect.right - _topRect.left, _topRect.bottom - _topRect.top);
            }
        }
        public override IntPtr WindowHandle { 
            get
            {
                return this._mainWindowHandle;
            }
        }
        public PluginTemplateObject(PluginModule mod, IntPtr hWnd, string custId = "")
        {
            this._module = mod;
            _regionRect = System.Windows.Rect.Empty;
            _currentHandle = hWnd;
            
            _mainWindowHandle = User32.GetAncestor(_currentHandle, User32.GA_ROOTOWNER);

            if (string.IsNullOrEmpty(custId))
            {
                _elementIdInfo = _module.GetRootElementId(hWnd);
            } else
            {
                _elementIdInfo = custId;
            }

            _nodeName = _module.SelectorField + " node";
            string strValue = _module.GetElementNodeName(_currentHandle, _elementIdInfo);
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    JObject jNodeInfo = JObject.Parse(strValue);
                    this._nodeName = (string)jNodeInfo["name"];
                }
                catch (Exception)
                {

                }
            }

            Console.WriteLine("#####" + _elementIdInfo);


        }

        public PluginTemplateObject(PluginModule mod, IntPtr hWnd, JObject jSelector)
        {
            this._module = mod;
            _regionRect = System.Windows.Rect.Empty;
            _currentHandle = hWnd;
            
            _mainWindowHandle = User32.GetAncestor(_currentHandle, User32.GA_ROOTOWNER);

            
            _elementIdInfo = _module.ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(jSelector));

            if (String.IsNullOrEmpty(_elementIdInfo))
            {
                throw new Exception("Nopt found");
            }


            _nodeName = _module.SelectorField + " node";
            string strValue = _module.GetElementNodeName(_currentHandle, _elementIdInfo);
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    JObject jNodeInfo = JObject.Parse(strValue);
                    this._nodeName = (string)jNodeInfo["name"];
                }
                catch (Exception)
                {

                }
            }

            Console.WriteLine("#####" + _elementIdInfo);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            PluginTemplateObject other = (obj as PluginTemplateObject);
            if (other == null)
            {
                return false;
            }

            if (other._currentHandle != _currentHandle)
            {
                return false;
            }

            return this._module.IsSameElement(_currentHandle, _elementIdInfo, other._elementIdInfo);
        }

        public override int GetHashCode()
        {
            return (int)_currentHandle ^ (_elementIdInfo ?? "").GetHashCode();
        }
        public override string NodeName {
            get
            {
                return _nodeName;
            }
        }
        public override string NodeType {
            get
            {
                return _module.SelectorField;
            }
        }
        public override IntPtr NodeHandle {
            get
            {
                return _currentHandle;
            }
        }
        public override List<RecordObject> Children {
            get
            {
                List<RecordObject> children = new List<RecordObject>();
                
                string strContent = _module.GetElementChildren(_currentHandle, _elementIdInfo);
                if(!string.IsNullOrEmpty(strContent))
                {
                    try
                    {
                        JArray jChildren = (JArray)JObject.Parse(strContent)["children"];

                        foreach (JToken child in jChildren)
                        {
                            string c;
                            if (child.Type == JTokenType.String)
                            {
                                c = (string)child;
                            }
                            else
                            {
                                c = JsonConvert.SerializeObject(child);
                            }

                            children.Add(new PluginTemplateObject(_module, _currentHandle, c));
                        }
                    }
                    catch(Exception)
                    {
                    }
                }

                return children;
            }
        }

        public override List<RecordObject> Ancestors { 
            get
            {
                List<RecordObject> nodes = new List<RecordObject>();

                int maxSearch = MAX_TREE_DEPTH;
                string elementId = _elementIdInfo;
                while(maxSearch-- > 0)
                {
                    nodes.Add(new PluginTemplateObject(_module, _currentHandle, elementId));

                    String parentId = _module.GetElementParentId(_currentHandle, elementId);
                    if(string.IsNullOrEmpty(parentId))
                    {
                        break;
                    }
                    elementId = parentId;
                }

                try
                {
                    IntPtr currentHandle = _currentHandle;
                    while (maxSearch-- > 0)
                    {
                        nodes.Add(new DesktopObject(currentHandle));

                        IntPtr parent = User32.GetParent(currentHandle);

                        if (parent == IntPtr.Zero || parent == User32.GetDesktopWindow() 
                            || currentHandle == _mainWindowHandle)
                        {
                            break;
                        }

                        currentHandle = parent;
                    }
                }
                catch (Exception)
                {

                }

                return nodes;
            }
        }
        public override JObject GetAttributeMap(bool bGetAll) {
            try
            {
                string strAttrs = this._module.GetElementAttributeMap(_currentHandle, _elementIdInfo, bGetAll);
                if (!string.IsNullOrEmpty(strAttrs))
                {
                    return (JObject)JObject.Parse(strAttrs)["attrs"];
                }
            }
            catch (Exception) {
            }
            return new JObject();
        }
        public override JObject RebuildSelector(JObject jSelector) {
            string strSelector = this._module.RebuildSelector(_currentHandle, _elementIdInfo, JsonConvert.SerializeObject(jSelector));
            if (!string.IsNullOrEmpty(strSelector))
            {
                try
                {
                    return JObject.Parse(strSelector);
                }
                catch (Exception) {
                }
            }

            return null;
        }
        public override bool Validate(JObject jSelector) {
            IntPtr hwnd = PluginManager.MatchWindow(jSelector);
            if (hwnd == IntPtr.Zero || hwnd != _currentHandle)
                return false;

            string cacheId = _module.ElementCacheIdFromSelector(hwnd, JsonConvert.SerializeObject(jSelector));

            return _module.IsSameElement(_currentHandle, _elementIdInfo, cacheId);
        }
    }
}
