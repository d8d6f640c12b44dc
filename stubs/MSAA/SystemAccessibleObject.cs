// Stand-in for the outside MSAA wrapper library (not served): SystemAccessibleObject, AccessibleObjectID
// and AccRoles with only the members the code calls. MSAA itself is answered from the stand-in desktop
// (STUB_DESKTOP): each window or control of the description is an IAccessible (DesktopAccessible); that of
// an Internet Explorer_Server window also offers, as IServiceProvider, the HTML window of the tab shown
// and that window its browser, both of the stand-in Internet Explorer (whose port is that window's value).
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Automation;
using StubDesktop;

namespace Accessibility
{
    public enum AccessibleObjectID : uint
    {
        OBJID_WINDOW = 0x00000000,
        OBJID_CLIENT = 0xFFFFFFFC,
    }

    /// <summary>The MSAA roles (ROLE_SYSTEM_*), named as selectors write them.</summary>
    public enum AccRoles
    {
        titlebar = 1, menubar, scrollbar, grip, sound, cursor, caret, alert, window, client, menupopup, menuitem,
        tooltip, application, document, pane, chart, dialog, border, grouping, separator, toolbar, statusbar,
        table, columnheader, rowheader, column, row, cell, link, helpballoon, character, list, listitem, outline,
        outlineitem, pagetab, propertypage, indicator, graphic, statictext, text, pushbutton, checkbutton,
        radiobutton, combobox, droplist, progressbar, dial, hotkeyfield, slider, spinbutton, diagram, animation,
        equation, buttondropdown, buttonmenu, buttondropdowngrid, whitespace, pagetablist, clock, splitbutton,
        ipaddress, outlinebutton,
    }

    public class SystemAccessibleObject : IDisposable
    {
        public SystemAccessibleObject(IAccessible iacc, int childID)
        {
            IAccessible = iacc ?? throw new ArgumentNullException(nameof(iacc));
            ChildID = childID;
        }

        public static SystemAccessibleObject FromWindow(IntPtr window, AccessibleObjectID objectID)
        {
            var nodes = Desktop.Load();
            var node = nodes.FirstOrDefault(n => n.Handle == (long)window);
            if (node == null)
                return null;
            var accessible = new DesktopAccessible((long)window);
            if (node.Class != "Internet Explorer_Server")
                return new SystemAccessibleObject(accessible, 0);
            // The tab shown is the TabItem selected in the frame's tab row.
            var shown = nodes.FirstOrDefault(n => n.Type == "TabItem" && n.Has("selected") && nodes.Any(row => row.Handle == n.Parent && row.Parent == node.Parent));
            var page = new mshtml.IEPage(int.Parse(node.Value), shown == null ? 0 : int.Parse(shown.Aid));
            var browser = new WebBrowser(page);
            var htmlWindow = new ServiceProxy(new mshtml.HTMLWindow2Class(page), service => service == WebBrowserApp ? browser : null).GetTransparentProxy();
            var server = new ServiceProxy(accessible, service => service == typeof(mshtml.IHTMLWindow2).GUID ? htmlWindow : null);
            return new SystemAccessibleObject((IAccessible)server.GetTransparentProxy(), 0);
        }

        static readonly Guid WebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");

        /// <summary>The browser of a tab of the stand-in Internet Explorer.</summary>
        class WebBrowser : SHDocVw.InternetExplorerClass, IWebBrowser2
        {
            public WebBrowser(mshtml.IEPage page) : base(page) { }
        }

        /// <summary>
        /// An object as COM hands it out, offering services beside its own interfaces: it can be cast to
        /// the callers' own IServiceProvider declaration, and its QueryService answers from the services.
        /// </summary>
        class ServiceProxy : RealProxy, IRemotingTypeInfo
        {
            readonly MarshalByRefObject target;
            readonly Func<Guid, object> services;

            public ServiceProxy(MarshalByRefObject target, Func<Guid, object> services) : base(target.GetType())
            {
                this.target = target;
                this.services = services;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o) => fromType.IsInstanceOfType(target) || fromType.Name == "IServiceProvider";

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object[] args = call.Args;
                try
                {
                    if (call.MethodName == "QueryService")
                    {
                        args[2] = services((Guid)args[0]);
                        return new ReturnMessage(null, args, args.Length, call.LogicalCallContext, call);
                    }
                    object result = call.MethodBase.Invoke(target, args);
                    return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }

        public static SystemAccessibleObject FromPoint(int x, int y)
        {
            var element = AutomationElement.FromPoint(new System.Windows.Point(x, y));
            return FromWindow((IntPtr)element.Current.NativeWindowHandle, AccessibleObjectID.OBJID_WINDOW);
        }

        /// <summary>The web browser object of an Internet Explorer window (IWebBrowser2).</summary>
        public interface IWebBrowser2
        {
            object Document { get; }
            SHDocVw.tagREADYSTATE ReadyState { get; }
            bool Busy { get; }
            string LocationURL { get; }
            string LocationName { get; }
            void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
            void Stop();
            void Refresh();
            void Quit();
            void GoBack();
            void GoForward();
        }

        /// <summary>The document of a frame's window (the library crosses frame domains for it).</summary>
        public static mshtml.IHTMLDocument2 GetDocumentFromWindow(mshtml.IHTMLWindow2 window)
        {
            return window.document;
        }

        public IAccessible IAccessible { get; }

        public int ChildID { get; }

        public string Name => IAccessible.get_accName(ChildID);

        public string Value => IAccessible.get_accValue(ChildID);

        public object Role => IAccessible.get_accRole(ChildID);

