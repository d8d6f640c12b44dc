/*
 * Resolves JSON selectors into UI elements and drives mouse and keyboard input for automation
 * scripts, exposed to COM through IUIRobot. Every lookup goes through FindElementOnce, which picks
 * a top-level window by class, process, visibility and title. It then walks the "wnd" chain of
 * child windows and the optional "ctrl" path, using IAccessible or UI Automation, and wraps the
 * result as an HTML, plugin or plain element. Public methods read before and after delays from an
 * option JSON through OptionalArgs. All waits go through InterruptibleDelay, which polls IsStop in
 * BotScript.dll so a stop request cuts loops short. Input routines either inject system-wide
 * events or post messages to a window, depending on the sSimulate option.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Accessibility;
using System.Windows;
using System.Windows.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UIRobotCore
{
        /// <summary>
        /// With ClassInterfaceType.None, COM clients see only the IUIRobot interface, and the fixed
        /// Guid keeps the class identity stable across builds. Apart from _domain, the class holds
        /// no per-call state, so each public call resolves its selector from scratch.
        /// </summary>
        [ClassInterface(ClassInterfaceType.None)]
        [Guid("63C9307A-0400-4230-8777-FB119C06FAAF")]
        public class UIRobot : IUIRobot
        {
            /// <summary>
            /// Used only by GetStringFromSecText when no selector is given. Its UTF-8 bytes plus
            /// the "_robot" suffix are copied to the front of a 24-byte key, so the combined text
            /// must stay within 24 bytes or CopyTo throws.
            /// </summary>
            private string _domain = "awesome";

            private const string CLASS_NAME = "UIRobot";

            /// <summary>
            /// Win32 values passed to the User32 wrappers: GetWindow relations, the GetAncestor
            /// root-owner mode, the extended-style index and transparent bit, and the IME character
            /// message used for posted text input.
            /// </summary>
            private const uint GW_HWNDNEXT = 2;
            private const uint GW_ENABLEDPOPUP = 6;
            private const uint GA_ROOTOWNER = 3;
            private const int GWL_EXSTYLE = -20;
            private const long WS_EX_TRANSPARENT = 0x20;
            private const uint WM_IME_CHAR = 0x0286;

            /// <summary>
            /// Polled after every sleep slice. Each call site wraps it in try/catch, so a failure
            /// to load or call it counts as "not stopped", except in UiElementWait, where a failure
            /// ends the wait.
            /// </summary>
            [DllImport("BotScript.dll")]
            private static extern bool IsStop();
            /// <summary>
            /// Retries FindElementOnce about once per second until an element is found, the
            /// deadline passes, or a stop is requested. It returns null in the last two cases, so
            /// callers must always check for null.
            /// </summary>
            public IUIRobotElement FindElement(string sSelector, int iTimeout = 10000)
            {
                UIRobotElement element = null;
                // The timeout is cut to whole seconds by integer division: 10000 gives 10 s and
                // 1500 gives 1 s. Anything under 1000 gives a deadline of now, so only one attempt
                // is made.
                DateTime dtEnd = DateTime.Now.AddSeconds(iTimeout / 1000);
                do
                {
                    element = FindElementOnce(sSelector);

                    // A failed attempt is retried only while time remains. A found element, or a
                    // failed attempt past the deadline, takes the else branch and leaves the loop.
                    if (element == null && DateTime.Compare(DateTime.Now, dtEnd) < 0)
                    { 
                        // InterruptibleDelay returns true when a stop was requested. The search is
                        // then abandoned and the still-null element is returned.
                        if (InterruptibleDelay(1000))
                        {
                            Logger.Instance.D(CLASS_NAME, "YES.", 95);
                            break;
                        }
                    }
                    else
                        break;
                }
                while (true);

                return element;
            }

            /// <summary>
            /// Sleeps in one-second slices and checks IsStop after each, then sleeps the remainder
            /// and checks once more. A stop is therefore noticed within about a second. For 2500
            /// ms: two 1 s sleeps, each followed by a check, then a 500 ms sleep and a final check.
            /// A zero or negative value sleeps not at all and only makes the final check. Returns
            /// true as soon as a stop is seen.
            /// </summary>
            public static bool InterruptibleDelay(int milliSeconds)
            {
                int ss = milliSeconds / 1000;
                int ms = milliSeconds % 1000;
                if (ss > 0)
                {
                    for (int i = 0; i < ss; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        try
                        {
                            if (IsStop())
                                return true;
                        }
                        catch (Exception) { }
                    }
                }
                if (ms > 0)
                {
                    System.Threading.Thread.Sleep(ms);
                }
                // This check runs even when no slice ran, so short delays such as 50 ms between
                // wheel notches still honour a stop request.
                try
                {
                    if (IsStop())
                        return true;
                }
                catch (Exception) { }
                return false;
            }

            //using Breadth-First-Search to find element
            private static bool MatchDescendants(IntPtr hWnd, string className, string Name)
            {
                // Breadth-first walk under hWnd that reports whether any child window or enabled
                // pop-up, at any depth, matches className and Name through
                // DesktopUtils.FindChildren. It collects matches per visited window and stops once
                // any exist. Matches directly under hWnd are gathered first, so they end the walk
                // before it starts. FindElementOnce uses only the boolean, to prefer a top-level
                // window that contains the next selector level.
                List<IntPtr> children = new List<IntPtr>();
                Queue<IntPtr> queue = new Queue<IntPtr>();
                children.AddRange(DesktopUtils.FindChildren(hWnd, className, Name));
                queue.Enqueue(hWnd);
                while (queue.Count != 0)
                {
                    if (children.Count > 0)
                        break;
                    IntPtr win = queue.Dequeue();
                    // With no enabled pop-up, GW_ENABLEDPOPUP gives the window itself.
                    System.IntPtr descendant = User32.GetWindow(win, GW_ENABLEDPOPUP);
                    // Comparing with win keeps a window from being queued again as its own pop-up,
                    // which would make the queue never empty.
                    if (descendant != System.IntPtr.Zero && descendant != win)
                    {
                        children.AddRange(DesktopUtils.FindChildren(descendant, className, Name));
                        queue.Enqueue(descendant);
                    }
                    // Visits every direct child through GW_CHILD followed by GW_HWNDNEXT siblings.
                    // Each child is queued, so grandchildren are examined only after the whole
                    // current level.
                    descendant = User32.GetWindow(win, User32.GW_CHILD);
                    while (descendant != System.IntPtr.Zero)
                    {
                        children.AddRange(DesktopUtils.FindChildren(descendant, className, Name));
                        queue.Enqueue(descendant);
                        descendant = User32.GetWindow(descendant, GW_HWNDNEXT);
                    }
                }
                return children.Count > 0;
            }

            /// <summary>
            /// Chooses an index into children by priority. A non-empty ctrlname is matched against
            /// each window's UI Automation AutomationId, first hit wins, and no other rule is
            /// tried. Otherwise a non-zero ctrlid is compared with the dialog control ID.
            /// Otherwise, when idx is 0 and aaname is set, it is matched against the MSAA window
            /// name. Finally idx itself is used if it is in range. Returns -1 when the chosen rule
            /// finds nothing.
            /// </summary>
            private static int MatchCtrlAndAAName(List<IntPtr> children, string ctrlname, int ctrlid, string aaname, int idx)
            {
                if (!String.IsNullOrEmpty(ctrlname))
                {
                    // Regex.Escape turns * and ? into \* and \?, and the replacements turn them
                    // back into .* and . wildcards. Only the start is anchored, so the pattern is
                    // a prefix match: "Ed" becomes "^Ed" and matches "Editor", and "btn?" matches
                    // "btnOK".
                    string escape_ctrlname = "^" + System.Text.RegularExpressions.Regex.Escape(ctrlname)
                        .Replace(@"\*", ".*")
                        .Replace(@"\?", ".");
                    for (int i = 0; i < children.Count; i++)
                    {
                        try
                        {
                            // FromHandle or the AutomationId read can throw for windows that
                            // vanished or refuse UI Automation. Such a candidate is skipped rather
                            // than failing the whole match.
                            var element = AutomationElement.FromHandle(children[i]);
                            if (System.Text.RegularExpressions.Regex.IsMatch(element.Current.AutomationId, escape_ctrlname))
                            {
                                return i;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return -1;
                }
                else if(ctrlid != 0)
                {
                    // Scans from the end, so when several children share a control ID the last one
                    // in the list wins. With no hit, control falls through to the aaname and idx
                    // rules below.
                    for (int i = children.Count - 1; i >= 0; i--)
                    {
                        if (ctrlid == User32.GetDlgCtrlID(children[i]))
                        {
                            return i;
                        }
                    }
                }

                // The accessible name is consulted only for idx 0. A non-zero idx means the
                // selector asked for a position, which the final rule honours.
                if (idx == 0 && !String.IsNullOrEmpty(aaname))
                {
                    string escape_aaname = "^" + Regex.Escape(aaname)
                        .Replace(@"\*", ".*")
                        .Replace(@"\?", ".");
                    for (int i = 0; i < children.Count; i++)
                    {
                        try
                        {
                            // The window's own accessible object (OBJID_WINDOW) supplies the name
                            // and is disposed right after the comparison. Failures are printed and
                            // the candidate skipped.
                            using (SystemAccessibleObject so = SystemAccessibleObject.FromWindow(children[i], AccessibleObjectID.OBJID_WINDOW))
                            {
                                if (System.Text.RegularExpressions.Regex.IsMatch(so.Name, escape_aaname))
                                {
                                    return i;
                                }
                            }
                        }
                        catch (Exception e) { System.Console.WriteLine(e); }
                    }
                    return -1;
                }

                //default matched aaName first then clsName
                if(idx < children.Count)
                    return idx;
                return -1;
            }

            /// <summary>
            /// Makes a single attempt to turn a selector into an element. The selector has the
            /// shape {"wnd":[top, child, ...], "ctrl":[...], "html":..., plugin fields}. Each stage
            /// narrows mainWnd or ctrlRoot, and any stage that finds nothing returns null at once.
            /// There is no retry here; FindElement and UiElementWait add that.
            /// </summary>
            private UIRobotElement FindElementOnce(string selector)
            {
                JObject selObj = null;
                JArray jwnd = null;
                try
                {
                    // Malformed JSON yields null instead of an exception, so callers treat a bad
                    // selector like a missing element.
                    selObj = JObject.Parse(selector);
                    jwnd = selObj.Value<JArray>("wnd");
                }
                catch (Exception)
                {
                    return null;
                }
                if (jwnd.Count == 0)    //element is Desktop
                    return new UIRobotElement(AutomationElement.RootElement);
                // The first "wnd" entry describes the top-level window: app is a wildcard pattern
                // for the process name, and cls and title are the window class and title.
                string app = (string)jwnd[0]["app"];
                string cls = (string)jwnd[0]["cls"];
                string title = (string)jwnd[0]["title"];

                IntPtr mainWnd = User32.GetDesktopWindow();

                // Top-level windows of the class are searched first. Only if none exist is the
                // whole desktop hierarchy searched, so a real top-level window always beats a
                // nested one.
                List<IntPtr> mainWnds = DesktopUtils.FindChildren(mainWnd, cls, null);
                if (mainWnds.Count == 0)   //if not found in children, lookup in descendants
                    mainWnds = DesktopUtils.FindDescendants(mainWnd, cls, null);

                // The app pattern is prefix-anchored like the other wildcards, and the literal "*"
                // keeps every window whatever its process.
                string escape_app = "^" + Regex.Escape(app)
                    .Replace(@"\*", ".*")
                    .Replace(@"\?", ".");
                // Iterating backwards keeps the indices of unchecked entries valid while entries
                // are removed.
                for (int i = mainWnds.Count - 1; i >= 0; i--)
                {
                    int pid;
                    User32.GetWindowThreadProcessId(mainWnds[i], out pid);
                    //remove mismatched app
                    if (!Regex.IsMatch(DesktopUtils.GetProcessName(pid), escape_app) && app != "*")
                        mainWnds.Remove(mainWnds[i]);
                }
                //move invisible or transparent windows to last, this will not affect title matching priority and invisible windows maybe matched by aaname but not title
                List<IntPtr> invisWnds = new List<IntPtr>();
                // Because this loop runs backwards, hidden windows are collected in reverse. For
                // example, [A(hidden), B, C(transparent)] becomes [B] plus [C, A], giving [B, C,
                // A].
                for (int i = mainWnds.Count - 1; i >= 0; i--)
                {
                    // A window counts as hidden when it is not visible, or when its extended style
                    // has WS_EX_TRANSPARENT set.
                    long exStyle = User32.GetWindowLong(mainWnds[i], GWL_EXSTYLE);
                    if (!User32.IsWindowVisible(mainWnds[i]) || (exStyle & WS_EX_TRANSPARENT) == WS_EX_TRANSPARENT)
                    {
                        invisWnds.Add(mainWnds[i]);
                        mainWnds.Remove(mainWnds[i]);
                    }
                }
                mainWnds.AddRange(invisWnds);
                
                if (mainWnds.Count > 0)
                {
                    // matchIdx records the best candidate and matchTitleList records every title
                    // match. With an empty or "*" title, every window matches, and matchIdx
                    // prefers the first one containing a descendant that matches the next "wnd"
                    // level. For windows [W0, W1] where only W1 holds that child, W1 is chosen. If
                    // neither holds it, the first title match, W0, is used.
                    int matchIdx = -1;
                    List<int> matchTitleList = new List<int>();
                    for (int i = 0; i < mainWnds.Count; i++)
                    {
                        if(String.IsNullOrEmpty(title) || title == "*")
                        {
                            matchTitleList.Add(i);
                            if(jwnd.Count > 1 && MatchDescendants(mainWnds[i], (string)jwnd[1]["cls"], (string)jwnd[1]["title"]))
                            {
                                if(matchIdx < 0)
                                    matchIdx = i;
                            }
                        }
                        else
                        {
                            // Only the first 255 characters of the window text are read, so
                            // patterns are compared against at most that much.
                            StringBuilder name = new StringBuilder(256);
                            User32.GetWindowText(mainWnds[i], name, 256);
                            string escape_title = "^" + Regex.Escape(title)
                                .Replace(@"\*", ".*")
                                .Replace(@"\?", ".");
                            if (Regex.IsMatch(name.ToString(), escape_title))
                            {
                                matchTitleList.Add(i);
                                if (matchIdx < 0)
                                    matchIdx = i;
                            }
                        }
                    }
                    // An explicit title with no matching window fails the whole lookup, even
                    // though class and process matched.
                    if (matchTitleList.Count > 0)
                    {
                        if(matchIdx < 0)
                            matchIdx = matchTitleList.First();
                    }
                    else
                        return null;
                    mainWnd = mainWnds[matchIdx];
                    }
                else
                    return null;

                // A minimized window is restored before its children are searched. The 100 ms
                // pause gives the restore time to take effect before the child walk.
                if (User32.IsIconic(mainWnd))
                {
                    User32.ShowWindow(mainWnd, User32.SW_RESTORE);
                    System.Threading.Thread.Sleep(100);
                }

                //从第二节点开始遍历Wnd，找到对应的Wnd
                for (int i = 1; i < jwnd.Count; i++)
                {
                    // Each later "wnd" entry narrows mainWnd to one child window. aaname and
                    // ctrlname pass through Common.Decode, while cls and title are used as given.
                    // Missing ctrlid and idx default to 0.
                    string childCls = (string)jwnd[i]["cls"];
                    string name = (string)jwnd[i]["title"];
                    string aaname = Common.Decode((string)jwnd[i]["aaname"]);
                    string ctrlname = Common.Decode((string)jwnd[i]["ctrlname"]);
                    int ctrlid = (int)(jwnd[i]["ctrlid"] ?? 0);
                    int idx = (int)(jwnd[i]["idx"] ?? 0);

                    // Direct children are tried first. Only when idx is beyond their count are
                    // deeper descendants appended after them, so direct children keep their low
                    // indices. For idx 2 with one direct child, that child stays at index 0 and
                    // descendants fill the list from index 1.
                    List<IntPtr> children = DesktopUtils.FindChildren(mainWnd, childCls, name);
                    if (idx >= children.Count)
                    {
                        //if not found in children and idx out of range, lookup in descendants
                        children.AddRange(DesktopUtils.FindDescendants(mainWnd, childCls, name));
                    }
                    int matchIdx = -1;
                    if (children != null && children.Count > 0)
                    {
                        matchIdx = MatchCtrlAndAAName(children, ctrlname, ctrlid, aaname, idx);
                    }
                    
                    // UI Automation is tried only when window enumeration found no candidates at
                    // all. When candidates exist but none satisfy the match rules, the lookup
                    // fails instead.
                    if(matchIdx < 0 && children.Count == 0)     //try UIAutomation
                    {
                        var conditions = new List<Condition>();
                        conditions.Add(new PropertyCondition(AutomationElement.ClassNameProperty, childCls));
                        if (name != null && name.Length > 0)
                        {
                            // A name condition is added only when the entry has a title. A
                            // non-empty ctrlname then replaces the title as the expected UI
                            // Automation Name.
                            conditions.Add(new PropertyCondition(AutomationElement.NameProperty, String.IsNullOrEmpty(ctrlname) ? name : ctrlname));
                        }
                        Condition condition = conditions.First();
                        if (conditions.Count > 1)
                        {
                            condition = new AndCondition(conditions.ToArray());
                        }
                        try
                        {
                            AutomationElement mainElement = AutomationElement.FromHandle(mainWnd);

                            // Subtree scope includes mainWnd itself. The found element's native
                            // window handle becomes the next mainWnd.
                            AutomationElement childElement = mainElement.FindFirst(TreeScope.Subtree, condition);
                            if (childElement != null)
                            {
                                children.Add(new IntPtr(childElement.Current.NativeWindowHandle));
                                matchIdx = children.Count - 1;
                            }
                            else
                            {
                                //Some wnds not direct descendants of desktop wnd
                                List<IntPtr> wnds = DesktopUtils.FindChildren(User32.GetDesktopWindow(), childCls, name);
                                foreach (IntPtr wnd in wnds)
                                {
                                    // Covers windows that live directly under the desktop but are
                                    // owned by mainWnd, such as owned dialogs. mainWnd itself is
                                    // excluded, and the first owned match is taken.
                                    if (mainWnd != wnd && mainWnd == User32.GetAncestor(wnd, GA_ROOTOWNER))
                                    {
                                        children.Add(wnd);
                                        matchIdx = children.Count - 1;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    // Any level without a usable match ends the lookup, so every "wnd" entry must
                    // resolve in order.
                    if (children.Count > 0 && matchIdx >= 0)
                    {
                        mainWnd = children[matchIdx];
                    }
                    else
                        return null;
                }

                // ctrlRoot is the UI Automation node that "ctrl" steps descend from. When
                // FromHandle throws, the whole desktop tree is searched for the node with the same
                // native handle.
                AutomationElement ctrlRoot = null;
                try
                {
                    ctrlRoot = AutomationElement.FromHandle(mainWnd);
                }
                catch (Exception)
                {
                    ctrlRoot = AutomationElement.RootElement.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.NativeWindowHandleProperty, (int)mainWnd));
                }

                if (selObj["ctrl"] != null)
                {
                    JArray jctrl = selObj.Value<JArray>("ctrl");
                    // A "role" on the first step selects the MSAA path, which resolves every step
                    // through IAccessible. Otherwise only the UI Automation loop below runs.
                    if (jctrl[0]["role"] != null)
                    {
                        //此时使用传统的IAccessible来进行定位
                        IAccessible pAccessible = null;
                        object pAccessibleChild = null;
                        Rect bound = Rect.Empty;

                        // The first step passes a null pAccessible and later steps pass the
                        // previous result, so each step searches within the previous match. bound
                        // keeps the screen rectangle of the last match, and any unresolved step
                        // fails the lookup.
                        for (int i = 0; i < jctrl.Count; i++)
                        {
                            object role = DesktopUtils.String2Role((string)jctrl[i]["role"]);
                            string aid = Common.Decode((string)jctrl[i]["aid"]);
                            string name = Common.Decode((string)jctrl[i]["name"]);
                            string text = (string)jctrl[i]["text"];
                            int idx = (int)(jctrl[i]["idx"] ?? 0);

                            IAccessible pChild = null;
                            object pChildID = null;
                            Int32 x, y, width, height;

                            DesktopUtils.AAElementFindByIdWrapper(mainWnd, pAccessible, role, aid, name, text, idx, out pChild, out pChildID, out x, out y, out width, out height);
                            if (pChild != null)
                            {
                                pAccessible = pChild;
                                pAccessibleChild = pChildID;
                                bound = new Rect(x, y, width, height);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        if (pAccessible != null)
                        {
                            // The returned element carries the window's UI Automation node
                            // together with the accessible object, the child ID and the bounds,
                            // because an MSAA match may have no UI Automation node of its own.
                            return new UIRobotElement(AutomationElement.FromHandle(mainWnd), pAccessible, pAccessibleChild, bound);
                        }
                    }

                    //此时使用uiautomation进行定位
                    for (int i = 0; i < jctrl.Count; i++)
                    {
                        // Each step filters by cid, name and aid under the current ctrlRoot, then
                        // picks entry idx. Descendants are appended only when idx exceeds the
                        // direct matches. With idx 1 and one direct match, the first appended
                        // descendant is chosen.
                        int cid = (int)(jctrl[i]["cid"] ?? 0);
                        string aid = Common.Decode((string)jctrl[i]["aid"]);
                        string name = Common.Decode((string)jctrl[i]["name"]);
                        string text = (string)jctrl[i]["text"];
                        int idx = (int)(jctrl[i]["idx"] ?? 0);

                        List<AutomationElement> children = DesktopUtils.UIAControlFindChildren(ctrlRoot, cid, name, aid);
                        if (idx >= children.Count)
                        {
                            children.AddRange(DesktopUtils.UIAControlFindDescendants(ctrlRoot, cid, name, aid));
                        }

                        if (children.Count > 0 && idx < children.Count)
                        {
                            ctrlRoot = children[idx];
                        }
                        else
                            return null;
                    }
                }

                // An "html" selector gets an HTML element only when the resolved node's class is
                // "Internet Explorer_Server". Otherwise resolution continues below, and a failing
                // HTML constructor returns null.
                if (selObj.Property("html") != null)
                {
                    string className = ctrlRoot.Current.ClassName;
                    //<HTML,Internet Explorer_Server>
                    try
                    {
                        if (className == "Internet Explorer_Server")
                        {
                            return new UIRobotHtmlElement(ctrlRoot, selector);
                        }
                    }
                    catch (Exception e)
                    {
                    System.Console.WriteLine("element null" + e.Message);

                        return null;
                    }
                }

                // A plugin module handles the element when the selector has the module's
                // SelectorField property, the module's ProcessFilter contains the process name,
                // and the node's class matches one of KeyClasses as a prefix wildcard. The first
                // such module and pattern win. A failing plugin constructor returns null instead
                // of falling back to a plain element.
                string processName = DesktopUtils.GetProcessName(ctrlRoot.Current.ProcessId);
                //plugin or normal desktop app
                foreach (PluginModule module in UIRobotPluginTemplateElement._pluginModules)
                {
                    if (selObj.Property(module.SelectorField) != null
                        && module.ProcessFilter.IndexOf(processName) != -1)
                    {
                        foreach (string pattern in module.KeyClasses)
                        {
                            string escape_cls = "^" + Regex.Escape(pattern)
                            .Replace(@"\*", ".*")
                            .Replace(@"\?", ".");
                            if (Regex.IsMatch(ctrlRoot.Current.ClassName, escape_cls))
                            {
                                try
                                {
                                    return new UIRobotPluginTemplateElement(module, ctrlRoot, selector);
                                }
                                catch (Exception e)
                                {
                                    System.Console.WriteLine(e.Message);
                                    return null;
                                }
                            }
                        }
                    }
                }

                // With no special handler, the name and bounds are written to the console and a
                // plain element wrapping ctrlRoot is returned.
                var rootName = ctrlRoot.GetCurrentPropertyValue(AutomationElement.NameProperty) as string;
                Console.WriteLine("result:title={0}", rootName);
                Console.WriteLine(ctrlRoot.Current.BoundingRectangle);
                return new UIRobotElement(ctrlRoot);
            }

            /// <summary>
            /// Makes one lookup attempt between the configured before and after delays, with no
            /// retry. The delays' stop results are ignored.
            /// </summary>
            public IUIRobotElement UiElementFind(string objUiElement, string dictOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(dictOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                UIRobotElement element = FindElementOnce(objUiElement);
                InterruptibleDelay(optArgs.iDelayAfter);
                return element;
            }

            /// <summary>
            /// Resolves each array item by re-serializing it as its own selector. Unresolved items
            /// stay in the result as null, so output positions match input positions. Any
            /// exception, such as invalid array JSON, makes the whole call return null after the
            /// after-delay.
            /// </summary>
            public IUIRobotElement[] UiElementFindAll(string arrElement, string dictOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(dictOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                List<UIRobotElement> elementList = new List<UIRobotElement>();
                try
                {
                    JArray jarr = JArray.Parse(arrElement);
                    foreach (JToken jtok in jarr)
                    {
                        UIRobotElement element = FindElementOnce(JsonConvert.SerializeObject(jtok));
                        elementList.Add(element);
                    }
                }
                catch (Exception)
                {
                    InterruptibleDelay(optArgs.iDelayAfter);
                    return null;
                }
                InterruptibleDelay(optArgs.iDelayAfter);
                return elementList.ToArray();
            }

            public bool UiElementExists(string objUiElement, string dictOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(dictOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                // Only existence matters, so the element is disposed immediately. A using block
                // accepts a null value.
                using (UIRobotElement element = FindElementOnce(objUiElement))
                {
                    if (element == null)
                    {
                        InterruptibleDelay(optArgs.iDelayAfter);
                        return false;
                    }
                }
                InterruptibleDelay(optArgs.iDelayAfter);
                return true;
            }

            /// <summary>
            /// Polls once per second. "show" (case-insensitive) waits for the element to appear,
            /// and any other mode waits for it to vanish. The deadline is whole seconds from
            /// timeOut / 1000, so the default 1000 gives 1 s. Running out of time throws "Wait
            /// timeout.", while a stop request or an IsStop failure ends the wait quietly.
            /// </summary>
            public void UiElementWait(string objUiElement, string sMode = "show", int timeOut = 1000, string dictOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(dictOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                DateTime dtEnd = DateTime.Now.AddSeconds(timeOut / 1000);
                bool bWaitShow = sMode.Equals("show", StringComparison.OrdinalIgnoreCase);
                // When waiting for an element to vanish, the element can first be brought to the
                // front. Attaching to the foreground window's input thread lets
                // SetForegroundWindow take effect. The thread is detached right after, and the
                // window gets 100 ms to settle.
                if (optArgs.bSetForeground && !bWaitShow)
                {
                    UIRobotElement element = FindElementOnce(objUiElement);
                    if (element != null)
                    {
                        IntPtr hwndForeground = User32.GetForegroundWindow();
                        if ((int)hwndForeground != element.GetValidHandle() && (int)hwndForeground != element.GetMainHandle())
                        {
                            try
                            {
                                int currentThreadID = Kernel32.GetCurrentThreadId();
                                int foregroundProcessId = 0;
                                int foregroundThreadId = User32.GetWindowThreadProcessId(hwndForeground, out foregroundProcessId);
                                User32.AttachThreadInput((IntPtr)currentThreadID, (IntPtr)foregroundThreadId, 1);
                                User32.SetForegroundWindow((IntPtr)element.GetValidHandle());
                                User32.AttachThreadInput((IntPtr)currentThreadID, (IntPtr)foregroundThreadId, 0);
                                InterruptibleDelay(100);
                            }
                            catch (Exception e) { Console.WriteLine(e); }
                        }
                    }
                }
                do
                {
                    UIRobotElement element = FindElementOnce(objUiElement);
                    if ((bWaitShow && element != null) || (!bWaitShow && element == null))
                        break;

                    // The deadline is checked only after a failed attempt, so at least one attempt
                    // is always made, even with a zero timeout.
                    if (DateTime.Compare(DateTime.Now, dtEnd) >= 0)
                        throw new Exception("Wait timeout.");
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        if (IsStop())
                            break;
                    }
                    catch (Exception) { break; }
                }
                while (true);
                InterruptibleDelay(optArgs.iDelayAfter);
            }

            public IUIRobotElement UiElementFromHandle(int handle)
            {
                // Wraps any window handle directly, with no selector matching.
                return new UIRobotElement(AutomationElement.FromHandle((IntPtr)handle));
            }

            /// <summary>
            /// Scrapes across pages. Each round finds the element, with up to 5 s of retries, and
            /// appends its scraped items until maxResult is reached. It then clicks the next-link
            /// element and waits iDelayBetweenMS. The loop stops when the element or next link is
            /// missing, the limit is hit, no next link is configured, or page reaches maxPage.
            /// Results gathered so far are always returned as a JSON array.
            /// </summary>
            public string UiElementDataScrap(string objUiElement, string objExtractMetaData, string dictOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(dictOption);
                JArray totalResult = new JArray();
                int maxPage = optArgs.iMaxNumberOfPage;
                int maxResult = optArgs.iMaxNumberOfResult;
                // A limit of -1 is treated as 65535 items.
                if(maxResult == -1)
                    maxResult = ushort.MaxValue;    //set maxResult to maximum number of the unsigned short
                int result = 0;
                int page = 0;
                do
                {
                    JArray jArr;
                    using (IUIRobotElement element = FindElement(objUiElement, 5000))
                    {
                        if (element == null)
                        {
                            break;
                        }
                        else 
                            jArr = JArray.Parse(element.UiElementDataScrap(objExtractMetaData, dictOption));
                    }
                    // With maxResult 25 and 10 items per page, pages one and two add 10 each, and
                    // page three stops after 5, giving exactly 25.
                    foreach (JToken jtok in jArr)
                    {
                        totalResult.Add(jtok);
                        result++;
                        if (result >= maxResult)
                            break;
                    }
                    ++page;

                    // page is incremented before this test, so a maxPage of 0 or less still
                    // scrapes exactly one page.
                    if (result >= maxResult || optArgs.objNextLinkElement == null || page >= maxPage)
                        break;

                    using (UIRobotElement nextElement = FindElementOnce(JsonConvert.SerializeObject(optArgs.objNextLinkElement)))
                    {
                        if (nextElement != null)
                        {
                            // The next link is clicked through the element's own MouseAction with
                            // the "uia" simulate option rather than by raw input.
                            nextElement.MouseAction("left", "click", 10000, "{\"sSimulate\":\"uia\"}");
                        }
                        else
                            break;
                    }
                    System.Threading.Thread.Sleep(optArgs.iDelayBetweenMS);
                }
                while (true);

                return JsonConvert.SerializeObject(totalResult);
            }

            public string MouseGetPos()
            {
                // Returns the cursor position in screen pixels as {"x":..,"y":..}.
                JObject jobj = new JObject();
                User32.POINT ptCursor;
                User32.GetCursorPos(out ptCursor);
                jobj["x"] = ptCursor.x;
                jobj["y"] = ptCursor.y;
                return JsonConvert.SerializeObject(jobj);
            }

            /// <summary>
            /// With bRelative, x and y are offsets added to the current cursor position. Otherwise
            /// they are absolute screen pixels.
            /// </summary>
            public void MouseMove(int x, int y, bool bRelative = false, string sOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(sOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                int cx = x;
                int cy = y;
                if (bRelative)
                {
                    User32.POINT curPoint;
                    User32.GetCursorPos(out curPoint);
                    cx = curPoint.x + cx;
                    cy = curPoint.y + cy;
                }
                // Absolute mouse_event coordinates run from 0 to 65535 across the primary screen.
                // On a 1920-wide screen, x 960 gives 960*65535/1919 = 32784.57, plus 0.99 is
                // 32785.56, which truncates to 32785. x 1919 maps to 65535.
                int nx = (int)(cx * 65535.0 / (User32.GetSystemMetrics(User32.SM_CXSCREEN) - 1) + 0.99);
                int ny = (int)(cy * 65535.0 / (User32.GetSystemMetrics(User32.SM_CYSCREEN) - 1) + 0.99);
                User32.mouse_event(User32.MOUSEEVENTF_MOVE | User32.MOUSEEVENTF_ABSOLUTE, nx, ny, 0, 0);
                InterruptibleDelay(optArgs.iDelayAfter);
            }

            /// <summary>
            /// Clicks wherever the cursor already is. Modifier downs, the button events and
            /// modifier ups go into one SendInput batch, so other input cannot slip between them.
            /// Enum.TryParse is case-sensitive, and an unparsable string leaves the enum at its
            /// default value.
            /// </summary>
            public void MouseClick(string sButton = "left", string sAction = "click", string sKeyModifiers = null, string sOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(sOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                Common.MouseButtonType iButton;
                Enum.TryParse(sButton, out iButton);
                Common.MouseActionType iType;
                Enum.TryParse(sAction, out iType);

                List<User32.INPUT> keyDownList = new List<User32.INPUT>();
                List<User32.INPUT> keyUpList = new List<User32.INPUT>();
                FillKeyList(sKeyModifiers, ref keyDownList, ref keyUpList);

                User32.POINT ptCursor;
                User32.GetCursorPos(out ptCursor);

                List<User32.INPUT> inputList = new List<User32.INPUT>();
                inputList.AddRange(keyDownList);

                User32.INPUT[] inputMessage = new User32.INPUT[2];
                inputMessage[0].type = inputMessage[1].type = User32.INPUT_MOUSE;
                inputMessage[0].mi.dx = inputMessage[1].mi.dx = ptCursor.x;
                inputMessage[0].mi.dy = inputMessage[1].mi.dy = ptCursor.y;
                switch (iButton)
                {
                    case Common.MouseButtonType.left:
                        inputMessage[0].mi.dwFlags = User32.MOUSEEVENTF_LEFTDOWN;
                        inputMessage[1].mi.dwFlags = User32.MOUSEEVENTF_LEFTUP;
                        break;

                    case Common.MouseButtonType.right:
                        inputMessage[0].mi.dwFlags = User32.MOUSEEVENTF_RIGHTDOWN;
                        inputMessage[1].mi.dwFlags = User32.MOUSEEVENTF_RIGHTUP;
                        break;

                    case Common.MouseButtonType.middle:
                        inputMessage[0].mi.dwFlags = User32.MOUSEEVENTF_MIDDLEDOWN;
                        inputMessage[1].mi.dwFlags = User32.MOUSEEVENTF_MIDDLEUP;
                        break;

                    default:
                        break;
                }
                inputMessage[0].mi.time = inputMessage[1].mi.time = 0;
                inputMessage[0].mi.dwExtraInfo = inputMessage[1].mi.dwExtraInfo = IntPtr.Zero;
                inputMessage[0].mi.mouseData = inputMessage[1].mi.mouseData = 0;

                // click sends down then up, and dbclick sends that pair twice. down sends only the
                // press, and every other action sends only the release.
                if (iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                {
                    inputList.AddRange(inputMessage);
                    if (iType == Common.MouseActionType.dbclick)
                        inputList.AddRange(inputMessage);
                }
                else if (iType == Common.MouseActionType.down)
                    inputList.Add(inputMessage[0]);
                else
                    inputList.Add(inputMessage[1]);
                // Modifier releases come last, after the button events, so the click is seen with
                // the modifiers held.
                inputList.AddRange(keyUpList);

                try
                {
                    User32.SendInput((uint)inputList.Count, inputList.ToArray(),
                               Marshal.SizeOf(typeof(User32.INPUT)));
                }
                catch (Exception e) { Console.WriteLine(e.Message); }

                InterruptibleDelay(optArgs.iDelayAfter);
            }

            /// <summary>
            /// Drags by moving the cursor to the start, pressing modifiers and the button, moving
            /// in steps 100 ms apart, then releasing the button and modifiers. Only "right" and
            /// "middle" select those buttons; anything else drags with the left button.
            /// </summary>
            public void MouseDrag(int sx, int sy, int dx, int dy, string sButton = "left", string sKeyModifiers = null, string sOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(sOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                User32.SetCursorPos(sx, sy);
                List<User32.INPUT> keyDownList = new List<User32.INPUT>();
                List<User32.INPUT> keyUpList = new List<User32.INPUT>();
                FillKeyList(sKeyModifiers, ref keyDownList, ref keyUpList);
                if (keyDownList.Count > 0)
                    User32.SendInput((uint)keyDownList.Count, keyDownList.ToArray(), Marshal.SizeOf(typeof(User32.INPUT)));
                uint buttonDown = sButton == "right" ? User32.MOUSEEVENTF_RIGHTDOWN : sButton == "middle" ? User32.MOUSEEVENTF_MIDDLEDOWN : User32.MOUSEEVENTF_LEFTDOWN;
                uint buttonUp = sButton == "right" ? User32.MOUSEEVENTF_RIGHTUP : sButton == "middle" ? User32.MOUSEEVENTF_MIDDLEUP : User32.MOUSEEVENTF_LEFTUP;
                // The path is split into steps of about 80 pixels. A 200-pixel drag gives ceil(2.5
                // + 0.01) = 3 steps. The 0.01 makes a zero-length drag still take one step, so the
                // later division never divides by zero.
                int stepCount = (int)Math.Ceiling(Math.Sqrt((Math.Abs(dx - sx) * Math.Abs(dx - sx) + Math.Abs(dy - sy) * Math.Abs(dy - sy))) / 80 + 0.01);
                int interval = 100;
                //button down
                User32.mouse_event(buttonDown, 0, 0, 0, 0);
                System.Threading.Thread.Sleep(interval);
                // The integer division can leave a remainder. For 0 to 200 in 3 steps, stepX is 66
                // and the moves go to 0, 66, then exactly 200, because the last step snaps to the
                // destination.
                int stepX = (dx - sx) / stepCount, stepY = (dy - sy) / stepCount;
                //move
                for (int i = 0; i < stepCount; i++)
                {
                    int cx = sx + i * stepX, cy = sy + i * stepY;
                    if (i == stepCount - 1)
                    {
                        cx = dx;
                        cy = dy;
                    }
                    int nx = (int)(cx * 65535.0 / (User32.GetSystemMetrics(User32.SM_CXSCREEN) - 1) + 0.99);
                    int ny = (int)(cy * 65535.0 / (User32.GetSystemMetrics(User32.SM_CYSCREEN) - 1) + 0.99);
                    User32.mouse_event(User32.MOUSEEVENTF_MOVE | User32.MOUSEEVENTF_ABSOLUTE, nx, ny, 0, 0);
                    System.Threading.Thread.Sleep(interval);
                }

                //button up
                User32.mouse_event(buttonUp, 0, 0, 0, 0);
                if (keyUpList.Count > 0)
                    User32.SendInput((uint)keyUpList.Count, keyUpList.ToArray(), Marshal.SizeOf(typeof(User32.INPUT)));
                InterruptibleDelay(optArgs.iDelayAfter);
            }

            /// <summary>
            /// Sends |iCount| wheel notches of WHEEL_DELTA, 50 ms apart. A positive count scrolls
            /// forward and a negative one backward, and 0 sends nothing. A stop request ends the
            /// notches early, but the modifiers are still released.
            /// </summary>
            public void MouseWheel(int iCount, string sKeyModifiers, string sOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(sOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                List<User32.INPUT> keyDownList = new List<User32.INPUT>();
                List<User32.INPUT> keyUpList = new List<User32.INPUT>();
                FillKeyList(sKeyModifiers, ref keyDownList, ref keyUpList);

                if (keyDownList.Count > 0)
                {
                    try
                    {
                        User32.SendInput((uint)keyDownList.Count, keyDownList.ToArray(),
                                   Marshal.SizeOf(typeof(User32.INPUT)));
                    }
                    catch (Exception e) { Console.WriteLine(e.Message); }
                }

                int dir = iCount > 0 ? 1 : -1;
                int movecount = Math.Abs(iCount);
                for (int i = 0; i < movecount; i++)
                {
                    User32.mouse_event(User32.MOUSEEVENTF_WHEEL, 0, 0, dir * User32.WHEEL_DELTA, 0);
                    if (InterruptibleDelay(50))
                        break;
                }

                if (keyUpList.Count > 0)
                {
                    try
                    {
                        User32.SendInput((uint)keyUpList.Count, keyUpList.ToArray(),
                                   Marshal.SizeOf(typeof(User32.INPUT)));
                    }
                    catch (Exception e) { Console.WriteLine(e.Message); }
                }
                InterruptibleDelay(optArgs.iDelayAfter);
            }

            /// <summary>
            /// Matches "Alt", "Ctrl", "Shift" and "Win" as case-sensitive substrings, so a JSON
            /// list such as ["Ctrl","Shift"] or a plain "Ctrl+Shift" both work. Null, "none" and
            /// "[]" add nothing. Press and release entries are appended in the same order, Alt,
            /// Ctrl, Shift, Win, to the two lists the caller sends around its own events.
            /// </summary>
            private static void FillKeyList(string sKeyModifiers, ref List<User32.INPUT> keyDownList, ref List<User32.INPUT> keyUpList)
            {
                if (sKeyModifiers != null && sKeyModifiers != "none" && sKeyModifiers != "[]")
                {
                    string sRealKeyModifiers = sKeyModifiers;
                    //Alt key
                    if (sKeyModifiers.IndexOf("Alt") != -1)
                    {
                        User32.INPUT[] keyInputs = new User32.INPUT[2];
                        keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                        keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                        keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                        keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)Common.VK_MENU;
                        keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(Common.VK_MENU, 0);

                        keyDownList.Add(keyInputs[0]);
                        keyUpList.Add(keyInputs[1]);
                    }
                    //Ctrl key
                    if (sRealKeyModifiers.IndexOf("Ctrl") != -1)
                    {
                        User32.INPUT[] keyInputs = new User32.INPUT[2];
                        keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                        keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                        keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                        keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)Common.VK_CONTROL;
                        keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(Common.VK_CONTROL, 0);

                        keyDownList.Add(keyInputs[0]);
                        keyUpList.Add(keyInputs[1]);
                    }
                    //Shift key
                    if (sRealKeyModifiers.IndexOf("Shift") != -1)
                    {
                        User32.INPUT[] keyInputs = new User32.INPUT[2];
                        keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                        keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                        keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                        keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)Common.VK_SHIFT;
                        keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(Common.VK_SHIFT, 0);

                        keyDownList.Add(keyInputs[0]);
                        keyUpList.Add(keyInputs[1]);
                    }
                    //Windows button key
                    if (sRealKeyModifiers.IndexOf("Win") != -1)
                    {
                        User32.INPUT[] keyInputs = new User32.INPUT[2];
                        keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                        keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                        keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                        keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)Common.VK_WIN;
                        keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(Common.VK_WIN, 0);

                        keyDownList.Add(keyInputs[0]);
                        keyUpList.Add(keyInputs[1]);
                    }
                }
            }

            /// <summary>
            /// In Simulate mode, cx and cy are screen pixels: the real cursor moves there and the
            /// whole sequence goes out as one SendInput batch. In any other mode, messages are
            /// posted to hWnd with cx in the low word and cy in the high word of lParam. For (10,
            /// 20) that is 10 + 20*65536 = 1310730.
            /// </summary>
            public static void MouseSimulateOrMessage(IntPtr hWnd,
                                                    int cx,
                                                    int cy,
                                                    Common.MouseButtonType iButton,
                                                    Common.MouseActionType iType,
                                                    OptionalArgs optArgs)
            {
                if (optArgs.sSimulate == Common.SimulateModel.Simulate)
                {
                    User32.SetCursorPos(cx, cy);

                    List<User32.INPUT> keyDownList = new List<User32.INPUT>();
                    List<User32.INPUT> keyUpList = new List<User32.INPUT>();
                    if (optArgs.sKeyModifiers != null && optArgs.sKeyModifiers != "none" && optArgs.sKeyModifiers != "[]")
                    {
                        FillKeyList(optArgs.sKeyModifiers, ref keyDownList, ref keyUpList);
                    }

                    List<User32.INPUT> inputList = new List<User32.INPUT>();
                    inputList.AddRange(keyDownList);

                    User32.INPUT[] inputMessage = new User32.INPUT[2];
                    inputMessage[0].type = inputMessage[1].type = User32.INPUT_MOUSE;
                    inputMessage[0].mi.dx = inputMessage[1].mi.dx = cx;
                    inputMessage[0].mi.dy = inputMessage[1].mi.dy = cy;
                    switch (iButton)
                    {
                        case Common.MouseButtonType.left:
                            inputMessage[0].mi.dwFlags = User32.MOUSEEVENTF_LEFTDOWN;
                            inputMessage[1].mi.dwFlags = User32.MOUSEEVENTF_LEFTUP;
                            break;

                        case Common.MouseButtonType.right:
                            inputMessage[0].mi.dwFlags = User32.MOUSEEVENTF_RIGHTDOWN;
                            inputMessage[1].mi.dwFlags = User32.MOUSEEVENTF_RIGHTUP;
                            break;

                        case Common.MouseButtonType.middle:
                            inputMessage[0].mi.dwFlags = User32.MOUSEEVENTF_MIDDLEDOWN;
                            inputMessage[1].mi.dwFlags = User32.MOUSEEVENTF_MIDDLEUP;
                            break;

                        default:
                            break;
                    }
                    inputMessage[0].mi.time = inputMessage[1].mi.time = 0;
                    inputMessage[0].mi.dwExtraInfo = inputMessage[1].mi.dwExtraInfo = IntPtr.Zero;
                    inputMessage[0].mi.mouseData = inputMessage[1].mi.mouseData = 0;

                    // Same mapping as MouseClick: click sends down and up, dbclick sends that pair
                    // twice, down sends only the press, and anything else sends only the release.
                    if (iType == Common.MouseActionType.click || iType == Common.MouseActionType.dbclick)
                    {
                        inputList.AddRange(inputMessage);
                        if (iType == Common.MouseActionType.dbclick)
                            inputList.AddRange(inputMessage);
                    }
                    else if (iType == Common.MouseActionType.down)
                        inputList.Add(inputMessage[0]);
                    else
                        inputList.Add(inputMessage[1]);
                    inputList.AddRange(keyUpList);

                    try
                    {
                        User32.SendInput((uint)inputList.Count, inputList.ToArray(),
                                   Marshal.SizeOf(typeof(User32.INPUT)));
                    }
                    catch (Exception e) { Logger.Instance.D(CLASS_NAME, e.Message, 992); }
                }
                else
                {
                    //send mouse move message first, maybe the window need
                    User32.PostMessage(hWnd, User32.WM_MOUSEMOVE, 0, cx + (cy << 16));
                    // In message mode a double click is two down/up pairs 10 ms apart, not a
                    // double-click message. Every other action breaks out after the first pass.
                    // The middle-button press carries no key-state flag, unlike left and right.
                    for (int i = 0; i < 2; i++)
                    {
                        //send mouse down/up
                        switch (iButton)
                        {
                            case Common.MouseButtonType.left:
                                if (iType != Common.MouseActionType.up)
                                    User32.PostMessage(hWnd, User32.WM_LBUTTONDOWN, User32.MK_LBUTTON, cx + (cy << 16));
                                if (iType != Common.MouseActionType.down)
                                    User32.PostMessage(hWnd, User32.WM_LBUTTONUP, 0, cx + (cy << 16));
                                break;

                            case Common.MouseButtonType.right:
                                if (iType != Common.MouseActionType.up)
                                    User32.PostMessage(hWnd, User32.WM_RBUTTONDOWN, User32.MK_RBUTTON, cx + (cy << 16));
                                if (iType != Common.MouseActionType.down)
                                    User32.PostMessage(hWnd, User32.WM_RBUTTONUP, 0, cx + (cy << 16));
                                break;

                            case Common.MouseButtonType.middle:
                                if (iType != Common.MouseActionType.up)
                                    User32.PostMessage(hWnd, User32.WM_MBUTTONDOWN, 0, cx + (cy << 16));
                                if (iType != Common.MouseActionType.down)
                                    User32.PostMessage(hWnd, User32.WM_MBUTTONUP, 0, cx + (cy << 16));
                                break;
                        }
                        if (iType != Common.MouseActionType.dbclick)
                            break;
                        InterruptibleDelay(10);
                    }
                }
            }

            /// <summary>
            /// Simulate mode moves the real cursor using the same 0-65535 normalization as
            /// MouseMove. Message mode only posts a mouse-move to hWnd at client coordinates.
            /// </summary>
            public static void HoverSimulateOrMessage(IntPtr hWnd,
                        int cx,
                        int cy,
                        OptionalArgs optArgs)
            {
                if (optArgs.sSimulate == Common.SimulateModel.Simulate)
                {
                    int nx = (int)(cx * 65535.0 / (User32.GetSystemMetrics(User32.SM_CXSCREEN) - 1) + 0.99);
                    int ny = (int)(cy * 65535.0 / (User32.GetSystemMetrics(User32.SM_CYSCREEN) - 1) + 0.99);
                    User32.mouse_event(User32.MOUSEEVENTF_MOVE | User32.MOUSEEVENTF_ABSOLUTE, nx, ny, 0, 0);
                }
                else
                {
                    //Send WM_MOUSEMOVE
                    User32.PostMessage(hWnd, User32.WM_MOUSEMOVE, 0, cx + (cy << 16));
                }
            }

            /// <summary>
            /// Types sText into hWnd's thread. It first finds that thread's focused window, falling
            /// back to hWnd, and attaches this thread's input to it until the end. Simulate mode
            /// sends virtual-key presses for characters the keyboard layout can produce and Unicode
            /// packets for the rest. Message mode posts one IME character message per character.
            /// Keys are spaced 20-24 ms apart when the requested delay is under 20 ms, and a stop
            /// request ends typing early.
            /// </summary>
            public static void KeyboardSimulateOrMessageString(IntPtr hWnd,
                        string sText, int iDelayBetweenKeys, OptionalArgs optArgs)
            {
                System.Threading.Thread.Sleep(200);
                int processId = 0;
                int threadId = User32.GetWindowThreadProcessId(hWnd, out processId);
                User32.GUITHREADINFO guiThreadInfo = new User32.GUITHREADINFO();
                guiThreadInfo.cbSize = Marshal.SizeOf(guiThreadInfo);
                User32.GetGUIThreadInfo(threadId, ref guiThreadInfo);
                IntPtr focusWnd = guiThreadInfo.hwndFocus;
                //distribute to main wnd if unable to get focus wnd 
                if (focusWnd == IntPtr.Zero)
                    focusWnd = hWnd;
                User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)threadId, 1);
                System.Threading.Thread.Sleep(75);
                Random rnd = new Random();

                char[] ch = sText.ToCharArray();
                if (optArgs.sSimulate == Common.SimulateModel.Simulate)
                {
                    foreach (char c in ch)
                    {
                        User32.INPUT[] keyInputs = new User32.INPUT[2];
                        if (c >= 0 && c < 256)
                        {
                            // VkKeyScan returns -1 for characters the current layout cannot type,
                            // which sends them down the Unicode path. Otherwise the low byte is
                            // the virtual key and bit 0 of the high byte means Shift is needed.
                            short vk = User32.VkKeyScan(c);
                            if (vk != -1)
                            {
                                bool bShift = (vk >> 8 & 0x01) != 0;

                                // With Caps Lock on, letters need the opposite Shift state. For
                                // 'A', Shift is normally required, but with Caps Lock on it is
                                // dropped because Caps Lock already capitalizes.
                                if ((User32.GetKeyState(Common.VK_CAPITAL) & 0x1) != 0)
                                {
                                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                                        bShift = !bShift;
                                }
                                keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                                keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                                // Shift is pressed on its own, sent with count 1, just before the
                                // character key, and released 20 ms after it, reusing slot 0 each
                                // time.
                                if (bShift)
                                {
                                    keyInputs[0].ki.wVk = Common.VK_SHIFT;
                                    keyInputs[0].ki.wScan = (short)User32.MapVirtualKey(Common.VK_SHIFT, 0);
                                    User32.SendInput(1, keyInputs,
                                        Marshal.SizeOf(typeof(User32.INPUT)));
                                    System.Threading.Thread.Sleep(20);
                                }

                                keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)(vk & 0xFF);
                                keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(vk & 0xFF, 0);

                                keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                                User32.SendInput(2, keyInputs,
                                        Marshal.SizeOf(typeof(User32.INPUT)));
                                if (bShift)
                                {
                                    System.Threading.Thread.Sleep(20);
                                    keyInputs[0].ki.wVk = Common.VK_SHIFT;
                                    keyInputs[0].ki.wScan = (short)User32.MapVirtualKey(Common.VK_SHIFT, 0);
                                    keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                                    User32.SendInput(1, keyInputs,
                                        Marshal.SizeOf(typeof(User32.INPUT)));
                                }
                                if (InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + rnd.Next(5) : iDelayBetweenKeys))
                                    break;
                                // Skips the Unicode fallback below, since the character was
                                // already sent as a virtual key.
                                continue;
                            }
                        }
                        // Unicode packets carry the UTF-16 code unit in wScan with no virtual key.
                        // Characters outside the BMP go as two separate surrogate units, one per
                        // loop pass.
                        keyInputs[0].type = User32.INPUT_KEYBOARD;
                        keyInputs[0].ki.wVk = 0;
                        keyInputs[0].ki.wScan = (short)c;
                        keyInputs[0].ki.dwFlags = User32.KEYEVENTF_UNICODE;
                        keyInputs[0].ki.time = 0;
                        keyInputs[0].ki.dwExtraInfo = IntPtr.Zero;

                        keyInputs[1].type = User32.INPUT_KEYBOARD;
                        keyInputs[1].ki.wVk = 0;
                        keyInputs[1].ki.wScan = (short)c;
                        keyInputs[1].ki.dwFlags = User32.KEYEVENTF_UNICODE | User32.KEYEVENTF_KEYUP;
                        keyInputs[1].ki.time = 0;
                        keyInputs[1].ki.dwExtraInfo = IntPtr.Zero;
                        User32.SendInput((uint)keyInputs.Length, keyInputs,
                                       Marshal.SizeOf(typeof(User32.INPUT)));
                        if (InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + rnd.Next(5) : iDelayBetweenKeys))
                            break;
                    }
                }
                else
                {
                    foreach (char c in ch)
                    {
                        User32.PostMessage(focusWnd, WM_IME_CHAR, c, 0);
                        if (InterruptibleDelay(iDelayBetweenKeys < 20 ? 20 + rnd.Next(5) : iDelayBetweenKeys))
                            break;
                    }
                }
                User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)threadId, 0);
            }

            /// <summary>
            /// The low byte of iKeyCode is the virtual key and bit 8 requests Shift, matching the
            /// VkKeyScan layout. Modifiers named in the options take priority over that bit.
            /// Simulate mode sends modifiers, the key and modifier releases with 70 ms gaps.
            /// Message mode posts key messages to the focused window and presses modifiers through
            /// keybd_event. sAction "down" or "up" sends one half, and anything else sends a full
            /// press.
            /// </summary>
            public static void KeyboardSimulateOrMessageKeyCode(IntPtr hWnd,
                                                        int iKeyCode,
                                                        string sAction,
                                                        OptionalArgs optArgs)
            {
                //wait a moment
                System.Threading.Thread.Sleep(200);
                int processId = 0;
                int threadId = User32.GetWindowThreadProcessId(hWnd, out processId);
                User32.GUITHREADINFO guiThreadInfo = new User32.GUITHREADINFO();
                guiThreadInfo.cbSize = Marshal.SizeOf(guiThreadInfo);
                User32.GetGUIThreadInfo(threadId, ref guiThreadInfo);
                IntPtr focusWnd = guiThreadInfo.hwndFocus;
                //distribute to main wnd if unable to get focus wnd 
                if (focusWnd == IntPtr.Zero)
                    focusWnd = hWnd;
                User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)threadId, 1);
                System.Threading.Thread.Sleep(75);

                List<User32.INPUT> keyDownList = new List<User32.INPUT>();
                List<User32.INPUT> keyUpList = new List<User32.INPUT>();
                if (optArgs.sKeyModifiers != null && optArgs.sKeyModifiers != "none" && optArgs.sKeyModifiers != "[]")
                {
                    FillKeyList(optArgs.sKeyModifiers, ref keyDownList, ref keyUpList);
                }
                else if ((iKeyCode >> 8 & 0x01) != 0)
                {
                    User32.INPUT[] keyInputs = new User32.INPUT[2];
                    keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                    keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                    keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                    keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)Common.VK_SHIFT;
                    keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(Common.VK_SHIFT, 0);

                    keyDownList.Add(keyInputs[0]);
                    keyUpList.Add(keyInputs[1]);
                }

                if (optArgs.sSimulate == Common.SimulateModel.Simulate)
                {
                    if (keyDownList.Count > 0)
                    {
                        User32.SendInput((uint)keyDownList.Count, keyDownList.ToArray(), Marshal.SizeOf(typeof(User32.INPUT)));
                        System.Threading.Thread.Sleep(70);
                    }

                    User32.INPUT[] keyInputs = new User32.INPUT[2];
                    if (iKeyCode != -1)
                    {
                        keyInputs[0].type = keyInputs[1].type = User32.INPUT_KEYBOARD;
                        keyInputs[0].ki.dwFlags = User32.KEYEVENTF_KEYDOWN;
                        keyInputs[1].ki.dwFlags = User32.KEYEVENTF_KEYUP;
                        keyInputs[0].ki.wVk = keyInputs[1].ki.wVk = (short)(iKeyCode & 0xFF);
                        keyInputs[0].ki.wScan = keyInputs[1].ki.wScan = (short)User32.MapVirtualKey(iKeyCode & 0xFF, 0);
                    }

                    // Unknown actions, including the default "press", send key down followed by
                    // key up.
                    List<User32.INPUT> keyPressList = new List<User32.INPUT>();
                    if (sAction == "down")
                        keyPressList.Add(keyInputs[0]);
                    else if (sAction == "up")
                        keyPressList.Add(keyInputs[1]);
                    else
                    {
                        keyPressList.Add(keyInputs[0]);
                        keyPressList.Add(keyInputs[1]);
                    }

                    User32.SendInput((uint)keyPressList.Count, keyPressList.ToArray(), Marshal.SizeOf(typeof(User32.INPUT)));
                    if (keyUpList.Count > 0)
                    {
                        System.Threading.Thread.Sleep(70);
                        User32.SendInput((uint)keyUpList.Count, keyUpList.ToArray(), Marshal.SizeOf(typeof(User32.INPUT)));
                    }
                }
                else
                {
                    foreach (User32.INPUT keyDownInput in keyDownList)
                    {
                        User32.keybd_event((byte)keyDownInput.ki.wVk, 0, User32.KEYEVENTF_KEYDOWN, 0);
                        System.Threading.Thread.Sleep(15);
                    }
                    // lParam follows the keystroke-message layout: repeat count 1 in bits 0-15 and
                    // the scan code in bits 16-23. If MapVirtualKey gives scan code 0x1C, a
                    // key-down lParam is 0x001C0001 and the matching key-up is 0xC01C0001.
                    uint scanCode = User32.MapVirtualKey(iKeyCode & 0xFF, 0);
                    uint lParam = (uint)(0x00000001 | (scanCode << 16));    //Repeat=1 + ScanCode + Extended=0 + Context=0 + Previous=0 + Transition=0
                    uint sysKeyFlags = 0;
                    // Bit 29 (context) is set on key-down only, and only when "Alt" is among the
                    // modifiers. Extended keys also set bit 24 on both messages.
                    if (!String.IsNullOrEmpty(optArgs.sKeyModifiers) && optArgs.sKeyModifiers.IndexOf("Alt") != -1)
                    {
                        sysKeyFlags = 0x20000000;   //Context=1
                    }
                    if(Common.IsVkExtended(iKeyCode & 0xFF))
                    {
                        lParam |= 0x01000000;     //Extended=1
                    }
                    if (sAction == "down")
                        User32.PostMessage(focusWnd, User32.WM_KEYDOWN, iKeyCode & 0xFF, (int)(lParam | sysKeyFlags));
                    else if (sAction == "up")
                    {
                        // Bits 30 and 31 mark the key as previously down and now being released,
                        // as a key-up message requires.
                        lParam |= 0xC0000000;   //Previous=1,Transition=1
                        User32.PostMessage(focusWnd, User32.WM_KEYUP, iKeyCode & 0xFF, (int)lParam);
                    }
                    else
                    {
                        User32.PostMessage(focusWnd, User32.WM_KEYDOWN, iKeyCode & 0xFF, (int)(lParam | sysKeyFlags));
                        lParam |= 0xC0000000;   //Previous=1,Transition=1
                        User32.PostMessage(focusWnd, User32.WM_KEYUP, iKeyCode & 0xFF, (int)lParam);
                    }
                    // Modifiers are released in press order through keybd_event, so they act
                    // system-wide and not only on focusWnd.
                    foreach(User32.INPUT keyUpInput in keyUpList)
                    {
                        User32.keybd_event((byte)keyUpInput.ki.wVk, 0, User32.KEYEVENTF_KEYUP, 0);
                        System.Threading.Thread.Sleep(15);
                    }
                }
                User32.AttachThreadInput((IntPtr)Kernel32.GetCurrentThreadId(), (IntPtr)threadId, 0);
            }

            /// <summary>
            /// Adds sKeyModifiers to the option JSON and rebuilds OptionalArgs, because the key
            /// routine reads modifiers only from there. If strOption is not valid JSON the
            /// exception is swallowed and the first OptionalArgs is used without them. The key goes
            /// to whichever window is in the foreground.
            /// </summary>
            public void KeyboardPress(int iKeyCode, string sAction = "press", string sKeyModifiers = null, string strOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(strOption);
                InterruptibleDelay(optArgs.iDelayBefore);
                try
                {
                    JObject jObj;
                    if (String.IsNullOrEmpty(strOption))
                    {
                        jObj = new JObject();
                    }
                    else
                    {
                        jObj = JObject.Parse(strOption);
                    }
                    jObj["sKeyModifiers"] = sKeyModifiers;
                    optArgs = new OptionalArgs(JsonConvert.SerializeObject(jObj));
                }
                catch (Exception) { }
                KeyboardSimulateOrMessageKeyCode(User32.GetForegroundWindow(), iKeyCode, sAction, optArgs);
                InterruptibleDelay(optArgs.iDelayAfter);
            }

            public void KeyboardInput(string sText, string sOption = null)
            {
                OptionalArgs optArgs = new OptionalArgs(sOption);
                InterruptibleDelay(optArgs.iDelayBefore);

                // Always types with a 70 ms gap between keys, into the current foreground window.
                KeyboardSimulateOrMessageString(User32.GetForegroundWindow(), sText, 70, optArgs);
                InterruptibleDelay(optArgs.iDelayAfter);
            }

            /// <summary>
            /// Rebuilds a token with every object's properties ordered by name at all depths. Array
            /// order and scalar values are kept. This gives selectors that differ only in key order
            /// the same serialized text, and so the same key hash.
            /// </summary>
            private static void SortedJson(JToken jsonIn, ref JToken jsonOut)
            {
                if (jsonIn.Type == JTokenType.Object)
                {
                    jsonOut = new JObject();
                    foreach (var jitem in ((JObject)jsonIn).Properties().OrderBy(p => p.Name).ToList())
                    {
                        JToken j = null;
                        SortedJson(jitem.Value, ref j);
                        ((JObject)jsonOut).Add(jitem.Name, j);
                    }
                }
                else if (jsonIn.Type == JTokenType.Array)
                {
                    jsonOut = new JArray();
                    foreach (var jitem in (JArray)jsonIn)
                    {
                        JToken j = null;
                        SortedJson(jitem, ref j);
                        ((JArray)jsonOut).Add(j);
                    }
                }
                else
                {
                    jsonOut = jsonIn;
                }
            }

            /// <summary>
            /// Decrypts base64 sSecText with Rijndael in ECB mode and PKCS7 padding, and returns
            /// the UTF-8 plaintext. With no selector the key starts with the domain text; otherwise
            /// it starts with the MD5 of the canonicalized selector. Null or empty sSecText is
            /// returned unchanged. Errors while deriving the key are swallowed, but bad base64 or
            /// padding throws to the caller.
            /// </summary>
            public string GetStringFromSecText(string szSelector, string sSecText)
            {
                byte[] key = new byte[24];
                if(string.IsNullOrEmpty(szSelector))
                {
                    StringBuilder unionKey = new StringBuilder(_domain);
                    unionKey.Append("_robot");

                    Encoding.UTF8.GetBytes(unionKey.ToString()).CopyTo(key, 0);
                }
                else
                {
                    try
                    {
                        //calculate key
                        JObject jobj = JObject.Parse(szSelector);
                        // The html title and url are removed before hashing, so selectors that
                        // differ only in those two fields derive the same key.
                        if (jobj.ContainsKey("html"))
                        {
                            JObject jhtml = (JObject)jobj["html"];
                            jhtml.Remove("title");
                            jhtml.Remove("url");
                            jobj["html"] = jhtml;
                        }
                        JToken jsonSortedObj = null;
                        SortedJson(jobj, ref jsonSortedObj);
                        String sortedSelector = JsonConvert.SerializeObject(jsonSortedObj);
                        byte[] srcArr = Encoding.UTF8.GetBytes(sortedSelector);
                        using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
                        {
                            byte[] data = md5Hash.ComputeHash(srcArr);
                            // MD5 always yields 16 bytes, so this first branch always runs and
                            // fills the first 16 of the 24 key bytes. A 24-byte key selects
                            // Rijndael's 192-bit key size.
                            if (data.Length <= key.Length)
                            {
                                Array.Copy(data, 0, key, 0, data.Length);
                            }
                            else
                                Array.Copy(data, 0, key, 0, key.Length);
                        }
                    }
                    catch (Exception) { }
                }
                if (!String.IsNullOrEmpty(sSecText))
                {
                    byte[] encData = Convert.FromBase64String(sSecText);
                    System.Security.Cryptography.RijndaelManaged RMCrypto =
                        new System.Security.Cryptography.RijndaelManaged
                        {
                            Key = key,
                            Mode = System.Security.Cryptography.CipherMode.ECB,
                            Padding = System.Security.Cryptography.PaddingMode.PKCS7
                        };

                    byte[] decData =
                        RMCrypto.CreateDecryptor().TransformFinalBlock(encData, 0, encData.Length);
                    return Encoding.UTF8.GetString(decData);
                }
                return sSecText;
            }
        }
}
