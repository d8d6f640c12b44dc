using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Automation;

namespace ServerPlugins
{
    class DesktopUIAObject : RecordObject
    {
        private AutomationElement _element;
        private System.IntPtr _mainWindowHandle = System.IntPtr.Zero;
        private System.IntPtr _currentHandle = System.IntPtr.Zero;
        private string _processName = "";
        private int _processId = 0;

        private int _X, _Y;
        private System.Windows.Rect _regionRect = System.Windows.Rect.Empty;

        //from left click
        public DesktopUIAObject(int x, int y, int iStartX = 0, int iStartY = 0)
        {
            _X = x;
            _Y = y;
            _regionRect = System.Windows.Rect.Empty;
            if (!(iStartX == 0 && iStartY == 0))
            {
                if (System.Math.Abs(_X - iStartX) > 3 || System.Math.Abs(_Y - iStartY) > 3)
                {
                    System.Windows.Point lt = new System.Windows.Point(System.Math.Min(_X, iStartX), System.Math.Min(_Y, iStartY));
                    System.Windows.Point br = new System.Windows.Point(System.Math.Max(_X, iStartX), System.Math.Max(_Y, iStartY));

                    _regionRect = new System.Windows.Rect(lt, br);
                }
            }

            if (x == -1 && y == -1)
            {
                //key input
                _element = AutomationElement.FocusedElement;
            }
            else
            {
                //use mouse positioning as the original point
                _element = AutomationElement.FromPoint(new System.Windows.Point(x, y));

                if ((_element.Current.BoundingRectangle == System.Windows.Rect.Empty ||
                    _element.Current.BoundingRectangle.Contains(x, y) == false))
                {
                    {
                        IntPtr handle = User32.WindowFromPhysicalPoint(x, y);
                        AutomationElement root = null;
                        try
                        {
                            root = AutomationElement.FromHandle(handle);
                        }
                        catch (Exception)
                        {
                            root = AutomationElement.RootElement.FindFirst(
                                  TreeScope.Descendants,
                                  new PropertyCondition(AutomationElement.NativeWindowHandleProperty, (int)handle));
                        }

                        List<AutomationElement> eleLists = root.FindAll(TreeScope.Subtree, new PropertyCondition(AutomationElement.IsOffscreenProperty, false))
                                                                                                                 .OfType<AutomationElement>()
                                                                                                                 .Where(e => e.Current.BoundingRectangle.Contains(x, y))
                                                                                                                 .ToList();
                        int minWid = 9999;
                        int minHei = 9999;
                        _element = root;
                        foreach (AutomationElement ele in eleLists)
                        {
                            try
                            {
                                System.Windows.Rect tempRect = ele.Current.BoundingRectangle;
                                if (tempRect != System.Windows.Rect.Empty &&
                                    (int)tempRect.Width <= minWid &&
                                    (int)tempRect.Height <= minHei)
                                {
                                    minWid = (int)tempRect.Width;
                                    minHei = (int)tempRect.Height;
                                    _element = ele;
                                    System.Console.WriteLine("_element={0}", _element);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            if (_regionRect != System.Windows.Rect.Empty)
            {
                try
                {
                    TreeWalker walker = TreeWalker.RawViewWalker;
                    while (_element != null && _element != AutomationElement.RootElement)
                    {
                        AutomationElement elementParent = walker.GetParent(_element);
                        if (elementParent == null || elementParent == AutomationElement.RootElement)
                        {
                            break;
                        }
                        else
                        {
                            System.Windows.Rect rc = _element.Current.BoundingRectangle;
                            if (rc.Contains(iStartX, iStartY))
                            {
                                //try to get the inner control
                                break;
                            }
                        }
                        _element = elementParent;
                    }
                }
                catch
                {
                }
            }


            _currentHandle = (System.IntPtr)_element.Current.NativeWindowHandle;
            if (_currentHandle == System.IntPtr.Zero)
            {
                TreeWalker walker = new TreeWalker(new NotCondition(new PropertyCondition(AutomationElement.NativeWindowHandleProperty, 0)));
                AutomationElement ele = walker.Normalize(_element);
                _currentHandle = (System.IntPtr)ele.Current.NativeWindowHandle;
            }
            _mainWindowHandle = User32.GetAncestor(_currentHandle, User32.GA_ROOTOWNER);

            System.IntPtr rootWindow = User32.GetAncestor(_currentHandle, User32.GA_ROOT);
            if (rootWindow != _mainWindowHandle)
            {
                List<System.IntPtr> ptrRoots = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                if (ptrRoots.Contains(rootWindow))
                    _mainWindowHandle = rootWindow;
            }

            int pid = 0;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out pid);
            _processName = DesktopUtils.GetProcessName(pid);
            _processId = pid;
        }

        public override JObject Selector
        {
            get
            {
                List<JObject> wdObjs = new List<JObject>();
                List<JObject> ctObjs = new List<JObject>();

                List<WindowDescription> wins = DesktopUtils.GetWindowAttrList(_mainWindowHandle, _currentHandle);
                for (int i = wins.Count - 1; i >= 0; i--)
                {
                    JObject wdObj = new JObject();
                    WindowDescription wd = wins[i];
                    if (i == wins.Count - 1)
                    {
                        wdObj["app"] = _processName;
                    }
                    if (!string.IsNullOrEmpty(wd.cls))
                    {
                        wdObj["cls"] = wd.cls;
                    }
                    if (!string.IsNullOrEmpty(wd.title))
                    {
                        wdObj["title"] = wd.title;
                    }
                    if (!string.IsNullOrEmpty(wd.ctrlname))
                        wdObj["ctrlname"] = Common.Encode(wd.ctrlname);
                    if (wd.ctrlid > 0)
                        wdObj["ctrlid"] = wd.ctrlid;
                    if (!string.IsNullOrEmpty(wd.aaname))
                        wdObj["aaname"] = Common.Encode(wd.aaname);
                    if (wd.index > 0)
                        wdObj["idx"] = wd.index;
                    wdObjs.Add(wdObj);
                }

                System.IntPtr tempHandle = System.IntPtr.Zero;
                List<OldControlDescription> ctrls = DesktopUtils.GetOldControlAttrList(_element, out tempHandle);
                for (int i = ctrls.Count - 1; i >= 0; i--)
                {
                    JObject ctObj = new JObject();
                    OldControlDescription ctObjRec = ctrls[i];
                    ctObj["cid"] = ctObjRec.cid;
                    if (!string.IsNullOrEmpty(ctObjRec.autoId))
                    {
                        ctObj["aid"] = Common.Encode(ctObjRec.autoId);
                    }
                    if (!string.IsNullOrEmpty(ctObjRec.name))
                    {
                        ctObj["name"] = Common.Encode(ctObjRec.name);
                    }
                    if (ctObjRec.index > 0)
                        ctObj["idx"] = ctObjRec.index;
                    ctObjs.Add(ctObj);
                }

                JObject selector = new JObject();
                JArray wdarry = new JArray();
                for (int i = 0; i < wdObjs.Count; i++)
                {
                    wdarry.Add(wdObjs[i]);
                }
                selector["wnd"] = wdarry;
                if (ctObjs.Count > 0)
                {
                    JArray ctarry = new JArray();
                    for (int i = 0; i < ctObjs.Count; i++)
                    {
                        ctarry.Add(ctObjs[i]);
                    }
                    selector["ctrl"] = ctarry;
                }
                System.Console.WriteLine(selector);
                return selector;
            }
        }

        protected override JObject WindowSelector
        {
            get
            {
                JArray wdmainarry = new JArray();
                JObject curWndObj = new JObject();

                StringBuilder lpClassName = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, lpClassName, 256);

                StringBuilder lpWindowName = new StringBuilder(256);
                User32.GetWindowText(_mainWindowHandle, lpWindowName, 256);

                string windowClass = lpClassName.ToString();
                string windowTitle = lpWindowName.ToString();

                curWndObj["cls"] = windowClass;

                if (!string.IsNullOrEmpty(windowTitle))
                {
                    curWndObj["title"] = windowTitle;
                }

                curWndObj["app"] = _processName;
                wdmainarry.Add(curWndObj);

                return new JObject { { "wnd", wdmainarry } };
            }
        }

        protected override JArray Items
        {
            get
            {
                JArray result = new JArray();
                try
                {
                    PropertyCondition itemCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
                    object patternObj;
                    if (_element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out patternObj))
                    {
                        ((ExpandCollapsePattern)patternObj).Expand();
                        ((ExpandCollapsePattern)patternObj).Collapse();
                        AutomationElementCollection coll = _element.FindAll(TreeScope.Subtree, itemCondition);
                        for (int i = 0; i < coll.Count; i++)
                        {
                            System.Console.WriteLine(coll[i].Current.Name + "," + coll[i].Current.ControlType.Id);
                            result.Add(coll[i].Current.Name);
                        }
                    }

                    if (result.Count == 0)
                    {
                        AutomationElement parentElement = TreeWalker.ControlViewWalker.GetParent(_element);
                        if (_element.Current.ControlType == ControlType.List)
                        {
                            AutomationElementCollection coll = _element.FindAll(TreeScope.Children, itemCondition);
                            for (int i = 0; i < coll.Count; i++)
                            {
                                System.Console.WriteLine(coll[i].Current.Name);
                                result.Add(coll[i].Current.Name);
                            }
                        }
                        else if (parentElement != null)
                        {
                            if (parentElement.Current.ControlType == ControlType.List ||
                                parentElement.Current.ControlType == ControlType.ComboBox)
                            {
                                AutomationElement listElement = parentElement;
                                if (parentElement.Current.ControlType == ControlType.ComboBox)
                                {
                                    listElement = parentElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                                }
                                AutomationElementCollection coll = listElement.FindAll(TreeScope.Children, itemCondition);
                                for (int i = 0; i < coll.Count; i++)
                                {
                                    System.Console.WriteLine(coll[i].Current.Name);
                                    result.Add(coll[i].Current.Name);
                                }
                            }
                        }
                    }

                    if (result.Count > 0)
                        return result;
                }
                catch (System.Exception) { }

                return null;
            }
        }



        protected override JObject Point
        {
            get
            {
                JObject point = new JObject();

                System.Windows.Rect area = this.BoundingRectangleOfScreen;
                point["x"] = _X - (int)area.Left;
                point["y"] = _Y - (int)area.Top;

                return point;
            }
        }

        protected override JObject Rect
        {
            get
            {
                System.Windows.Rect area = this.BoundingRectangleOfScreen;
                int left = 0;
                int top = 0;
                int width = (int)area.Width;
                int height = (int)area.Height;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    left = (int)_regionRect.Left - (int)area.Left;
                    top = (int)_regionRect.Top - (int)area.Top;
                    width = (int)_regionRect.Width;
                    height = (int)_regionRect.Height;
                }
                return new JObject { { "x", left }, { "y", top }, { "width", width }, { "height", height } };
            }
        }

        protected override string Content
        {
            get
            {
                try
                {
                    object patternObj = null;
                    if (_element.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                    {
                        ValuePattern valuePattern = patternObj as ValuePattern;
                        return valuePattern.Current.Value;
                    }

                    if (_element.TryGetCurrentPattern(TextPattern.Pattern, out patternObj))
                    {
                        TextPattern textPattern = patternObj as TextPattern;
                        return textPattern.DocumentRange.GetText(-1);
                    }
                    return _element.Current.Name;
                }
                catch (ArgumentNullException ae)
                {
                    System.Console.WriteLine(ae.Message);
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }
                return "";
            }
        }

        public override System.Windows.Rect BoundingRectangleOfScreen
        {
            get
            {
                return _element.Current.BoundingRectangle;
            }
        }

        public override int X
        {
            get
            {
                return _X;
            }
        }

        public override int Y
        {
            get
            {
                return _Y;
            }
        }

        public override System.Windows.Rect SelectedRegion
        {
            get
            {
                return _regionRect;
            }
        }

        public override string ApplicationPath
        {
            get
            {
                int pid = 0;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out pid);
                return DesktopUtils.GetProcessExecutablePath(pid);
            }
        }

        public override System.Windows.Rect WindowRegion
        {
            get
            {
                User32.RECT lpRect = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref lpRect);
                return new System.Windows.Rect(lpRect.left, lpRect.top, lpRect.right - lpRect.left, lpRect.bottom - lpRect.top);
            }
        }

        public override System.IntPtr WindowHandle
        {
            get
            {
                return _mainWindowHandle;
            }
        }

        public DesktopUIAObject(AutomationElement ele)
        {
            _element = ele;
            _regionRect = System.Windows.Rect.Empty;

            _currentHandle = (System.IntPtr)_element.Current.NativeWindowHandle;
            if (_currentHandle == System.IntPtr.Zero)
            {
                TreeWalker walker = new TreeWalker(new NotCondition(new PropertyCondition(AutomationElement.NativeWindowHandleProperty, 0)));
                AutomationElement e = walker.Normalize(_element);
                _currentHandle = (System.IntPtr)e.Current.NativeWindowHandle;
            }

            _mainWindowHandle = User32.GetAncestor(_currentHandle, User32.GA_ROOTOWNER);

            System.IntPtr rootWindow = User32.GetAncestor(_currentHandle, User32.GA_ROOT);
            if (rootWindow != _mainWindowHandle)
            {
                List<System.IntPtr> ptrRoots = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                if (ptrRoots.Contains(rootWindow))
                    _mainWindowHandle = rootWindow;
            }

            int pid = 0;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out pid);
            _processName = DesktopUtils.GetProcessName(pid);
            _processId = pid;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            DesktopUIAObject other = obj as DesktopUIAObject;
            if (other == null)
                return false;
            if (_currentHandle != other._currentHandle)
                return false;
            return _element.Equals(other._element);
        }

