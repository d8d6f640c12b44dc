/*
 * Defines a COM-visible contract for finding and working with UI elements inside a window. A
 * caller first turns a screen point or a selector string into an element id string. It then passes
 * that id, with the same window handle, to read an element's text, value, attributes, children or
 * position, or to click it, focus it or change it. Almost every method returns its result as a
 * string. The few void methods act on the element without returning data.
 */
using System;
using System.Runtime.InteropServices;

namespace EltaRen
{
    /// <summary>
    /// 向UiBot提供支持的COM_API接口
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [Guid("0AAE132D-D0BC-4f09-AF1D-4153250B8783")]
    public interface IEltaRenSupport
    {
        string ElementRectFromPoint(IntPtr hWnd, int x, int y);
        /// <summary>
        /// Takes a second coordinate pair as well as the first; both pairs are interpreted only by
        /// the implementing side.
        /// </summary>
        string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
        /// <summary>
        /// Resolves a selector string to an id that the other methods here accept as szCacheId.
        /// </summary>
        string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);
        string GetElementSelector(IntPtr hWnd, string szCacheId);
        string GetElementParentId(IntPtr hWnd, string szCacheId);
        string GetElementItems(IntPtr hWnd, string szCacheId);
        /// <summary>
        /// iMode is passed through as given; this contract puts no range on it.
        /// </summary>
        string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);
        string GetElementTextInfo(IntPtr hWnd, string szCacheId);
        string GetElementValue(IntPtr hWnd, string szCacheId);
        string GetElementChildren(IntPtr hWnd, string szCacheId);
        string GetElementChecked(IntPtr hWnd, string szCacheId);
        string GetRectangleFromElem(IntPtr hWnd, string szCacheId);
        string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);
        /// <summary>
        /// bAsync lets the caller choose whether to wait for the click.
        /// </summary>
        void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);
        void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);
        void SetElementFocus(IntPtr hWnd, string szCacheId);
        void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);
        void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);
        void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);
        void ScrollIntoView(IntPtr hWnd, string szCacheId);
        string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);
        /// <summary>
        /// These three members work with ids named customId instead of szCacheId, for pattern and
        /// table extraction from a root element.
        /// </summary>
        string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2);
        string OnGetTableInfo(IntPtr hWnd, string customId);
        string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns);

        #region >=4.0.1
        string GetRootElementId(IntPtr hWnd);
        string GetElementNodeName(IntPtr hWnd, string szCacheId);
        string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll);
        /// <summary>
        /// Compares two ids and is the only member here that returns a bool.
        /// </summary>
        bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2);
        /// <summary>
        /// Takes both an existing id and a selector, so a selector can be rebuilt relative to a
        /// known element.
        /// </summary>
        string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector);
        #endregion >4.0.1

    }
}
