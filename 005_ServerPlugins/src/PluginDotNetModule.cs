namespace ServerPlugins
{
    using System;
    using System.Reflection;
    using System.Collections.Generic;

    /// <summary>
    /// 基于.Net dll的插件模块
    /// </summary>
    internal class PluginDotNetModule : PluginModule
    {
        private Assembly _assembly = null;
        private Type _modType = null;
        private object _obj = null;

        public PluginDotNetModule(string[] keyClasses, string[] mixedModeClasses, string processFilter,
            string selectorField, string dllPath)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField)
        {
            _assembly = Assembly.LoadFile(dllPath);
            try
            {
                foreach (Type type in _assembly.GetExportedTypes())
                {
                    var interfaceNames = new List<string>();
                    foreach (Type iface in type.GetInterfaces())
                    {
                        interfaceNames.Add(iface.Name);
                    }

                    if (interfaceNames.IndexOf("IEltaRenSupport") >= 0)
                    {
                        _modType = type;
                        break;
                    }
                }
                _obj = Activator.CreateInstance(_modType);
            }
            catch (ReflectionTypeLoadException)
            {

            }
        }

        ~PluginDotNetModule()
        {

        }


        public override string ElementRectFromPoint(IntPtr hWnd, int x, int y)
        {
            return (string)_modType.InvokeMember("ElementRectFromPoint", BindingFlags.InvokeMethod,
                null, _obj, new object[] { hWnd, x, y });
        }

        public override string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0)
        {
            try
            {
                return (string)_modType.InvokeMember("ElementCacheIdFromPoint", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, x, y, x0, y0 });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector)
        {
            try
            {
                return (string)_modType.InvokeMember("ElementCacheIdFromSelector", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szSelector });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetElementSelector(IntPtr hWnd, string szCacheId)
        {
            return (string)_modType.InvokeMember("GetElementSelector", BindingFlags.InvokeMethod,
                null, _obj, new object[] { hWnd, szCacheId });
        }

        public override string GetElementParentId(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementParentId", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetElementItems(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementItems", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementSelectedItems", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, iMode });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetElementTextInfo(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementTextInfo", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override string GetElementValue(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementValue", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetElementChildren(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementChildren", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override string GetElementChecked(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementChecked", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });

            }
            catch (Exception)
            {

            }
            return null;
        }
        public override string GetRectangleFromElem(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetRectangleFromElem", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });

            }
            catch (Exception)
            {

            }
            return null;
        }
        public override string GetElementAttribute(IntPtr hWnd, string szCacheId, String attrName)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementAttribute", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, attrName });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync)
        {
            try
            {
                _modType.InvokeMember("ClickElement", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, bAsync });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync)
        {
            try
            {
                _modType.InvokeMember("SetElementChecked", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, bChecked, bAsync });
            }
            catch (Exception)
            {
            }
        }
        public override void SetElementFocus(IntPtr hWnd, string szCacheId)
        {
            try
            {
                _modType.InvokeMember("SetElementFocus", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode)
        {
            try
            {
                _modType.InvokeMember("SetElementSelectedItems", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, szItemText, iMode });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend)
        {
            try
            {
                _modType.InvokeMember("SetElementValue", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, value, bAppend });
            }
            catch (Exception)
            {

            }
        }
        public override void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue)
        {
            try
            {
                _modType.InvokeMember("SetElementAttribute", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, attrName, attrValue });
            }
            catch (Exception)
            {

            }
        }

        public override void ScrollIntoView(IntPtr hWnd, string szCacheId)
        {
            try
            {
                _modType.InvokeMember("ScrollIntoView", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
        }
        public override string GetElementCss(IntPtr hWnd, string szCacheId, string cssName)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementCss", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, cssName });
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2)
        {
            try
            {
                return (string)_modType.InvokeMember("OnFindExtractPattern", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId1, szCacheId2 });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string OnGetTableInfo(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("OnGetTableInfo", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns)
        {
            try
            {
                return (string)_modType.InvokeMember("OnExtractDataByPattern", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, rootCacheId, isTable, sColumns });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetRootElementId(IntPtr hWnd)
        {
            try
            {
                return (string)_modType.InvokeMember("GetRootElementId", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetElementNodeName(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementNodeName", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll)
        {
            try
            {
                return (string)_modType.InvokeMember("GetElementAttributeMap", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, bGetAll });
            }
            catch (Exception)
            {

            }
            return null;
        }

        public override bool IsSameElement(IntPtr hWnd, String szCacheId1, String szCacheId2)
        {
            try
            {
                return (bool)_modType.InvokeMember("IsSameElement", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId1, szCacheId2 });
            }
            catch (Exception)
            {

            }
            return szCacheId1 == szCacheId2;
        }

        public override string RebuildSelector(IntPtr hWnd, String szCacheId, String szSelector)
        {
            try
            {
                return (string)_modType.InvokeMember("RebuildSelector", BindingFlags.InvokeMethod,
                    null, _obj, new object[] { hWnd, szCacheId, szSelector });
            }
            catch (Exception)
            {

            }
            return null;
        }
    }
}
