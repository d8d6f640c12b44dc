using System;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace UIRobotCore
{
    /// <summary>
    /// An element inside an "Internet Explorer_Server" window, named by the selector's html part: a
    /// plug-in element whose module is ieport's element functions.
    /// </summary>
    class UIRobotHtmlElement : UIRobotPluginTemplateElement
    {
        public UIRobotHtmlElement(AutomationElement element, string selector) : base(IEPortModule.Instance, element, selector)
        {
        }
    }

    /// <summary>The element functions of the host's ieport.dll, on the page of an Internet Explorer_Server window.</summary>
    class IEPortModule : PluginModule
    {
        public static readonly IEPortModule Instance = new IEPortModule();

        IEPortModule() : base(new[] { "Internet Explorer_Server" }, new string[0], "iexplore", "html") { }

        const string Dll = "IEPort.dll";

        [DllImport(Dll, EntryPoint = "ElementRectFromPoint")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string RectFromPoint(IntPtr hWnd, int x, int y);
        [DllImport(Dll, EntryPoint = "ElementCacheIdFromPoint")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string IdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
        [DllImport(Dll, EntryPoint = "ElementCacheIdFromSelector")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string IdFromSelector(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string selector);
        [DllImport(Dll, EntryPoint = "GetElementTextInfo")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string TextInfo(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string text, int rule, int occurrence);
        [DllImport(Dll, EntryPoint = "GetElementSelectedItems")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string SelectedItems(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, int mode);
        [DllImport(Dll, EntryPoint = "GetElementAttributeMap")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string AttributeMap(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, bool all);
        [DllImport(Dll, EntryPoint = "GetRootElementId")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string RootId(IntPtr hWnd);
        [DllImport(Dll, EntryPoint = "GetElementSelector")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Selector(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementParentId")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string ParentId(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementItems")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Items(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementValue")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Value(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementChildren")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Children(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementChecked")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Checked(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetRectangleFromElem")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Rectangle(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementNodeName")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string NodeName(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "GetElementAttribute")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Attribute(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string name);
        [DllImport(Dll, EntryPoint = "GetElementCss")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Css(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string name);
        [DllImport(Dll, EntryPoint = "RebuildSelector")] [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Rebuild(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string selector);
        [DllImport(Dll, EntryPoint = "ClickElement")]
        static extern void Click(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, bool async);
        [DllImport(Dll, EntryPoint = "SetElementChecked")]
        static extern void Check(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, bool check, bool async);
        [DllImport(Dll, EntryPoint = "SetElementFocus")]
        static extern void Focus(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "ScrollIntoView")]
        static extern void Scroll(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id);
        [DllImport(Dll, EntryPoint = "SetElementSelectedItems")]
        static extern void Select(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string text, int mode);
        [DllImport(Dll, EntryPoint = "SetElementValue")]
        static extern void Write(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string value, bool append);
        [DllImport(Dll, EntryPoint = "SetElementAttribute")]
        static extern void SetAttribute(IntPtr hWnd, [MarshalAs(UnmanagedType.BStr)] string id, [MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] string value);

        public override string ElementRectFromPoint(IntPtr hWnd, int x, int y) => RectFromPoint(hWnd, x, y);
        public override string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0) => IdFromPoint(hWnd, x, y, x0, y0);
        public override string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector) => IdFromSelector(hWnd, szSelector);
        public override string GetElementSelector(IntPtr hWnd, string szCacheId) => Selector(hWnd, szCacheId);
        public override string GetElementParentId(IntPtr hWnd, string szCacheId) => ParentId(hWnd, szCacheId);
        public override string GetElementItems(IntPtr hWnd, string szCacheId) => Items(hWnd, szCacheId);
        public override string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode) => SelectedItems(hWnd, szCacheId, iMode);
        public override string GetElementTextInfo(IntPtr hWnd, string szCacheId) => TextInfo(hWnd, szCacheId, "", 0, 0);
        public override string GetElementValue(IntPtr hWnd, string szCacheId) => Value(hWnd, szCacheId);
        public override string GetElementChildren(IntPtr hWnd, string szCacheId) => Children(hWnd, szCacheId);
        public override string GetElementChecked(IntPtr hWnd, string szCacheId) => Checked(hWnd, szCacheId);
        public override string GetRectangleFromElem(IntPtr hWnd, string szCacheId) => Rectangle(hWnd, szCacheId);
        public override string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName) => Attribute(hWnd, szCacheId, attrName);
        public override void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync) => Click(hWnd, szCacheId, bAsync);
        public override void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync) => Check(hWnd, szCacheId, bChecked, bAsync);
        public override void SetElementFocus(IntPtr hWnd, string szCacheId) => Focus(hWnd, szCacheId);
        public override void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode) => Select(hWnd, szCacheId, szItemText, iMode);
        public override void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend) => Write(hWnd, szCacheId, value, bAppend);
        public override void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue) => SetAttribute(hWnd, szCacheId, attrName, attrValue);
        public override void ScrollIntoView(IntPtr hWnd, string szCacheId) => Scroll(hWnd, szCacheId);
        public override string GetElementCss(IntPtr hWnd, string szCacheId, string cssName) => Css(hWnd, szCacheId, cssName);
        public override string GetRootElementId(IntPtr hWnd) => RootId(hWnd);
        public override string GetElementNodeName(IntPtr hWnd, string szCacheId) => NodeName(hWnd, szCacheId);
        public override string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll) => AttributeMap(hWnd, szCacheId, bGetAll);
        public override bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2) => szCacheId1 == szCacheId2;
        public override string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector) => Rebuild(hWnd, szCacheId, szSelector);

        // ieport scrapes data through the page's script object (COM), as BrowserIEObject does, not through these.
        public override string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2) => throw new NotSupportedException();
        public override string OnGetTableInfo(IntPtr hWnd, string szCacheId) => throw new NotSupportedException();
        public override string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns) => throw new NotSupportedException();
    }
}
