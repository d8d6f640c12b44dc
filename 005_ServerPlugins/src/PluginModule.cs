using System;

namespace ServerPlugins
{
    abstract class PluginModule
    {
        private string[] _keyClasses;
        private string[] _mixedModeClasses;
        private string _processFilter;
        private string _selectorField;
        public string[] KeyClasses {
            get { return _keyClasses; }
        }
        public string[] MixedModeClasses {
            get { return _mixedModeClasses; }
        }
        public string ProcessFilter {
            get { return _processFilter; }
        }
        public string SelectorField {
            get { return _selectorField; }
        }

        public PluginModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField) {
            _keyClasses = keyClasses;
            _mixedModeClasses = mixedModeClasses;
            _processFilter = processFilter;
            _selectorField = selectorField;
        }

        public abstract string ElementRectFromPoint(IntPtr hWnd, int x, int y);
        public abstract string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
        public abstract string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);
        public abstract string GetElementSelector(IntPtr hWnd, string szCacheId);
        public abstract string GetElementParentId(IntPtr hWnd, string szCacheId);
        public abstract string GetElementItems(IntPtr hWnd, string szCacheId);
        public abstract string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);
        public abstract string GetElementTextInfo(IntPtr hWnd, string szCacheId);
        public abstract string GetElementValue(IntPtr hWnd, string szCacheId);
        public abstract string GetElementChildren(IntPtr hWnd, string szCacheId);
        public abstract string GetElementChecked(IntPtr hWnd, string szCacheId);
        public abstract string GetRectangleFromElem(IntPtr hWnd, string szCacheId);
        public abstract string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);
        public abstract void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);
        public abstract void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);
        public abstract void SetElementFocus(IntPtr hWnd, string szCacheId);
        public abstract void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);
        public abstract void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);
        public abstract void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);
        public abstract void ScrollIntoView(IntPtr hWnd, string szCacheId);
        public abstract string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);
        public abstract string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2);
        public abstract string OnGetTableInfo(IntPtr hWnd, string szCacheId);
        public abstract string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns);
        public abstract string GetRootElementId(IntPtr hWnd);
        public abstract string GetElementNodeName(IntPtr hWnd, string szCacheId);
        public abstract string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll);
        public abstract bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2);
        public abstract string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector);
    }
}