        public int RoleIndex => Role is int role ? role : 0;

        public int State => Convert.ToInt32(IAccessible.get_accState(ChildID));

        /// <summary>The names of the state bits that are set, joined with commas.</summary>
        public string StateString => string.Join(",", new[] { (0x1, "unavailable"), (0x2, "selected"), (0x4, "focused"), (0x10, "checked"), (0x8000, "invisible") }
            .Where(b => (State & b.Item1) != 0).Select(b => b.Item2));

        public IntPtr Window => IAccessible is DesktopAccessible d ? (IntPtr)d.Handle : IntPtr.Zero;

        public SystemAccessibleObject Parent => IAccessible.accParent is IAccessible parent ? new SystemAccessibleObject(parent, 0) : null;

        public SystemAccessibleObject[] Children =>
            Desktop.Load().Where(n => n.Parent == ((DesktopAccessible)IAccessible).Handle).Select(n => new SystemAccessibleObject(new DesktopAccessible(n.Handle), 0)).ToArray();

        /// <summary>The screen rectangle.</summary>
        public System.Windows.Rect Location
        {
            get
            {
                IAccessible.accLocation(out int left, out int top, out int width, out int height, ChildID);
                return new System.Windows.Rect(left, top, width, height);
            }
        }

        public void DoDefaultAction() => IAccessible.accDoDefaultAction(ChildID);

        /// <summary>The same object: the same window or control and child id.</summary>
        public bool QuickEquals(SystemAccessibleObject other) =>
            other != null && ChildID == other.ChildID && other.IAccessible is DesktopAccessible o && IAccessible is DesktopAccessible d && o.Handle == d.Handle;

        public void Dispose() { }
    }

    /// <summary>One window or control of the stand-in desktop as MSAA sees it; child ids other than 0 are not used.</summary>
    public class DesktopAccessible : MarshalByRefObject, IAccessible
    {
        public long Handle { get; }

        public DesktopAccessible(long handle) { Handle = handle; }

        DesktopNode Node => Desktop.Find(Handle) ?? throw new ElementNotAvailableException();

        static readonly (string type, AccRoles role)[] Roles = {
            ("Window", AccRoles.window), ("Button", AccRoles.pushbutton), ("Edit", AccRoles.text), ("CheckBox", AccRoles.checkbutton),
            ("RadioButton", AccRoles.radiobutton), ("ComboBox", AccRoles.combobox), ("List", AccRoles.list), ("ListItem", AccRoles.listitem),
            ("Text", AccRoles.statictext), ("Hyperlink", AccRoles.link), ("Table", AccRoles.table), ("DataItem", AccRoles.row),
            ("Tree", AccRoles.outline), ("TreeItem", AccRoles.outlineitem), ("Tab", AccRoles.pagetablist), ("TabItem", AccRoles.pagetab),
            ("Menu", AccRoles.menupopup), ("MenuItem", AccRoles.menuitem), ("Document", AccRoles.document), ("Pane", AccRoles.client),
        };

        public object accParent => Node.Parent == 0 ? null : new DesktopAccessible(Node.Parent);

        public int accChildCount => Desktop.Load().Count(n => n.Parent == Handle);

        public object get_accChild(object childID) => null;

        public string get_accName(object childID) => Node.Title;

        public string get_accValue(object childID) => Node.Value;

        public string get_accDescription(object childID) => "";

        public object get_accRole(object childID)
        {
            string type = Node.Type;
            return (int)Roles.FirstOrDefault(r => r.type == type).role is int role && role != 0 ? role : (int)AccRoles.client;
        }

        /// <summary>STATE_SYSTEM_SELECTED 0x2, FOCUSED 0x4, CHECKED 0x10, INVISIBLE 0x8000, UNAVAILABLE 0x1.</summary>
        public object get_accState(object childID)
        {
            var n = Node;
            return (n.Has("selected") ? 0x2 : 0) | (n.Has("focus") ? 0x4 : 0) | (n.Has("checked") ? 0x10 : 0)
                | (n.Has("hidden") ? 0x8000 : 0) | (n.Has("disabled") ? 0x1 : 0);
        }

        public string get_accHelp(object childID) => "";

        public int get_accHelpTopic(out string pszHelpFile, object childID) { pszHelpFile = ""; return 0; }

        public string get_accKeyboardShortcut(object childID) => "";

        public object accFocus => null;

        public object accSelection => null;

        public string get_accDefaultAction(object childID) => "";

        public void accSelect(int flagsSelect, object childID) { }

        public void accLocation(out int pxLeft, out int pyTop, out int pcxWidth, out int pcyHeight, object childID)
        {
            var n = Node;
            pxLeft = n.X;
            pyTop = n.Y;
            pcxWidth = n.Width;
            pcyHeight = n.Height;
        }

        public object accNavigate(int navDir, object childIDStart) => null;

        public object accHitTest(int xLeft, int yTop) => null;

        /// <summary>Check boxes toggle, list items are selected; every default action is recorded.</summary>
        public void accDoDefaultAction(object childID)
        {
            var n = Node;
            if (n.Type == "CheckBox") n.Set("checked", !n.Has("checked"));
            if (n.Type == "ListItem" || n.Type == "RadioButton") n.Set("selected", true);
            Desktop.Save(n);
            Desktop.Event("msaa.DoDefaultAction " + Handle);
        }

        public void set_accName(object childID, string name) { }

        public void set_accValue(object childID, string value)
        {
            var n = Node;
            n.Value = value;
            Desktop.Save(n);
            Desktop.Event("msaa.SetValue " + Handle + " " + value);
        }
    }
}
