using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BrowserIoServerPipe;
using Newtonsoft.Json.Linq;

namespace EltaRen
{
    /// <summary>
    /// A browser support plug-in: what the loaders ask of the browser, through the part's client
    /// (BrowserClient: JalmeLio's MsgHostClient over NorraVio for Firefox, PelveNex's Utility over the
    /// in-house browser's pipe; the two speak the same commands). A cache id is "tabId|customId": the
    /// page's element id in the tab it was found in. An element's selector is its window part ("wnd")
    /// and its "html" block (tagName, attrMap, index), as GetHtmlIdInfo gives it and GetHtmlElemById takes it.
    /// </summary>
    public class BrowserSupport : IEltaRenSupport
    {
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);

        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        struct Rect { public int left, top, right, bottom; }

        readonly BrowserClient client = new BrowserClient();

        static int Tab(string cacheId) => int.Parse(cacheId.Split('|')[0]);

        static string Custom(string cacheId) => cacheId.Split('|').Last();

        static string CacheId(int tab, string customId) =>
            string.IsNullOrEmpty(customId) ? "" : tab + "|" + customId.Split('|').Last();

        public string ElementRectFromPoint(IntPtr hWnd, int x, int y)
        {
            string id = ElementCacheIdFromPoint(hWnd, x, y, x, y);
            return string.IsNullOrEmpty(id) ? "" : GetRectangleFromElem(hWnd, id);
        }

