using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Windows.Automation;
using System.Net.Sockets;

using Accessibility;
using Newtonsoft.Json;
using System.Diagnostics;

namespace ServerPlugins
{
    class DesktopObject : RecordObject, IDisposable
    {
        private const string CLASS_NAME = "DesktopObject";
        private const uint GA_ROOT = 2;
        private const uint GA_ROOTOWNER = 3;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int WS_CHILD = 0x08000000;

        private SystemAccessibleObject _accObject = null;
        private Rect _accLocation;
        private IntPtr _currentHandle;
        private IntPtr _mainWindowHandle;
        private string _processName;
        private int _processId;
        private int _X;
        private int _Y;
        private Rect _regionRect;

        private bool _isDisposed = false;

        #region dll interfaces
        private const string dllPathGlobalHook = @"GlobalHook.dll";

        [DllImport(dllPathGlobalHook, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetWindowExeName(IntPtr hWnd, StringBuilder lpszName, int maxSize);

        [DllImport(dllPathGlobalHook, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ExeFileFromExplorer(IntPtr hTop, int x, int y, StringBuilder exeFile, int maxSize);

        [DllImport(dllPathGlobalHook, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ExeFileFromDesktop(IntPtr hTop, int x, int y, StringBuilder target, int maxSize);

        [DllImport(dllPathGlobalHook, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetLicense(string lis, StringBuilder res, int maxSize);
        #endregion

        /// <summary>
        /// validate process and start to record
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public DesktopObject(int x, int y, int iStartX = 0, int iStartY = 0)
        {
            _X = x;
            _Y = y;
            _regionRect = System.Windows.Rect.Empty;

            #region 计算region
            if (iStartX != 0 || iStartY != 0)
            {
                if (Math.Abs(_X - iStartX) > 3 || Math.Abs(_Y - iStartY) > 3)
                {
                    _regionRect = new Rect(new Point(Math.Min(_X, iStartX), Math.Min(_Y, iStartY)), new Point(Math.Max(_X, iStartX), Math.Max(_Y, iStartY)));
                }
            }
            #endregion

            User32.RECT actualRect;
            IntPtr hWndActual;

            User32.POINT ptScreen = new User32.POINT(x, y);
            actualRect = new User32.RECT();
            if (x == -1 && y == -1)
            {
                _mainWindowHandle = User32.GetForegroundWindow();
                int processId;

                User32.GUITHREADINFO info = new User32.GUITHREADINFO();
                info.cbSize = Marshal.SizeOf(info);

                User32.GetGUIThreadInfo(User32.GetWindowThreadProcessId(_mainWindowHandle, out processId), ref info);
                hWndActual = info.hwndFocus;
                if (hWndActual == IntPtr.Zero)
                {
                    hWndActual = _mainWindowHandle;
                }

                User32.GetWindowRect(hWndActual, ref actualRect);
                _currentHandle = hWndActual;
            }
            else
            {
                hWndActual = User32.WindowFromPhysicalPoint(ptScreen.x, ptScreen.y);

                User32.GetWindowRect(hWndActual, ref actualRect);
                User32.EnumChildWindows(User32.GetAncestor(hWndActual, GA_ROOT), delegate (IntPtr hChild, IntPtr lParam) {
                    if (User32.IsWindowVisible(hChild))
                    {
                        User32.RECT rc = new User32.RECT();
                        User32.GetWindowRect(hChild, ref rc);
                        if (rc.Contains(ptScreen.x, ptScreen.y))
                        {
                            if (rc.Width <= actualRect.Width && rc.Height <= actualRect.Height)
                            {
                                hWndActual = hChild;
                                actualRect = rc;
                            }
                        }

                    }
                    return true;
                }, IntPtr.Zero);

                long wndStyle = User32.GetWindowLong(hWndActual, GWL_STYLE);
                if ((wndStyle & WS_CHILD) == WS_CHILD)
                {
                    hWndActual = SystemAccessibleObject.FromPoint(ptScreen.x, ptScreen.y).Window;
                }

                _currentHandle = hWndActual;
                _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOTOWNER);

                var rootWindow = User32.GetAncestor(_currentHandle, GA_ROOT);
                if (rootWindow != _mainWindowHandle)
                {
                    var desktops = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                    if (desktops.Contains(rootWindow))
                    {
                        _mainWindowHandle = rootWindow;
                    }
                }
            }

            SystemAccessibleObject acc = null;
            #region Get Accessible Object From Point
            Accessibility.IAccessible referer = null;
            object childID;
            int x1, y1, width, height;

            DesktopUtils.AAElementFromPointWrapper(_currentHandle, ptScreen.x, ptScreen.y, 3, out referer, out childID, out x1, out y1, out width, out height);
            _accLocation = new Rect(x1, y1, width, height);

            if (referer != null)
            {
                try
                {
                    acc = new SystemAccessibleObject(referer, childID == null ? 0 : (int)childID);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            #endregion

            int leftBest = actualRect.left, topBest = actualRect.top, rightBest = actualRect.right, bottomBest = actualRect.bottom;
            if (_accLocation.Equals(new Rect(leftBest, topBest, rightBest-leftBest, bottomBest-topBest)))
            {
                _accObject = null;

                var next = _currentHandle;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    while (next != IntPtr.Zero && next != _mainWindowHandle)
                    {
                        var parent = User32.GetParent(next);
                        if (parent == IntPtr.Zero) break;

                        var rc1 = new User32.RECT();
                        User32.GetWindowRect(next, ref rc1);

                        if (rc1.Contains(iStartX, iStartY))
                        {
                            _accLocation = new Rect(rc1.left, rc1.top, rc1.Width, rc1.Height);
                            break;
                        }

                        next = parent;
                    }
                }
                _currentHandle = next;
            }
            else
            {
                bool accRollback = false;
                var nextAcc = acc;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    while (nextAcc != null)
                    {
                        SystemAccessibleObject parent = null;
                        try
                        {
                            #region locate in Accessiable Object
                            parent = nextAcc.Parent;
                            if (parent == null)
                            {
                                break;
                            }
                            if (nextAcc.Location.Contains(iStartX, iStartY))
                            {
                                break;
                            }
                            #endregion
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        accRollback = true;
                        nextAcc = parent;
                    }
                }
                _accObject = nextAcc;
                #region patch for explorer navigation-bar
                if (accRollback && _accObject != null)
                {
                    try
                    {
                        //如果是根节点，全部返回
                        using (SystemAccessibleObject root = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT))
                        if (root.QuickEquals(_accObject))
                        {
                            _accObject = null;
                        }
                    }
                    catch (Exception)
                    {
                        _accObject = null;
                    }
                }
                if (accRollback && _accObject != null)
                {
                    try
                    {
                        _accLocation = _accObject.Location;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                #endregion
            }

            User32.GetWindowThreadProcessId(_mainWindowHandle, out _processId);
            _processName = DesktopUtils.GetProcessName(_processId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if ((_accObject != null))
                    {
                        _accObject.Dispose();
                    }
                    _accObject = null;
                }

                _isDisposed = true;
            }
        }

        ~DesktopObject()
        {
            Dispose(false);
        }

        public override bool BuildClickRecord(int command, int config, string captureSavePath, ref JObject result)
        {
            if (AppInBlackList())
            {
                return false;
            }
            if (DeputyServer.Instance.CurrentDPIScale != 100)
            {
                result["NotifyString"] = "desktop,DPINotCorrect";
            }
            return base.BuildClickRecord(command, config, captureSavePath, ref result);
        }

        public override bool BuildRightClickRecord(int command, ref JObject result)
        {
            if (AppInBlackList())
            {
                return false;
            }
            return base.BuildRightClickRecord(command, ref result);
        }

        private bool AppInBlackList()
        {
            return false;
        }

        public override JObject Selector
        {
            get
            {
                List<JObject> AppSelector = new List<JObject>();
                List<JObject> CtrlSelector = new List<JObject>();

                #region window
                List<WindowDescription> voDesc = DesktopUtils.GetWindowAttrList(_mainWindowHandle, _currentHandle);
                for (int i = voDesc.Count - 1; i >= 0; i--)
                {
                    WindowDescription desc = voDesc[i];
                    JObject selector = new JObject();
                    if (i == voDesc.Count - 1)
                    {
                        selector["app"] = _processName;
                    }
                    if (!String.IsNullOrEmpty(desc.cls))
                    {
                        selector["cls"] = desc.cls;
                    }
                    if (!String.IsNullOrEmpty(desc.title))
                    {
                        selector["title"] = desc.title;
                    }
                    if (!String.IsNullOrEmpty(desc.ctrlname))
                    {
                        selector["ctrlname"] = Common.Encode(desc.ctrlname);
                    }
                    if (desc.ctrlid > 0)
                    {
                        selector["ctrlid"] = desc.ctrlid;
                    }
                    if (!String.IsNullOrEmpty(desc.aaname))
                    {
                        selector["aaname"] = Common.Encode(desc.aaname);
                    }
                    if (desc.index > 0)
                    {
                        selector["idx"] = desc.index;
                    }
                    AppSelector.Add(selector);
                }
                #endregion
                #region control
                if (_accObject != null)
                {
                    List<ControlDescription> voCtrlDesc = DesktopUtils.GetControlAttrList(_currentHandle, _accObject);
                    for (int i = voCtrlDesc.Count - 1; i >= 0; i--)
                    {
                        JObject selector = new JObject();
                        ControlDescription desc = voCtrlDesc[i];
                        selector["role"] = DesktopUtils.Role2String(desc.role);
                        if (!String.IsNullOrEmpty(desc.autoId))
                        {
                            selector["aid"] = Common.Encode(desc.autoId);
                        }
                        if (!String.IsNullOrEmpty(desc.name))
                        {
                            selector["name"] = Common.Encode(desc.name);
                        }
                        if (desc.index > 0)
                        {
                            selector["idx"] = desc.index;
                        }
                        CtrlSelector.Add(selector);
                    }
                }
                #endregion
                JObject result = new JObject();
                JArray wndArr = new JArray();
                for (int i = 0; i < AppSelector.Count; i++)
                {
                    wndArr.Add(AppSelector[i]);
                }
                result["wnd"] = wndArr;

                if (CtrlSelector.Count > 0)
                {
                    JArray ctrlArr = new JArray();
                    for (int i = 0; i < CtrlSelector.Count; i++)
                    {
                        ctrlArr.Add(CtrlSelector[i]);
                    }
                    result["ctrl"] = ctrlArr;
                }

                Console.WriteLine(result);
                return result;
            }
        }
        protected override JObject WindowSelector
        {
            get
            {
                JArray wndArr = new JArray();
                JObject wnd = new JObject();
                StringBuilder strCls;
                StringBuilder strTitle;
                string cls;
                string title;

                strCls = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, strCls, 256);
                strTitle = new StringBuilder(256);
                User32.GetWindowText(_mainWindowHandle, strTitle, 256);
                cls = strCls.ToString();
                title = strTitle.ToString();

                wnd["cls"] = cls;
                if (!String.IsNullOrEmpty(title))
                {
                    wnd["title"] = title;
                }
                wnd["app"] = _processName;
                wndArr.Add(wnd);
                JObject result = new JObject();
                result["wnd"] = wndArr;
                return result;
            }
        }

        protected override JArray Items
        {
            get
            {
                try
                {
                    JArray icArray = new JArray();
                    if (_accObject != null)
                    {
                        string info = null;
                        DesktopUtils.AAElementGetAllItemsWrapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out info);

                        if (!string.IsNullOrEmpty(info) && info.Length > 2)
                        {
                            icArray = JArray.Parse(info);
                        }
                    }
                    else
                    {
                        AutomationElement root = AutomationElement.FromHandle(_currentHandle);
                        PropertyCondition condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);

                        object pattern;
                        if (root.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out pattern))
                        {
                            ((ExpandCollapsePattern)pattern).Expand();
                            ((ExpandCollapsePattern)pattern).Collapse();
                            AutomationElementCollection elements = root.FindAll(TreeScope.Subtree, condition);
                            for (int i = 0; i < elements.Count; ++i)
                            {
                                Console.WriteLine(elements[i].Current.Name + "," + elements[i].Current.ControlType.Id);
                                icArray.Add(elements[i].Current.Name);
                            }
                        }

                        if (icArray.Count == 0)
                        {
                            AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(root);
                            if (root.Current.ControlType == ControlType.List)
                            {
                                AutomationElementCollection elements = root.FindAll(TreeScope.Children, condition);
                                for (int i = 0; i < elements.Count; ++i)
                                {
                                    Console.WriteLine(elements[i].Current.Name);
                                    icArray.Add(elements[i].Current.Name);
                                }
                            }
                            else if (parent != null)
                            {
                                if (parent.Current.ControlType == ControlType.List ||
                                    parent.Current.ControlType == ControlType.ComboBox)
                                {
                                    AutomationElement list = parent;
                                    if (parent.Current.ControlType == ControlType.ComboBox)
                                    {
                                        list = parent.FindFirst(TreeScope.Children,
                                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                                    }
                                    AutomationElementCollection elements = list.FindAll(TreeScope.Children, condition);
                                    for (int i = 0; i < elements.Count; ++i)
                                    {
                                        Console.WriteLine(elements[i].Current.Name);
                                        icArray.Add(elements[i].Current.Name);
                                    }
                                }
                            }
                        }
                    }

                    if (icArray.Count > 0)
                    {
                        return icArray;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                return null;
            }
        }


        protected override JObject Point
        {
            get
            {
                JObject result = new JObject();
                Rect regionRect = BoundingRectangleOfScreen;
                result["x"] = _X - (int)regionRect.Left;
                result["y"] = _Y - (int)regionRect.Top;
                return result;
            }
        }

        protected override JObject Rect
        {
            get
            {
                Rect regionRect = BoundingRectangleOfScreen;

                int left = 0, top = 0, width = (int)regionRect.Width, height = (int)regionRect.Height;
                if (_regionRect != System.Windows.Rect.Empty)
                {
                    left = (int)_regionRect.Left - (int)regionRect.Left;
                    top = (int)_regionRect.Top - (int)regionRect.Top;
                    width = (int)_regionRect.Width;
                    height = (int)_regionRect.Height;
                }
                return new JObject()
                {
                    {"x", left},
                    {"y", top},
                    {"width", width},
                    {"height", height}
                };
            }
        }

        protected override string Content
        {
            get
            {
                try
                {
                    if (_accObject != null)
                    {
                        return _accObject.Value;
                    }

                    AutomationElement root = AutomationElement.FromHandle(_currentHandle);
                    object pattern = null;
                    if (root.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
                    {
                        return ((ValuePattern)pattern).Current.Value;
                    }
                    if (root.TryGetCurrentPattern(TextPattern.Pattern, out pattern))
                    {
                        return ((TextPattern)pattern).DocumentRange.GetText(-1);
                    }
                    return root.Current.Name;
                }
                catch (ArgumentNullException e)
                {
                    Console.WriteLine(e.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                return "";
            }
        }

        public override Rect BoundingRectangleOfScreen
        {
            get
            {
                if (_accObject != null)
                {
                    try
                    {
                        return _accObject.Location;
                    }
                    catch (Exception)
                    {
                    }
                    return _accLocation;
                }

                User32.RECT rc = new User32.RECT();
                User32.GetWindowRect(_currentHandle, ref rc);
                return new Rect(rc.left, rc.top, rc.Width, rc.Height);
            }
        }

        public Rect MovedRectangleOfScreen
        {
            get
            {
                return _accLocation;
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
        public override Rect SelectedRegion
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
                StringBuilder strCls = new StringBuilder(256);
                User32.GetClassName(_mainWindowHandle, strCls, 256);
                string cls = strCls.ToString();
                string target = "";

                if (_processName == "explorer")
                {
                    if (cls == "CabinetWClass")
                    {
                        StringBuilder exeFile = new StringBuilder(256);
                        ExeFileFromExplorer(_mainWindowHandle, _X, _Y, exeFile, 256);
                        target = exeFile.ToString();
                    }
                    if (cls == "Progman" || cls == "WorkerW")
                    {
                        StringBuilder exeFile = new StringBuilder(256);
                        ExeFileFromDesktop(_mainWindowHandle, _X, _Y, exeFile, 256);
                        target = exeFile.ToString();
                    }
                    if (String.IsNullOrEmpty(target))
                    {
                        target = "explorer.exe";
                    }
                }
                else
                {
                    target = DesktopUtils.GetProcessExecutablePath(_processId);
                }

                return target;
            }
        }

        public override Rect WindowRegion
        {
            get
            {
                User32.RECT rc = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref rc);
                return new Rect(rc.left, rc.top, rc.right - rc.left, rc.bottom - rc.top);
            }
        }

        public override IntPtr WindowHandle
        {
            get
            {
                return _mainWindowHandle;
            }
        }

        public DesktopObject(IntPtr hWnd, SystemAccessibleObject acc = null)
        {
            if (hWnd == IntPtr.Zero && acc == null)
            {
                _regionRect = System.Windows.Rect.Empty;
                _currentHandle = User32.GetDesktopWindow();
                _mainWindowHandle = _currentHandle;
                _accObject = null;
                return;
            }
            _regionRect = System.Windows.Rect.Empty;

            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOTOWNER);

            var rootWindow = User32.GetAncestor(_currentHandle, GA_ROOT);
            if (rootWindow != _mainWindowHandle)
            {
                var desktops = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                if (desktops.Contains(rootWindow))
                {
                    _mainWindowHandle = rootWindow;
                }
            }

            _accObject = acc;
            if (_accObject != null)
            {
                try
                {
                    _accLocation = _accObject.Location;
                }
                catch (Exception)
                {
                }
            }

            int processId;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
            _processName = Process.GetProcessById(processId).ProcessName;
            _processId = processId;
        }

        public DesktopObject(IntPtr hWnd, JObject jSelector)
        {
            _regionRect = System.Windows.Rect.Empty;

            _currentHandle = hWnd;

            _mainWindowHandle = User32.GetAncestor(_currentHandle, GA_ROOTOWNER);
            var rootWindow = User32.GetAncestor(_currentHandle, GA_ROOT);
            if (rootWindow != _mainWindowHandle)
            {
                var desktops = DesktopUtils.FindChildren(User32.GetDesktopWindow(), "*", null);
                if (desktops.Contains(rootWindow))
                {
                    _mainWindowHandle = rootWindow;
                }
            }

            if (jSelector["ctrl"] != null)
            {
                JArray ctrlArr = jSelector.Value<JArray>("ctrl");
                Accessibility.IAccessible acc = null;
                object childId = null;
                Rect rect = System.Windows.Rect.Empty;
                for (int i = 0; i < ctrlArr.Count; i++)
                {
                    object role = DesktopUtils.String2Role((string)ctrlArr[i]["role"]);
                    string aid = Common.Decode((string)ctrlArr[i]["aid"]);
                    string name = Common.Decode((string)ctrlArr[i]["name"]);
                    string text = (string)ctrlArr[i]["text"];
                    int idx = (int?)ctrlArr[i]["idx"] ?? 0;

                    Accessibility.IAccessible res = null;
                    object resId = null;
                    int x, y, width, height;
                    DesktopUtils.AAElementFindByIdWrapper(_currentHandle, acc, role, aid, name, text, idx, out res, out resId, out x, out y, out width, out height);
                    if (res != null)
                    {
                        acc = res;
                        childId = resId;
                        rect = new Rect(x, y, width, height);
                    }
                    else
                    {
                        throw new Exception("Not found");
                    }

                }
                if (acc != null)
                {
                    _accObject = new SystemAccessibleObject(acc, (int)childId);
                    _accLocation = rect;
                }
            }

            int processId;
            User32.GetWindowThreadProcessId(_mainWindowHandle, out processId);
            _processName = Process.GetProcessById(processId).ProcessName;
            _processId = processId;
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            DesktopObject other = obj as DesktopObject;
            if (other == null)
            {
                return false;
            }
            if ((_currentHandle != other._currentHandle))
            {
                return false;
            }
            if (_accObject == null)
            {
                if (other._accObject == null)
                {
                    return true;
                }
                return false;
            }
            return _accObject.QuickEquals(other._accObject);
        }

        public override int GetHashCode()
        {
            if (_accObject == null)
            {
                return (int)_currentHandle;
            }
            return ((int)_currentHandle) ^ _accObject.GetHashCode();
        }

        public override string NodeName
        {
            get
            {
                if (_currentHandle == User32.GetDesktopWindow())
                {
                    return "Desktop";
                }

                if (_accObject != null)
                {
                    try
                    {
                        return DesktopUtils.Role2String(_accObject.Role) + " " + ShortString(_accObject.Name);
                    }
                    catch (Exception)
                    {
                    }
                    return "unknow";
                }
                StringBuilder strCls;
                StringBuilder strTitle;
                strCls = new StringBuilder(256);
                User32.GetClassName(_currentHandle, strCls, 256);
                strTitle = new StringBuilder(256);
                User32.GetWindowText(_currentHandle, strTitle, 256);
                if (_currentHandle == _mainWindowHandle)
                {
                    return _processName + " " + ShortString(strTitle.ToString());
                }
                return strCls.ToString() + " " + ShortString(strTitle.ToString());
            }
        }

        public override string NodeType
        {
            get
            {
                return "desktop";
            }
        }

        public override IntPtr NodeHandle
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
                List<RecordObject> list = new List<RecordObject>();
                if (_accObject == null)
                {
                    List<IntPtr> hWnds = new List<IntPtr>();
                    if (_currentHandle == User32.GetDesktopWindow())
                    {
                        User32.EnumDesktopWindows(IntPtr.Zero, delegate (IntPtr hWndDesk, IntPtr lParam) {
                            if (User32.IsWindowVisible(hWndDesk))
                            {
                                hWnds.Add(hWndDesk);
                            }
                            return true;
                        }, IntPtr.Zero);
                    }
                    else
                    {
                        hWnds.AddRange(DesktopUtils.FindChildren(_currentHandle, "*", null));
                    }

                    if (hWnds.Count > 0)
                    {
                        foreach (var hWnd in hWnds)
                        {
                            list.Add(new DesktopObject(hWnd, (SystemAccessibleObject)null));
                        }
                    }
                    else
                    {
                        SystemAccessibleObject acc = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_WINDOW);
                        foreach (SystemAccessibleObject nsao in acc.Children)
                        {
                            list.Add(new DesktopObject(_currentHandle, nsao));
                            Console.WriteLine("status={0:x}", nsao.State);
                        }
                    }
                }
                else
                {
                    foreach (SystemAccessibleObject nsao in _accObject.Children)
                    {
                        list.Add(new DesktopObject(_currentHandle, nsao));
                        Console.WriteLine("status={0:x}", nsao.State);
                    }
                }
                return list;
            }
        }

        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> list = new List<RecordObject>();
                int limit = MAX_TREE_DEPTH;

                SystemAccessibleObject current = _accObject;

                IntPtr target = _currentHandle;

                if (_accObject != null)
                {
                    try
                    {
                        list.Add(this);
                        while (current != null && limit-- > 0)
                        {
                            SystemAccessibleObject parent = null;
                            try
                            {
                                parent = current.Parent;
                            }
                            catch (Exception)
                            {
                                break;
                            }
                            if (parent == null || current.Window != parent.Window || parent.RoleIndex == (int)AccRoles.window)
                            {
                                break;
                            }
                            list.Add(new DesktopObject(_currentHandle, parent));
                            current = parent;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    list.Add(new DesktopObject(_currentHandle, (SystemAccessibleObject)null));

                    while (limit-- > 0)
                    {
                        IntPtr hParent = User32.GetParent(target);
                        if (hParent == IntPtr.Zero || hParent == User32.GetDesktopWindow() || target == _mainWindowHandle)
                        {
                            break;
                        }
                        list.Add(new DesktopObject(hParent, (SystemAccessibleObject)null));
                        target = hParent;
                    }
                }
                catch (Exception)
                {
                }

                return list;
            }
        }

        public override JObject GetAttributeMap(bool bGetAll)
        {
            JObject obj = new JObject();
            if (_accObject != null)
            {
                object role;
                String aid;
                String name;
                String text;
                int idx = 0;
                DesktopUtils.AAElementGetIdWrapper(_currentHandle, null, _accObject.IAccessible, _accObject.ChildID, 0, out role, out aid, out name, out text, out idx);
                obj.Add("role", DesktopUtils.Role2String(role));
                if (!String.IsNullOrEmpty(aid))
                {
                    obj.Add("aid", aid);
                }
                if (!String.IsNullOrEmpty(name))
                {
                    obj.Add("name", name);
                }
                if (!String.IsNullOrEmpty(text))
                {
                    obj.Add("text", text);
                }
                return obj;
            }

            AutomationElement root = AutomationElement.FromHandle(_currentHandle);

            obj.Add("cls", root.Current.ClassName);

            if (!string.IsNullOrEmpty(root.Current.Name))
            {
                obj.Add("title", root.Current.Name);
            }

            if (!string.IsNullOrEmpty(root.Current.AutomationId))
            {
                obj.Add("ctrlname", root.Current.AutomationId);
            }

            int id = User32.GetDlgCtrlID(_currentHandle);
            if (id > 0)
            {
                obj.Add("ctrlid", id);
            }

            try
            {
                using (SystemAccessibleObject accessibleObject = SystemAccessibleObject.FromWindow(_currentHandle, AccessibleObjectID.OBJID_CLIENT))
                {
                    if (accessibleObject != null)
                    {
                        if (!string.IsNullOrEmpty(accessibleObject.Name))
                        {
                            obj.Add("aaname", accessibleObject.Name);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (bGetAll)
            {
                obj.Add("handle", "0x" + Convert.ToString((int)_currentHandle, 16));
                obj.Add("app", _processName);
                obj.Add("app_path", ApplicationPath);
                obj.Add("style", "0x" + Convert.ToString(User32.GetWindowLong(_currentHandle, GWL_STYLE), 16));
                obj.Add("exstyle", "0x" + Convert.ToString(User32.GetWindowLong(_currentHandle, GWL_EXSTYLE), 16));
                obj.Add("pid", _processId);
                if (_accObject != null)
                {
                    try
                    {
                        obj.Add("aastate", _accObject.StateString);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return obj;
        }
        public override JObject RebuildSelector(JObject jSelector)
        {
            JObject retSelector = new JObject();
            IntPtr target = IntPtr.Zero;
            JArray wndArr = (JArray)jSelector["wnd"];
            if (_accObject == null)
            {
                if (wndArr.Count <= 1) return jSelector;
                retSelector["wnd"] = new JArray(wndArr.TakeWhile((JToken n, int index) => index < wndArr.Count - 1));
                target = PluginManager.MatchWindow(retSelector);

                var cls = (string)wndArr[wndArr.Count - 1]["cls"];
                var title = (string)wndArr[wndArr.Count - 1]["title"];
                var hWnds = DesktopUtils.FindChildren(target, cls, title);
                int index = hWnds.IndexOf(_currentHandle);
                if (index < 0)
                {
                    hWnds.AddRange(DesktopUtils.FindDescendants(target, cls, title));
                    index = hWnds.IndexOf(_currentHandle);
                }
                if (index >= 0)
                {
                    //重新修改路径
                    ((JObject)((JArray)jSelector["wnd"])[wndArr.Count - 1])["idx"] = index;
                    return jSelector;
                }
            }
            else
            {
                retSelector["wnd"] = wndArr;
                target = PluginManager.MatchWindow(retSelector);

                JArray ctrlArr = (JArray)jSelector["ctrl"];
                Accessibility.IAccessible acc = null;
                Rect rect = System.Windows.Rect.Empty;
                if (ctrlArr.Count > 1)
                {
                    //只需要定位到最后一个节点
                    for (int i = 0; i < ctrlArr.Count - 1; i++)
                    {
                        object role = DesktopUtils.String2Role((string)ctrlArr[i]["role"]);
                        string aid = Common.Decode((string)ctrlArr[i]["aid"]);
                        string name = Common.Decode((string)ctrlArr[i]["name"]);
                        string text = (string)ctrlArr[i]["text"];
                        int idx = (int?)ctrlArr[i]["idx"] ?? 0;

                        Accessibility.IAccessible res = null;
                        object resId = null;
                        int x, y, width, height;
                        DesktopUtils.AAElementFindByIdWrapper(target, acc, role, aid, name, text, idx, out res, out resId, out x, out y, out width, out height);
                        if (res != null)
                        {
                            acc = res;
                            rect = new Rect(x, y, width, height);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }

                //刷新最后一个节点的路径
                object lastRole = DesktopUtils.String2Role((string)ctrlArr[ctrlArr.Count - 1]["role"]);
                string lastAid = Common.Decode((string)ctrlArr[ctrlArr.Count - 1]["aid"]);
                string lastName = Common.Decode((string)ctrlArr[ctrlArr.Count - 1]["name"]);
                string lastText = (string)ctrlArr[ctrlArr.Count - 1]["text"];
                int lastIdx = -1;
                DesktopUtils.AAElementGetIndexWrapper(target, acc, _accObject.IAccessible, _accObject.ChildID, lastRole, lastAid, lastName, lastText, out lastIdx);
                if (lastIdx >= 0)
                {
                    //修改路径
                    ((JObject)((JArray)jSelector["ctrl"])[ctrlArr.Count - 1])["idx"] = lastIdx;
                    return jSelector;
                }
            }

            return null;
        }

        public override bool Validate(JObject jSelector)
        {
            IntPtr target = PluginManager.MatchWindow(jSelector);
            if (target == IntPtr.Zero || target != _currentHandle) return false;

            if (jSelector["ctrl"] != null)
            {
                JArray ctrlArr = jSelector.Value<JArray>("ctrl");
                if (ctrlArr[0]["role"] != null)
                {
                    Accessibility.IAccessible referer = null;
                    Rect rect = System.Windows.Rect.Empty;
                    for (int i = 0; i < ctrlArr.Count; i++)
                    {
                        object role = DesktopUtils.String2Role((string)ctrlArr[i]["role"]);
                        string aid = Common.Decode((string)ctrlArr[i]["aid"]);
                        string name = Common.Decode((string)ctrlArr[i]["name"]);
                        string text = (string)ctrlArr[i]["text"];
                        int idx = (int?)ctrlArr[i]["idx"] ?? 0;

                        Accessibility.IAccessible res = null;
                        object resId = null;
                        int x, y, width, height;
                        DesktopUtils.AAElementFindByIdWrapper(target, referer, role, aid, name, text, idx, out res, out resId, out x, out y, out width, out height);
                        if (res != null)
                        {
                            referer = res;
                            rect = new Rect(x, y, width, height);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    if (referer != null)
                    {
                        return this.BoundingRectangleOfScreen.Equals(new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
                    }
                    return false;
                }
            }

            return true;
        }

        public override void Active()
        {
            base.Active();

            if (_accObject != null)
            {
                try
                {
                    _accLocation = _accObject.Location;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
