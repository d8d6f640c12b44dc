using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using Accessibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Point = System.Windows.Point;

namespace UIRobotCore
{
    /// <summary>
    /// A found element: a UI Automation element, or, when built with an IAccessible, an MSAA
    /// object inside the window of that UI Automation element. Plug-in elements override every
    /// action; this class does them through UI Automation, MSAA and the input helpers of UIRobot.
    /// </summary>
    public class UIRobotElement : IUIRobotElement
    {
        protected AutomationElement _element;
        protected IntPtr _currentHandle;
        protected IntPtr _mainWindowHandle;
        private readonly IAccessible _accessible;
        private readonly object _accessibleChild;
        private readonly Rect _accessibleBound;

        /// <summary>Where a text match was found in a text run, and its length; pos is -1 for no match.</summary>
        public struct TextMatch
        {
            public int pos;
            public int len;
        }

        public UIRobotElement(AutomationElement element)
        {
            _element = element;
            // The nearest window at or above the element is the one input goes to.
            for (AutomationElement e = element; e != null && _currentHandle == IntPtr.Zero; e = TreeWalker.RawViewWalker.GetParent(e))
            {
                _currentHandle = (IntPtr)e.Current.NativeWindowHandle;
            }
            _mainWindowHandle = _currentHandle == IntPtr.Zero ? IntPtr.Zero : User32.GetAncestor(_currentHandle, User32.GA_ROOT);
        }

        public UIRobotElement(AutomationElement element, IAccessible accessible, object child, Rect bound) : this(element)
        {
            _accessible = accessible;
            _accessibleChild = child;
            _accessibleBound = bound;
        }

        protected bool IsAccessible => _accessible != null;

        protected SystemAccessibleObject Accessible => new SystemAccessibleObject(_accessible, _accessibleChild is int id ? id : 0);

        public virtual Rect BoundingRectangleOfScreen => IsAccessible ? _accessibleBound : _element.Current.BoundingRectangle;

        public int GetValidHandle() => (int)_currentHandle;

        public int GetMainHandle() => (int)_mainWindowHandle;

        public void Dispose() { }

        public void SetForeground()
        {
            if (User32.IsIconic(_mainWindowHandle))
            {
                User32.ShowWindow(_mainWindowHandle, User32.SW_RESTORE);
            }
            User32.SetForegroundWindow(_mainWindowHandle);
        }

        /// <summary>The point of the rectangle that the cursor position option names, moved by the offsets.</summary>
        public Point CalcPointOffset(Rect rect, OptionalArgs optArgs)
        {
            double x = rect.Left + rect.Width / 2, y = rect.Top + rect.Height / 2;
            switch (optArgs.sCursorPosition)
            {
                case Common.MouseCursorPosition.TopLeft: x = rect.Left; y = rect.Top; break;
                case Common.MouseCursorPosition.TopRight: x = rect.Right; y = rect.Top; break;
                case Common.MouseCursorPosition.BottomLeft: x = rect.Left; y = rect.Bottom; break;
                case Common.MouseCursorPosition.BottomRight: x = rect.Right; y = rect.Bottom; break;
            }
            return new Point(x + optArgs.iCursorOffsetX, y + optArgs.iCursorOffsetY);
        }

        /// <summary>
        /// Looks for sText in text by the rule and counts each match in iOccurrenceCount, across
        /// calls; pos is where the iOccurrence-th match stands, or the last match before it is
        /// reached, and -1 when the text holds none.
        /// </summary>
        public TextMatch TextMatchPosition(string text, string sText, Common.TextMatchRule eRule, ref int iOccurrenceCount, int iOccurrence)
        {
            var found = new TextMatch { pos = -1 };
            if (string.IsNullOrEmpty(text) || sText == null)
            {
                return found;
            }
            switch (eRule)
            {
                case Common.TextMatchRule.equal:
                    if (text == sText)
                    {
                        iOccurrenceCount++;
                        found = new TextMatch { pos = 0, len = text.Length };
                    }
                    break;
                case Common.TextMatchRule.regex:
                    foreach (Match m in Regex.Matches(text, sText))
                    {
                        found = new TextMatch { pos = m.Index, len = m.Length };
                        if (++iOccurrenceCount >= iOccurrence) break;
                    }
                    break;
                default:
                    for (int at = text.IndexOf(sText, StringComparison.Ordinal); at >= 0 && sText.Length > 0; at = text.IndexOf(sText, at + sText.Length, StringComparison.Ordinal))
                    {
                        found = new TextMatch { pos = at, len = sText.Length };
                        if (++iOccurrenceCount >= iOccurrence) break;
                    }
                    break;
            }
            return found;
        }