        public override int GetHashCode()
        {
            return (int)_currentHandle ^ _element.GetHashCode();
        }

        public override string NodeName
        {
            get
            {
                StringBuilder lpClassName = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, lpClassName, 256);

                StringBuilder lpWindowName = new StringBuilder(256);
                User32.GetWindowText(_mainWindowHandle, lpWindowName, 256);

                if (_currentHandle == _mainWindowHandle)
                    return _processName + " " + ShortString(lpWindowName.ToString());
                else
                    return lpClassName.ToString() + " " + ShortString(lpWindowName.ToString());
            }
        }

        public override string NodeType
        {
            get
            {
                return "desktop";
            }
        }

        public override System.IntPtr NodeHandle
        {
            get
            {
                return _currentHandle;
            }
        }

        public override List<RecordObject> Children
        {
            get
            {
                List<RecordObject> children = new List<RecordObject>();
                foreach (AutomationElement child in _element.FindAll(TreeScope.Children, Condition.TrueCondition))
                {
                    children.Add(new DesktopUIAObject(child));
                }
                return children;
            }
        }

        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> ancestors = new List<RecordObject>();
                ancestors.Add(this);
                foreach (AutomationElement ele in _element.FindAll(TreeScope.Ancestors, Condition.TrueCondition))
                {
                    ancestors.Add(new DesktopUIAObject(ele));
                }
                return ancestors;
            }
        }

        public override JObject GetAttributeMap(bool bGetAll)
        {
            JObject jMap = new JObject();

            jMap.Add("cid", _element.Current.ControlType.Id);

            if (!string.IsNullOrEmpty(_element.Current.AutomationId))
            {
                jMap.Add("aid", _element.Current.AutomationId);
            }

            if (!string.IsNullOrEmpty(_element.Current.Name))
            {
                jMap.Add("name", _element.Current.Name);
            }

            if (bGetAll)
            {
                jMap.Add("handle", "0x" + Convert.ToString((int)_currentHandle, 16));
                jMap.Add("app", _processName);
                jMap.Add("app_path", ApplicationPath);
                jMap.Add("style", "0x" + Convert.ToString(User32.GetWindowLong(_currentHandle, User32.GWL_STYLE), 16));
                jMap.Add("exstyle", "0x" + Convert.ToString(User32.GetWindowLong(_currentHandle, User32.GWL_EXSTYLE), 16));
                jMap.Add("pid", _processId);
            }

            return jMap;
        }

        public override JObject RebuildSelector(JObject jSelector)
        {
            return jSelector;
        }

        public override bool Validate(JObject jSelector)
        {
            //get window for jSelector
            IntPtr mainWindow = PluginManager.MatchWindow(jSelector);
            if (mainWindow == System.IntPtr.Zero || mainWindow != _currentHandle)
                return false;
            if (jSelector["ctrl"] != null)
            {
                JArray ctrls = jSelector.Value<JArray>("ctrl");
                if (ctrls[0]["role"] == null)
                {
                    AutomationElement curParent = null;
                    try
                    {
                        curParent = AutomationElement.FromHandle(mainWindow);
                    }
                    catch (Exception)
                    {
                        curParent = AutomationElement.RootElement.FindFirst(
                                              TreeScope.Descendants,
                                              new PropertyCondition(AutomationElement.NativeWindowHandleProperty, (int)mainWindow));
                    }

                    for (int i = 0; i < ctrls.Count; i++)
                    {
                        int controlTypeId = (int)(ctrls[i]["cid"] ?? 0);
                        string autoId = Common.Decode((string)ctrls[i]["aid"]);
                        string name = Common.Decode((string)ctrls[i]["name"]);
                        string text = (string)ctrls[i]["text"];
                        int index = (int)(ctrls[i]["idx"] ?? 0);

                        List<AutomationElement> eleChildren = DesktopUtils.UIAControlFindChildren(curParent, controlTypeId, name, autoId);
                        if (index >= eleChildren.Count)
                            eleChildren.AddRange(DesktopUtils.UIAControlFindDescendants(curParent, controlTypeId, name, autoId));
                        if (eleChildren.Count > 0 && index < eleChildren.Count)
                            curParent = eleChildren[index];
                        else
                            return false;
                    }

                    return _element.Equals(curParent);
                }
            }

            return true;
        }
    }
}
