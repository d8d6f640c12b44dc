using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ServerPlugins
{
    /// <summary>
    /// The "stdc" plug-in kind: the same calls as PluginDotNetModule, made to the C exports of a
    /// native library of the same names. Strings go both ways as zero-terminated UTF-8; a string
    /// the library returns stays the library's.
    /// </summary>
    internal class PluginSTDCModule : PluginModule
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_H(IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HII(IntPtr h, int x, int y);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HIIII(IntPtr h, int x, int y, int x0, int y0);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HS(IntPtr h, byte[] s);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HSI(IntPtr h, byte[] s, int i);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HSB(IntPtr h, byte[] s, bool b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HSS(IntPtr h, byte[] s1, byte[] s2);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr S_HSBS(IntPtr h, byte[] s1, bool b, byte[] s2);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate bool B_HSS(IntPtr h, byte[] s1, byte[] s2);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void V_HS(IntPtr h, byte[] s);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void V_HSB(IntPtr h, byte[] s, bool b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void V_HSBB(IntPtr h, byte[] s, bool b1, bool b2);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void V_HSSI(IntPtr h, byte[] s1, byte[] s2, int i);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void V_HSSB(IntPtr h, byte[] s1, byte[] s2, bool b);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void V_HSSS(IntPtr h, byte[] s1, byte[] s2, byte[] s3);

        private readonly IntPtr _module;
        private readonly Dictionary<string, Delegate> _exports = new Dictionary<string, Delegate>();

        public PluginSTDCModule(string[] keyClasses, string[] mixedModeClasses, string processFilter,
            string selectorField, string dllPath)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField)
        {
            _module = LoadLibrary(dllPath);
            if (_module == IntPtr.Zero)
            {
                throw new DllNotFoundException(dllPath);
            }
        }

        private T Export<T>(string name) where T : class
        {
            Delegate d;
            if (!_exports.TryGetValue(name, out d))
            {
                IntPtr proc = GetProcAddress(_module, name);
                if (proc == IntPtr.Zero)
                {
                    throw new EntryPointNotFoundException(name);
                }
                d = Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
                _exports[name] = d;
            }
            return d as T;
        }

        private static byte[] Utf8(string s) => s == null ? null : Encoding.UTF8.GetBytes(s + "\0");

        private static string FromUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero)
            {
                return null;
            }
            var bytes = new List<byte>();
            for (int i = 0; ; i++)
            {
                byte b = Marshal.ReadByte(p, i);
                if (b == 0) break;
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public override string ElementRectFromPoint(IntPtr hWnd, int x, int y) => FromUtf8(Export<S_HII>("ElementRectFromPoint")(hWnd, x, y));
        public override string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0) => FromUtf8(Export<S_HIIII>("ElementCacheIdFromPoint")(hWnd, x, y, x0, y0));
        public override string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector) => FromUtf8(Export<S_HS>("ElementCacheIdFromSelector")(hWnd, Utf8(szSelector)));
        public override string GetElementSelector(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementSelector")(hWnd, Utf8(szCacheId)));
        public override string GetElementParentId(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementParentId")(hWnd, Utf8(szCacheId)));
        public override string GetElementItems(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementItems")(hWnd, Utf8(szCacheId)));
        public override string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode) => FromUtf8(Export<S_HSI>("GetElementSelectedItems")(hWnd, Utf8(szCacheId), iMode));
        public override string GetElementTextInfo(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementTextInfo")(hWnd, Utf8(szCacheId)));
        public override string GetElementValue(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementValue")(hWnd, Utf8(szCacheId)));
        public override string GetElementChildren(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementChildren")(hWnd, Utf8(szCacheId)));
        public override string GetElementChecked(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementChecked")(hWnd, Utf8(szCacheId)));
        public override string GetRectangleFromElem(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetRectangleFromElem")(hWnd, Utf8(szCacheId)));
        public override string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName) => FromUtf8(Export<S_HSS>("GetElementAttribute")(hWnd, Utf8(szCacheId), Utf8(attrName)));
        public override void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync) => Export<V_HSB>("ClickElement")(hWnd, Utf8(szCacheId), bAsync);
        public override void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync) => Export<V_HSBB>("SetElementChecked")(hWnd, Utf8(szCacheId), bChecked, bAsync);
        public override void SetElementFocus(IntPtr hWnd, string szCacheId) => Export<V_HS>("SetElementFocus")(hWnd, Utf8(szCacheId));
        public override void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode) => Export<V_HSSI>("SetElementSelectedItems")(hWnd, Utf8(szCacheId), Utf8(szItemText), iMode);
        public override void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend) => Export<V_HSSB>("SetElementValue")(hWnd, Utf8(szCacheId), Utf8(value), bAppend);
        public override void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue) => Export<V_HSSS>("SetElementAttribute")(hWnd, Utf8(szCacheId), Utf8(attrName), Utf8(attrValue));
        public override void ScrollIntoView(IntPtr hWnd, string szCacheId) => Export<V_HS>("ScrollIntoView")(hWnd, Utf8(szCacheId));
        public override string GetElementCss(IntPtr hWnd, string szCacheId, string cssName) => FromUtf8(Export<S_HSS>("GetElementCss")(hWnd, Utf8(szCacheId), Utf8(cssName)));
        public override string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2) => FromUtf8(Export<S_HSS>("OnFindExtractPattern")(hWnd, Utf8(szCacheId1), Utf8(szCacheId2)));
        public override string OnGetTableInfo(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("OnGetTableInfo")(hWnd, Utf8(szCacheId)));
        public override string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns) => FromUtf8(Export<S_HSBS>("OnExtractDataByPattern")(hWnd, Utf8(rootCacheId), isTable, Utf8(sColumns)));
        public override string GetRootElementId(IntPtr hWnd) => FromUtf8(Export<S_H>("GetRootElementId")(hWnd));
        public override string GetElementNodeName(IntPtr hWnd, string szCacheId) => FromUtf8(Export<S_HS>("GetElementNodeName")(hWnd, Utf8(szCacheId)));
        public override string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll) => FromUtf8(Export<S_HSB>("GetElementAttributeMap")(hWnd, Utf8(szCacheId), bGetAll));
        public override bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2) => Export<B_HSS>("IsSameElement")(hWnd, Utf8(szCacheId1), Utf8(szCacheId2));
        public override string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector) => FromUtf8(Export<S_HSS>("RebuildSelector")(hWnd, Utf8(szCacheId), Utf8(szSelector)));
    }
}
