using Accessibility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;

namespace ServerPlugins
{
    internal class DesktopUtils
    {
        [DllImport("kernel32")]
        private static extern uint GetLogicalDriveStrings(uint nBufferLength, [Out] char[] lpBuffer);
        [DllImport("kernel32", SetLastError = true)]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
        [DllImport("Psapi")]
        private static extern uint GetProcessImageFileName(IntPtr hProcess, [Out] StringBuilder lpImageFileName, int nSize);
        [DllImport("ieport.dll")]
        public static extern int AAElementFromPointStub(IntPtr hWnd, int x, int y, int findMode, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight);
        [DllImport("ieport.dll")]
        private static extern int AAElementGetIdStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pParent, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, int calcIndex, out object pRole, [MarshalAs(UnmanagedType.BStr)] out string pAutoId, [MarshalAs(UnmanagedType.BStr)] out string pName, [MarshalAs(UnmanagedType.BStr)] out string pText, out int pIndex);
        [DllImport("ieport.dll")]
        private static extern int AAElementFindByIdStub(IntPtr hWnd, IAccessible pParent, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, int index, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc, out object pChild);
        [DllImport("ieport.dll")]
        private static extern int AAElementAreEqualStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc1, object vChild1, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc2, object vChild2, out int pBEQ);
        [DllImport("ieport.dll")]
        private static extern int AAElementGetAllItemsStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, [MarshalAs(UnmanagedType.BStr)] out string items);
        [DllImport("ieport.dll")]
        private static extern int AAElementSelectItemsStub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, [MarshalAs(UnmanagedType.BStr)] string items, int iMode);
        [DllImport("ieport.dll")]
        private static extern int AAElementGetText2Stub(IntPtr hWnd, [MarshalAs(UnmanagedType.Interface)] IAccessible pAcc, object vChild, [MarshalAs(UnmanagedType.BStr)] out string pText2);
        [DllImport("ieport.dll")]
        private static extern int AAElementFindById1Stub(IntPtr hWnd, IAccessible pParent, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, int index, [MarshalAs(UnmanagedType.Interface)] out IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight);
        [DllImport("ieport.dll")]
        private static extern int AAElementGetIndexStub(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, out int pIndex);
        [DllImport("oleacc.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr AccessibleObjectFromPoint(User32.POINT pt, [MarshalAs(UnmanagedType.Interface)] out IAccessible accObj, out object ChildID);
        
        public static List<ControlDescription> GetControlAttrList(IntPtr hWnd, SystemAccessibleObject iAcc)
        {
            List<ControlDescription> list = new List<ControlDescription>();
            List<SystemAccessibleObject> path = new List<SystemAccessibleObject>();
            path.Add(iAcc);
            SystemAccessibleObject current = iAcc;
            while (current != null)
            {
                SystemAccessibleObject parent = null;
                try
                {
                    parent = current.Parent;
                }
                catch(Exception)
                {
                    break;
                }
                if (parent == null || current.Window != parent.Window)
                {
                    break;
                }
                try
                {
                    if (parent.RoleIndex == (int)AccRoles.window)
                    {
                        break;
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                object pRole = null;
                string pAutoId = "";
                string pName = "";
                string pText = "";
                int pIndex = 0;
                AAElementGetIdWrapper(hWnd, parent.IAccessible, path.Last().IAccessible, path.Last().ChildID, 0, out pRole, out pAutoId, out pName, out pText, out pIndex);
                if (!string.IsNullOrEmpty(pAutoId))
                {
                    ControlDescription item = new ControlDescription
                    {
                        role = pRole,
                        autoId = pAutoId,
                        name = pName,
                        text = pText,
                        index = pIndex
                    };
                    list.Add(item);
                    path.Add(parent);
                }
                else if (!string.IsNullOrEmpty(parent.Name))
                {
                    AAElementGetIdWrapper(hWnd, parent.IAccessible, path.Last().IAccessible, path.Last().ChildID, 1, out pRole, out pAutoId, out pName, out pText, out pIndex);
                    if (pIndex >= 0)
                    {
                        ControlDescription item2 = new ControlDescription
                        {
                            role = pRole,
                            autoId = pAutoId,
                            name = pName,
                            text = pText,
                            index = pIndex
                        };
                        list.Add(item2);
                        path.Add(parent);
                    }
                }
                current = parent;
            }
            if (path.Count > 0)
            {
                object pRole2 = null;
                string pAutoId2 = "";
                string pName2 = "";
                string pText2 = "";
                int pIndex2 = 0;
                AAElementGetIdWrapper(hWnd, null, path.Last().IAccessible, path.Last().ChildID, 1, out pRole2, out pAutoId2, out pName2, out pText2, out pIndex2);
                if (pIndex2 < 0)
                {
                    return new List<ControlDescription>();
                }
                ControlDescription item3 = new ControlDescription
                {
                    role = pRole2,
                    autoId = pAutoId2,
                    name = pName2,
                    text = pText2,
                    index = pIndex2
                };
                list.Add(item3);
            }
            return list;
        }

        internal static bool IsUniqueAAName(List<IntPtr> hl, string aaname)
        {
            var cnt = 0;
            foreach (IntPtr h in hl)
            {
                try
                {
                    using (var acc = SystemAccessibleObject.FromWindow(h, AccessibleObjectID.OBJID_CLIENT))
                    {
                        if (acc != null && aaname == acc.Name)
                        {
                            cnt++;
                            if (cnt > 1)
                            {
                                return false;
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return true;
        }

        internal static bool IsUniqueCtrlName(List<IntPtr> hl, string ctrlname)
        {
            var cnt = 0;
            foreach (IntPtr h in hl)
            {
                try
                {
                    if (ctrlname == AutomationElement.FromHandle(h).Current.AutomationId)
                    {
                        cnt++;
                        if (cnt > 1)
                        {
                            return false;
                        }
                    }
                }
                catch (Exception) { }
            }
            return true;
        }

        public static List<WindowDescription> GetWindowAttrList(IntPtr hWndMain, IntPtr hWnd)
        {
            var al = new List<WindowDescription>();
            var hl = new List<IntPtr> { hWnd };

            var h = IntPtr.Zero;
            for (var e = hWnd; e != IntPtr.Zero && e != hWndMain; e = h)
            {
                h = User32.GetParent(e);
                if (h != IntPtr.Zero)
                {
                    var ad = new WindowDescription(hl.Last(), hl.Last() == hWndMain);
                    if (hl.Last() != hWnd)
                    {
                        ad.ctrlid = 0;
                    }
                    var rl = FindChildren(h, ad.cls, ad.title);
                    var idx = rl.IndexOf(hl.Last());

                    if (idx < 0)
                    {
                        rl.AddRange(FindDescendants(h, ad.cls, ad.title));
                        idx = rl.IndexOf(hl.Last());
                    }

                    if (!string.IsNullOrEmpty(ad.aaname) && !IsUniqueAAName(rl, ad.aaname))
                    {
                        ad.aaname = "";
                    }

                    if (!string.IsNullOrEmpty(ad.ctrlname) && !IsUniqueCtrlName(rl, ad.ctrlname))
                    {
                        ad.ctrlname = "";
                    }

                    ad.index = idx;
                    if (ad.index >= 0)
                    {
                        al.Add(ad);
                        hl.Add(h);
                    }
                }
            }

            if (hl.Count > 0)
            {
                var exh = new List<IntPtr>();
                exh.Add(hl.Last());
                if (hl.Last() != hWndMain)
                {
                    Console.WriteLine("....not main");
                    exh.Add(hWndMain);
                }
                    
                try
                {
                    var ae = AutomationElement.FromHandle(hWndMain);
                    var tw = TreeWalker.RawViewWalker;
                    var ae_p = tw.GetParent(ae);
                    if (ae_p != null && ae_p != AutomationElement.RootElement)
                    {
                        var sibling_desktop_window_list = FindChildren(User32.GetDesktopWindow(), "*", null);  //此电脑里的窗口
                        if (sibling_desktop_window_list.IndexOf(hWndMain) < 0)   //主窗口不是此电脑里的窗口
                        {
                            do
                            {
                                exh.Add((IntPtr)ae_p.Current.NativeWindowHandle);
                                if (sibling_desktop_window_list.IndexOf((IntPtr)ae_p.Current.NativeWindowHandle) >= 0)
                                {
                                    break;
                                }
                                ae = ae_p;
                                ae_p = tw.GetParent(ae);
                            }while(ae_p != null && ae_p != AutomationElement.RootElement);
                        }
                    }
                }
                catch (Exception) { }

                foreach (var eh in exh)
                {
                    var n = new WindowDescription(eh, true);
                    n.aaname = "";
                    al.Add(n);
                }
            }

            return al;
        }
        
        //搜索某个窗口下的所有子窗口，类似FindWindowExw。用通配符指定组件名称的每一部分
        public static List<IntPtr> FindChildren(IntPtr hWnd, string className, string Name)
        {
            var hl = new List<IntPtr> { };
            string sClassName = "^" + Regex.Escape(className).Replace("\\*", ".*").Replace("\\?", ".");
            string sName = !string.IsNullOrEmpty(Name) ? "^" + Regex.Escape(Name).Replace("\\*", ".*").Replace("\\?", ".") : null;
            
            {
                IntPtr h = User32.GetWindow(hWnd, (uint)GetWindowCmd.GW_ENABLEDPOPUP);
                if (h != IntPtr.Zero && h != hWnd)
                {
                    var cn = new StringBuilder(256);
                    User32.GetClassName(h, cn, cn.Capacity);
                    if (Regex.IsMatch(cn.ToString(), sClassName))
                    {
                        var wt = new StringBuilder(256);
                        User32.GetWindowText(h, wt, wt.Capacity);
                        if(string.IsNullOrEmpty(sName) || Regex.IsMatch(wt.ToString(), sName) || Name == "*")
                        {
                            hl.Add(h);
                        } 
                    }
                }
            }

            if ((className + Name).IndexOfAny(new[] { '*', '?' }) == -1)
            {
                string wname = (Name != null && Name.Length > 0) ? Name : null;
                IntPtr after = IntPtr.Zero;

                while (true)
                {
                    IntPtr h = User32.FindWindowEx(hWnd, after, className, wname);
                    if (h == IntPtr.Zero)
                    {
                        break;
                    }
                    hl.Add(h);
                    after = h;
                }
            }
            else
            {
                for (var h = User32.GetWindow(hWnd, (uint)GetWindowCmd.GW_CHILD); h != IntPtr.Zero; h = User32.GetWindow(h, (uint)GetWindowCmd.GW_HWNDNEXT))
                {
                    {
                        var cn = new StringBuilder(256);
                        User32.GetClassName(h, cn, cn.Capacity);
                        if (Regex.IsMatch(cn.ToString(), sClassName))
                        {
                            var wt = new StringBuilder(256);
                            User32.GetWindowText(h, wt, wt.Capacity);
                            if (string.IsNullOrEmpty(sName) || Regex.IsMatch(wt.ToString(), sName) || Name == "*")
                            {
                                hl.Add(h);
                            }
                        }
                    }
                }
            }

            return hl;
        }
        
        //逐层搜索某个窗口下所有后代窗口中匹配的窗口（每层使用FindChildren）。用通配符指定组件名称的每一部分
        public static List<IntPtr> FindDescendants(IntPtr hWnd, string className, string Name)
        {
            var hl = new List<IntPtr>();
            Queue<IntPtr> qWin = new Queue<IntPtr>();
            qWin.Enqueue(hWnd);
            while (qWin.Any())//用队列进行迭代
            {
                IntPtr hW = qWin.Dequeue();
                IntPtr hC = User32.GetWindow(hW, (uint)GetWindowCmd.GW_ENABLEDPOPUP);
                if (hC != IntPtr.Zero && hC != hW)
                {
                    hl.AddRange(FindChildren(hC, className, Name));
                    qWin.Enqueue(hC);
                }
                for (var h = User32.GetWindow(hW, (uint)GetWindowCmd.GW_CHILD); h != IntPtr.Zero; h = User32.GetWindow(h, (uint)GetWindowCmd.GW_HWNDNEXT))
                {
                    hl.AddRange(FindChildren(h, className, Name));
                    qWin.Enqueue(h);
                }
            }
            return hl;
        }

        public static List<AutomationElement> UIAControlFindChildren(AutomationElement element, int cid, string name, string aid)
        {
            var ret = new List<AutomationElement>();
            List<Condition> cl = new List<Condition>();
            cl.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(cid)));
            if (name != null && name.Length > 0)
            {
                cl.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            }

            if (aid != null && aid.Length > 0)
            {
                cl.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, aid));
                var aec = element.FindFirst(TreeScope.Children, new AndCondition(cl.ToArray()));
                if (aec != null)
                {
                    ret.Add(aec);
                }
                return ret;
            }
            else
            {
                var condition = cl.First();
                if (cl.Count > 1)
                {
                    condition = new AndCondition(cl.ToArray());
                }
                var aec = element.FindAll(TreeScope.Children, condition);
                if (aec != null && aec.Count > 0)
                {
                    foreach (AutomationElement e in aec)
                    {
                        ret.Add(e);
                    }
                }
            }

            return ret;
        }

        public static List<AutomationElement> UIAControlFindDescendants(AutomationElement element, int cid, string name, string aid)
        {
            var ret = new List<AutomationElement>();
            List<Condition> cl = new List<Condition>();
            cl.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.LookupById(cid)));
            if (name != null && name.Length > 0)
            {
                cl.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            }

            if (aid != null && aid.Length > 0)
            {
                cl.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, aid));
                var aec = element.FindFirst(TreeScope.Descendants, new AndCondition(cl.ToArray()));
                if (aec != null)
                {
                    ret.Add(aec);
                }
                return ret;
            }
            else
            {
                var condition = cl.First();
                if (cl.Count > 1)
                {
                    condition = new AndCondition(cl.ToArray());
                }
                var aec = element.FindAll(TreeScope.Descendants, condition);

                foreach (AutomationElement e in aec)
                {
                    ret.Add(e);
                }
            }

            return ret;
        }

        internal static List<OldControlDescription> GetOldControlAttrList(AutomationElement element, out IntPtr hCurrent)
        {
            List<OldControlDescription> list = new List<OldControlDescription>();
            IntPtr hWnd = (IntPtr)element.Current.NativeWindowHandle;
            if (hWnd == IntPtr.Zero)
            {
                List<AutomationElement> path = new List<AutomationElement>();
                path.Add(element);
                try
                {
                    TreeWalker rawViewWalker = TreeWalker.RawViewWalker;
                    AutomationElement ancestor = element;
                    while (ancestor.Current.NativeWindowHandle == 0)
                    {
                        var parent = rawViewWalker.GetParent(ancestor);
                        if(parent == null || ancestor == AutomationElement.RootElement)
                        {
                            break;
                        }                      
                        if (!string.IsNullOrEmpty(path.Last().Current.AutomationId))
                        {
                            OldControlDescription item = new OldControlDescription(path.Last());
                            list.Add(item);
                            path.Add(parent);
                        }
                        else if (!string.IsNullOrEmpty(parent.Current.Name))
                        {
                            OldControlDescription iw_desc = new OldControlDescription(path.Last());
                            var rl = UIAControlFindChildren(parent, iw_desc.cid, iw_desc.name,iw_desc.autoId);
                            var idx = rl.IndexOf(path.Last());

                            if (idx < 0)
                            {
                                rl.AddRange(UIAControlFindDescendants(parent, iw_desc.cid, iw_desc.name, iw_desc.autoId));
                                idx = rl.IndexOf(path.Last());
                            }

                            iw_desc.index = idx;

                            if (iw_desc.index >= 0)
                            {
                                list.Add(iw_desc);
                                path.Add(parent);
                            }
                        }
                        ancestor = parent;
                    }

                    if (path.Count > 0)
                    {
                        OldControlDescription item3 = new OldControlDescription(path.Last());
                        var rl = UIAControlFindChildren(ancestor, item3.cid, item3.name, item3.autoId);
                        var idx = rl.IndexOf(path.Last());

                        if (idx < 0)
                        {
                            rl.AddRange(UIAControlFindDescendants(ancestor, item3.cid, item3.name, item3.autoId));
                            idx = rl.IndexOf(path.Last());
                        }

                        item3.index = idx;

                        if (item3.index >= 0)
                        {
                            list.Add(item3);
                        }
                    }
                    hWnd = (IntPtr)ancestor.Current.NativeWindowHandle;
                }
                catch (Exception ex)
                {
                    Logger.Instance.E("", "UIA!" + ex);
                }
            }
            hCurrent = hWnd;
            return list;
        }
        public static string GetProcessName(int processId)
        {
            try
            {
                var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId);

                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["Name"] != null)
                    {
                        try
                        {
                            var name = obj["Name"].ToString();
                            if (!string.IsNullOrEmpty(name))
                            {
                                return name.Substring(0, name.LastIndexOf('.'));
                            }
                        }
                        catch { }
                    }
                }
            }
            catch(Exception) { }

            return Process.GetProcessById(processId).ProcessName;
        }

        public static string GetProcessExecutablePath(int processId)
        {
            try
            {
                var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId);

                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["ExecutablePath"] != null)
                    {
                        try
                        {
                            var path = obj["ExecutablePath"].ToString();
                            if (!string.IsNullOrEmpty(path))
                            {
                                return path;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
            
            var pathBuilder = new StringBuilder();
            GetProcessFilePath(Process.GetProcessById(processId).Handle, pathBuilder);
            return pathBuilder.ToString();
        }

        private static string[] LogicDriverList()
        {
            var drivers = new List<string>();
            char[] drive = new char[512];
            uint res = GetLogicalDriveStrings(512, drive);
            if (res > 0)
            {
                int pos = 0;
                for (var i = 0; i < res; i++)
                {
                    if (drive[i] == 0)
                    {
                        drivers.Add(new string(drive, pos, i - pos));
                        pos = i + 1;
                    }
                }
            }
            return drivers.ToArray();
        }

        private static bool GetProcessFilePath(IntPtr hProcess, StringBuilder sbPath)
        {
            StringBuilder sbDosFilePath = new StringBuilder(256);
            DesktopUtils.GetProcessImageFileName(hProcess, sbDosFilePath, sbDosFilePath.Capacity);
            string sDosFilePath = sbDosFilePath.ToString();
            foreach (string sDriveString in LogicDriverList())
            {
                StringBuilder deviceName = new StringBuilder(256);
                DesktopUtils.QueryDosDevice(sDriveString.Substring(0, 2), deviceName, deviceName.Capacity);
                if (sDosFilePath.StartsWith(deviceName.ToString()))
                {
                    sbPath.Append(sDosFilePath.Replace(deviceName.ToString(), sDriveString.Substring(0, 2)));
                    break;
                }
            }
            return true;
        }

        public static string Role2String(object role)
        {
            if (role is int)
            {
                if (Enum.IsDefined(typeof(AccRoles), role))
                {
                    return Enum.GetName(typeof(AccRoles), (AccRoles)role);
                }
                else
                {
                    return role.ToString();
                }
            }
            else
            {
                return (string)role;
            }
        }
        public static object String2Role(string str)
        {
            AccRoles accRole;
            if (Enum.TryParse<AccRoles>(str, out accRole))
            {
                return (int)accRole;
            }
            if (Regex.IsMatch(str, "^-?\\d+$"))
            {
                return int.Parse(str);
            }
            return str;
        }

        internal static int AAElementFromPointWrapper(IntPtr hWnd, int x, int y, int findMode, out IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
        {
            int hr;
            // Mono cannot marshal the VARIANT arguments (here or in AccessibleObjectFromPoint): the accessible object at the point then comes from SystemAccessibleObject.
            try { hr = DesktopUtils.AAElementFromPointStub(hWnd, x, y, findMode, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight); }
            catch (MarshalDirectiveException)
            {
                var sao = SystemAccessibleObject.FromPoint(x, y);
                ppAcc = sao?.IAccessible;
                pChild = sao?.ChildID;
                pLeft = pTop = pWidth = pHeight = 0;
                ppAcc?.accLocation(out pLeft, out pTop, out pWidth, out pHeight, pChild);
                return ppAcc == null ? 1 : 0;
            }
            // 一些元素通过AccessibleObjectFromPoint获取IAccessible时，pAcc.get_accLocation会失败。这种情况使用Microsoft API重新获取。
            // 例如：应用市场“发现”下方的切换按钮
            try
            {
                int dw1, dw2, dw3, dw4;
                ppAcc.accLocation(out dw1, out dw2, out dw3, out dw4, pChild);
            }
            catch(Exception)
            {
                hr = 1;
            }            
            if (hr != 0)
            {
                AccessibleObjectFromPoint(new User32.POINT(x, y), out ppAcc, out pChild);
                if (ppAcc != null)
                {
                    ppAcc.accLocation(out pLeft, out pTop, out pWidth, out pHeight, pChild);
                    hr = 0;
                }
            }
            return hr;
        }
        private static bool MatchChars(char c1, char c2)
        {
            return c1 == '?' || c1 == c2;
        }
        private static bool StringWildcardMatch(string s1, string s2)
        {
            int i = 0;
            int j = 0;
            int star_i = -1;
            bool match_star_flag = false;
            bool match_continuous_flag = true;
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            {
                return false;
            }
            char[] pattern = new char[s1.Length + 1];
            char[] text = new char[s2.Length + 1];
            Array.Copy(s1.ToCharArray(), pattern, s1.Length);
            Array.Copy(s2.ToCharArray(), text, s2.Length);
            int patternLength = pattern.Length;
            int textLength = text.Length;
            while (match_continuous_flag && i < patternLength && j < textLength)
            {
                if (pattern[i] == '*')
                {
                    do
                    {
                    }
                    while (pattern[++i] == '*');
                    star_i = i;
                    match_star_flag = true;
                }
                if (match_star_flag)
                {
                    if (!DesktopUtils.MatchChars(pattern[i], text[j]))
                    {
                        if (i == star_i)
                        {
                            j++;
                        }
                        else
                        {
                            i = star_i;
                        }
                    }
                    else
                    {
                        i++;
                        j++;
                    }
                }
                else
                {
                    if (!DesktopUtils.MatchChars(pattern[i], text[j]))
                    {
                        match_continuous_flag = false;
                    }
                    i++;
                    j++;
                }
            }
            return i >= patternLength && !(j < textLength);
        }
        private static string AAElementAttribute(SystemAccessibleObject acc, string attrName)
        {
            try
            {
                if (attrName == "name")
                {
                    return acc.Name;
                }
                if (attrName == "text")
                {
                    return acc.Value;
                }
            }
            catch { }
            return "";
        }
        private static bool AAElementMatch(SystemAccessibleObject acc, object vRole, Dictionary<string, string> attrMap)
        {
            if (DesktopUtils.Role2String(acc.Role) != DesktopUtils.Role2String(vRole))
            {
                return false;
            }
            foreach (KeyValuePair<string, string> keyValuePair in attrMap)
            {
                if (!DesktopUtils.StringWildcardMatch(keyValuePair.Value, DesktopUtils.AAElementAttribute(acc, keyValuePair.Key)))
                {
                    return false;
                }
            }
            return true;
        }
        private static int AAElementGetIndexLocal(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, object vRole, Dictionary<string, string> attrMap)
        {
            var child = new SystemAccessibleObject(pAcc, (int)vChild);
            SystemAccessibleObject root;
            if (pParent == null)
            {
                root = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW);
            }
            else
            {
                root = new SystemAccessibleObject(pParent, 0);
            }
            Queue<SystemAccessibleObject> queue = new Queue<SystemAccessibleObject>();
            queue.Enqueue(root);
            List<SystemAccessibleObject> list = new List<SystemAccessibleObject>();
            while (queue.Any())
            {
                bool found = false;
                var children = queue.Dequeue().Children;
                foreach (SystemAccessibleObject curr in children)
                {
                    if (DesktopUtils.AAElementMatch(curr, vRole, attrMap))
                    {
                        list.Add(curr);
                        if (child.QuickEquals(curr))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (curr.ChildID == 0)
                    {
                        queue.Enqueue(curr);
                    }
                }
                if (found)
                {
                    break;
                }
            }
            if (list.Count > 0)
            {
                return list.Count - 1;
            }
            return -1;
        }
        internal static int AAElementGetIdWrapper(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, int calcIndex, out object pRole, out string pAutoId, out string pName, out string pText, out int pIndex)
        {
            int result = DesktopUtils.AAElementGetIdStub(hWnd, pParent, pAcc, vChild, calcIndex, out pRole, out pAutoId, out pName, out pText, out pIndex);
            Console.WriteLine("call=>AAElementGetIdWrapper,{0}", result);
            if (result != 0)
            {
                try
                {
                    pRole = pAcc.get_accRole(vChild);
                }
                catch { }
                pAutoId = "";
                try
                {
                    pName = pAcc.get_accName(vChild);
                }
                catch { }
                try
                {
                    pName = pAcc.get_accName(vChild);
                }
                catch { }
                pText = pAcc.get_accValue(vChild);
                pIndex = 0;
                if (calcIndex != 0)
                {
                    var propUsed = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(pName))
                    {
                        propUsed.Add("name", pName);
                    }
                    pIndex = DesktopUtils.AAElementGetIndexLocal(hWnd, pParent, pAcc, vChild, pRole, propUsed);
                }
                result = 0;
            }
            return result;
        }
        internal static int AAElementFindByIdWrapper(IntPtr hWnd, IAccessible pParent, object vRole, string sAutoId, string sName, string sText, int index, out IAccessible ppAcc, out object pChild, out int pLeft, out int pTop, out int pWidth, out int pHeight)
        {
            int hr;
            // Mono cannot marshal the VARIANT arguments: the managed search below then does the work.
            try { hr = DesktopUtils.AAElementFindById1Stub(hWnd, pParent, vRole, sAutoId, sName, sText, index, out ppAcc, out pChild, out pLeft, out pTop, out pWidth, out pHeight); }
            catch (MarshalDirectiveException) { hr = 1; ppAcc = null; pChild = null; pLeft = pTop = pWidth = pHeight = 0; }
            if (hr != 0)
            {
                try
                {
                    var propUsed = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(sName))
                    {
                        propUsed.Add("name", sName);
                    }
                    if (!string.IsNullOrEmpty(sText))
                    {
                        propUsed.Add("text", sText);
                    }
                    SystemAccessibleObject root;
                    if (pParent == null)
                    {
                        root = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_WINDOW);
                    }
                    else
                    {
                        root = new SystemAccessibleObject(pParent, 0);
                    }
                    Queue<SystemAccessibleObject> queue = new Queue<SystemAccessibleObject>();
                    queue.Enqueue(root);
                    List<SystemAccessibleObject> list = new List<SystemAccessibleObject>();
                    while (queue.Any())
                    {
                        bool found = false;
                        var children = queue.Dequeue().Children;
                        foreach (SystemAccessibleObject currAcc in children)
                        {
                            if (DesktopUtils.AAElementMatch(currAcc, vRole, propUsed))
                            {
                                list.Add(currAcc);
                                if (index == list.Count - 1)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (currAcc.ChildID == 0)
                            {
                                queue.Enqueue(currAcc);
                            }
                        }
                        if (found)
                        {
                            break;
                        }
                    }
                    if (list.Count > 0 && index == list.Count - 1)
                    {
                        ppAcc = list[list.Count - 1].IAccessible;
                        pChild = list[list.Count - 1].ChildID;
                        Rect rect = list[list.Count - 1].Location;
                        pLeft = (int)rect.Left;
                        pTop = (int)rect.Top;
                        pWidth = (int)rect.Width;
                        pHeight = (int)rect.Height;
                        hr = 0;
                    }
                    else
                    {
                        ppAcc = null;
                        pChild = 0;
                        pLeft = 0;
                        pTop = 0;
                        pWidth = 0;
                        pHeight = 0;
                    }
                }
                catch { }
            }
            return hr;
        }
        internal static int AAElementAreEqualWrapper(IntPtr hWnd, IAccessible pAcc1, object vChild1, IAccessible pAcc2, object vChild2, out int pBEQ)
        {
            int hr = DesktopUtils.AAElementAreEqualStub(hWnd, pAcc1, vChild1, pAcc2, vChild2, out pBEQ);
            if (hr != 0)
            {
                try
                {
                    pBEQ = 0;
                    var child = new SystemAccessibleObject(pAcc1, (int)vChild1);
                    var child2 = new SystemAccessibleObject(pAcc2, (int)vChild2);
                    if (child.QuickEquals(child2))
                    {
                        pBEQ = 1;
                    }
                    hr = 0;
                }
                catch { }
            }
            return hr;
        }
        internal static int AAElementGetAllItemsWrapper(IntPtr hWnd, IAccessible pAcc, object vChild, out string items)
        {
            int hr = DesktopUtils.AAElementGetAllItemsStub(hWnd, pAcc, vChild, out items);
            if (hr != 0)
            {
                try
                {
                    var result = new Newtonsoft.Json.Linq.JArray();
                    var child = new SystemAccessibleObject(pAcc, (int)vChild);
                    if (child.RoleIndex != (int)AccRoles.combobox && child.RoleIndex != (int)AccRoles.list)
                    {
                        child = child.Parent;
                    }
                    if (child != null && (child.RoleIndex == (int)AccRoles.combobox || child.RoleIndex == (int)AccRoles.list))
                    {
                        child.DoDefaultAction();
                        Queue<SystemAccessibleObject> queue = new Queue<SystemAccessibleObject>();
                        queue.Enqueue(child);
                        while (queue.Any())
                        {
                            var children = queue.Dequeue().Children;
                            foreach (SystemAccessibleObject curr in children)
                            {
                                if (curr.RoleIndex == (int)AccRoles.listitem)
                                {
                                    result.Add(curr.Name);
                                }
                                if (curr.ChildID == 0)
                                {
                                    queue.Enqueue(curr);
                                }
                            }
                        }
                    }
                    items = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                    hr = 0;
                }
                catch { }
            }
            return hr;
        }
        internal static int AAElementSelectItemsWrapper(IntPtr hWnd, IAccessible pAcc, object vChild, string items, int iMode)
        {
            return DesktopUtils.AAElementSelectItemsStub(hWnd, pAcc, vChild, items, iMode);
        }
        internal static int AAElementGetText2Wrapper(IntPtr hWnd, IAccessible pAcc, object vChild, out string pText2)
        {
            return DesktopUtils.AAElementGetText2Stub(hWnd, pAcc, vChild, out pText2);
        }
        internal static int AAElementGetIndexWrapper(IntPtr hWnd, IAccessible pParent, IAccessible pAcc, object vChild, object vRole, [MarshalAs(UnmanagedType.BStr)] string sAutoId, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.BStr)] string sText, out int pIndex)
        {
            int hr = DesktopUtils.AAElementGetIndexStub(hWnd, pParent, pAcc, vChild, vRole, sAutoId, sName, sText, out pIndex);
            if (hr != 0)
            {
                try
                {
                    var propUsed = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(sName))
                    {
                        propUsed.Add("name", sName);
                    }
                    if (!string.IsNullOrEmpty(sText))
                    {
                        propUsed.Add("text", sText);
                    }
                    pIndex = DesktopUtils.AAElementGetIndexLocal(hWnd, pParent, pAcc, vChild, vRole, propUsed);
                    hr = 0;
                }
                catch { }
            }
            return hr;
        }
    }
}
