// Stand-in for the UIAutomationClient assembly (Windows UI Automation is not here): the called types
// and members only, answering from the stand-in desktop (Desktop.cs). It does no matching of its own
// beyond what a condition states; the callers' selector logic does the finding.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StubDesktop;

namespace System.Windows.Automation
{
    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();

        internal virtual bool Matches(AutomationElement e) => true;
    }

    [Flags]
    public enum PropertyConditionFlags
    {
        None = 0,
        IgnoreCase = 1,
    }

    public class PropertyCondition : Condition
    {
        readonly AutomationProperty property;
        readonly object value;
        readonly PropertyConditionFlags flags;

        public PropertyCondition(AutomationProperty property, object value) : this(property, value, PropertyConditionFlags.None) { }

        public PropertyCondition(AutomationProperty property, object value, PropertyConditionFlags flags)
        {
            this.property = property;
            this.value = value;
            this.flags = flags;
        }

        internal override bool Matches(AutomationElement e)
        {
            object actual = e.GetCurrentPropertyValue(property);
            if (actual is string s && value is string v)
                return string.Equals(s, v, (flags & PropertyConditionFlags.IgnoreCase) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            if (actual is ControlType c && value is ControlType t)
                return c.Id == t.Id;
            return Equals(actual, value);
        }
    }

    public class AndCondition : Condition
    {
        readonly Condition[] conditions;

        public AndCondition(params Condition[] conditions) { this.conditions = conditions; }

        internal override bool Matches(AutomationElement e) => conditions.All(c => c.Matches(e));
    }

    public class NotCondition : Condition
    {
        readonly Condition condition;

        public NotCondition(Condition condition) { this.condition = condition; }

        internal override bool Matches(AutomationElement e) => !condition.Matches(e);
    }

    public class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> items;

        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }

        public int Count => items.Count;

        public AutomationElement this[int index] => items[index];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(30011, "AutomationElementIdentifiers.AutomationIdProperty");
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty(30012, "AutomationElementIdentifiers.ClassNameProperty");
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty");
        public static readonly AutomationProperty NameProperty = new AutomationProperty(30005, "AutomationElementIdentifiers.NameProperty");
        public static readonly AutomationProperty NativeWindowHandleProperty = new AutomationProperty(30020, "AutomationElementIdentifiers.NativeWindowHandleProperty");
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty(30001, "AutomationElementIdentifiers.BoundingRectangleProperty");

        /// <summary>What a property that the element does not support reads as.</summary>
        public static readonly object NotSupported = new object();

        public static readonly AutomationProperty IsOffscreenProperty = new AutomationProperty(30022, "AutomationElementIdentifiers.IsOffscreenProperty");
        public static readonly AutomationProperty IsSelectionItemPatternAvailableProperty = new AutomationProperty(30036, "AutomationElementIdentifiers.IsSelectionItemPatternAvailableProperty");

        internal readonly long Handle;

        AutomationElement(long handle) { Handle = handle; }

        public static AutomationElement RootElement => new AutomationElement(Desktop.DesktopHandle);

        /// <summary>The control whose description has the state "focus"; the desktop when none has.</summary>
        public static AutomationElement FocusedElement =>
            Desktop.Load().Where(n => n.Has("focus")).Select(n => new AutomationElement(n.Handle)).FirstOrDefault() ?? RootElement;

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            long h = (long)hwnd;
            if (h != Desktop.DesktopHandle && Desktop.Find(h) == null)
                throw new ElementNotAvailableException();
            return new AutomationElement(h);
        }

        /// <summary>The element at the point, by the rule in stubs/native/desktop.h.</summary>
        public static AutomationElement FromPoint(Point pt)
        {
            var nodes = Desktop.Load();
            long found = Desktop.DesktopHandle, parent = 0;
            for (bool deeper = true; deeper;)
            {
                deeper = false;
                foreach (var n in nodes.Where(n => n.Parent == parent && !n.Has("hidden")))
                {
                    if (pt.X >= n.X && pt.X < n.X + n.Width && pt.Y >= n.Y && pt.Y < n.Y + n.Height)
                    {
                        found = n.Handle;
                        deeper = true;
                    }
                }
                parent = found;
            }
            return new AutomationElement(found);
        }

        internal DesktopNode Node => Handle == Desktop.DesktopHandle
            ? new DesktopNode { Handle = Handle, Class = "#32769", Title = "Desktop", Aid = "", Type = "Pane", Process = "", Value = "", Width = 1920, Height = 1080 }
            : Desktop.Find(Handle) ?? throw new ElementNotAvailableException();

        public AutomationElementInformation Current => new AutomationElementInformation(Node);

        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            var info = Current;
            switch (property.Id)
            {
                case 30011: return info.AutomationId;
                case 30012: return info.ClassName;
                case 30003: return info.ControlType;
                case 30005: return info.Name;
                case 30020: return info.NativeWindowHandle;
                case 30001: return info.BoundingRectangle;
                case 30022: return info.IsOffscreen;
                case 30036: return SelectionItemPattern.Available(Node);
            }
            return null;
        }

        List<AutomationElement> Children() =>
            Desktop.Load().Where(n => n.Parent == (Handle == Desktop.DesktopHandle ? 0 : Handle)).Select(n => new AutomationElement(n.Handle)).ToList();

        IEnumerable<AutomationElement> Scope(TreeScope scope)
        {
            if ((scope & TreeScope.Element) != 0)
                yield return this;
            if ((scope & (TreeScope.Parent | TreeScope.Ancestors)) != 0)
                for (var a = TreeWalker.RawViewWalker.GetParent(this); a != null; a = TreeWalker.RawViewWalker.GetParent(a))
                {
                    yield return a;
                    if ((scope & TreeScope.Ancestors) == 0) break;
                }
            foreach (var child in Children())
            {
                if ((scope & TreeScope.Children) != 0 || (scope & TreeScope.Descendants) != 0)
                    yield return child;
                if ((scope & TreeScope.Descendants) != 0)
                    foreach (var d in child.Scope(TreeScope.Descendants))
                        yield return d;
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            new AutomationElementCollection(Scope(scope).Where(condition.Matches).ToList());

        public AutomationElement FindFirst(TreeScope scope, Condition condition) => Scope(scope).FirstOrDefault(condition.Matches);

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            DesktopNode node = Node;
            patternObject = null;
            if (pattern == InvokePattern.Pattern && InvokePattern.Available(node)) patternObject = new InvokePattern(this);
            else if (pattern == ValuePattern.Pattern && ValuePattern.Available(node)) patternObject = new ValuePattern(this);
            else if (pattern == TogglePattern.Pattern && TogglePattern.Available(node)) patternObject = new TogglePattern(this);
            else if (pattern == SelectionItemPattern.Pattern && SelectionItemPattern.Available(node)) patternObject = new SelectionItemPattern(this);
            else if (pattern == ExpandCollapsePattern.Pattern && node.Type == "ComboBox") patternObject = new ExpandCollapsePattern(this);
            else if (pattern == TextPattern.Pattern && ValuePattern.Available(node)) patternObject = new TextPattern(this);
            return patternObject != null;
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            if (!TryGetCurrentPattern(pattern, out object p))
                throw new InvalidOperationException("Unsupported pattern.");
            return p;
        }

        public void SetFocus()
        {
            var node = Node;
            foreach (var other in Desktop.Load().Where(n => n.Has("focus")))
            {
                other.Set("focus", false);
                Desktop.Save(other);
            }
            node.Set("focus", true);
            Desktop.Save(node);
            Desktop.Event("uia.SetFocus " + Handle);
        }

        public override bool Equals(object obj) => obj is AutomationElement e && e.Handle == Handle;

        public override int GetHashCode() => Handle.GetHashCode();

        public static bool operator ==(AutomationElement a, AutomationElement b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(AutomationElement a, AutomationElement b) => !(a == b);

        public struct AutomationElementInformation
        {
            readonly DesktopNode node;

            internal AutomationElementInformation(DesktopNode node) { this.node = node; }

            public string Name => node.Title;
            public string ClassName => node.Class;
            public string AutomationId => node.Aid;
            public ControlType ControlType => ControlType.LookupByName(node.Type);
            public Rect BoundingRectangle => node.Has("hidden") ? Rect.Empty : new Rect(node.X, node.Y, node.Width, node.Height);
            public int NativeWindowHandle => (int)node.Handle;
            public int ProcessId => node.Pid;
            public bool IsEnabled => !node.Has("disabled");
            public bool IsOffscreen => node.Has("hidden");
            public bool IsKeyboardFocusable => node.Type == "Edit" || node.Type == "ComboBox" || node.Type == "Document";
        }
    }

    public class ElementNotAvailableException : InvalidOperationException
    {
        public ElementNotAvailableException() : base("The element is not available.") { }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker RawViewWalker = new TreeWalker(Condition.TrueCondition);
        public static readonly TreeWalker ControlViewWalker = new TreeWalker(Condition.TrueCondition);

        readonly Condition condition;

        public TreeWalker(Condition condition) { this.condition = condition; }

        /// <summary>The element itself or its nearest ancestor that is in this walker's view.</summary>
        public AutomationElement Normalize(AutomationElement element)
        {
            for (var e = element; e != null; e = RawViewWalker.GetParent(e))
                if (condition.Matches(e))
                    return e;
            return null;
        }

        public AutomationElement GetParent(AutomationElement element)
        {
            if (element.Handle == Desktop.DesktopHandle)
                return null;
            long parent = element.Current.NativeWindowHandle == 0 ? 0 : Desktop.Find(element.Handle).Parent;
            return parent == 0 ? AutomationElement.RootElement : AutomationElement.FromHandle((IntPtr)parent);
        }
    }

    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10000, "InvokePatternIdentifiers.Pattern");
        readonly AutomationElement element;

        internal InvokePattern(AutomationElement element) { this.element = element; }

        internal static bool Available(DesktopNode n) => new[] { "Button", "MenuItem", "Hyperlink", "SplitButton", "TabItem" }.Contains(n.Type);

        /// <summary>
        /// A control whose value is "load:FILE" (a next-page link) replaces the desktop with FILE, beside the description;
        /// a tab is selected, as a click on it does.
        /// </summary>
        public void Invoke()
        {
            Desktop.Event("uia.Invoke " + element.Handle);
            if (element.Node.Type == "TabItem")
                new SelectionItemPattern(element).Select();
            string value = element.Node.Value;
            if (value.StartsWith("load:"))
                Desktop.Replace(value.Substring("load:".Length));
        }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");
        readonly AutomationElement element;

        internal ValuePattern(AutomationElement element) { this.element = element; }

        internal static bool Available(DesktopNode n) => new[] { "Edit", "ComboBox", "Document", "Spinner" }.Contains(n.Type);

        public ValuePatternInformation Current => new ValuePatternInformation(element.Node.Value);

        public void SetValue(string value)
        {
            var node = element.Node;
            node.Value = value;
            Desktop.Save(node);
            Desktop.Event("uia.SetValue " + element.Handle + " " + value);
        }

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value) { Value = value; }

            public string Value { get; }
        }
    }

    public class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10015, "TogglePatternIdentifiers.Pattern");
        readonly AutomationElement element;

        internal TogglePattern(AutomationElement element) { this.element = element; }

        internal static bool Available(DesktopNode n) => n.Type == "CheckBox";

        public TogglePatternInformation Current => new TogglePatternInformation(element.Node.Has("checked") ? ToggleState.On : ToggleState.Off);

        public void Toggle()
        {
            var node = element.Node;
            node.Set("checked", !node.Has("checked"));
            Desktop.Save(node);
            Desktop.Event("uia.Toggle " + element.Handle);
        }

        public struct TogglePatternInformation
        {
            internal TogglePatternInformation(ToggleState state) { ToggleState = state; }

            public ToggleState ToggleState { get; }
        }
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10010, "SelectionItemPatternIdentifiers.Pattern");
        readonly AutomationElement element;

        internal SelectionItemPattern(AutomationElement element) { this.element = element; }

        internal static bool Available(DesktopNode n) => new[] { "ListItem", "RadioButton", "TabItem", "TreeItem", "DataItem" }.Contains(n.Type);

        public SelectionItemPatternInformation Current => new SelectionItemPatternInformation(element.Node.Has("selected"));

        void Change(bool selected, bool only)
        {
            var node = element.Node;
            if (only)
            {
                foreach (var sibling in Desktop.Load().Where(n => n.Parent == node.Parent && n.Handle != node.Handle && n.Has("selected")))
                {
                    sibling.Set("selected", false);
                    Desktop.Save(sibling);
                }
            }
            node.Set("selected", selected);
            Desktop.Save(node);
        }

        public void Select() { Change(true, true); Desktop.Event("uia.Select " + element.Handle); }

        public void AddToSelection() { Change(true, false); Desktop.Event("uia.AddToSelection " + element.Handle); }

        public void RemoveFromSelection() { Change(false, false); Desktop.Event("uia.RemoveFromSelection " + element.Handle); }

        public struct SelectionItemPatternInformation
        {
            internal SelectionItemPatternInformation(bool selected) { IsSelected = selected; }

            public bool IsSelected { get; }
        }
    }

    public class ExpandCollapsePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10005, "ExpandCollapsePatternIdentifiers.Pattern");

        readonly AutomationElement element;

        internal ExpandCollapsePattern(AutomationElement element) { this.element = element; }

        public void Expand() => Desktop.Event("uia.Expand " + element.Handle);

        public void Collapse() => Desktop.Event("uia.Collapse " + element.Handle);
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10014, "TextPatternIdentifiers.Pattern");

        readonly AutomationElement element;

        internal TextPattern(AutomationElement element) { this.element = element; }

        public TextPatternRange DocumentRange => new TextPatternRange(element.Node.Value);
    }

    public class TextPatternRange
    {
        readonly string text;

        internal TextPatternRange(string text) { this.text = text ?? ""; }

        /// <summary>The text, cut to maxLength characters unless that is -1.</summary>
        public string GetText(int maxLength) => maxLength < 0 || maxLength >= text.Length ? text : text.Substring(0, maxLength);
    }
}
