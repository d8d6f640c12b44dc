using System;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>The interface a support plug-in's class declares; the loaders find the class by its name.</summary>
    public interface IEltaRenSupport { }

    /// <summary>A support plug-in of the dotnet kind for the loading tests: a window holding the cells "a" and "b".</summary>
    public class CellSupport : IEltaRenSupport
    {
        public string GetRootElementId(IntPtr hWnd) => "root";

        public string GetElementChildren(IntPtr hWnd, string id) => id == "root" ? "{\"children\":[\"a\",\"b\"]}" : "{\"children\":[]}";

        public string GetElementNodeName(IntPtr hWnd, string id) => "{\"name\":\"cell " + id + "\"}";

        public string ElementCacheIdFromSelector(IntPtr hWnd, string selector) => (string)JObject.Parse(selector)["cell"];

        public string GetRectangleFromElem(IntPtr hWnd, string id) => "{\"retCode\":0,\"x\":12,\"y\":50,\"width\":100,\"height\":20}";

        public string GetElementValue(IntPtr hWnd, string id) => "{\"value\":\"value of " + id + "\"}";

        public string GetElementSelector(IntPtr hWnd, string id) => "{\"cell\":\"" + id + "\"}";

        /// <summary>Two sample cells are items of the root list.</summary>
        public string OnFindExtractPattern(IntPtr hWnd, string id1, string id2) => "{\"retCode\":0,\"rootCustomId\":\"root\",\"itemSelector\":\"cell\"}";
    }
}
