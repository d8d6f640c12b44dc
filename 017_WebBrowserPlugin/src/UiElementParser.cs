using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    /// <summary>An element selector (JSON); its "html" part names the element in the page.</summary>
    class UiElementParser
    {
        readonly JObject selector;

        public UiElementParser(string selector)
        {
            this.selector = JObject.Parse(selector);
        }

        /// <summary>The "html" part ({tagName, attrMap, index}), or null when the selector has none.</summary>
        public JToken GetHtmlToken()
        {
            return selector["html"];
        }
    }
}
