/*
 * Declares a contract for looking up and acting on elements inside a window given by a native
 * handle, which every member takes first. Element references travel as strings: lookups by point,
 * by selector or from the root return an id, and the other members take that id back to read or
 * change the element. Most results come back as strings that callers must parse. Only the
 * comparison member returns a bool.
 */
using System;

namespace EltaRen
{
    public interface IEltaRenSupport
    {
        string ElementRectFromPoint(IntPtr hWnd, int x, int y);
        /// <summary>
        /// Unlike the rectangle lookup above, this takes a second coordinate pair, x0 and y0, along
        /// with x and y, and returns an id rather than a rectangle string.
        /// </summary>
        string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
        string GetElementSelector(IntPtr hWnd, string szCacheId);
        string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);
        void SetElementFocus(IntPtr hWnd, string szCacheId);
        string GetElementParentId(IntPtr hWnd, string szCacheId);
        string GetElementItems(IntPtr hWnd, string szCacheId);
        string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);
        string GetElementTextInfo(IntPtr hWnd, string szCacheId);
        string GetElementValue(IntPtr hWnd, string szCacheId);
        string GetElementChildren(IntPtr hWnd, string szCacheId);
        string GetElementChecked(IntPtr hWnd, string szCacheId);
        string GetRectangleFromElem(IntPtr hWnd, string szCacheId);
        string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);
        void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);
        void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);
        void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);
        void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);
        void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);
        void ScrollIntoView(IntPtr hWnd, string szCacheId);
        string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);
        string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2);
        string OnGetTableInfo(IntPtr hWnd, string customId);
        string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns);


        string GetRootElementId(IntPtr hWnd);
        string GetElementNodeName(IntPtr hWnd, string szCacheId);
        string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll);
        /// <summary>
        /// The implementation decides whether two elements are the same from both ids and the
        /// window, so the caller does not compare the id strings itself.
        /// </summary>
        bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2);
        string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector);

    }
}