        /// <summary>Saves the screen area of rect (screen coordinates) as an image file, its format taken from the extension.</summary>
        public void ShotAll(string sFile, IntPtr hWnd, Rect rect)
        {
            int width = Math.Max(1, (int)rect.Width), height = Math.Max(1, (int)rect.Height);
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen((int)rect.X, (int)rect.Y, 0, 0, new System.Drawing.Size(width, height));
                }
                string ext = System.IO.Path.GetExtension(sFile).ToLowerInvariant();
                ImageFormat format = ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ext == ".gif" ? ImageFormat.Gif : ImageFormat.Png;
                bitmap.Save(sFile, format);
            }
        }

        /// <summary>The selector of a UI Automation element: its window path from the top window, then its control path; names and ids encoded as selectors carry them.</summary>
        protected static string SelectorOf(AutomationElement element)
        {
            IntPtr handle = IntPtr.Zero;
            List<OldControlDescription> ctrls = element.Current.NativeWindowHandle != 0 ? new List<OldControlDescription>() : DesktopUtils.GetOldControlAttrList(element, out handle);
            if (handle == IntPtr.Zero)
            {
                handle = (IntPtr)element.Current.NativeWindowHandle;
            }
            IntPtr main = User32.GetAncestor(handle, User32.GA_ROOT);
            var wnd = new JArray();
            List<WindowDescription> wins = DesktopUtils.GetWindowAttrList(main, handle);
            for (int i = wins.Count - 1; i >= 0; i--)
            {
                var w = new JObject();
                if (i == wins.Count - 1)
                {
                    int pid;
                    User32.GetWindowThreadProcessId(main, out pid);
                    w["app"] = DesktopUtils.GetProcessName(pid);
                }
                if (!string.IsNullOrEmpty(wins[i].cls)) w["cls"] = wins[i].cls;
                if (!string.IsNullOrEmpty(wins[i].title)) w["title"] = wins[i].title;
                if (!string.IsNullOrEmpty(wins[i].ctrlname)) w["ctrlname"] = Common.Encode(wins[i].ctrlname);
                if (wins[i].ctrlid > 0) w["ctrlid"] = wins[i].ctrlid;
                if (!string.IsNullOrEmpty(wins[i].aaname)) w["aaname"] = Common.Encode(wins[i].aaname);
                if (wins[i].index > 0) w["idx"] = wins[i].index;
                wnd.Add(w);
            }
            var selector = new JObject { ["wnd"] = wnd };
            if (ctrls.Count > 0)
            {
                var ctrl = new JArray();
                for (int i = ctrls.Count - 1; i >= 0; i--)
                {
                    var c = new JObject { ["cid"] = ctrls[i].cid };
                    if (!string.IsNullOrEmpty(ctrls[i].autoId)) c["aid"] = Common.Encode(ctrls[i].autoId);
                    if (!string.IsNullOrEmpty(ctrls[i].name)) c["name"] = Common.Encode(ctrls[i].name);
                    if (ctrls[i].index > 0) c["idx"] = ctrls[i].index;
                    ctrl.Add(c);
                }
                selector["ctrl"] = ctrl;
            }
            return JsonConvert.SerializeObject(selector);
        }

        public virtual string GetSelector() => SelectorOf(_element);

        public virtual void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            Common.MouseButtonType eButton = Common.MouseButtonType.left;
            Enum.TryParse<Common.MouseButtonType>(sButton, out eButton);
            Common.MouseActionType eType = Common.MouseActionType.click;
            Enum.TryParse<Common.MouseActionType>(sType, out eType);
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            object pattern;
            if (optArgs.sSimulate == Common.SimulateModel.UIA && !IsAccessible && eButton == Common.MouseButtonType.left
                && _element.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
            {
                ((InvokePattern)pattern).Invoke();
            }
            else if (optArgs.sSimulate == Common.SimulateModel.UIA && IsAccessible && eButton == Common.MouseButtonType.left)
            {
                Accessible.DoDefaultAction();
            }
            else
            {
                Point pt = CalcPointOffset(BoundingRectangleOfScreen, optArgs);
                UIRobot.MouseSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, eButton, eType, optArgs);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual void MouseHover(int iTimeOut, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            Point pt = CalcPointOffset(BoundingRectangleOfScreen, optArgs);
            UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, optArgs);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            object pattern;
            if (optArgs.sSimulate == Common.SimulateModel.UIA && !IsAccessible && _element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
            {
                var value = (ValuePattern)pattern;
                value.SetValue(bEmptyField ? sText : value.Current.Value + sText);
            }
            else
            {
                Focus();
                if (bEmptyField)
                {
                    if (!IsAccessible && _element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
                    {
                        ((ValuePattern)pattern).SetValue("");
                    }
                }
                UIRobot.KeyboardSimulateOrMessageString(_currentHandle, sText, iDelayBetweenKeys, optArgs);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                SetForeground();
            }
            Focus();
            UIRobot.KeyboardSimulateOrMessageKeyCode(_currentHandle, iKeyCode, "press", optArgs);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        private void Focus()
        {
            try
            {
                if (!IsAccessible && _element.Current.IsKeyboardFocusable)
                {
                    _element.SetFocus();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The element's text runs: its own text, then each descendant's, with their screen rectangles.</summary>
        private List<KeyValuePair<string, Rect>> TextRuns()
        {
            var runs = new List<KeyValuePair<string, Rect>>();
            if (IsAccessible)
            {
                runs.Add(new KeyValuePair<string, Rect>(Accessible.Name ?? "", BoundingRectangleOfScreen));
                return runs;
            }
            runs.Add(new KeyValuePair<string, Rect>(TextOf(_element), _element.Current.BoundingRectangle));
            foreach (AutomationElement e in _element.FindAll(TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition))
            {
                runs.Add(new KeyValuePair<string, Rect>(TextOf(e), e.Current.BoundingRectangle));
            }
            return runs;
        }

        private static string TextOf(AutomationElement e)
        {
            object pattern;
            if (e.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
            {
                string value = ((ValuePattern)pattern).Current.Value;
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            return e.Current.Name ?? "";
        }

        /// <summary>The part of a run's rectangle where the match stands, the run's width shared out evenly among its characters.</summary>
        private Rect FindText(string sText, string sRule, int iOccurrence)
        {
            Common.TextMatchRule eRule = Common.TextMatchRule.instr;
            Enum.TryParse<Common.TextMatchRule>(sRule, out eRule);
            int count = 0;
            foreach (var run in TextRuns())
            {
                TextMatch m = TextMatchPosition(run.Key, sText, eRule, ref count, iOccurrence);
                if (m.pos >= 0 && count >= iOccurrence)
                {
                    double charWidth = run.Value.Width / Math.Max(1, run.Key.Length);
                    return new Rect(run.Value.X + m.pos * charWidth, run.Value.Y, m.len * charWidth, run.Value.Height);
                }
            }
            return Rect.Empty;
        }

        /// <summary>The click point of the found text; throws when the text is not there.</summary>
        private Point TextPoint(string sText, string sRule, int iOccurrence, OptionalArgs optArgs)
        {
            Rect rect = FindText(sText, sRule, iOccurrence);
            if (rect.IsEmpty)
            {
                throw new Exception("Text not found.");
            }
            return CalcPointOffset(rect, optArgs);
        }

        public virtual void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            Common.MouseButtonType eButton = Common.MouseButtonType.left;
            Enum.TryParse<Common.MouseButtonType>(sButton, out eButton);
            Common.MouseActionType eType = Common.MouseActionType.click;
            Enum.TryParse<Common.MouseActionType>(sType, out eType);
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Point pt = TextPoint(sText, sRule, iOccurrence, optArgs);
            UIRobot.MouseSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, eButton, eType, optArgs);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        public virtual void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Point pt = TextPoint(sText, sRule, iOccurrence, optArgs);
            UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, optArgs);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        /// <summary>The selector of the element at the found text, or "" when the text is not there.</summary>
        public virtual string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Rect rect = FindText(sText, sRule, iOccurrence);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            if (rect.IsEmpty)
            {
                return "";
            }
            Point pt = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            return IsAccessible ? GetSelector() : SelectorOf(AutomationElement.FromPoint(pt));
        }

        public virtual bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            bool found = !FindText(sText, sRule, iOccurrence).IsEmpty;
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return found;
        }

        public virtual string TextGet(int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            var sb = new StringBuilder();
            foreach (var run in TextRuns())
            {
                sb.Append(run.Key);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return sb.ToString();
        }

        public virtual string UiElementGetChildren(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            var arr = new JArray();
            if (!IsAccessible)
            {
                foreach (AutomationElement child in _element.FindAll(TreeScope.Children, System.Windows.Automation.Condition.TrueCondition))
                {
                    arr.Add(JObject.Parse(SelectorOf(child)));
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return JsonConvert.SerializeObject(arr);
        }

        public virtual bool UiElementGetCheck(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            bool check = false;
            object pattern;
            if (IsAccessible)
            {
                check = (Accessible.State & 0x10) != 0; // STATE_SYSTEM_CHECKED
            }
            else if (_element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern))
            {
                check = ((TogglePattern)pattern).Current.ToggleState == ToggleState.On;
            }
            else if (_element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern))
            {
                check = ((SelectionItemPattern)pattern).Current.IsSelected;
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return check;
        }

        public virtual void UiElementSetCheck(bool bCheck = true, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            object pattern;
            if (IsAccessible)
            {
                if (UiElementGetCheck() != bCheck)
                    Accessible.DoDefaultAction();
            }
            else if (_element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern))
            {
                var toggle = (TogglePattern)pattern;
                for (int i = 0; i < 3 && (toggle.Current.ToggleState == ToggleState.On) != bCheck; i++)
                {
                    toggle.Toggle();
                }
            }
            else if (_element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern))
            {
                var item = (SelectionItemPattern)pattern;
                if (bCheck) item.Select(); else item.RemoveFromSelection();
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        private AutomationElementCollection Items() =>
            _element.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.IsSelectionItemPatternAvailableProperty, true));

        /// <summary>The selected items as a JSON array: their texts, or with the value mode their indexes.</summary>
        public virtual string UiElementGetSelect(string sMode = "text", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            var selected = new JArray();
            if (!IsAccessible)
            {
                int index = 0;
                foreach (AutomationElement item in Items())
                {
                    if (((SelectionItemPattern)item.GetCurrentPattern(SelectionItemPattern.Pattern)).Current.IsSelected)
                    {
                        if (sMode == "text") selected.Add(item.Current.Name); else selected.Add(index);
                    }
                    index++;
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return JsonConvert.SerializeObject(selected);
        }

        /// <summary>Selects the items named in arrItem (a JSON array, or one item): texts, or with the value mode indexes.</summary>
        public virtual void UiElementSetSelect(string arrItem, string sMode = "text", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            var wanted = new List<string>();
            if (arrItem.TrimStart().StartsWith("["))
            {
                foreach (JToken t in JArray.Parse(arrItem)) wanted.Add((string)t);
            }
            else
            {
                wanted.Add(arrItem);
            }
            if (!IsAccessible)
            {
                int index = 0;
                bool first = true;
                foreach (AutomationElement item in Items())
                {
                    if (wanted.Contains(sMode == "text" ? item.Current.Name : index.ToString()))
                    {
                        var sel = (SelectionItemPattern)item.GetCurrentPattern(SelectionItemPattern.Pattern);
                        if (first) sel.Select(); else sel.AddToSelection();
                        first = false;
                    }
                    index++;
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        /// <summary>An attribute by its selector name (cls, name, aid, cid, text, role, app, title, ...), "" when unknown.</summary>
        public virtual string UiElementGetAttribute(string sAttribute, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string attr = "";
            if (IsAccessible)
            {
                var acc = Accessible;
                attr = sAttribute == "name" ? acc.Name : sAttribute == "text" ? acc.Value : sAttribute == "role" ? DesktopUtils.Role2String(acc.Role) : "";
            }
            else
            {
                AutomationElement.AutomationElementInformation info = _element.Current;
                switch (sAttribute)
                {
                    case "cls": attr = info.ClassName; break;
                    case "name": attr = info.Name; break;
                    case "aid": attr = info.AutomationId; break;
                    case "cid": attr = info.ControlType.Id.ToString(); break;
                    case "role": attr = info.ControlType.ProgrammaticName.Replace("ControlType.", ""); break;
                    case "text": attr = TextOf(_element); break;
                    case "enabled": attr = info.IsEnabled.ToString().ToLower(); break;
                    case "visible": attr = (!info.IsOffscreen).ToString().ToLower(); break;
                    case "hwnd": attr = info.NativeWindowHandle.ToString(); break;
                    case "app": attr = DesktopUtils.GetProcessName(info.ProcessId); break;
                    case "title":
                        var sb = new StringBuilder(256);
                        User32.GetWindowText(_mainWindowHandle, sb, 256);
                        attr = sb.ToString();
                        break;
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return attr ?? "";
        }

        /// <summary>Only "text" and "value" can be set, as the element's value.</summary>
        public virtual void UiElementSetAttribute(string sAttribute, string sValue, string option = null)
        {
            if (sAttribute == "text" || sAttribute == "value")
            {
                UiElementSetValue(sValue, option);
            }
        }

        public virtual string UiElementGetValue(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string value = IsAccessible ? Accessible.Value : TextOf(_element);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return value ?? "";
        }

        public virtual void UiElementSetValue(string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            object pattern;
            if (IsAccessible)
            {
                _accessible.set_accValue(_accessibleChild, sValue);
            }
            else if (_element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
            {
                ((ValuePattern)pattern).SetValue(sValue);
            }
            else
            {
                throw new Exception("The element has no value to set.");
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        /// <summary>The rectangle as JSON x, y, width, height: on the screen, or relative to the top window ("root") or the parent.</summary>
        public virtual string UiElementGetRect(string sRelative = "parent", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Rect rect = BoundingRectangleOfScreen;
            int x = (int)rect.X, y = (int)rect.Y;
            Rect origin = Rect.Empty;
            if (sRelative == "root")
            {
                origin = AutomationElement.FromHandle(_mainWindowHandle).Current.BoundingRectangle;
            }
            else if (sRelative == "parent")
            {
                AutomationElement parent = IsAccessible ? _element : TreeWalker.ControlViewWalker.GetParent(_element);
                if (parent != null)
                    origin = parent.Current.BoundingRectangle;
            }
            if (!origin.IsEmpty)
            {
                x -= (int)origin.X;
                y -= (int)origin.Y;
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return JsonConvert.SerializeObject(new JObject {
                { "x", x }, { "y", y }, { "width", (int)rect.Width }, { "height", (int)rect.Height }
            });
        }

        /// <summary>"window" shoots the whole top window; any other mode the element itself.</summary>
        public virtual void UiElementScreenShot(string sFile, string sMode = "content", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Rect rect = BoundingRectangleOfScreen;
            if (sMode == "window")
            {
                User32.RECT wr = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref wr);
                rect = new Rect(wr.left, wr.top, wr.right - wr.left, wr.bottom - wr.top);
            }
            ShotAll(sFile, _mainWindowHandle, rect);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }

        /// <summary>
        /// The rows of the element (a table, list or tree) as a JSON array: with ExtractTable set,
        /// each row's cell texts; otherwise, for each item, the values of the Columns' attributes.
        /// </summary>
        public virtual string UiElementDataScrap(string objExtractMetaData, string option = null)
        {
            JObject md = JObject.Parse(objExtractMetaData);
            bool extTable = md["ExtractTable"] != null && (int)md["ExtractTable"] != 0;
            var rows = new JArray();
            if (IsAccessible)
            {
                return JsonConvert.SerializeObject(rows);
            }
            foreach (AutomationElement row in _element.FindAll(TreeScope.Children, System.Windows.Automation.Condition.TrueCondition))
            {
                var cells = row.FindAll(TreeScope.Children, System.Windows.Automation.Condition.TrueCondition);
                if (extTable)
                {
                    if (cells.Count == 0) continue;
                    var line = new JArray();
                    foreach (AutomationElement cell in cells) line.Add(TextOf(cell));
                    rows.Add(line);
                }
                else
                {
                    rows.Add(new JArray(TextOf(row)));
                }
            }
            return JsonConvert.SerializeObject(rows);
        }

        public virtual string UiElementGetAncestor(int upLevels, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            AutomationElement e = _element;
            for (int i = IsAccessible ? 1 : 0; i < upLevels; i++)
            {
                AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(e);
                if (parent == null || parent == AutomationElement.RootElement)
                {
                    break;
                }
                e = parent;
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return SelectorOf(e);
        }
    }
}
