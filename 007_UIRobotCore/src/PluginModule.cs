/*
 * Abstract base for element-automation plugins. It holds four settings fixed at construction and
 * declares the operations each plugin must provide. Elements are addressed by a window handle plus
 * a cache-id string: a cache id is first got from a point or a selector, then passed to the query
 * and action members. Results cross this boundary as strings whose formats are given in each
 * member's comment.
 */
using System;

namespace UIRobotCore
{
    internal abstract class PluginModule
    {
        /// <summary>
        /// The arrays are stored as given, and the getters return the same references, so later
        /// changes by the caller show through.
        /// </summary>
        private string[] _keyClasses;
        private string[] _mixedModeClasses;
        private string _processFilter;
        private string _selectorField;
        public string[] KeyClasses
        {
            get
            {
                return _keyClasses;
            }
        }

        public string[] MixedModeClasses
        {
            get
            {
                return _mixedModeClasses;
            }
        }

        public string ProcessFilter
        {
            get
            {
                return _processFilter;
            }
        }

        public string SelectorField
        {
            get
            {
                return _selectorField;
            }
        }

        //core functions
        public abstract string ElementRectFromPoint(IntPtr hWnd, int x, int y);

        // Click(x, y) 返回一个C, 后续操作可以直接基于C来操作
        // 定位到当前点击位置的UI元素实例
        public abstract string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);  // 返回加Cache后的Id，缓存了Element

        // 通过选择器和Root来定位元素
        public abstract string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);  // 返回加Cache后的Id，缓存了Element

        // 生成当前元素的选择器
        public abstract string GetElementSelector(IntPtr hWnd, string szCacheId);

        // 生成当前元素的父元素
        //  如果是最后一个被Cache住的元素已经到达root，则返回空
        public abstract string GetElementParentId(IntPtr hWnd, string szCacheId);

        // 基于已知元素C查询子元素和属性, 返回一个列表
        // 如果是一个列表框，返回列表项的文字
        public abstract string GetElementItems(IntPtr hWnd, string szCacheId);

        // 如果是一个列表框，返回当前选中的Item，使用逗号隔开
        public abstract string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);  // iMode= 0代表返回文字， 1代表返回Index

        // 获取当前元素的文字
        public abstract string GetElementTextInfo(IntPtr hWnd, string szCacheId);  // 返回Value与TextValue，格式是Unicode：Base64

        // 获取赋值操作的值 (输入框的值)
        public abstract string GetElementValue(IntPtr hWnd, string szCacheId);  // 获取赋值操作的值 (输入框的值) 如果有就返回，没有则返回 0

        // 根据已知元素C来获取元素的子元素
        public abstract string GetElementChildren(IntPtr hWnd, string szCacheId);  // 返回一个已缓存的信息，使用逗号分隔 Item1,Item2,Item3,Item4

        // 根据已知元素C来获取元素的Checked状态
        public abstract string GetElementChecked(IntPtr hWnd, string szCacheId);  // 返回 Checked 或者 Unchecked 或者 Error

        // 获取元素位置坐标信息
        public abstract string GetRectangleFromElem(IntPtr hWnd, string szCacheId);  // 返回Left, Top, Right, Bottom

        // 根据已知元素C来获取元素的属性
        public abstract string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);

        // 操作动作
        // 根据已知元素C来操作: 点击(异步)
        public abstract void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);

        // 根据已知元素C来操作: 选中/取消选中
        public abstract void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);

        // 根据已知元素C来操作: 选中焦点
        public abstract void SetElementFocus(IntPtr hWnd, string szCacheId);

        // 根据已知元素C与文字值来操作: 选择下拉列表文字
        public abstract void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);

        // 根据已知元素C来操作: 输入文字
        public abstract void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);

        // 根据已知元素C来操作: 设置属性
        public abstract void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);

        // 根据已知元素C来操作: 安排到视野内
        public abstract void ScrollIntoView(IntPtr hWnd, string szCacheId);

        // 获取CSS
        public abstract string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);

        // 搜索包含两个元素的最小的结构或者模式。
        public abstract string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2);

        // 根据表格元素ID，获取表格的简要元数据
        public abstract string OnGetTableInfo(IntPtr hWnd, string szCacheId);

        // 将给定元素作为模板元素，在父元素中提取内部数据
        public abstract string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns);

        //获取根元素ID
        public abstract string GetRootElementId(IntPtr hWnd);

        // 获取当前元素的Tag
        public abstract string GetElementNodeName(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// Returns the element's attributes as a string; bGetAll is passed through to the plugin.
        /// </summary>
        public abstract string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll);

        /// <summary>
        /// Compares the elements behind two cache ids in the same window.
        /// </summary>
        public abstract bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2);

        /// <summary>
        /// Takes both a cache id and an existing selector and returns a selector string.
        /// </summary>
        public abstract string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector);

        /// <summary>
        /// The values are stored without checks, so null is accepted for any of them.
        /// </summary>
        public PluginModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField)
        {
            _keyClasses = keyClasses;
            _mixedModeClasses = mixedModeClasses;
            _processFilter = processFilter;
            _selectorField = selectorField;
        }
    }
}
