using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using Accessibility;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    class PluginManager
    {
        public static List<PluginModule> Modules = PluginManager.LoadPluginModules();
        public static List<string> IEClasses = new List<string> { "Internet Explorer_Server" };
        public static List<string> UIAClasses = LoadUIAClasses();

        private static List<PluginModule> LoadPluginModules()
        {
            List<PluginModule> result = new List<PluginModule>();
            if (Directory.Exists(".\\support"))
            {
                DirectoryInfo folder = new DirectoryInfo(".\\support");
                foreach (DirectoryInfo modDir in folder.GetDirectories())
                {
                    string modCfgPath = modDir.FullName + "\\config.json";
                    if (File.Exists(modCfgPath))
                    {
                        try
                        {
                            JObject cfgObj = JObject.Parse(File.ReadAllText(modCfgPath, System.Text.Encoding.UTF8));
                            string libPath = modDir.FullName + "\\" + (string)cfgObj["mod_filename"];
                            if (!File.Exists(libPath))
                            {
                                Console.WriteLine(libPath + " not exist.");
                                continue;
                            }
                            if (cfgObj.Property("key_classes") == null || cfgObj.Property("process_filter") == null || cfgObj.Property("selector_field") == null || cfgObj.Property("mod_lang") == null)
                            {
                                Console.WriteLine("Plugin config error.");
                                continue;
                            }
                            if (cfgObj.Property("on_off") == null || (int)cfgObj["on_off"] == 0)
                            {
                                continue;
                            }

                            JArray keyClasses = (JArray)cfgObj["key_classes"];
                            JArray mixedModeClasses = new JArray();
                            if (cfgObj.Property("mixed_mode_classes") != null)
                                mixedModeClasses = (JArray)cfgObj["mixed_mode_classes"];

                            string processFilter = (string)cfgObj["process_filter"];
                            string selectorField = (string)cfgObj["selector_field"];

                            string modLang = (string)cfgObj["mod_lang"];
                            if ("stdc" == modLang)
                                result.Add(new PluginSTDCModule(keyClasses.ToObject<List<string>>().ToArray(),
                                                                mixedModeClasses.ToObject<List<string>>().ToArray(),
                                                                processFilter, selectorField, libPath));
                            else if ("dotnet" == modLang)
                                result.Add(new PluginDotNetModule(keyClasses.ToObject<List<string>>().ToArray(),
                                                                  mixedModeClasses.ToObject<List<string>>().ToArray(),
                                                                  processFilter, selectorField, libPath));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        private static List<string> LoadUIAClasses()
        {
            try
            {
                JObject cfgObj = JObject.Parse(File.ReadAllText(".\\support\\uia.json", System.Text.Encoding.UTF8));
                JArray keyClasses = (JArray)cfgObj["key_classes"];
                return keyClasses.ToObject<List<string>>();
            }
            catch (Exception)
            {
            }
            return new List<string>();
        }

        private static bool MatchDescendants(IntPtr hWnd, string className, string Name)
        {
            // Find first child range
            List<IntPtr> wnds = new List<IntPtr>();
            Queue<IntPtr> queue = new Queue<IntPtr>();

            wnds.AddRange(DesktopUtils.FindChildren(hWnd, className, Name));

            queue.Enqueue(hWnd);
            while (queue.Count != 0)
            {
                if (wnds.Count > 0)
                    break;

                // Find enabled popup window
                IntPtr h = queue.Dequeue();
                IntPtr pWnd = User32.GetWindow(h, (uint)User32.GetWindowCmd.GW_ENABLEDPOPUP);
                if (pWnd != IntPtr.Zero && pWnd != h)
                {
                    wnds.AddRange(DesktopUtils.FindChildren(pWnd, className, Name));
                    queue.Enqueue(pWnd);
                }

                // Walk child windows in z-order
                for (IntPtr nWnd = User32.GetWindow(h, (uint)User32.GetWindowCmd.GW_CHILD); nWnd != IntPtr.Zero; nWnd = User32.GetWindow(nWnd, (uint)User32.GetWindowCmd.GW_HWNDNEXT))
                {
                    wnds.AddRange(DesktopUtils.FindChildren(nWnd, className, Name));
                    queue.Enqueue(nWnd);
                }
            }

            return wnds.Count > 0;
        }

        private static int MatchCtrlAndAAName(List<IntPtr> children, string ctrlname, int ctrlid, string aaname, int idx)
        {
            if (!string.IsNullOrEmpty(ctrlname))
            {
                string ex = "^" + Regex.Escape(ctrlname).Replace("\\*", ".*").Replace("\\?", ".");
                for (int i = 0; i < children.Count; i++)
                {
                    try
                    {
                        if (Regex.IsMatch(AutomationElement.FromHandle(children[i]).Current.AutomationId, ex))
                            return i;
                    }
                    catch (Exception)
                    {
                    }
                }
                return -1;
            }
            else if (ctrlid != 0)
            {
                for (int i = children.Count - 1; i >= 0; i--)   // reverse range
                {
                    if (ctrlid == User32.GetDlgCtrlID(children[i]))
                        return i;
                }
            }
            if (idx == 0 && !string.IsNullOrEmpty(aaname))
            {
                string ex = "^" + Regex.Escape(aaname).Replace("\\*", ".*").Replace("\\?", ".");
                for (int i = 0; i < children.Count; i++)
                {
                    try
                    {
                        using (SystemAccessibleObject so = SystemAccessibleObject.FromWindow(children[i], AccessibleObjectID.OBJID_WINDOW))
                        {
                            if (Regex.IsMatch(so.Name, ex))
                                return i;
                        }
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine(ex1);
                    }
                }
                return -1;
            }
            else
            {
                if (idx < children.Count)
                    return idx;
            }
            return -1;
        }

        internal static IntPtr MatchWindow(JObject jSelector)
        {
            try
            {
                // Find root window
                JArray wnds = jSelector.Value<JArray>("wnd");
                if (wnds.Count == 0)   return IntPtr.Zero;

                string app = (string)wnds[0]["app"];
                string cls = (string)wnds[0]["cls"];
                string title = (string)wnds[0]["title"];
                IntPtr hWnd = User32.GetDesktopWindow();    // begin handle

                var hRet = DesktopUtils.FindChildren(hWnd, cls, null);
                if (hRet.Count == 0)
                {
                    hRet = DesktopUtils.FindDescendants(hWnd, cls, null);   // New deep finding logic
                }

                for (int i = hRet.Count - 1; i >= 0; i--)  // filter by process name
                {
                    StringBuilder sb = new StringBuilder(256);
                    User32.GetWindowText(hRet[i], sb, 256);
                    Console.WriteLine(sb.ToString());
                    int pid;
                    User32.GetWindowThreadProcessId(hRet[i], out pid);
                    Process process = Process.GetProcessById(pid);
                    if (process.ProcessName != app)   // filter by process name
                        hRet.Remove(hRet[i]);
                }

                if (hRet.Count > 0)
                {
                    int chosen = -1;
                    List<int> matched = new List<int>();
                    for (int m = 0; m < hRet.Count; m++)
                    {
                        if (string.IsNullOrEmpty(title) || title == "*")
                        {
                            // Here logic decides which hWnd from some handles that match cls with wildcard of title
                            matched.Add(m);
                            if (jSelector["wnd"].Count() > 1)  // deep find logic
                            {
                                if (MatchDescendants(hRet[m], (string)jSelector["wnd"][1]["cls"], (string)jSelector["wnd"][1]["title"]) && chosen < 0)
                                    chosen = m;
                            }
                        }
                        else
                        {
                            // Here logic decides which hWnd from some handles that match exact cls and title
                            StringBuilder sb1 = new StringBuilder(256);
                            User32.GetWindowText(hRet[m], sb1, 256);

                            string ex = "^" + Regex.Escape(title).Replace("\\*", ".*").Replace("\\?", ".");
                            if (Regex.IsMatch(sb1.ToString(), ex))
                            {
                                matched.Add(m);
                                if (chosen < 0)
                                    chosen = m;
                            }
                        }
                    }

                    if (matched.Count > 0)
                    {
                        if (chosen < 0)
                            chosen = matched.First();
                    }
                    else
                        return IntPtr.Zero;

                    hWnd = hRet[chosen];
                }
                else
                    return IntPtr.Zero;

                // Find descendants
                for (int i = 1; i < jSelector["wnd"].Count(); i++)
                {
                    string childCls = (string)jSelector["wnd"][i]["cls"];
                    string childTitle = (string)jSelector["wnd"][i]["title"];
                    string childAAName = Common.Decode((string)jSelector["wnd"][i]["aaname"]);
                    string ctrlName = Common.Decode((string)jSelector["wnd"][i]["ctrlname"]);

                    int ctrlid = (int)(jSelector["wnd"][i]["ctrlid"] ?? 0);
                    int idx = (int)(jSelector["wnd"][i]["idx"] ?? 0);

                    List<IntPtr> children = DesktopUtils.FindChildren(hWnd, childCls, childTitle);
                    if (idx >= children.Count)   // New deep finding logic
                    {
                        children.AddRange(DesktopUtils.FindDescendants(hWnd, childCls, childTitle));
                    }

                    // MatchCtrlAndAAName
                    int rt = -1;
                    if (children != null && children.Count > 0)
                    {
                        rt = MatchCtrlAndAAName(children, ctrlName, ctrlid, childAAName, idx);
                    }

                    // Use UIA search
                    if (rt < 0 && children.Count == 0)
                    {
                        List<System.Windows.Automation.Condition> conditionLst = new List<System.Windows.Automation.Condition>();
                        conditionLst.Add(new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ClassNameProperty, childCls));
                        if (childTitle != null && childTitle.Length > 0)
                            conditionLst.Add(new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.NameProperty, string.IsNullOrEmpty(ctrlName) ? childTitle : ctrlName));
                        var unionCondition = conditionLst.First();
                        if (conditionLst.Count > 1)   // union
                            unionCondition = new AndCondition(conditionLst.ToArray());

                        var el = System.Windows.Automation.AutomationElement.FromHandle(hWnd).FindFirst(System.Windows.Automation.TreeScope.Subtree, unionCondition);
                        if (el != null)
                        {
                            children.Add((IntPtr)el.Current.NativeWindowHandle);
                            rt = children.Count - 1;
                        }
                        else
                        {
                            // Search top-level windows owned by the root window
                            foreach (var elm in DesktopUtils.FindChildren(User32.GetDesktopWindow(), childCls, childTitle))
                            {
                                if (hWnd != elm)
                                {
                                    if (hWnd == User32.GetAncestor(elm, (uint)User32.GetAncestorFlags.GA_ROOTOWNER))
                                    {
                                        children.Add(elm);
                                        rt = children.Count - 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (children.Count > 0 && rt >= 0)
                        hWnd = children[rt];
                    else
                        return IntPtr.Zero;
                }
                return hWnd;
            }
            catch { }   // protect exception
            return IntPtr.Zero;
        }
        internal static int MatchPluginModule(IntPtr hWnd)
        {
            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            string curClassName = sb.ToString();
            string parent = null;

            IntPtr hWndRoot = User32.GetAncestor(hWnd, (uint)User32.GetAncestorFlags.GA_ROOTOWNER);
            if (hWndRoot != hWnd)
            {
                StringBuilder sb1 = new StringBuilder(256);
                User32.GetClassName(hWndRoot, sb1, 256);
                parent = sb1.ToString();
            }

            int pid;
            User32.GetWindowThreadProcessId(hWnd, out pid);
            Process process = Process.GetProcessById(pid);

            for (int i = 0; i < PluginManager.Modules.Count; i++)
            {
                if (PluginManager.Modules[i].ProcessFilter.IndexOf(process.ProcessName) != -1)  // process filter first
                {
                    foreach (string keyClass in Modules[i].KeyClasses)      // child window match
                    {
                        string ex = "^" + Regex.Escape(keyClass).Replace("\\*", ".*").Replace("\\?", ".");
                        if (Regex.IsMatch(curClassName, ex) ||
                            (null != parent && Regex.IsMatch(parent, ex)))  // parent window match
                            return i;
                    }
                }
            }
            return -1;  // Not found
        }

        public static bool OnFindExtractPattern(ref RecordMessage msg, JObject sample1, JObject sample2)
        {
            msg.result["Action"] = "data_scrap";
            msg.result["Status"] = 1001;

            IntPtr hWnd = MatchWindow(sample1);
            if (hWnd == IntPtr.Zero)
                return false;

            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            if (sb.ToString() == "Internet Explorer_Server")
                return BrowserIEObject.OnFindExtractPattern(hWnd, ref msg, sample1, sample2);

            int idx = MatchPluginModule(hWnd);
            if (idx < 0)
                return false;

            // object selector
            string id = Modules[idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(sample1));
            if (string.IsNullOrEmpty(id))
            {
                msg.result["Status"] = 1001;
                return false;
            }
            // extract selector
            string id2 = Modules[idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(sample2));
            if (string.IsNullOrEmpty(id2))
            {
                msg.result["Status"] = 1002;
                return false;
            }

            string ret = Modules[idx].OnFindExtractPattern(hWnd, id, id2);
            if (!string.IsNullOrEmpty(ret))
            {
                var jObject = JObject.Parse(ret);
                if (jObject != null)
                {
                    int retCode = (int)jObject["retCode"];
                    if (retCode == 0)
                    {
                        string cid = (string)jObject["rootCustomId"];
                        string selector = Modules[idx].GetElementSelector(hWnd, cid);

                        JObject ext = new JObject();
                        ext["itemSelector"] = jObject["itemSelector"];
                        msg.result["Selector"] = JObject.Parse(selector);
                        msg.result["Ext"] = ext;
                        msg.result["Status"] = 0;
                        return true;
                    }
                    else if(jObject["status"]!=null)
                    {
                        msg.result["Status"] = (int)jObject["status"];
                    }
                }
            }
            else
                msg.result["Status"] = 1007;
            return false;
        }
        public static bool OnGetTableInfo(ref RecordMessage msg, JObject tableElement)
        {
            msg.result["Action"] = "data_scrap";
            msg.result["Status"] = 1;

            IntPtr hWnd = MatchWindow(tableElement);
            if (hWnd == IntPtr.Zero)
                return false;

            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            if (sb.ToString() == "Internet Explorer_Server")
                return BrowserIEObject.OnGetHtmlTableInfo(hWnd, ref msg, tableElement);

            int idx = MatchPluginModule(hWnd);
            if (idx < 0)
            {
                Console.WriteLine(tableElement);
                if (tableElement["wnd"].ToString().IndexOf("DataGridView") != -1 || (tableElement["ctrl"] != null && tableElement["ctrl"].ToString().IndexOf("ROLE_SYSTEM_TABLE") != -1))
                {
                    JObject rmctrl = tableElement.DeepClone() as JObject;
                    if (rmctrl["ctrl"] != null)
                    {
                        JArray ctrl = rmctrl["ctrl"] as JArray;
                        for (int i = ctrl.Count - 1; i >= 0; i--)
                        {
                            if ((string)ctrl[i]["role"] != "ROLE_SYSTEM_TABLE")   // cut off tail LIST or TREE
                                ctrl.RemoveAt(i);
                            else
                                break;
                        }
                    }
                    JObject info = new JObject();
                    msg.result["Selector"] = rmctrl;
                    msg.result["Ext"] = info;
                    msg.result["Status"] = 0;
                    return true;
                }
                return false;
            }

            string id = Modules[idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(tableElement));
            string ret = Modules[idx].OnGetTableInfo(hWnd, id);
            if (!string.IsNullOrEmpty(ret))
            {
                var jObject = JObject.Parse(ret);
                if (jObject != null)
                {
                    int retCode = (int)jObject["retCode"];
                    if (retCode == 0)
                    {
                        if (jObject["root"].Type == JTokenType.String)
                            id = (string)jObject["root"];
                        else
                            id = JsonConvert.SerializeObject(jObject["root"]);
                        string selector = Modules[idx].GetElementSelector(hWnd, id);
                        JObject info = new JObject();
                        msg.result["Selector"] = JObject.Parse(selector);
                        msg.result["Ext"] = info;
                        msg.result["Status"] = 0;
                    }
                }
            }
            return true;
        }
        public static bool OnExtractDataByPattern(ref RecordMessage msg, JObject Root, int ExtractTable, JArray Columns)
        {
            msg.result["Action"] = "data_scrap";
            msg.result["Status"] = 1;
            IntPtr hWnd = MatchWindow(Root);
            if (hWnd == IntPtr.Zero)
                return false;

            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            if (sb.ToString() == "Internet Explorer_Server")
                return BrowserIEObject.OnExtractDataByPattern(hWnd, ref msg, Root, ExtractTable, Columns);

            int idx = MatchPluginModule(hWnd);
            if (idx < 0)
            {
                // UIA Get table
                var table = AutomationElement.FromHandle(hWnd).FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Table));

                if (table != null)
                {
                    JArray grid = new JArray();
                    foreach (AutomationElement row in table.FindAll(TreeScope.Children, Condition.TrueCondition))
                    {
                        JArray r = new JArray();
                        foreach (AutomationElement col in row.FindAll(TreeScope.Children, Condition.TrueCondition))
                        {
                            object patternObj;
                            if (col.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                            {
                                var valuePattern = (ValuePattern)patternObj;
                                r.Add(valuePattern.Current.Value);
                            }
                            else
                                r.Add(col.Current.Name);
                        }
                        grid.Add(r);
                    }
                    JObject dat = new JObject();
                    dat["headers"] = new JArray();
                    dat["grid"] = grid;
                    msg.result["Selector"] = Root;
                    JObject ext = new JObject();
                    ext["data"] = dat;
                    msg.result["Ext"] = ext;
                    msg.result["Status"] = 0;
                }
                return false;
            }

            string id = Modules[idx].ElementCacheIdFromSelector(hWnd, JsonConvert.SerializeObject(Root));
            JObject html = (JObject)Root["html"];      //IE table object
            if (html != null)
            {
                string tagName = (string)html["tagName"];

                if (ExtractTable != 0 && !string.IsNullOrEmpty(tagName))
                {
                    tagName = tagName.ToUpper();
                    int depth = 0;
                    while (tagName != "TABLE")
                    {
                        // find parent
                        string parentId = Modules[idx].GetElementParentId(hWnd, id);
                        if (string.IsNullOrEmpty(parentId))
                            break;
                        string info = Modules[idx].GetElementAttribute(hWnd, parentId, "tag");
                        try
                        {
                            tagName = ((string)JObject.Parse(info)["attr"]).ToUpper();//tagName
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        if (tagName == "BODY")    // top, break out
                            break;
                        if (depth++ >= 3)
                            break;

                        id = parentId;
                    }
                }
            }
            Console.WriteLine((Root).ToString());//objselector
            Console.WriteLine("###");
            string ret = Modules[idx].OnExtractDataByPattern(hWnd, id, Convert.ToBoolean(ExtractTable), JsonConvert.SerializeObject(Columns));
            if (!string.IsNullOrEmpty(ret))
            {
                var jObject = JObject.Parse(ret);
                if (jObject != null)
                {
                    int retCode = (int)jObject["retCode"];
                    if (retCode == 0)
                    {
                        msg.result["Selector"] = Root;
                        JObject ext = new JObject();
                        ext["data"] = jObject["data"];
                        msg.result["Ext"] = ext;
                        msg.result["Status"] = 0;
                        return true;
                    }
                }
            }
            return false;
        }
        
        public static string GetModuleNameByIndex(int idx)
        {
            return Modules[idx].ProcessFilter;
        }
    }
}