        public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0)
        {
            int tab = client.GetActiveTabId();
            GetWindowRect(hWnd, out Rect window);
            return CacheId(tab, client.GetHtmlFromPoint(client.GetWindowIdForTabId(tab), x, y, window.left, window.top, 0, 0));
        }

        public string GetElementSelector(IntPtr hWnd, string szCacheId)
        {
            JObject info = client.GetHtmlIdInfo(Tab(szCacheId), Custom(szCacheId), 1);
            foreach (string key in new[] { "retCode", "commandName", "uuid" })
                info.Remove(key);
            return new JObject { ["wnd"] = WindowPart(hWnd), ["html"] = info }.ToString();
        }

        /// <summary>The window part of a selector: the top window's process name and class, then the window's class if it is not the top one.</summary>
        static JArray WindowPart(IntPtr hWnd)
        {
            IntPtr top = GetAncestor(hWnd, 2);
            GetWindowThreadProcessId(top, out int pid);
            var wnd = new JArray(new JObject { ["app"] = Process.GetProcessById(pid).ProcessName, ["cls"] = ClassName(top) });
            if (top != hWnd)
                wnd.Add(new JObject { ["cls"] = ClassName(hWnd) });
            return wnd;
        }

        static string ClassName(IntPtr hWnd)
        {
            var name = new StringBuilder(256);
            GetClassName(hWnd, name, name.Capacity);
            return name.ToString();
        }

        public string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector)
        {
            int tab = client.GetActiveTabId();
            return CacheId(tab, client.GetHtmlElemById(tab, (JObject)JObject.Parse(szSelector)["html"]));
        }

        public void SetElementFocus(IntPtr hWnd, string szCacheId) => client.SetFocusedHtmlElement(Tab(szCacheId), Custom(szCacheId));

        public string GetElementParentId(IntPtr hWnd, string szCacheId) =>
            CacheId(Tab(szCacheId), client.GetHtmlParentCustomId(Tab(szCacheId), Custom(szCacheId)));

        public string GetElementItems(IntPtr hWnd, string szCacheId) =>
            new JObject { ["items"] = client.HtmlSelectedItems(Tab(szCacheId), Custom(szCacheId), 1) }.ToString();

        public string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode) =>
            new JObject { ["selectedItems"] = client.HtmlSelectedItems(Tab(szCacheId), Custom(szCacheId), 0) }.ToString();

        /// <summary>The element's text as one run, with the element's rectangle.</summary>
        public string GetElementTextInfo(IntPtr hWnd, string szCacheId) =>
            new JObject
            {
                ["texts"] = new JArray(new JObject { ["text"] = client.GetHtmlValue(Tab(szCacheId), Custom(szCacheId)), ["rect"] = JObject.Parse(GetRectangleFromElem(hWnd, szCacheId)) })
            }.ToString();

        public string GetElementValue(IntPtr hWnd, string szCacheId) =>
            new JObject { ["value"] = client.GetHtmlValue(Tab(szCacheId), Custom(szCacheId)) }.ToString();

        /// <summary>The element's child elements, named by the page's script as it names any element.</summary>
        public string GetElementChildren(IntPtr hWnd, string szCacheId)
        {
            int tab = Tab(szCacheId);
            var ids = client.InjectAndRunJs(tab, Custom(szCacheId),
                "function(ele, input, tabId){ return Array.prototype.map.call(ele.children, function(c){ return customIdOf(c, tabId); }); }") as JArray;
            return new JObject { ["children"] = new JArray((ids ?? new JArray()).Select(i => CacheId(tab, (string)i))) }.ToString();
        }

        public string GetElementChecked(IntPtr hWnd, string szCacheId) =>
            new JObject { ["checked"] = client.GetHtmlAttribute(Tab(szCacheId), Custom(szCacheId), "checked") == "true" ? 1 : 0 }.ToString();

        public string GetRectangleFromElem(IntPtr hWnd, string szCacheId)
        {
            HtmlRect rect = client.GetHtmlRectangle(Tab(szCacheId), Custom(szCacheId), 0, 0, 0, 0);
            return new JObject { ["retCode"] = 0, ["x"] = rect.Left, ["y"] = rect.Top, ["width"] = rect.Width, ["height"] = rect.Height }.ToString();
        }

        public string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName) =>
            new JObject { ["attr"] = client.GetHtmlAttribute(Tab(szCacheId), Custom(szCacheId), attrName) }.ToString();

        public void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync) => client.ClickElement(Tab(szCacheId), Custom(szCacheId), 0, 0, 0);

        public void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync) =>
            client.CheckHtmlElem(Tab(szCacheId), Custom(szCacheId), bChecked ? 1 : 0);

        public void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode) =>
            client.HtmlSelectedItems(Tab(szCacheId), Custom(szCacheId), 0, new JArray(szItemText));

        public void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend) =>
            client.WriteTextHtmlElem(Tab(szCacheId), Custom(szCacheId), value, bAppend);

        public void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue) =>
            client.SetHtmlAttribute(Tab(szCacheId), Custom(szCacheId), attrName, attrValue);

        public void ScrollIntoView(IntPtr hWnd, string szCacheId) => client.GetHtmlRectangle(Tab(szCacheId), Custom(szCacheId), 0, 1, 0, 0);

        public string GetElementCss(IntPtr hWnd, string szCacheId, string cssName) =>
            new JObject
            {
                ["css"] = (string)(client.InjectAndRunJs(Tab(szCacheId), Custom(szCacheId),
                    "function(ele, input){ return getComputedStyle(ele).getPropertyValue(input); }", cssName) as JValue)
            }.ToString();

        public string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2)
        {
            int tab = Tab(customId1);
            JObject found = client.FindExtractPattern(tab, Custom(customId1), Custom(customId2));
            if (found == null || found["rootCustomId"] == null)
                return null;
            found["retCode"] = 0;
            found["rootCustomId"] = CacheId(tab, (string)found["rootCustomId"]);
            return found.ToString();
        }

        public string OnGetTableInfo(IntPtr hWnd, string customId) =>
            client.ExtractDataByPattern(Tab(customId), Custom(customId), 1, new JArray())?.ToString();

        public string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns)
        {
            JObject data = client.ExtractDataByPattern(Tab(rootCustomId), Custom(rootCustomId), isTable ? 1 : 0, JArray.Parse(sColumns));
            if (data != null)
                data["retCode"] = 0;
            return data?.ToString();
        }

        /// <summary>The active tab's page root (its html element).</summary>
        public string GetRootElementId(IntPtr hWnd)
        {
            int tab = client.GetActiveTabId();
            var root = new JObject { ["tagName"] = "", ["attrMap"] = new JObject { ["css-selector"] = "HTML" }, ["index"] = 1 };
            return CacheId(tab, client.GetHtmlElemById(tab, root));
        }

        public string GetElementNodeName(IntPtr hWnd, string szCacheId)
        {
            string tag = client.GetHtmlAttribute(Tab(szCacheId), Custom(szCacheId), "tag");
            string id = client.GetHtmlAttribute(Tab(szCacheId), Custom(szCacheId), "id");
            return new JObject { ["name"] = string.IsNullOrEmpty(id) ? tag : tag + "#" + id }.ToString();
        }

        public string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll) =>
            client.GetHtmlAttrValuesList(Tab(szCacheId), Custom(szCacheId))?.ToString();

        public bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2) =>
            Tab(szCacheId1) == Tab(szCacheId2) && Custom(szCacheId1) == Custom(szCacheId2);

        public string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector) => GetElementSelector(hWnd, szCacheId);
    }
}
